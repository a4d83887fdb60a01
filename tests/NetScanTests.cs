using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibDcAgent;
using LibRemote;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test starts the built bin/8e6netscan.exe with a temp base folder as working folder, the
	/// netapi32 stand-in reading the data file written here (NETAPI32_DATA), and ends it through its
	/// terminate event file (spool/events/8e6trm_NetScan). Probe results are read where the program
	/// also prints them, on its standard output; share-scan finds in an intake queue served here.
	/// </summary>
	public class NetScanTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		Process _proc;
		IntakeServer _intake;
		StringBuilder _received = new StringBuilder();
		StringBuilder _printed = new StringBuilder();

		const string Data = "host\t127.0.0.2\tWS02\nhost\t127.0.0.3\tWS03\nhost\t127.0.0.4\tWS04\nhost\t127.0.0.1\tFS1\n" +
			"user\tWS02\tEXAMPLE\talice\nuser\tWS03\tEXAMPLE\tbob\nuser\tWS04\tEXAMPLE\tWS04$\n" +
			"session\tFS1\tlocalhost\tcarol\t600\n";

		public void Dispose()
		{
			if (_proc != null && !_proc.HasExited) _proc.Kill();
			if (_intake != null) _intake.Dispose();
			_base.Dispose();
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		static string SE(string ip, string ws, string user)
		{
			Session s = new Session();
			s.IpAddress = ip;
			s.WorkstationName = ws;
			s.SetLogin(@"EXAMPLE\" + user, Session.UpdateSourceType.EventLog);
			return s.FormatSE();
		}

		static void Mail(string box, string type, params string[] lines)
		{
			QMailMsg mail = new QMailMsg();
			mail.AddRecipient(box + "@" + Environment.MachineName);
			mail.AddHeader("Type", type);
			foreach (string line in lines)
				mail.AppendBodyLine(line);
			QMail.Send(mail);
		}

		void Start(params string[] assignment)
		{
			if (assignment.Length > 0)
				Mail("Netscan.WorkAssignment", "GlobalWorkAssignment", assignment);
			File.WriteAllText(F("netapi32.dat"), Data);
			string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin/8e6netscan.exe"));
			ProcessStartInfo psi = new ProcessStartInfo("mono", exe);
			psi.WorkingDirectory = _base.Path;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["NETAPI32_DATA"] = F("netapi32.dat");
			_proc = Process.Start(psi);
			_proc.OutputDataReceived += delegate(object o, DataReceivedEventArgs e) { lock (_printed) _printed.AppendLine(e.Data); };
			_proc.BeginOutputReadLine();
		}

		void Stop()
		{
			Directory.CreateDirectory(F("spool/events"));
			File.WriteAllText(F("spool/events/8e6trm_NetScan"), "");
			Assert.True(_proc.WaitForExit(20000));
			Assert.Equal(0, _proc.ExitCode);
		}

		void StartIntake()
		{
			_intake = new IntakeServer();
		}

		// The sessions the collector received so far.
		Dictionary<string, Session> ReceivedSessions()
		{
			string rec;
			while ((rec = BaseRemoteQueue<CollectorIntakeQueue>.Dequeue()) != null)
				_received.AppendLine(rec);
			return Sessions(_received.ToString());
		}

		// The probe results sent so far.
		Dictionary<string, Session> Printed()
		{
			lock (_printed)
				return Sessions(_printed.ToString());
		}

		static Dictionary<string, Session> Sessions(string records)
		{
			Dictionary<string, Session> byIp = new Dictionary<string, Session>();
			foreach (string rec in records.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!rec.StartsWith("@!SE.")) continue;
				Session s = new SessionFormatter().ParseSession(rec);
				byIp[s.IpAddress] = s;
			}
			return byIp;
		}

		static void WaitFor(Func<bool> cond)
		{
			for (int i = 0; i < 300 && !cond(); i++) Thread.Sleep(100);
			Assert.True(cond());
		}

		// Sends one line to the probe service and returns its reply, up to the line holding 'last'.
		static string Ask(string line, string last)
		{
			NamedPipeStream pipe = null;
			for (int i = 0; pipe == null; i++)
			{
				try { pipe = new NamedPipeStream(@"\\.\pipe\8e6probeService", FileAccess.ReadWrite); }
				catch (Exception) { if (i == 30) throw; Thread.Sleep(500); }
			}
			StreamWriter w = new StreamWriter(pipe, Encoding.Unicode);
			StreamReader r = new StreamReader(pipe, Encoding.Unicode);
			w.WriteLine(line);
			w.Flush();
			StringBuilder reply = new StringBuilder();
			for (int i = 0; i < 200 && !reply.ToString().Contains(last); i++)
			{
				if (pipe.DataAvailable) reply.AppendLine(r.ReadLine()); else Thread.Sleep(50);
			}
			pipe.Close();
			return reply.ToString();
		}

		[Fact]
		public void ProbesSendVerifyChangeAndLogoffs()
		{
			Start(SE("127.0.0.2", "WS02", "alice"), SE("127.0.0.3", "WS03", "alice"), SE("127.0.0.4", "WS04", "dave"), SE("127.0.0.9", "WS09", "erin"));
			WaitFor(() => Printed().Count == 4);
			Stop();

			Dictionary<string, Session> got = Printed();
			Assert.True(got["127.0.0.2"].LoggedIn);
			Assert.Equal("alice", got["127.0.0.2"].Username);
			Assert.Equal(Session.UpdateSourceType.Probe_NWKSTA, got["127.0.0.2"].UpdateSource);
			Assert.Equal("bob", got["127.0.0.3"].Username);
			Assert.False(got["127.0.0.4"].LoggedIn);	// only the computer account is on
			Assert.False(got["127.0.0.9"].LoggedIn);	// unknown host: bad netpath, auto-logoff
		}

		[Fact]
		public void UnknownHostWithoutAutoLogoffKeepsUserAndGetsBadNetpathError()
		{
			string cfg = F("bin/dcagent.config");
			File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<auto_logoff_dead_machines>True", "<auto_logoff_dead_machines>False"));
			Start(SE("127.0.0.9", "WS09", "erin"));
			WaitFor(() => Printed().ContainsKey("127.0.0.9"));
			Stop();

			Session s = Printed()["127.0.0.9"];
			Assert.True(s.LoggedIn);
			Assert.Equal("erin", s.Username);
			Assert.Equal("E453", s.LastErrorCode);
		}

		[Fact]
		public void ShareScanBringsNewMachineToCollector()
		{
			// The scan runs once five minutes have passed since the (system) tick count began.
			BaseFolder.WaitForUptime(5 * 60 * 1000 + 2000);
			StartIntake();
			Start("@!SW.1.1\tFS1");
			WaitFor(() => ReceivedSessions().ContainsKey("127.0.0.1"));
			Stop();

			Session s = ReceivedSessions()["127.0.0.1"];
			Assert.Equal("localhost", s.WorkstationName);
			Assert.Equal("carol", s.Username);
			Assert.Equal(Session.UpdateSourceType.SWE, s.UpdateSource);
		}

		[Fact]
		public void ProbeServiceAnswersOverItsPipe()
		{
			Start(SE("127.0.0.3", "WS03", "alice"));
			Assert.StartsWith("200\tHello", Ask("Hello", "Hello"));
			Assert.Contains("DoNwkstaProbe", Ask("Help", "This page"));

			AdhocProbeClient client = new AdhocProbeClient();
			client.SessionItem.IpAddress = "127.0.0.3";
			StringBuilder text = new StringBuilder();
			bool? ok = null;
			client.ResultText += delegate(AdhocProbeClient c, string t) { text.AppendLine(t); };
			client.Completed += delegate(AdhocProbeClient c, bool success) { ok = success; };
			Func<bool> done = () => { Application.DoEvents(); return ok != null; };

			client.Execute(AdhocProbeClient.ProbeType.Nwksta);
			WaitFor(done);
			Assert.True(ok.Value);
			Assert.Equal("bob", client.SessionItem.Username);

			ok = null;
			client.Execute(AdhocProbeClient.ProbeType.WMI);	// Mono has no WMI
			WaitFor(done);
			Assert.False(ok.Value);
			Assert.Contains("401\tFail", text.ToString());
			client.Close();
			Stop();
		}

		[Fact]
		public void UpdateMailsAddAndReplaceSessions()
		{
			Start(SE("127.0.0.4", "WS04", "dave"));
			WaitFor(() => Printed().ContainsKey("127.0.0.4"));

			Mail("NetScan.SessionUpdates", "WorkAssignUpdate", SE("127.0.0.3", "WS03", "alice"));
			Mail("NetScan.SessionUpdates", "Rule137_update", SE("127.0.0.4", "WS04", "frank"));
			WaitFor(() => Printed().ContainsKey("127.0.0.3"));
			Assert.Equal("bob", Printed()["127.0.0.3"].Username);
			Assert.Contains(@"U:EXAMPLE\frank . IP:127.0.0.4", Ask("DoNwkstaProbe\t127.0.0.4", "Success"));
			Stop();
			Assert.Empty(Directory.GetFiles(F("mbox/NetScan.SessionUpdates")));
		}

		[Fact]
		public void TerminateSignalEndsTheProcess()
		{
			Start();
			Assert.StartsWith("200\tHello", Ask("Hello", "Hello"));
			Stop();
		}
	}
}
