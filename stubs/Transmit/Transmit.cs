// Stand-in for 8e6transmit.exe, the transmitter that hands the session table to the filtering
// appliance, and for the appliance itself. It speaks the command line and the stdin/stdout
// protocol that TransmitProcessMonitor (Monitor) uses, and instead of connecting to the
// appliance at RA[address:port] it appends the records it would send to
// <folder of LT>\appliance_<address>_<port>.txt.
//
// Command line and stdin commands (several may share a line):
//   IS[file]  committed-state file, rewritten after each transmission (UTF-16)
//   IL[file]  load the committed state from file
//   LD[n]     log detail level       LT[file]  log file
//   RA[address:port]  appliance     UP[passphrase]
//   GO[file ] send the records of the pending table that the committed state lacks
//   TM[]      end
// Stdout (UTF-16) lines: level TAB appId TAB time TAB channel TAB message; channel TRANSMIT
// carries the status words GOOPEN, GOCLOSE, CONNECT TAB SUCCESS, AUTHENTICATED, TRANSMIT,
// DISCONNECT, GODONE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Transmit
{
	class Transmit_main
	{
		static string _statePath;
		static string _logPath;
		static string _appliance = "";
		static int _logLevel = 2;
		static HashSet<string> _committed = new HashSet<string>();
		static StreamWriter _out;

		static int Main(string[] args)
		{
			_out = new StreamWriter(Console.OpenStandardOutput(), new UnicodeEncoding(false, false));
			_out.AutoFlush = true;
			if (!run(String.Join(" ", args)))
				return 0;
			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				if (!run(line.Trim('\uFEFF')))
					return 0;
			}
			return 0;
		}

		/// <summary>
		/// Carries out the commands of one line; false after TM.
		/// </summary>
		static bool run(string line)
		{
			foreach (Match m in Regex.Matches(line, @"([A-Z]{2})\[([^\]]*)\]"))
			{
				string arg = m.Groups[2].Value.Trim();
				try
				{
					switch (m.Groups[1].Value)
					{
						case "IS": _statePath = arg; break;
						case "IL": load(arg); break;
						case "LD": _logLevel = Convert.ToInt32(arg); break;
						case "LT": _logPath = arg; break;
						case "RA": _appliance = arg; break;
						case "UP": break;
						case "GO": go(arg); break;
						case "TM": log(2, "General", "Terminate requested"); return false;
						default: log(1, "General", "Unknown command " + m.Value); break;
					}
				}
				catch (Exception e)
				{
					log(1, "General", m.Groups[1].Value + " failed: " + e.Message);
				}
			}
			return true;
		}

		static void load(string path)
		{
			_committed = new HashSet<string>(File.ReadAllLines(path));
			log(3, "General", String.Format("{0} committed records loaded from {1}", _committed.Count, path));
		}

		static void go(string pendPath)
		{
			status("GOOPEN\t" + pendPath);
			string[] records = File.ReadAllLines(pendPath);
			List<string> send = new List<string>();
			foreach (string r in records)
				if (r.Length > 0 && !_committed.Contains(r))
					send.Add(r);
			status("GOCLOSE\t" + records.Length);

			status("CONNECT\tSUCCESS\t" + _appliance);
			status("AUTHENTICATED");
			string outPath = folderOf(_logPath) + "appliance_" + _appliance.Replace(':', '_') + ".txt";
			using (StreamWriter w = new StreamWriter(outPath, true, new UTF8Encoding(false)))
				foreach (string r in send)
					w.WriteLine(r);
			status("TRANSMIT\t" + send.Count);
			status("DISCONNECT");

			_committed = new HashSet<string>(records);
			if (_statePath != null)
				File.WriteAllLines(_statePath, records, Encoding.Unicode);
			status("GODONE\t" + send.Count);
		}

		static string folderOf(string path)
		{
			return path == null ? "" : path.Substring(0, path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
		}

		static void status(string msg)
		{
			log(3, "TRANSMIT", msg);
		}

		static void log(int level, string channel, string msg)
		{
			string line = String.Format("{0}\t5\t{1:HH:mm:ss.fff}\t{2}\t{3}", level, DateTime.Now, channel, msg);
			_out.WriteLine(line);
			if (_logPath != null && level <= _logLevel)
				File.AppendAllText(_logPath, line + "\r\n");
		}
	}
}
