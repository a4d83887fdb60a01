// Stands in for a Windows domain controller's Security log as Logscan reads it: writes logon
// events (672 ticket granted, 673 service ticket, 540 network logon) with the replacement
// strings a Windows Server 2003 DC records into the Security log of the named machine. Run it
// with MONO_EVENTLOG_TYPE=local:<folder>, the same setting Logscan runs with.
using System;
using System.Diagnostics;

namespace DcEventWriter
{
	class DcEventWriter
	{
		const string Usage =
			"DcEventWriter <dc> 672 <user> <domain> <service> <address>\n" +
			"DcEventWriter <dc> 673 <user> <domain> <service> <address>\n" +
			"DcEventWriter <dc> 540 <user> <domain> <workstation> <address> [authPackage] [logonType]\n" +
			"DcEventWriter <dc> <id> -raw [<string> ...]";

		static int Main(string[] args)
		{
			if (args.Length < 3 || (args[2] != "-raw" && args.Length < 6))
			{
				Console.Error.WriteLine(Usage);
				return 1;
			}
			string dc = args[0];
			long id = long.Parse(args[1]);
			string[] rs;

			if (args[2] == "-raw")
			{
				rs = new string[args.Length - 3];
				Array.Copy(args, 3, rs, 0, rs.Length);
			}
			else if (id == 672)
				// user, realm, user id, service, service id, ticket options, result code,
				// encryption type, pre-authentication type, client address, 3 certificate fields
				rs = new string[] { args[2], args[3], "-", args[4], "-", "0x40810010", "-", "0x17", "2", args[5], "", "", "" };
			else if (id == 673)
				// user, domain, service, service id, ticket options, encryption type, client
				// address, failure code, logon GUID, transited services
				rs = new string[] { args[2], args[3], args[4], "-", "0x40810000", "0x17", args[5], "-", Guid.NewGuid().ToString("B"), "-" };
			else if (id == 540)
				// user, domain, logon id, logon type, logon process, authentication package,
				// workstation, logon GUID, caller user, caller domain, caller logon id, caller
				// process id, transited services, source address, source port
				rs = new string[] { args[2], args[3], string.Format("(0x0,0x{0:X})", new Random().Next()),
					args.Length > 7 ? args[7] : "3", "NtLmSsp", args.Length > 6 ? args[6] : "NTLM", args[4],
					"-", "-", "-", "-", "-", "-", args[5], "0" };
			else
			{
				Console.Error.WriteLine(Usage);
				return 1;
			}

			// Account Logon (9) for the Kerberos ticket events, Logon/Logoff (2) for 540.
			short category = (short)(id == 540 ? 2 : (id == 672 || id == 673) ? 9 : 0);

			if (!EventLog.SourceExists("Security", dc))
				EventLog.CreateEventSource(new EventSourceCreationData("Security", "Security") { MachineName = dc });
			using (EventLog log = new EventLog("Security", dc, "Security"))
				log.WriteEvent(new EventInstance(id, category, EventLogEntryType.SuccessAudit), rs);

			Console.WriteLine("{0}\t{1}\t{2}", dc, id, string.Join("|", rs));
			return 0;
		}
	}
}
