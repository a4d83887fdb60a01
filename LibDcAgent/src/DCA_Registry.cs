using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LibDcAgent
{
	/// <summary>
	/// The agent's values under HKLM\Software\8e6DCAgent: the global work allocation signal, the
	/// remoting ports, the appliance pass phrases, the snoop settings (subkey Snoop: one value a
	/// watched address, its SnoopModeFlag bits) and the service restart switch.
	/// </summary>
	public class DCA_Registry
	{
		public const string KeyPath = @"Software\8e6DCAgent";

		public enum GWA_Type { OFF, GO, DEFER }

		[Flags]
		public enum SnoopModeFlag { None = 0, WorkstationProbe = 1, ProbeBegEnd = 2 }

		public static string Read(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
			{
				object v = key == null ? null : key.GetValue(name);
				return v == null ? null : v.ToString();
			}
		}

		public static void Write(string name, string value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
			{
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value);
			}
		}

		public GWA_Type GlobalWorkAllocSignal
		{
			get
			{
				string v = Read("GlobalWorkAllocSignal");
				return v == null ? GWA_Type.OFF : (GWA_Type)Enum.Parse(typeof(GWA_Type), v, true);
			}
			set { Write("GlobalWorkAllocSignal", value.ToString()); }
		}

		public short RemoteQueuePort(string queueName, short defaultPort)
		{
			string v = Read(queueName + "_port");
			return v == null ? defaultPort : Convert.ToInt16(v);
		}

		public bool SuppressServiceRestartOnConfigChange
		{
			get { return Read("SuppressServiceRestartOnConfigChange") == "1"; }
		}

		public static bool IsXlsHandlerRegistered
		{
			get
			{
				using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(".xls"))
					return key != null;
			}
		}

		public Dictionary<string, SnoopModeFlag> SnoopModeItems
		{
			get
			{
				Dictionary<string, SnoopModeFlag> items = new Dictionary<string, SnoopModeFlag>();
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath + @"\Snoop"))
				{
					if (key != null)
						foreach (string ip in key.GetValueNames())
							items[ip] = (SnoopModeFlag)Convert.ToInt32(key.GetValue(ip));
				}
				return items;
			}
		}

		public bool AnySnoopsDefined { get { return SnoopModeItems.Count > 0; } }

		public bool IsSnoopEnabled(string ipAddress)
		{
			return SnoopModeItems.ContainsKey(ipAddress);
		}

		public bool IsSnoopFlagSet(string ipAddress, SnoopModeFlag flag)
		{
			SnoopModeFlag set;
			return SnoopModeItems.TryGetValue(ipAddress, out set) && (set & flag) != 0;
		}
	}
}
