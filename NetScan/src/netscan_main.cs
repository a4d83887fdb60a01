using System;
using System.Collections.Generic;
using System.Threading;

using LibDcAgent;

namespace NetScan
{
	class Netscan_main : DCAgentApp
	{
		private SessionTable _sessionTable = new SessionTable();
		private ReaderWriterLock _sessionTableLock = new ReaderWriterLock();
		private List<string> _sweHosts = new List<string>();
		private SessionFormatter _sessionFormatter = new SessionFormatter();
		private QMailBox _updateMailbox = new QMailBox("NetScan.SessionUpdates", false);

		private WorkstationProbe _workstationProbe = new WorkstationProbe();
		private ShareEnumerator _shareEnumerator = new ShareEnumerator();

		private int Main_imp()
		{
			Config.Load();

			loadWorkAssignment();
			readSessionUpdates();

			_workstationProbe.Initialize(_sessionTable, _sessionTableLock, Config.MasterServer);
			_shareEnumerator.Initialize(_sweHosts, _sessionTable, _sessionTableLock, Config.MasterServer);
			AdhocProbeService.StartInstances(2, _sessionTable, _sessionTableLock);

			do
			{
				try
				{
					readSessionUpdates();
					Pulse.Drive();
				}
				catch (Exception eX)
				{
					MyTrace(TraceHelp.ERROR, "Main_imp\tException in main loop\t{0}", eX.ToString());
				}
			} while (!TerminateSignalWait(1000));

			_workstationProbe.Shutdown();
			Shutdown();

			return 0;
		}

		// The newest global work assignment: its sessions are probed, its SW hosts share-scanned.
		// It stays in the mailbox, so a restart loads it again.
		private void loadWorkAssignment()
		{
			QMailBox mbox = new QMailBox("Netscan.WorkAssignment", false);
			QMailMsg msg;
			while ((msg = mbox.GetNewestMessage()) != null && !msg.TestHeader("Type", "GlobalWorkAssignment", true))
			{
				MyTrace(TraceHelp.ERROR, "loadWorkAssignment\tUnknown message type from {0}", msg.From);
				mbox.DeleteMessage(msg);
			}
			if (msg == null)
				return;

			foreach (string record in msg.Body.Split('\n'))
			{
				if (record.StartsWith("@!SW.1.1"))
					_sweHosts.Add(record.TrimEnd('\r').Split('\t')[1]);
			}
			updateSessions(msg);
			MyTrace(TraceHelp.DETAILED, "loadWorkAssignment\tLoaded {0} sessions and {1} SWE hosts", _sessionTable.Count, _sweHosts.Count);
		}

		// WorkAssignUpdate mails bring sessions to probe, Rule137_update mails the collector's state
		// of a session.
		private void readSessionUpdates()
		{
			foreach (QMailMsg msg in _updateMailbox.GetMessages())
			{
				try
				{
					if (msg.TestHeader("Type", "WorkAssignUpdate", true) || msg.TestHeader("Type", "Rule137_update", true))
					{
						_sessionTableLock.AcquireWriterLock(Timeout.Infinite);
						try
						{
							updateSessions(msg);
						}
						finally
						{
							_sessionTableLock.ReleaseLock();
						}
					}
					else
						MyTrace(TraceHelp.ERROR, "readSessionUpdates\tUnknown message type from {0}", msg.From);
				}
				finally
				{
					_updateMailbox.DeleteMessage(msg);
				}
			}
		}

		// A session already in the table takes the record's state; a new one joins the table.
		private void updateSessions(QMailMsg msg)
		{
			foreach (string record in msg.Body.Split('\n'))
			{
				if (!record.StartsWith("@!SE."))
					continue;
				try
				{
					Session ses = _sessionFormatter.ParseSession(record);
					Session master = _sessionTable.FindBy_IPAddress(ses.IpAddress);
					if (master != null)
					{
						ses.CopyTo(master);
					}
					else
					{
						ses.AppReference = new NetscanSessionState();
						_sessionTable.AddSession(ses);
					}
				}
				catch (Exception eX)
				{
					MyTrace(TraceHelp.ERROR, "updateSessions\tException parsing/updating record\t{0}", eX.ToString());
				}
			}
		}

		private static void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.Probe, level, msg, vargs);
		}

		private static int Main(string[] args)
		{
			Netscan_main main = new Netscan_main();

			try
			{
				if (!main.Initialize(TraceHelp.ApplicationID.NetScan, args, new CmdArgDef[0]))
				{
					return 1;		// exit code
				}
				return main.Main_imp();
			}
			catch (Exception eX)
			{
				MyTrace(TraceHelp.ERROR, "Main\tException caught\t{0}", eX.ToString());
			}
			return 1;
		}
	}
}
