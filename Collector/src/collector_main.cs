/*
 * Runs the collector on a master agent: it loads configuration and the saved session table, opens
 * a remote intake queue and a mail box, then loops taking session events from the queue, the mail
 * box or a stdin file and merging them into a table keyed by IP address. Each pass can also purge
 * stale sessions, write the table to spool files and run global work allocation when signalled.
 * The session table is shared by reference with the work allocation manager and workstation
 * discovery, so it must be loaded before they are built. Main must call Initialize before
 * Main_imp. On termination the queue is shut down before a final forced write of the table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using LibRemote;
using LibDcAgent;

namespace Collector
{
	class Collector_main : DCAgentApp
	{
		public Collector_main()
		{
		}

		/// <summary>
		/// Returns 0 both after a normal shutdown and after a setup failure; Main supplies the
		/// other exit codes.
		/// </summary>
		private int Main_imp()
		{
			Config.Load();

			if (!Config.MasterMode)
			{
				MyTrace(TraceHelp.ERROR, "Collector_main\tCollector cannot run on a satellite AD agent");
				return 0;		// exit code
			}

			_sessionHistory = new SessionHistoryLog();
			// The second argument is the probe interval in seconds, so a configured 5 minutes
			// becomes 300.
			_sessionUpdater = new SessionUpdater(SessionUpdater.UpdateContext.Collector, Config.NetscanConfiguration.MinProbeIntervalMinutes * 60);

			if (!initializeIntakeQueue())
			{
				MyTrace(TraceHelp.ERROR, "Collector_main\tinitializeIntakeQueue() failed");
				return 0;		// exit code
			}

			_intakeMailbox = new QMailBox("Collector.Intake", false);

			// If LoadAll returns null, the empty table from the field initializer stays in use.
			loadSessionTable();


			_workAllocMgr = new WorkAllocManager();
			_workAllocMgr.Initialize(_sessionTable);

			_workstationDiscovery = new WorkstationDiscovery(_sessionTable);

			_transmitGoSignal = new DcAgentEventWaitHandle("8e6xmitgo");
			_globalWorkAllocTrigger = new DcAgentEventWaitHandle("8e6workAllocTrig");
			_globalWorkAllocDoneSig = new DcAgentEventWaitHandle("8e6workAllocDone");

			// if GWA signal is in a deferred state, arrange to service it now
			if (_dcaReg.GlobalWorkAllocSignal == DCA_Registry.GWA_Type.DEFER)
				ThreadPool.QueueUserWorkItem(new WaitCallback(triggerDeferredGWA));

			int nUpdated = 0;
			int tickSave = 0;
			// Set when the history log reports a change, and cleared only after a table write has
			// passed it on as the transmit go signal.
			bool goChangeProcessed = false;

			do
			{
				try
				{
					// Tick counts are in milliseconds, so mail is read at most once every 5
					// seconds.
					if (Math.Abs(Environment.TickCount - _lastIntakeMailCheck) > QMAIL_CHECK_INTERVAL)
					{
						nUpdated += readIntakeMailSessions(ref goChangeProcessed);
						_lastIntakeMailCheck = Environment.TickCount;
					}

					if (Math.Abs(Environment.TickCount - _lastSessionPurgeScan) > SESSION_PURGE_SCAN_INTERVAL)
					{
						nUpdated += purgeAbandonedSessions();
						_lastSessionPurgeScan = Environment.TickCount;
					}

					Session ev = readEvent();
					if (ev != null)
					{
						// The continue skips the table write, the allocation wait and Pulse while
						// events keep arriving, so writing waits until the queue and stdin are
						// drained; the mail and purge checks above still run on each pass.
						nUpdated += updateSessionTable(ev, ref goChangeProcessed) ? 1 : 0;
						continue;
					}

					// A write needs both a dirty table and 5 seconds since the last one; tickSave
					// starts at 0, so the first write does not wait.
					if (_sessionTable.DirtyFlag && Math.Abs(Environment.TickCount - tickSave) > SESSION_TABLE_WRITE_INTERVAL)
					{
						writeSessionTable(goChangeProcessed, false);
						goChangeProcessed = false;
						tickSave = Environment.TickCount;
						nUpdated = 0;
					}

					// The 3-second wait also serves as the loop's idle sleep when no event is
					// pending. Allocation runs on the event or on a GO value in the registry, such
					// as the one triggerDeferredGWA sets.
					if (_globalWorkAllocTrigger.WaitOne(3000, false) || _dcaReg.GlobalWorkAllocSignal == DCA_Registry.GWA_Type.GO)
					{
						// Both triggers are cleared before allocation runs, so a new trigger
						// raised during allocation is seen on a later pass.
						_dcaReg.GlobalWorkAllocSignal = DCA_Registry.GWA_Type.OFF;
						_globalWorkAllocTrigger.Reset();

						try
						{
							_workAllocMgr.DoGlobalAllocation();
							_workAllocMgr.SendWorkAssignments(true);
						}
						catch (Exception eX)
						{
							MyTrace(TraceHelp.ERROR, "Collector_main\tException caught in _workAllocMgr\t{0}", eX.ToString());
						}

						// The done signal is set even when allocation threw.
						_globalWorkAllocDoneSig.Set();
					}

					Pulse.Drive();
				}
				catch (Exception eX)
				{
					MyTrace(TraceHelp.ERROR, "Main_imp\tException in main loop\t{0}", eX.ToString());
					// The pause keeps a failure that repeats on every pass from spinning the loop.
					Thread.Sleep(1000);
				}

			} while (!TerminateSignalWait(0));


			string retStatus = "";
			// The queue stops first so no new events arrive; the forced write below then saves
			// both the text and the binary copy.
			BaseRemoteQueue<CollectorIntakeQueue>.ServerShutdown(ref retStatus);
			MyTrace(TraceHelp.EXTREMELY_DETAILED, "Collector_main\tQueue shutdown result={0}", retStatus);

			writeSessionTable(false, true);

			_workstationDiscovery.Close();

			_sessionHistory.Close();
			Shutdown();

			return 0;
		}

		// returns true on success
		private bool initializeIntakeQueue()
		{
			// Filled in by ServerInitialize and only traced, whichever way initialization goes.
			string queueStat = "";

			if ( BaseRemoteQueue<CollectorIntakeQueue>.ServerInitialize(
				new CollectorIntakeQueue(),
				_dcaReg.RemoteQueuePort("solviLiaIntake", CollectorIntakeQueue.DefaultPort),
				ref queueStat
				))
			{
				MyTrace(TraceHelp.DETAILED, "initializeIntakeQueue\tCollectorIntakeQueue ready on port {0}", BaseRemoteQueueCommon.Port);
				MyTrace(TraceHelp.DETAILED, "initializeIntakeQueue STUB STAT={0}", queueStat);
				return true;
			}
			else
			{
				MyTrace(TraceHelp.ERROR, "initializeIntakeQueue failed");
				MyTrace(TraceHelp.DETAILED, "initializeIntakeQueue STUB STAT={0}", queueStat);
				return false;
			}
		}

		// returns session purge count
		private int purgeAbandonedSessions()
		{
			// A session not verified for 168 hours (7 days) is removed whatever its login state.
			// One that is still logged in and unverified for 480 minutes (8 hours) is logged off
			// but kept. Example: last verified 10 hours ago and logged in gives a logoff; verified
			// 8 days ago gives a removal.
			if (!Config.NetscanConfiguration.AutoLogoffDeadMachines) return 0;

			DateTime cLogoffTime = DateTime.UtcNow.AddMinutes(-SESSION_MINS_IDLE_LOGOFF);
			DateTime deadTime = DateTime.UtcNow.AddHours(-SESSION_HOURS_DEAD_MACHINE);

			List<string> purgeSessions = null;
			int purgeCount = 0;

			foreach (KeyValuePair<string, Session> kvp in _sessionTable)
			{
				// Catching per entry keeps one bad session from stopping the scan.
				try
				{
					Session s = kvp.Value;
					if (s.LastStatusVerify < deadTime)
					{
						MyTrace(TraceHelp.DETAILED, "purgeAbandonedSessions\tExecuting auto-purge for {0}/{1}", s.WorkstationName, s.IpAddress);
						if (purgeSessions == null) purgeSessions = new List<string>();
						purgeSessions.Add(s.IpAddress);
					}
					else
					if (s.LoggedIn && s.LastStatusVerify < cLogoffTime)
					{
						MyTrace(TraceHelp.DETAILED, "purgeAbandonedSessions\tExecuting auto-logoff for {0} on {1}/{2}", s.FullUser, s.WorkstationName, s.IpAddress);
						s.SetLogoff(Session.UpdateSourceType.AutoLogoff);
						purgeCount++;
					}
				}
				catch (Exception eX)
				{
					MyTrace(TraceHelp.ERROR, "purgeAbandonedSessions\tException caught\t{0}", eX.ToString());
				}
			}

			// Removals are collected during the scan and applied afterwards, so the table is not
			// changed while it is being enumerated.
			if (purgeSessions != null)
			{
				foreach (string ip in purgeSessions)
					_sessionTable.Remove(ip);

				// The returned count covers both logoffs and removals.
				purgeCount += purgeSessions.Count;
			}

			if (purgeCount > 0) _sessionTable.DirtyFlag = true;
			return purgeCount;
		}


		// returns the number of successful live/logon/logoff session updates

		private int readIntakeMailSessions(ref bool goChangeProcessed)
		{	
			QMailMsgList list = _intakeMailbox.GetMessages();
			if (list.Count == 0)
			{
				return 0;
			}

			int parsed=0, nSessions=0;

			// Each message body holds one record per line, and each record is parsed and applied
			// on its own. A failing record is logged and the next one is tried.
			foreach (QMailMsg msg in list)
			{
				try
				{
					foreach (string rec in msg.Body.Split('\n'))
					{
						// TrimEnd also drops a trailing '\r', so blank CRLF lines are skipped and
						// not counted.
						if (rec.TrimEnd() != "")
						{
							nSessions++;
							try
							{
								Session sq = _sessionFormatter.ParseSession(rec);
								parsed += updateSessionTable(sq, ref goChangeProcessed) ? 1 : 0;
							}
							catch (Exception eX)
							{
								MyTrace(TraceHelp.ERROR, "readIntakeMailSessions\tException parsing/updating record\t{0}", eX.ToString());
							}
						}
					}
				}
				finally
				{
					// Deleting in finally removes each message even when its processing throws, so
					// no message is read twice.
					_intakeMailbox.DeleteMessage(msg);
				}
			}

			MyTrace(TraceHelp.DETAILED, "readIntakeMailSessions\tProcessed {0} updates from {1} total records in qmail box {2}", parsed, nSessions, _intakeMailbox.Name);
			return parsed;
		}

		private void loadSessionTable()
		{
			// This is the same file that writeSessionTable saves with SaveAll.
			SessionTable st = SessionTable.LoadAll(Config.SpoolDir + @"\session_table.internal.bin");
			if (st != null)
			{
				_sessionTable = st;
			}
		}

		private void writeSessionTable(bool goSignal, bool forceInternalSave)
		{
			try
			{
				string tablepend = Config.SpoolDir + @"\session_table.pend";
				string tableFile = tablepend + ".txt";
				// The text copy is rewritten on every call, in UTF-16 (Encoding.Unicode).
				_sessionTable.Write(tableFile, Encoding.Unicode);

				// The go signal is set only after the text file is written, so a waiter on it
				// finds the new content.
				if (goSignal)
					_transmitGoSignal.Set();

				// The binary copy is saved at most once every 60 seconds unless forced, as it is
				// at shutdown.
				if (forceInternalSave || Math.Abs(Environment.TickCount - _lastInternalSessionTableSave) > INTERNAL_SESSION_TABLE_WRITE_INTERVAL)
				{
					_sessionTable.SaveAll(Config.SpoolDir + @"\session_table.internal.bin");
					_lastInternalSessionTableSave = Environment.TickCount;
				}

				// Reached only if every step succeeded; after an exception the flag stays set, and
				// the main loop retries after its next 5-second interval.
				_sessionTable.DirtyFlag = false;

				MyTrace(TraceHelp.EXTREMELY_DETAILED, "writeSessionTable\tSession table written to {0}, {1} records", tableFile, _sessionTable.Count);
			}
			catch (Exception eX)
			{
				MyTrace(TraceHelp.ERROR, "writeSessionTable\tException caught\t{0}", eX.ToString());
			}
		}

		private static void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.Collector, level, msg, vargs);
		}

		/// <summary>
		/// Sessions are matched by IP address. Returns true when the table changed, or the value of
		/// updated at the time an exception was caught. Snoop status affects only trace detail.
		/// </summary>
		private bool updateSessionTable(Session evx, ref bool goChangeProcessed)
		{
			bool updated = false;
			bool isSnoop = false;

			try
			{
				Session sTarget = null;

				if (evx.IpAddress == null)
				{
					MyTrace(TraceHelp.ERROR, "updateSessionTable\tBad event record received (no IP): {0}", evx.TraceData1());
					return false;
				}

				if (_dcaReg.AnySnoopsDefined)
				{
					isSnoop = _dcaReg.IsSnoopEnabled(evx.IpAddress);
				}

				sTarget = _sessionTable.FindBy_IPAddress(evx.IpAddress);
				if (sTarget == null)
				{
					MyTrace(TraceHelp.EXTREMELY_DETAILED, "updateSessionTable\tAdding new session {0}", isSnoop ? evx.FormatSE() : evx.TraceData1());

					// A new session gets its collector state and is queued as unallocated, so its
					// owner is set by the next allocation.
					evx.AppReference = new CollectorSessionState(evx);
					if (_sessionHistory.LogChanges(evx, SessionUpdater.UpdateType.Init_Add, null)) goChangeProcessed = true;

					_sessionTable.AddSession(evx);

					_sessionTable.DirtyFlag = true;
					_workAllocMgr.UnallocatedSessions.Add(evx);		// WorkAllocMgr will determine the correct owner
					updated = true;
				}
				else
				{
					string maskedUser = "";
					// The user is captured before the update so the history log receives the
					// previous user.
					string currUser = sTarget.FullUser;

					// _sessionUpdater is a single shared instance, so LogMessage and ChangeClass
					// are read straight after UpdateFrom, before the next event reuses it.
					updated = _sessionUpdater.Initialize(sTarget).UpdateFrom(evx);

					maskedUser = _sessionUpdater.LogMessage;
					SessionUpdater.UpdateType ucReason = _sessionUpdater.ChangeClass;

					if (updated)
					{
						_sessionTable.DirtyFlag = true;
						if (_sessionHistory.LogChanges(sTarget, ucReason, currUser)) goChangeProcessed = true;

						if (ucReason == SessionUpdater.UpdateType.Update_Denied)
						{
							if (!isSnoop)
							{
								MyTrace(TraceHelp.EXTREMELY_DETAILED, "updateSessionTable\t{0}", maskedUser);
							}
							else
							{
								MyTrace(TraceHelp.NORMAL, "updateSessionTable\tSNOOP:{0}\tState={1}\tEvent={2}", maskedUser, sTarget.FormatSE(), evx.FormatSE());
							}
						}
						else
						{
							if (!isSnoop)
							{
								MyTrace(TraceHelp.EXTREMELY_DETAILED, "updateSessionTable\t{0}\t{1}", maskedUser, evx.TraceData1());
							}
							else
							{
								MyTrace(TraceHelp.NORMAL, "updateSessionTable\tSNOOP:{0}\tState={1}\tEvent={2}", maskedUser, sTarget.FormatSE(), evx.FormatSE());
							}
						}
					}
					else
					{
						// A discarded Rule_137_Discard event is passed on by mail to the session's
						// slave host instead of changing the table.
						if (ucReason == SessionUpdater.UpdateType.Rule_137_Discard)
						{
							MyTrace(TraceHelp.DETAILED, "updateSessionTable\tUpdate event discarded under rule #137, sending update to Netscan\t{0}", sTarget.IpAddress);
							sendRule137_Mail(sTarget, evx);
						}
						else
						if (isSnoop)
						{
							MyTrace(TraceHelp.NORMAL, "updateSessionTable\tSNOOP: Update event discarded:{0}\tState={1}\tEvent={2}", maskedUser, sTarget.FormatSE(), evx.FormatSE());
						}
					}
				}
			}
			catch (Exception eX)
			{
				MyTrace(TraceHelp.ERROR, "updateSessionTable\tException processing event '{0}':\n{1}", evx.TraceData1(), eX.ToString());
			}

			return updated;
		}

		private void sendRule137_Mail(Session target, Session ev)
		{
			// Mail is sent only when the stored session carries an ISessionState.
			ISessionState state = target.AppReference as ISessionState;
			if (state != null)
			{
				QMailMsg mail = new QMailMsg();

				mail.AddRecipient("NetScan.SessionUpdates@" + state.SlaveHostMachine);
				mail.Subject = "Rule 137 update";
				mail.AddHeader("Type", "Rule137_update");
				mail.From = "SessionUpdater@" + Environment.MachineName;
				mail.ContentType = "text/tab-delimited";

				// This changes the stored session itself before it is formatted: an event
				// LastUpdate of 10:00 becomes 10:01 in both the mail and the table.
				target.LastUpdate = ev.LastUpdate.AddMinutes(1);
				mail.AppendBodyLine(target.FormatSE());

				QMail.Send(mail);
			}
		}

		// Reads the next event from the intake queue, else from stdin if open; null is no data now
		private Session readEvent()
		{
			// Queue records take priority; the stdin file is read only when the queue is empty.
			string hyperqStr = BaseRemoteQueue<CollectorIntakeQueue>.Dequeue();
			if (hyperqStr == null)
			{
				if (StdinFileOpen)
				{
					// One reader is kept for the file, so lines it buffered past the one read
					// are returned by later calls.
					if (_stdinReader == null)
						_stdinReader = new StreamReader(StdinFileStream, Encoding.Unicode);		// force unicode
					StreamReader sr = _stdinReader;

					if (!sr.EndOfStream)
					{
						string rec = sr.ReadLine();
						// A blank line returns null just as end of file does; a parse exception on
						// a stdin line is not caught here and reaches the main loop's handler.
						if (rec != null && rec.Length > 0)
						{					     
							return _sessionFormatter.ParseSession(rec);
						}
						else
						{
							return null;
						}
					}
					else
					{
						return null;
					}
				}
			}
			else
			{
				try
				{
					return _sessionFormatter.ParseSession(hyperqStr);
				}
				catch (Exception eX)
				{
					// A queue record that fails to parse is logged and dropped, and null is
					// returned.
					MyTrace(TraceHelp.ERROR, "readEvent\tCan't parse event '{0}'\t{1}", hyperqStr, eX.ToString());
				}
			}
		
			return null;
		}

		protected override bool OnCommandArgParse(CmdArgDef def, string param)
		{
			if (def.Switch == "ns")
			{
				// Any nonzero integer enables the option; Convert.ToInt32 throws on text that is
				// not a number.
				_enableNetscanAssign = (0 != Convert.ToInt32(param));
				return true;
			}
			else
				return base.OnCommandArgParse(def, param);
		}

		/// <summary>
		/// Runs on a thread pool thread. It counts down 120 seconds in 1-second waits and returns
		/// early if termination is signalled. It then sets GO in the registry, which the main loop
		/// picks up on its next pass.
		/// </summary>
		private void triggerDeferredGWA(object o)
		{
			int secs = GWA_DEFERRED_DELAY_SECS;
			MyTrace(TraceHelp.DETAILED, "triggerDeferredGWA\tDeferred Global Work Alloc has been signalled, GWA will execute in {0} seconds...", secs);
			while (secs-- > 0)
			{
				if (TerminateSignalWait(1000))
				{
					return;
				}
			}

			MyTrace(TraceHelp.DETAILED, "triggerDeferredGWA\tGlobal Work Alloc deferral completed.");
			_dcaReg.GlobalWorkAllocSignal = DCA_Registry.GWA_Type.GO;		// execute GWA normally
		}

		/// <summary>
		/// Exit codes: 1 when Initialize fails, 2 on an uncaught exception, otherwise the result of
		/// Main_imp.
		/// </summary>
		private static int Main(string[] args)
		{
			Collector_main main = new Collector_main();

			try
			{
				if (!main.Initialize(TraceHelp.ApplicationID.Collector, args, _argDefs))
				{
					return 1;		// exit code
				}
				return main.Main_imp();
			}
			catch (Exception eX)
			{
				MyTrace(TraceHelp.ERROR, "Main\tException caught\t{0}", eX.ToString());
				return 2;		// exit code
			}
		}

		/// <summary>
		/// Intervals are in milliseconds: 5 s for mail, 5 min for purge scans, 5 s for text writes
		/// and 60 s for binary saves. The idle logoff is 480 minutes (8 hours), the dead-machine
		/// limit 168 hours (7 days) and the allocation deferral 120 seconds.
		/// </summary>
		private const int QMAIL_CHECK_INTERVAL = 5000;
		private const int SESSION_PURGE_SCAN_INTERVAL = 300000;
		private const int SESSION_TABLE_WRITE_INTERVAL = 5000;
		private const int INTERNAL_SESSION_TABLE_WRITE_INTERVAL = 60000;
		private const double SESSION_MINS_IDLE_LOGOFF = 480;
		private const double SESSION_HOURS_DEAD_MACHINE = 168;
		private const int GWA_DEFERRED_DELAY_SECS = 120;

		private SessionFormatter _sessionFormatter = new SessionFormatter();
		/// <summary>
		/// Created on first use and kept so that lines it has buffered are not lost between calls.
		/// </summary>
		private StreamReader _stdinReader = null;
		/// <summary>
		/// Replaced by the table read from the spool directory when loadSessionTable finds one.
		/// </summary>
		private SessionTable _sessionTable = new SessionTable();


		private DcAgentEventWaitHandle _transmitGoSignal = null;
		private DcAgentEventWaitHandle _globalWorkAllocTrigger = null;
		private DcAgentEventWaitHandle _globalWorkAllocDoneSig = null;

		private SessionHistoryLog _sessionHistory = null;

		private int _lastSessionPurgeScan = 0;


		private WorkAllocManager _workAllocMgr = null;

		private WorkstationDiscovery _workstationDiscovery = null;

		private SessionUpdater _sessionUpdater = null;

		private QMailBox _intakeMailbox = null;
		private int _lastInternalSessionTableSave = 0;
		private int _lastIntakeMailCheck = 0;


		private bool   _enableNetscanAssign = true;
		private DCA_Registry _dcaReg = new DCA_Registry();

		/// <summary>
		/// Command-line switches registered through Initialize; "ns" is handled in
		/// OnCommandArgParse.
		/// </summary>
		private static CmdArgDef[] _argDefs = new CmdArgDef[]
		{
			new CmdArgDef("i",  "Input_file",      true, "Read events from input file, param filename"),
			new CmdArgDef("iu", "Unicode_input",   true, "Intake streams is Unicode (default is 1)"),
		};
	}
}
