// Stand-in for LibCpp.Security, the native helper that grants account rights through the local
// security authority (LsaAddAccountRights). Rights are kept in host\rights.txt
// ("DOMAIN\user TAB right"); the account must be listed in host\accounts.txt.
using System;
using System.Collections.Generic;

namespace LibCpp
{
	public class Security
	{
		public void AddPrivilegeToAccount(string account, string privilege, string systemName)
		{
			if (HostState.PasswordOf(account) == null)
				throw new Exception("No mapping between account names and security IDs was done: " + account);
			List<string[]> rights = HostState.Read("rights.txt");
			foreach (string[] r in rights)
				if (String.Compare(r[0], account, true) == 0 && r[1] == privilege)
					return;
			rights.Add(new string[] { account, privilege });
			HostState.Write("rights.txt", rights);
		}

		internal static bool HasRight(string account, string privilege)
		{
			foreach (string[] r in HostState.Read("rights.txt"))
				if (String.Compare(r[0], account, true) == 0 && r[1] == privilege)
					return true;
			return false;
		}
	}
}
