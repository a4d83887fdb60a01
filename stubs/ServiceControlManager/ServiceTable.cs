// Part of the stand-in for the Windows service control manager: its table of installed services,
// kept in host\services.txt of the current (base) folder, one service a line
// ("name TAB logon account"); whether it runs is the lock file's (ServiceController.cs). Whoever
// installs a service (here: by hand, see the README) adds its line.
using System;
using System.Collections.Generic;
using System.IO;

namespace ServiceControlManager
{
	internal static class ServiceTable
	{
		static string path
		{
			get
			{
				Directory.CreateDirectory("host");
				return Path.Combine("host", "services.txt");
			}
		}

		internal static List<string[]> Read()
		{
			List<string[]> services = new List<string[]>();
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Trim().Length > 0)
					{
						string[] f = line.Split('\t');
						services.Add(new string[] { f[0], f.Length > 1 ? f[1] : "LocalSystem" });
					}
			return services;
		}

		/// <summary>
		/// The line of the named service, or null when it is not installed.
		/// </summary>
		internal static string[] Find(string name)
		{
			foreach (string[] s in Read())
				if (String.Compare(s[0], name, true) == 0)
					return s;
			return null;
		}

		/// <summary>
		/// Sets one field (1 logon account) of an installed service; false when it is not
		/// installed.
		/// </summary>
		internal static bool Set(string name, int field, string value)
		{
			List<string[]> services = Read();
			foreach (string[] s in services)
				if (String.Compare(s[0], name, true) == 0)
				{
					s[field] = value;
					List<string> lines = new List<string>();
					foreach (string[] x in services)
						lines.Add(String.Join("\t", x));
					File.WriteAllLines(path, lines.ToArray());
					return true;
				}
			return false;
		}
	}
}
