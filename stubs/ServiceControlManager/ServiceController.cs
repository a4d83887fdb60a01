// Stand-in for System.ServiceProcess.ServiceController, whose service control manager Mono does
// not have on Linux: the services installed in host\services.txt (ServiceTable.cs), run as they run
// here, under Mono's mono-service in the base folder (the current folder) with the lock file
// spool/<service>.lock. Status is Stopped unless the pid in the lock file lives; then StartPending
// until mono-service catches SIGTERM, which it does once the service's OnStart has returned, and
// Running from then on. Start starts `mono-service -l:spool/<service>.lock bin/<service>.exe` and
// waits until it runs; Stop, of a running service only, ends it (SIGTERM to that pid, on which
// mono-service calls OnStop) and waits until it has ended.
// svcmgr's stand-in restarts a service through this class.
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace ServiceControlManager
{
	public class ServiceController
	{
		string _name;

		public ServiceController(string name)
		{
			_name = name;
		}

		public static ServiceController[] GetServices()
		{
			return ServiceTable.Read().ConvertAll(delegate(string[] s) { return new ServiceController(s[0]); }).ToArray();
		}

		public string ServiceName { get { return _name; } }

		string lockFile { get { return "spool/" + _name + ".lock"; } }

		string pid
		{
			get
			{
				try { return File.ReadAllText(lockFile).Trim(); } catch (IOException) { return ""; }
			}
		}

		public ServiceControllerStatus Status
		{
			get
			{
				string p = pid;
				if (p == "" || !lives(p))
					return ServiceControllerStatus.Stopped;
				return catchesTerm(p) ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
			}
		}

		/// <summary>
		/// SIGTERM's bit (0x4000) in the process's mask of caught signals.
		/// </summary>
		static bool catchesTerm(string pid)
		{
			try
			{
				foreach (string line in File.ReadAllLines("/proc/" + pid + "/status"))
					if (line.StartsWith("SigCgt:"))
						return (Convert.ToUInt64(line.Substring(7).Trim(), 16) & 0x4000) != 0;
			}
			catch (IOException) { }
			return false;
		}

		/// <summary>
		/// False too for a process that has ended but is not yet reaped.
		/// </summary>
		static bool lives(string pid)
		{
			try
			{
				string stat = File.ReadAllText("/proc/" + pid + "/stat");
				return stat[stat.LastIndexOf(')') + 2] != 'Z';
			}
			catch (IOException) { return false; }
		}

		public void Refresh()
		{
			if (ServiceTable.Find(_name) == null)
				throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
		}

		public void Start()
		{
			if (Status != ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("An instance of the service is already running.");
			if (!File.Exists("bin/" + _name + ".exe"))
				throw new InvalidOperationException("Cannot start service " + _name + ": the system cannot find the file specified.");
			run("mono-service", "-l:" + lockFile + " bin/" + _name + ".exe");
			for (int i = 0; i < 60 && Status != ServiceControllerStatus.Running; i++)
				Thread.Sleep(500);
			if (Status != ServiceControllerStatus.Running)
				throw new InvalidOperationException("Cannot start service " + _name + ": it did not start.");
		}

		public void Stop()
		{
			string p = pid;
			ServiceControllerStatus status = Status;
			if (status == ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("The service has not been started.");
			if (status != ServiceControllerStatus.Running)
				throw new InvalidOperationException("Cannot stop service " + _name + ": the service cannot accept control messages at this time.");
			run("kill", p);
			for (int i = 0; i < 120 && lives(p); i++)
				Thread.Sleep(500);
			if (lives(p))
				throw new InvalidOperationException("Cannot stop service " + _name + ": it did not end.");
		}

		static void run(string file, string arguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
			psi.UseShellExecute = false;
			Process.Start(psi).WaitForExit();
		}
	}
}
