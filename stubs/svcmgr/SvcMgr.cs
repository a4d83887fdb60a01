// Stand-in for svcmgr.exe, the service control tool: `svcmgr "." "<service>" /RESTART` restarts the
// service as it runs here, under Mono's mono-service in the base folder (the current folder), through
// the service control manager's stand-in (stubs/ServiceControlManager, built in): it stops the running
// one and starts `mono-service -l:spool/<service>.lock bin/<service>.exe` again. Exit code 0 on
// success, 1 otherwise.
using System;
using System.ServiceProcess;
using ServiceController = ServiceControlManager.ServiceController;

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
			ServiceController service = new ServiceController(args[1]);
			try
			{
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					Console.WriteLine("svcmgr: stopping {0}", args[1]);
					service.Stop();
				}
				Console.WriteLine("svcmgr: starting {0}", args[1]);
				service.Start();
				return 0;
			}
			catch (InvalidOperationException ex)
			{
				Console.Error.WriteLine("svcmgr: {0}", ex.Message);
				return 1;
			}
		}
	}
}
