using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibDcAgent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test runs the built bin/8e6console.exe (the Monitor) as master in a temp base folder
	/// holding a copy of base/bin, and ends it with Q or its terminate event file.
	/// </summary>
	public class MonitorTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		Process _proc;
		StringBuilder _out = new StringBuilder();

		public MonitorTests()
		{
			string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin");
			foreach (string f in Directory.GetFiles(built))
				if (Path.GetFileName(f) != "dcagent.config")
					File.Copy(f, F("bin/" + Path.GetFileName(f)));
			Directory.CreateDirectory(F("evlog/Application"));
			Directory.CreateDirectory(F("spool/events"));
		}

		public void Dispose()
		{
			if (_proc != null && !_proc.HasExited)
			{
				foreach (string app in new string[] { "Monitor", "Collector", "Logscan", "NetScan" })
					File.WriteAllText(F("spool/events/8e6trm_" + app), "");
				if (!_proc.WaitForExit(30000)) _proc.Kill();
				Thread.Sleep(2000);
			}
			_base.Dispose();
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		/// <summary>
		/// Starts the console in the temp base; with a terminal (script) when keys are to be typed.
		/// </summary>
		Process Start(string args, bool terminal)
		{
			string exe = F("bin/8e6console.exe") + " " + args;
			ProcessStartInfo psi = terminal ? new ProcessStartInfo("script", "-qfc \"mono " + exe + "\" /dev/null") : new ProcessStartInfo("mono", exe);
			psi.WorkingDirectory = _base.Path;
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + F("evlog");
			_proc = Process.Start(psi);
			_proc.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { lock (_out) _out.Append(e.Data); };
			_proc.BeginOutputReadLine();
			return _proc;
		}

		void Stop()
		{
			File.WriteAllText(F("spool/events/8e6trm_Monitor"), "");
			Assert.True(_proc.WaitForExit(40000));
		}

		static string Read(string path)
		{
			try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { return ""; }
		}

		string Log(string app)
		{
			string[] logs = Directory.GetFiles(F("log"), app + "_*.log");
			return logs.Length == 0 ? "" : Read(logs[0]);
		}

		static void WaitFor(Func<bool> cond, int seconds)
		{
			for (int i = 0; i < seconds * 10 && !cond(); i++) Thread.Sleep(100);
			Assert.True(cond());
		}

		static QMailMsg Mail(string to, string subject, string body)
		{
			QMailMsg msg = new QMailMsg();
			msg.AddRecipient(to);
			msg.Subject = subject;
			msg.Body = body;
			return msg;
		}

		static string SE(string ip, string user, DateTime t)
		{
			return string.Join("\t", new string[] { "@!SE.1.13", ip, "WS1", "EXAMPLE", user, "!1", "1",
				TimeHelp.FormatZ(t), TimeHelp.FormatZ(t), TimeHelp.FormatZ(t), "EventLog", "2", "70", "" });
		}

		[Fact]
		public void MasterRunsCollectorAllocationThenTheOthersAndQStopsAll()
		{
			Start("", true);
			WaitFor(() => Log("Monitor").Contains("Started 8e6netscan.exe") && Log("Monitor").Contains("DISABLED to IDLE"), 90);
			string log = Log("Monitor");
			Assert.True(log.IndexOf("New global work assignment received") < log.IndexOf("Started 8e6logscan.exe"));
			Assert.Contains("Global assignments", Log("Collector"));

			WaitFor(() => { lock (_out) return _out.ToString().Contains("hit Q to exit"); }, 10);
			// typed until it is read: Mono's console swallows input while it asks the terminal for its cursor
			for (int i = 0; i < 40 && !_proc.HasExited; i++)
			{
				_proc.StandardInput.Write("q");
				_proc.StandardInput.Flush();
				_proc.WaitForExit(1000);
			}
			Assert.True(_proc.WaitForExit(40000));
			log = Log("Monitor");
			Assert.Contains("All managed processes have been shut down", log);
			foreach (string exe in new string[] { "8e6collector.exe", "8e6logscan.exe", "8e6netscan.exe" })
				Assert.Contains(exe + " ended", log);
			Assert.Contains("Terminate requested", Read(F("spool/transmit.log")));
		}

		[Fact]
		public void GlobalWorkAssignmentIsPassedToTheScannersWhichRestart()
		{
			Start("-noxmit", false);
			WaitFor(() => Log("Monitor").Contains("Started 8e6netscan.exe") && Log("Monitor").Contains("Started 8e6logscan.exe"), 90);
			QMailMsg msg = Mail("Monitor.WorkAssignment@.", "relay test", "@!DC.1.3\tDC1");
			msg.AddHeader("Type", "GlobalWorkAssignment");
			QMail.Send(msg);

			WaitFor(() => Log("Monitor").Contains("Restarting Netscan process") && Log("Monitor").Contains("Restarting Logscan process"), 40);
			foreach (string box in new string[] { "Netscan.WorkAssignment", "Logscan.WorkAssignment" })
				Assert.Equal("relay test", new QMailBox(box, false).GetNewestMessage().Subject);
			Stop();
		}

		[Fact]
		public void SessionChangeFromTheCollectorIsSentByTheTransmitter()
		{
			Start("-noscan", false);
			WaitFor(() => Log("Monitor").Contains("DISABLED to IDLE"), 90);
			DateTime t = TimeHelp.ParseDateZ(TimeHelp.FormatZ(DateTime.UtcNow.AddMinutes(-10)));
			QMail.Send(Mail("Collector.Intake@.", "", SE("10.9.8.7", "alice", t) + "\n" + SE("10.9.8.7", "bob", t.AddMinutes(1))));

			// the stand-in writes the records, then GODONE
			WaitFor(() => Read(F("spool/appliance_127.0.0.1_8081.txt")).Contains("\tbob\t") && Read(F("spool/transmit.log")).Contains("GODONE"), 60);
			Assert.Contains("GODONE", Read(F("spool/transmit.log")));
			Stop();
		}

		[Fact]
		public void ErrorTraceOfTheCollectorIsMailedToTheAdministrator()
		{
			// a free port the config takes (it must fit an Int16)
			int port = 20025;
			for (; ; port++)
			{
				try { TcpListener l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); break; } catch (SocketException) { }
			}
			string cfg = Read(F("bin/dcagent.config")).Replace("port=\"25\" enabled=\"False\"", "port=\"" + port + "\" enabled=\"True\"");
			File.WriteAllText(F("bin/dcagent.config"), cfg);
			Process smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + F("maildir")) { UseShellExecute = false });
			try
			{
				// the collector reads this before it signals its work allocation done, so the alarm is
				// in Monitor.AlarmIntake when the Monitor's alarm generator first looks
				QMail.Send(Mail("Collector.Intake@.", "", "not a session record"));
				Start("-noscan -noxmit", false);

				WaitFor(() => Directory.Exists(F("maildir/new")) && Directory.GetFiles(F("maildir/new")).Length > 0, 90);
				string mail = Read(Directory.GetFiles(F("maildir/new"))[0]);
				Assert.Contains("To: admin@localhost", mail);
				Assert.Contains("Error notification from: Collector.AlarmReporter@", mail);
				Stop();
			}
			finally
			{
				smtp.Kill();
			}
		}

		[Fact]
		public void ProcessReportBecomesMachineStatusRow()
		{
			QMailMsg msg = Mail("Monitor.MetricsAggregator@.", "MetricsReport", "@!ME.1.2\t121\t123456789\n@!ME.1.2\t130\t17");
			msg.From = "Metrics.CollectorProcStats@" + Environment.MachineName;
			msg.Headers["NominalTimeUtc"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss Z");
			QMail.Send(msg);
			Start("-noscan -noxmit", false);

			string table = F("spool/machine_status_" + DateTime.Now.ToString("yyyy-MM-dd") + "." + Environment.MachineName + ".txt");
			WaitFor(() => Read(table).Contains("123456789"), 60);
			Assert.Contains("\t300", Read(table));
			Stop();
		}

		[Fact]
		public void LogCleanupRemovesFilesPastTheirAge()
		{
			Directory.CreateDirectory(F("spool/badEvents"));
			foreach (string f in new string[] { "spool/machine_status_old.txt", "spool/machine_status_new.txt", "log/old.log", "spool/badEvents/old.xml" })
				File.WriteAllText(F(f), "x");
			File.SetLastWriteTime(F("spool/machine_status_old.txt"), DateTime.Now.AddDays(-200));
			File.SetLastWriteTime(F("log/old.log"), DateTime.Now.AddDays(-50));
			File.SetLastWriteTime(F("spool/badEvents/old.xml"), DateTime.Now.AddDays(-11));
			Start("-noscan -noxmit", false);

			WaitFor(() => !File.Exists(F("spool/machine_status_old.txt")) && !File.Exists(F("log/old.log")) && !File.Exists(F("spool/badEvents/old.xml")), 60);
			Assert.True(File.Exists(F("spool/machine_status_new.txt")));
			Stop();
		}

		[Fact]
		public void ReconfigAndRestartMailReplacesTheConfiguration()
		{
			Start("-noscan -noxmit", false);
			// the box is emptied when the Monitor first opens it
			WaitFor(() => Directory.Exists(F("mbox/Monitor.Reconfig")), 60);
			string cfg = Read(F("bin/dcagent.config")).Replace("name=\"DCAgent\"", "name=\"Reconfigured\"");
			QMail.Send(Mail("Monitor.Reconfig@.", "ReconfigAndRestart", cfg));

			WaitFor(() => Read(F("bin/dcagent.config")).Contains("name=\"Reconfigured\""), 30);
			Assert.Contains("not running as a service", Log("Monitor"));
			Stop();
		}

		[Fact]
		public void MailForAnotherHostMakesTheRoundTripThroughTheQMailListener()
		{
			Start("/qm", false);
			WaitFor(() => Log("Monitor").Contains("QMailMessageQueue ready"), 60);
			QMail.Send(Mail("box@127.0.0.1", "round trip", "hello"));
			File.WriteAllText(F("spool/events/8e6qmailSendSignal"), "");

			WaitFor(() => Directory.Exists(F("mbox/box")) && new QMailBox("box", false).MessageAvailable, 40);
			Assert.Equal("round trip", new QMailBox("box", false).GetNewestMessage().Subject);
			Assert.Empty(Directory.GetFiles(F("mbox/__outbound__")));
			// a message without a Message-Id is refused
			string reply = Remote_aid.GetQmailMessageQueue("127.0.0.1").Enqueue("Mailfor\tbox@127.0.0.1\r\nTargetRecipient: box@127.0.0.1\r\n\r\nhello\r\n.");
			Assert.StartsWith("401\t", reply);
			_proc.Kill();
			_proc = null;
		}

		[Fact]
		public void SecondMonitorInTheSameBaseIsRefused()
		{
			Start("-noscan -noxmit", false);
			WaitFor(() => Log("Monitor").Contains("Started 8e6collector.exe"), 60);
			Process first = _proc;
			Process second = Start("-noscan -noxmit", false);
			Assert.True(second.WaitForExit(30000));
			Assert.Equal(0, second.ExitCode);
			_proc = first;
			Assert.False(first.HasExited);
			Stop();
		}

		[Fact]
		public void SatelliteOutsideTheTeamIsDeclinedItsConfiguration()
		{
			Start("-noscan -noxmit", false);
			WaitFor(() => Log("Monitor").Contains("Admin queue ready"), 60);
			string reply = Remote_aid.Monitor_GetConfig("127.0.0.1", "DCAgent", 1, 0, "1.0");
			Assert.StartsWith("402\t", reply);
			Stop();
		}
	}
}
