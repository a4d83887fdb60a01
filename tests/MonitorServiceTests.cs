using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using LibDcAgent;
using ServiceController = ServiceControlManager.ServiceController;	// the stand-in: Mono has no service control manager
using Xunit;

namespace Tests
{
	/// <summary>
	/// The built bin/8e6dcagent.exe run as the 8e6dcagent service by mono-service in a temp base
	/// folder (lock file spool/8e6dcagent.lock), ended by SIGTERM to the pid in that file. The
	/// satellite runs as a test host of its own: a network namespace joined to this machine by a
	/// veth pair, its own host name, and an /etc/hosts naming this machine, which names it in its own
	/// /etc/hosts (needs root).
	/// </summary>
	public class MonitorServiceTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		string _sat;
		string _netns;

		public MonitorServiceTests()
		{
			Fill(_base.Path);
		}

		public void Dispose()
		{
			try
			{
				foreach (string dir in new string[] { _base.Path, _sat })
					if (dir != null) StopService(dir);
			}
			finally
			{
				if (_netns != null)
				{
					Run("ip", "netns del " + _netns);
					Directory.Delete("/etc/netns/" + _netns, true);
					File.WriteAllLines("/etc/hosts", Array.FindAll(File.ReadAllLines("/etc/hosts"), l => l != SatHost));
				}
				if (_sat != null) Directory.Delete(_sat, true);
				_base.Dispose();
			}
		}

		const string SatHost = "10.200.0.2 dcasat";

		static void Fill(string dir)
		{
			string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin");
			foreach (string d in new string[] { "bin", "log", "spool", "evlog/Application" })
				Directory.CreateDirectory(Path.Combine(dir, d));
			foreach (string f in Directory.GetFiles(built))
				if (Path.GetFileName(f) != "dcagent.config")
					File.Copy(f, Path.Combine(dir, "bin", Path.GetFileName(f)));
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		static int Run(string file, string args, string dir = null)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args);
			psi.UseShellExecute = false;
			if (dir != null)
			{
				psi.WorkingDirectory = dir;
				psi.EnvironmentVariables["MONO_IOMAP"] = "all";
				psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + dir + "/evlog";
			}
			Process p = Process.Start(psi);
			p.WaitForExit();
			return p.ExitCode;
		}

		static string Read(string path)
		{
			try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { return ""; }
		}

		static string Log(string dir)
		{
			string[] logs = Directory.GetFiles(Path.Combine(dir, "log"), "Monitor_*.log");
			return logs.Length == 0 ? "" : Read(logs[0]);
		}

		static void WaitFor(Func<bool> cond, int seconds)
		{
			for (int i = 0; i < seconds * 10 && !cond(); i++) Thread.Sleep(100);
			Assert.True(cond());
		}

		static string LockPid(string dir)
		{
			return Read(Path.Combine(dir, "spool/8e6dcagent.lock")).Trim();
		}

		static void StartService(string dir, string args)
		{
			Run("mono-service", "-l:spool/8e6dcagent.lock bin/8e6dcagent.exe " + args, dir);
			WaitFor(() => LockPid(dir) != "", 20);
		}

		static void StopService(string dir)
		{
			string pid = LockPid(dir);
			if (pid == "") return;
			// SIGTERM before the service runs (its OnStart has returned) ends it without its stop
			string cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = dir;
			try { WaitFor(() => new ServiceController("8e6dcagent").Status == ServiceControllerStatus.Running, 60); }
			finally { Environment.CurrentDirectory = cwd; }
			Run("kill", pid);
			WaitFor(() => LockPid(dir) == "" && !Directory.Exists("/proc/" + pid), 40);
		}

		[Fact]
		public void ServiceStartsTheMasterAndItsStopEndsTheChildren()
		{
			StartService(_base.Path, "-noscan -noxmit");
			WaitFor(() => Log(_base.Path).Contains("Started 8e6collector.exe"), 60);
			Assert.Contains("Monitor is starting in Service shell using account", Log(_base.Path));

			StopService(_base.Path);
			string log = Log(_base.Path);
			Assert.Contains("8e6collector.exe ended", log);
			Assert.Contains("All managed processes have been shut down", log);
		}

		[Fact]
		public void SatelliteRetriesUntilTheMasterAnswersThenSavesItsConfigAndStartsItsScanners()
		{
			string host = Environment.MachineName;
			File.WriteAllText(F("bin/dcagent.config"), Read(F("bin/dcagent.config")).Replace("<slaves />", "<slaves><slave machineName=\"dcasat\" /></slaves>"));
			_sat = Path.Combine(Path.GetTempPath(), "dca_" + Guid.NewGuid().ToString("N"));
			Fill(_sat);
			File.WriteAllText(Path.Combine(_sat, "bin/dcagent.config"), Read(F("bin/dcagent.config")).Replace("dataVersion=\"1\"", "dataVersion=\"0\"").Replace("<slaves><slave machineName=\"dcasat\" /></slaves>", "<slaves />"));

			// the test host: 10.200.0.2 named dcasat, reaching this machine at 10.200.0.1
			_netns = "dcas" + Guid.NewGuid().ToString("N").Substring(0, 6);
			Directory.CreateDirectory("/etc/netns/" + _netns);
			File.WriteAllText("/etc/netns/" + _netns + "/hosts", "127.0.0.1 localhost\n10.200.0.1 " + host + "\n" + SatHost + "\n");
			File.AppendAllText("/etc/hosts", SatHost + "\n");
			foreach (string cmd in new string[] { "netns add {0}", "link add {0}a type veth peer name {0}b", "link set {0}b netns {0}",
				"addr add 10.200.0.1/24 dev {0}a", "link set {0}a up", "-n {0} addr add 10.200.0.2/24 dev {0}b", "-n {0} link set {0}b up", "-n {0} link set lo up" })
				Assert.Equal(0, Run("ip", String.Format(cmd, _netns)));

			Run("ip", "netns exec " + _netns + " unshare --uts sh -c \"hostname dcasat && exec mono-service -l:spool/8e6dcagent.lock bin/8e6dcagent.exe\"", _sat);
			WaitFor(() => Log(_sat).Contains("STARTUP PENDING"), 30);
			Assert.Contains("Checking configuration version against primary " + host, Log(_sat));
			Assert.DoesNotContain("Starting this server", Log(_sat));

			StartService(_base.Path, "-noscan -noxmit");
			WaitFor(() => Log(_sat).Contains("Started 8e6logscan.exe") && Log(_sat).Contains("Started 8e6netscan.exe"), 90);
			Assert.Contains("Sending configuration v1.1 to dcasat", Log(_base.Path));
			Assert.Contains("Starting this server in SATELLITE mode, primary is " + host, Log(_sat));
			Assert.Contains("<slave machineName=\"dcasat\" />", Read(Path.Combine(_sat, "bin/dcagent.config")));

			// the master's work assignment leaves it for the satellite's scanners
			WaitFor(() => Log(_sat).Contains("New global work assignment received from WorkAllocManager@" + host), 90);
			foreach (string box in new string[] { "Logscan.WorkAssignment", "Netscan.WorkAssignment" })
			{
				QMailMsg m = new QMailMsg();
				Assert.True(m.Read(Directory.GetFiles(Path.Combine(_sat, "mbox", box), "*.qmsg")[0]));
				Assert.True(m.TestHeader("Type", "GlobalWorkAssignment", true));
			}
			Assert.Empty(Directory.GetFiles(F("mbox/__outbound__"), "*.qmsg"));
		}

		[Fact]
		public void TestModeTracesTheConfigTesterResults()
		{
			StartService(_base.Path, "-test");
			WaitFor(() => Log(_base.Path).Contains("Process launch test"), 60);
			string log = Log(_base.Path);
			Assert.Contains("mode is Test", log);
			Assert.Contains("Application event log access test passed", log);
			Assert.DoesNotContain("Started 8e6collector.exe", log);
			StopService(_base.Path);
		}

		[Fact]
		public void ReconfigAndRestartRestartsTheServiceThroughSvcmgr()
		{
			StartService(_base.Path, "-noscan -noxmit");
			string pid = LockPid(_base.Path);
			// the box is emptied when the Monitor first opens it
			WaitFor(() => Directory.Exists(F("mbox/Monitor.Reconfig")), 60);
			QMailMsg msg = new QMailMsg();
			msg.AddRecipient("Monitor.Reconfig@.");
			msg.Subject = "ReconfigAndRestart";
			msg.Body = Read(F("bin/dcagent.config")).Replace("dataVersion=\"1\"", "dataVersion=\"7\"");
			QMail.Send(msg);

			WaitFor(() => LockPid(_base.Path) != "" && LockPid(_base.Path) != pid, 60);
			Assert.Contains("dataVersion=\"7\"", Read(F("bin/dcagent.config")));
			WaitFor(() => Log(_base.Path).Contains("Loaded system configuration file v1.7"), 30);
			Assert.Contains("Service restart in progress", Log(_base.Path));
		}
	}
}
