/*
 * Holds the network probing settings: two probe switches, the shortest probe interval in minutes,
 * whether dead machines are logged off automatically, and a host string. The constructor sets the
 * defaults. load reads the settings from named child elements, save writes them back into the same
 * elements, and Clone copies every field.
 */
using System;
using System.Xml;

namespace LibDcAgent
{
	public class NetscanConfig : ICloneable
	{
		/// <summary>
		/// Lower bound that the MinProbeIntervalMinutes setter clamps to.
		/// </summary>
		public const int PROBE_INTERVAL_MINIMUM_LIMIT = 2;

		bool _enableWmiProbes;
		bool _enableNwkstaProbes;
		int _minProbeIntervalMinutes;

		bool _autoLogoffDeadMachines = true;

		string _sweHosts;

		public bool EnableWmiProbes
		{
			get { return _enableWmiProbes; }
			set { _enableWmiProbes = value; }
		}

		public bool EnableNwkstaProbes
		{
			get { return _enableNwkstaProbes; }
			set { _enableNwkstaProbes = value; }
		}

		public int MinProbeIntervalMinutes
		{
			get { return _minProbeIntervalMinutes; }
			// Values below the limit are raised to it, so 0 or 1 becomes 2; larger values are kept
			// as given.
			set 
			{ 
				// minimum value
				if (value < PROBE_INTERVAL_MINIMUM_LIMIT)
					value = PROBE_INTERVAL_MINIMUM_LIMIT;

				_minProbeIntervalMinutes = value; 
			}
		}

		public bool AutoLogoffDeadMachines
		{
			get { return _autoLogoffDeadMachines; }
			set { _autoLogoffDeadMachines = value; }
		}

		public string SweHosts
		{
			get { return _sweHosts; }
			set { _sweHosts = value; }
		}

		internal void load(XmlElement myNode)
		{
			// note ALL are required and MUST be present
			_enableWmiProbes = Convert.ToBoolean(myNode.SelectSingleNode("enable_wmi_probes").InnerText);
			_enableNwkstaProbes = Convert.ToBoolean(myNode.SelectSingleNode("enable_nwksta_probes").InnerText);
			// Goes through the property rather than the field, so a stored value below the limit
			// is clamped while loading.
			MinProbeIntervalMinutes = Convert.ToInt32(myNode.SelectSingleNode("min_probe_interval_minutes").InnerText);
			_sweHosts = myNode.SelectSingleNode("sweHosts").InnerText;

			// This child is optional; when it is absent the setting falls back to true.
			XmlNode xn = myNode.SelectSingleNode("auto_logoff_dead_machines");
			if (xn != null)
			{
				_autoLogoffDeadMachines = Convert.ToBoolean(xn.InnerText);
			}
			else
				_autoLogoffDeadMachines = true;
		}

		internal void save(XmlElement myNode)
		{
			myNode.SelectSingleNode("enable_wmi_probes").InnerText = _enableWmiProbes.ToString();
			myNode.SelectSingleNode("enable_nwksta_probes").InnerText = _enableNwkstaProbes.ToString();
			myNode.SelectSingleNode("min_probe_interval_minutes").InnerText = _minProbeIntervalMinutes.ToString();
			myNode.SelectSingleNode("sweHosts").InnerText = _sweHosts;

			// Creates the optional child when it is missing, so a file loaded without it gains it
			// on the next save; the other four children must already exist.
			XmlNode xn = myNode.SelectSingleNode("auto_logoff_dead_machines");
			if (xn == null)
			{
				xn = myNode.OwnerDocument.CreateElement("auto_logoff_dead_machines");
				myNode.AppendChild(xn);
			}
			xn.InnerText = _autoLogoffDeadMachines.ToString();
			
		}


		public NetscanConfig()
		{
			_enableNwkstaProbes = true;
			_enableWmiProbes = true;
			_minProbeIntervalMinutes = 5;
			_autoLogoffDeadMachines = true;

			_sweHosts = "";
		}

		#region ICloneable Members

		public object Clone()
		{
			NetscanConfig newObj = new NetscanConfig();
			newObj._enableNwkstaProbes = _enableNwkstaProbes;
			newObj._enableWmiProbes = _enableWmiProbes;
			newObj._minProbeIntervalMinutes = _minProbeIntervalMinutes;
			newObj._sweHosts = _sweHosts;
			newObj._autoLogoffDeadMachines = _autoLogoffDeadMachines;
			return newObj;
		}

		#endregion
	}
}
