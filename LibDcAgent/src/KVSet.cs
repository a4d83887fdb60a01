using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LibDcAgent
{
	/// <summary>
	/// Keys and values kept in a text file, one "key=value" a line.
	/// </summary>
	public class KVSet : Dictionary<string, string>
	{
		string _path;

		/// <summary>
		/// keys and defaults (either may be null) give the values before any Load.
		/// </summary>
		public KVSet(string path, string[] keys, string[] defaults)
		{
			_path = path;
			if (keys != null)
				for (int i = 0; i < keys.Length; i++)
					this[keys[i]] = defaults != null ? defaults[i] : null;
		}

		public string this[string key, string defaultValue]
		{
			get { string v; return TryGetValue(key, out v) && v != null ? v : defaultValue; }
		}

		public DateTime this[string key, DateTime defaultValue]
		{
			get { string v; DateTime t; return TryGetValue(key, out v) && DateTime.TryParse(v, out t) ? t : defaultValue; }
		}

		/// <summary>
		/// False when the file is not there or can't be read.
		/// </summary>
		public bool Load()
		{
			try
			{
				foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
				{
					int eq = line.IndexOf('=');
					if (eq > 0)
						this[line.Substring(0, eq)] = line.Substring(eq + 1);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Save()
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, string> kv in this)
				sb.AppendFormat("{0}={1}\r\n", kv.Key, kv.Value);
			File.WriteAllText(_path, sb.ToString(), Encoding.UTF8);
		}
	}
}
