// Part of the stand-ins for the local security authority, LogonUser and the service control
// manager: their state is kept in tab-separated text files in the folder host\ of the current
// (base) folder, one record a line.
using System;
using System.Collections.Generic;
using System.IO;

namespace LibCpp
{
	internal static class HostState
	{
		internal static string PathOf(string name)
		{
			Directory.CreateDirectory("host");
			return Path.Combine("host", name);
		}

		internal static List<string[]> Read(string name)
		{
			List<string[]> records = new List<string[]>();
			string path = PathOf(name);
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Trim().Length > 0)
						records.Add(line.Split('\t'));
			return records;
		}

		internal static void Write(string name, List<string[]> records)
		{
			List<string> lines = new List<string>();
			foreach (string[] r in records)
				lines.Add(String.Join("\t", r));
			File.WriteAllLines(PathOf(name), lines.ToArray());
		}

		/// <summary>
		/// The password of a DOMAIN\user account in host\accounts.txt ("DOMAIN\user TAB password"),
		/// or null when the account is not known. Account names compare without regard to case.
		/// </summary>
		internal static string PasswordOf(string account)
		{
			foreach (string[] r in Read("accounts.txt"))
				if (String.Compare(r[0], account, true) == 0)
					return r.Length > 1 ? r[1] : "";
			return null;
		}
	}
}
