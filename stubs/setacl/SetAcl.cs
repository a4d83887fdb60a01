// Stand-in for setacl.exe, the command-line ACL tool: "-on <object> -ot <type> -actn ace
// -ace n:<account>;p:<permission>" adds the entry to host\acl.txt (the access lists kept by the
// Win32Security stand-in), object "<type>:<object>". Exit code 0 on success, 1 on bad arguments.
using System;
using System.Collections.Generic;
using System.IO;

namespace SetAcl
{
	static class Program
	{
		static int Main(string[] args)
		{
			string obj = null, type = null, action = null, ace = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i].ToLower())
				{
					case "-on": obj = args[i + 1]; break;
					case "-ot": type = args[i + 1]; break;
					case "-actn": action = args[i + 1]; break;
					case "-ace": ace = args[i + 1]; break;
				}
			}
			if (obj == null || type == null || action != "ace" || ace == null)
			{
				Console.Error.WriteLine("usage: setacl -on <object> -ot <type> -actn ace -ace n:<account>;p:<permission>");
				return 1;
			}
			string account = null, permission = null;
			foreach (string part in ace.Split(';'))
			{
				if (part.StartsWith("n:")) account = part.Substring(2);
				else if (part.StartsWith("p:")) permission = part.Substring(2);
			}
			if (account == null || permission == null)
			{
				Console.Error.WriteLine("setacl: the ace needs n:<account> and p:<permission>");
				return 1;
			}

			Directory.CreateDirectory("host");
			string path = Path.Combine("host", "acl.txt");
			string line = String.Join("\t", new string[] { type + ":" + obj, account, permission, "" });
			List<string> lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
			if (!lines.Contains(line))
				lines.Add(line);
			File.WriteAllLines(path, lines.ToArray());
			Console.WriteLine("setacl: {0} granted {1} on {2}", account, permission, obj);
			return 0;
		}
	}
}
