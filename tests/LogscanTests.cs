using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LibDcAgent;
using LibRemote;
using Xunit;

namespace Tests
{
	/// <summary>
	/// 8e6logscan.exe from base/bin against a DC Security log written by stubs/DcEventWriter (Mono's
	/// local event log), sending to an intake queue served here. The child reads its intake port
	/// from a registry of its own (MONO_REGISTRY_PATH), so a collector running elsewhere on this
	/// machine is not disturbed.
	/// </summary>
	public class LogscanTests : IDisposable
	{
		const short Port = 18203;
		static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "base", "bin"));
		BaseFolder _base = new BaseFolder();
		List<Process> _started = new List<Process>();
		Dictionary<string, Session> _got = new Dictionary<string, Session>();
		IntakeServer _intake = new IntakeServer(Port);

		public LogscanTests()
		{
			string reg = Path.Combine(_base.Path, "registry", "LocalMachine", "software", "8e6dcagent");
			Directory.CreateDirectory(reg);
			File.WriteAllText(Path.Combine(reg, "values.xml"),
				"<values>\n<value name=\"solviLiaIntake_port\"\ntype=\"string\">" + Port + "</value>\n</values>\n");
		}

		public void Dispose()
		{
			foreach (Process p in _started)
				if (!p.HasExited) p.Kill();
			_intake.Dispose();
			_base.Dispose();
		}

		Process mono(string exe, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + args);
			psi.UseShellExecute = false;
			psi.WorkingDirectory = _base.Path;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_base.Path, "evlog");
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_base.Path, "registry");
			Process p = Process.Start(psi);
			_started.Add(p);
			return p;
		}

		void dcEvent(string args)
		{
			Process p = mono("DcEventWriter.exe", args);
			Assert.True(p.WaitForExit(30000));
			Assert.Equal(0, p.ExitCode);
		}

		void terminate(Process logscan)
		{
			// the terminate signal 8e6trm_Logscan, as DcAgentEventWaitHandle keeps it across processes
			File.WriteAllText(Path.Combine(_base.Path, "spool", "events", "8e6trm_Logscan"), "");
			Assert.True(logscan.WaitForExit(30000), "logscan did not end on the terminate signal");
			Assert.Equal(0, logscan.ExitCode);
		}

		/// <summary>
		/// Takes the sessions that arrived at the intake queue into _got, waiting (up to 40 s) until
		/// there is one for each user named.
		/// </summary>
		Dictionary<string, Session> receive(params string[] users)
		{
			DateTime end = DateTime.Now.AddSeconds(40);
			string rec;
			while ((rec = BaseRemoteQueue<CollectorIntakeQueue>.Dequeue()) != null || (DateTime.Now < end && !Array.TrueForAll(users, _got.ContainsKey)))
			{
				if (rec == null) { Thread.Sleep(200); continue; }
				Session s = new SessionFormatter().ParseSession(rec);
				_got[s.Username] = s;
			}
			return _got;
		}

		static string hostAddress()
		{
			foreach (IPAddress a in Dns.GetHostAddresses(Environment.MachineName))
				if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
					return a.ToString();
			throw new Exception("this machine's name resolves to no address but the loopback");
		}

		string Spool(string name) { return Path.Combine(_base.Path, "spool", name); }

		[Fact]
		public void ScanSendsLogonsToCollectorAndKeepsUnparsableEvents()
		{
			dcEvent("DC1 673 alice EXAMPLE " + Environment.MachineName + "$ " + hostAddress());
			dcEvent("DC1 672 -raw broken");
			Process p = mono("8e6logscan.exe", "-s DC1");

			Session s = receive("alice")["alice"];
			Assert.Equal("EXAMPLE", s.Domain);
			Assert.Equal(hostAddress(), s.IpAddress);
			Assert.Single(Directory.GetFiles(Spool("badEvents")));
			terminate(p);
		}

		[Fact]
		public void RestartDoesNotResendEventsBeforeTheCutoff()
		{
			string ws = Environment.MachineName + "$ " + hostAddress();
			dcEvent("DC1 673 alice EXAMPLE " + ws);
			Thread.Sleep(1100);
			dcEvent("DC1 673 bob EXAMPLE " + ws);
			Process p = mono("8e6logscan.exe", "-s DC1");
			Assert.Equal(2, receive("alice", "bob").Count);
			terminate(p);
			Assert.True(File.Exists(Spool("logscan_state.DC1.txt")));

			Thread.Sleep(1100);
			dcEvent("DC1 673 carol EXAMPLE " + ws);
			_got.Clear();
			p = mono("8e6logscan.exe", "-s DC1");
			Assert.Contains("carol", receive("carol").Keys);
			Thread.Sleep(1000);
			Assert.DoesNotContain("alice", receive().Keys);
			terminate(p);
		}

		[Fact]
		public void SessionsWithoutWorkstationAreResolvedOrDropped()
		{
			string ip = hostAddress();
			dcEvent("DC1 673 alice EXAMPLE " + Environment.MachineName + "$ " + ip);   // forward: the name has this address
			dcEvent("DC1 672 bob EXAMPLE krbtgt " + ip);                               // reverse lookup of the address
			dcEvent("DC1 673 carol EXAMPLE localhost$ " + ip);                         // localhost is not at this address
			Process p = mono("8e6logscan.exe", "-s DC1");

			Dictionary<string, Session> got = receive("alice", "bob");
			Assert.Equal(Environment.MachineName, got["alice"].WorkstationName);
			Assert.Equal(DCHelp.LogonEventType.RDNS_DERIVED, got["bob"].LoginType);
			Assert.False(string.IsNullOrEmpty(got["bob"].WorkstationName));
			Thread.Sleep(2000);
			Assert.DoesNotContain("carol", receive().Keys);
			terminate(p);
		}

		[Fact]
		public void ChaffCatcherMailsMachineAccountsAndAddresses()
		{
			string ip = hostAddress();
			dcEvent("DC1 673 WKS7$ EXAMPLE krbtgt " + ip);
			dcEvent("DC1 540 dave EXAMPLE WKS8 " + ip);     // an NTLM logon is a session
			dcEvent("DC1 672 erin EXAMPLE \"\" " + ip);    // a ticket without service name is chaff
			dcEvent("DC1 673 alice EXAMPLE " + Environment.MachineName + "$ " + ip);
			// the discovery mail can't be filed until the first send (90 s after the start) has failed
			string box = Path.Combine(_base.Path, "mbox", "Collector.MachineDiscovery");
			File.WriteAllText(box, "");
			Process p = mono("8e6logscan.exe", "-s DC1 -ntlm 1");
			Assert.Equal("WKS8", receive("alice", "dave")["dave"].WorkstationName);
			string log = Path.Combine(_base.Path, "log", "Logscan_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			for (int i = 0; i < 150 && !File.ReadAllText(log).Contains("sendNetscanDelta"); i++) Thread.Sleep(1000);
			File.Delete(box);
			terminate(p);

			QMailMsgList mail = new QMailBox("Collector.MachineDiscovery", false).GetMessages();
			Assert.Single(mail);
			Assert.Contains("@!CC.1.2\tWKS7\t", mail[0].Body);
			Assert.Contains("@!CC.1.2\t" + ip + "\t", mail[0].Body);
		}

		[Fact]
		public void GlobalWorkAssignmentPicksTheDCs()
		{
			QMailMsg msg = new QMailMsg();
			msg.AddHeader("Type", "GlobalWorkAssignment");
			msg.AppendBodyLine("@!DC.1.3\tDC9\tEXAMPLE.LOCAL\tEXAMPLE");
			QMail.Send(msg, "Logscan.WorkAssignment@.");
			dcEvent("DC9 673 alice EXAMPLE " + Environment.MachineName + "$ " + hostAddress());
			Process p = mono("8e6logscan.exe", "");

			Assert.Contains("alice", receive("alice").Keys);
			terminate(p);
			Assert.True(File.Exists(Spool("logscan_state.DC9.txt")));
		}

		[Fact]
		public void TerminateSignalEndsTheProcess()
		{
			Process p = mono("8e6logscan.exe", "-s DC1");
			Thread.Sleep(3000);
			Assert.False(p.HasExited);
			terminate(p);
		}
	}
}
