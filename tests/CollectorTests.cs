using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Collector;
using LibDcAgent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test starts the built bin/8e6collector.exe with a temp base folder as working folder and
	/// ends it through its terminate event file (spool/events/8e6trm_Collector).
	/// </summary>
	public class CollectorTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		Process _proc;

		public void Dispose()
		{
			if (_proc != null && !_proc.HasExited) _proc.Kill();
			_base.Dispose();
		}

		static readonly DateTime T0 = TimeHelp.ParseDateZ(TimeHelp.FormatZ(DateTime.UtcNow.AddHours(-1)));

		static string SE(string ip, string user, bool login, DateTime t, string source)
		{
			return string.Join("\t", new string[] { "@!SE.1.13", ip, "WS-" + ip.Replace(".", ""), user == "" ? "" : "CORP", user, "!1",
				login ? "1" : "0", TimeHelp.FormatZ(t), TimeHelp.FormatZ(t), TimeHelp.FormatZ(t), source, "2", "70", "" });
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		void Start(params string[] lines)
		{
			string args = "";
			if (lines.Length > 0)
			{
				File.WriteAllLines(F("in.txt"), lines, Encoding.Unicode);
				args = " -i " + F("in.txt");
			}
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin/8e6collector.exe"));
			ProcessStartInfo psi = new ProcessStartInfo("mono", exe + args);
			psi.WorkingDirectory = _base.Path;
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			_proc = Process.Start(psi);
		}

		void Stop()
		{
			Directory.CreateDirectory(F("spool/events"));
			File.WriteAllText(F("spool/events/8e6trm_Collector"), "");
			if (!_proc.WaitForExit(20000)) _proc.Kill();
			File.Delete(F("spool/events/8e6trm_Collector"));
		}

		static string Read(string path)
		{
			try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { return ""; }
		}

		string Table() { return Read(F("spool/session_table.pend.txt")); }

		string Trace()
		{
			string[] logs = Directory.GetFiles(F("log"), "Collector_*.log");
			return logs.Length == 0 ? "" : Read(logs[0]);
		}

		static void WaitFor(Func<bool> cond)
		{
			for (int i = 0; i < 300 && !cond(); i++) Thread.Sleep(100);
			Assert.True(cond());
		}

		[Fact]
		public void IntakeFromFileMailAndQueueRefusesRecordWithoutIp()
		{
			QMailMsg mail = new QMailMsg();
			mail.AddRecipient("Collector.Intake@" + Environment.MachineName);
			mail.AppendBodyLine(SE("10.0.0.3", "carol", true, T0, "EventLog"));
			QMail.Send(mail);

			Start(SE("10.0.0.1", "alice", true, T0, "EventLog"), SE("", "nobody", true, T0, "EventLog"), SE("10.0.0.2", "bob", true, T0, "EventLog"));
			WaitFor(() => Table().Contains("10.0.0.1") && Table().Contains("10.0.0.2") && Table().Contains("10.0.0.3"));

			CollectorEventStream stream = new CollectorEventStream();
			stream.Initialize("127.0.0.1");
			stream.Send(SE("10.0.0.4", "dave", true, T0, "EventLog"));
			WaitFor(() => Table().Contains("10.0.0.4"));
			Stop();

			Assert.DoesNotContain("nobody", Table());
			Assert.Contains("Bad event record received (no IP)", Trace());
		}

		[Fact]
		public void TableIsReloadedOnTheNextStart()
		{
			Start(SE("10.0.0.1", "alice", true, T0, "EventLog"));
			WaitFor(() => Table().Contains("alice"));
			Stop();
			Assert.True(File.Exists(F("spool/session_table.internal.bin")));

			File.Delete(F("spool/session_table.pend.txt"));
			Start();
			Stop();	// the shutdown save writes the reloaded table
			Assert.Contains("alice", Table());
		}

		[Fact]
		public void LogonChangeAndLogoffGoToHistoryAndOlderEventIsDenied()
		{
			string ip = "10.0.0.5";
			Start(SE(ip, "", false, T0, "Discovery"),
				SE(ip, "alice", true, T0.AddMinutes(1), "EventLog"),
				SE(ip, "bob", true, T0.AddMinutes(2), "EventLog"),
				SE(ip, "", false, T0.AddMinutes(3), "EventLog"),
				SE(ip, "carol", true, T0.AddMinutes(2).AddSeconds(30), "EventLog"));
			string history = F("spool/user_history_" + DateTime.Today.ToString("yyyy-MM-dd") + ".txt");
			WaitFor(() => Read(history).Contains("Logout\tCORP\\bob") && Table().Contains(ip));
			Stop();

			string[] hist = Read(history).Trim().Replace("\r", "").Split('\n');
			Assert.Equal(4, hist.Length);
			Assert.EndsWith("Login\tCORP\\alice", hist[0]);
			Assert.EndsWith("Logout\tCORP\\alice", hist[1]);
			Assert.EndsWith("Login\tCORP\\bob", hist[2]);
			Assert.EndsWith("Logout\tCORP\\bob", hist[3]);
			Assert.DoesNotContain("carol", Table());
		}

		[Fact]
		public void GlobalWorkAllocationMailsEveryHostAndSetsDone()
		{
			string cfg = F("bin/dcagent.config");
			File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<slaves />", "<slaves><slave machineName=\"SLAVE1\" /></slaves>")
				.Replace("<sweHosts></sweHosts>", "<sweHosts>FS1</sweHosts>"));
			Directory.CreateDirectory(F("spool/events"));
			File.WriteAllText(F("spool/events/8e6workAllocTrig"), "");

			Start(SE("10.0.0.1", "alice", true, T0, "EventLog"));
			WaitFor(() => File.Exists(F("spool/events/8e6workAllocDone")));
			Stop();

			QMailMsgList local = new QMailBox("Monitor.WorkAssignment", false).GetMessages();
			Assert.Single(local);
			string[] outbound = Directory.GetFiles(F("mbox/__outbound__"), "*.qmsg");
			Assert.Single(outbound);
			QMailMsg remote = new QMailMsg();
			Assert.True(remote.Read(outbound[0]));
			Assert.Equal("Monitor.WorkAssignment@SLAVE1", remote.TargetRecipient);
			string all = local[0].Body + remote.Body;
			Assert.Contains("@!DC.1.3\tDC1", all);
			Assert.Contains("@!SW.1.1\tFS1", all);
			Assert.Contains("@!SE.1.13\t10.0.0.1", all);
			Assert.False(File.Exists(F("spool/events/8e6workAllocTrig")));
		}

		[Fact]
		public void DiscoveredMachineEntersTheTable()
		{
			QMailMsg mail = new QMailMsg();
			mail.AddRecipient("Collector.MachineDiscovery@" + Environment.MachineName);
			mail.AppendBodyLine("@!CC.1.2\tlocalhost\tx");
			QMail.Send(mail);

			// the mailbox is first polled once the pulse's elapsed time, counted from the machine's start, passes 60 s
			BaseFolder.WaitForUptime(60000);
			Start();
			WaitFor(() => Table().Contains("127.0.0.1\tLOCALHOST"));
			Stop();
			Assert.Contains("\tDiscovery\t", Table());
		}

		[Fact]
		public void SilentMachinesAreLoggedOffOrPurgedAndRule137MailsTheState()
		{
			SessionTable st = new SessionTable();
			foreach (string ip in new string[] { "10.0.0.8", "10.0.0.9" })
			{
				Session s = new SessionFormatter().ParseSession(SE(ip, "old", true, DateTime.UtcNow.AddHours(ip == "10.0.0.8" ? -9 : -200), "EventLog"));
				s.AppReference = new CollectorSessionState(s);
				st.AddSession(s);
			}
			st.SaveAll(F("spool/session_table.internal.bin"));

			string ip7 = "10.0.0.7";
			// the first purge scan comes once the time since the machine started passes the 5-minute scan interval
			BaseFolder.WaitForUptime(300000);
			// the blank line lets the loop allocate the new session to this host before the probe
			Start(SE(ip7, "alice", true, T0, "EventLog"), "", SE(ip7, "", false, T0.AddMinutes(1), "Probe_NWKSTA"));
			WaitFor(() => Trace().Contains("rule #137"));
			WaitFor(() => Table().Contains("10.0.0.8") && Table().Contains(ip7));
			Stop();

			string table = Table();
			Assert.Contains("10.0.0.8\tWS-10008\t\t\t\t0\t", table);
			Assert.Contains("\tAutoLogoff\t", table);
			Assert.DoesNotContain("10.0.0.9", table);
			Assert.Contains("alice", table);

			string rule137 = null;
			foreach (QMailMsg m in new QMailBox("NetScan.SessionUpdates", false).GetMessages())
				if (m.Subject == "Rule 137 update") rule137 = m.Body;
			Assert.Contains("\talice\t", rule137);
			Assert.Contains(TimeHelp.FormatZ(T0.AddMinutes(2)), rule137);
			// the allocation ran before any global one, with no state file to save into
			Assert.DoesNotContain("Exception in main loop", Trace());
		}

		[Fact]
		public void LowerQualityEventDoesNotOverturnALoggedInSession()
		{
			SessionFormatter fmt = new SessionFormatter();
			Session stored = fmt.ParseSession(SE("10.0.0.6", "alice", true, T0, "EventLog"));
			Session swe = fmt.ParseSession(SE("10.0.0.6", "bob", true, T0.AddMinutes(1), "SWE"));
			swe.Quality = Session.SWE_QUALITY;
			SessionUpdater updater = new SessionUpdater(SessionUpdater.UpdateContext.Collector, 300);

			Assert.False(updater.Initialize(stored).UpdateFrom(swe));
			Assert.Equal(SessionUpdater.UpdateType.Update_Denied, updater.ChangeClass);
			Assert.Equal("alice", stored.Username);

			stored.SetLogoff(Session.UpdateSourceType.EventLog);
			stored.LastUpdate = T0;
			Assert.True(updater.Initialize(stored).UpdateFrom(swe));
			Assert.Equal(SessionUpdater.UpdateType.Logon, updater.ChangeClass);
			Assert.Equal("bob", stored.Username);
		}

		[Fact]
		public void SessionsClonedFromOneTemplateKeepTheirOwnHost()
		{
			Session template = new Session();
			template.AppReference = new CollectorSessionState(template);
			Session a = (Session)template.Clone(), b = (Session)template.Clone();
			((ISessionState)a.AppReference).SlaveHostMachine = "HOST1";
			((ISessionState)b.AppReference).SlaveHostMachine = "HOST2";
			Assert.Equal("HOST1", ((ISessionState)a.AppReference).SlaveHostMachine);
		}
	}
}
