// Stand-in for svcmgr.exe, the service control tool: `svcmgr "." "<service>" /RESTART` restarts the
// service as it runs here, under Mono's mono-service in the base folder (the current folder) with the
// lock file spool/<service>.lock: it ends the running one (SIGTERM to the pid in the lock file, on
// which mono-service calls OnStop), waits until mono-service has removed its lock file, and starts
// `mono-service -l:spool/<service>.lock bin/<service>.exe` again. Exit code 0 on success, 1 otherwise.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SvcMgr
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 3 || args[0] != "." || args[2].ToUpper() != "/RESTART")
			{
				Console.Error.WriteLine("usage: svcmgr \".\" <service> /RESTART");
				return 1;
			}
			string service = args[1];
			string lockFile = "spool/" + service + ".lock";

			if (File.Exists(lockFile))
			{
				string pid = File.ReadAllText(lockFile).Trim();
				Console.WriteLine("svcmgr: stopping {0} (pid {1})", service, pid);
				run("kill", pid);
				for (int i = 0; i < 120 && File.Exists(lockFile); i++)
					Thread.Sleep(500);
				if (File.Exists(lockFile))
				{
					Console.Error.WriteLine("svcmgr: {0} did not stop", service);
					return 1;
				}
			}
			Console.WriteLine("svcmgr: starting {0}", service);
			return run("mono-service", "-l:" + lockFile + " bin/" + service + ".exe");
		}

		static int run(string file, string arguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
			psi.UseShellExecute = false;
			Process p = Process.Start(psi);
			p.WaitForExit();
			return p.ExitCode;
		}
	}
}
