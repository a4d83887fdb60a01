/*
 * Holds one machine's settings: its name, a list of IP filters and a list of assigned server
 * names. Load and Save map these to a machineName attribute plus ipFilter and assignedServer child
 * elements. Clone deep-copies the filters and copies the strings into new lists.
 * SetAssignedServers refills the server list from a space-separated string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml;

namespace LibDcAgent
{
	public class SlaveConfig: ICloneable
	{
		List<IpFilter> _filters;
		StringCollection _assignedServers;
		string _machineName;

		public List<IpFilter> IpFilters
		{
			get { return _filters; }
			set { _filters = value; }
		}

		public StringCollection AssignedServers
		{
			get { return _assignedServers; }
			set { _assignedServers = value; }
		}

		public string MachineName
		{
			get { return _machineName; }
			set { _machineName = value; }
		}

		/// <summary>
		/// Replaces the lists in place, so existing references to IpFilters and AssignedServers
		/// see the loaded data. A missing machineName attribute throws.
		/// </summary>
		public void Load(XmlElement el)
		{
			_filters.Clear();
			_assignedServers.Clear();

			_machineName = el.Attributes["machineName"].Value;

			XmlNodeList nl = el.SelectNodes("ipFilter");

			foreach (XmlElement eachFilterNode in nl)
			{
				IpFilter filt = new IpFilter();
				filt.Load(eachFilterNode);
				_filters.Add(filt);
			}

			nl = el.SelectNodes("assignedServer");
			foreach (XmlElement eachAssignment in nl)
			{
				_assignedServers.Add(eachAssignment.InnerText);
			}
		}

		/// <summary>
		/// Appends children to whatever el already holds; use an empty element to get exactly one
		/// entry per filter and server.
		/// </summary>
		public void Save(XmlElement el)
		{
			el.SetAttribute("machineName", _machineName);

			foreach (IpFilter filt in _filters)
			{
				XmlElement node = el.OwnerDocument.CreateElement("ipFilter");
				filt.Save(node);
				el.AppendChild(node);
			}

			foreach (string eachServer in _assignedServers)
			{
				XmlElement node = el.OwnerDocument.CreateElement("assignedServer");
				node.InnerText = eachServer;
				el.AppendChild(node);
			}
		}

		public SlaveConfig()
		{
			// Load clears these lists in place rather than replacing them, so they must exist
			// before it runs.
			_filters = new List<IpFilter>();
			_assignedServers = new StringCollection();
		}

		#region ICloneable Members

		public object Clone()
		{
			SlaveConfig newObj = new SlaveConfig();
			newObj._machineName = _machineName;
			foreach (string s in _assignedServers)
				newObj._assignedServers.Add(s);

			// Each filter is cloned, so changing the copy's filters leaves this object's filters
			// untouched.
			foreach (IpFilter filt in _filters)
				newObj._filters.Add((IpFilter)filt.Clone());
			return newObj;
		}

		#endregion

		public void SetAssignedServers(string list)
		{
			_assignedServers.Clear();
			// Clears the old entries, splits on single spaces and skips empty pieces, so "a  b "
			// yields just a and b. Tabs are not separators, and a null list throws.
			string[] themAssigned = list.Split(' ');
			foreach (string s in themAssigned)
			{
				if (s.Length > 0)
				{
					_assignedServers.Add(s);
				}
			}
		}
	}
}
