/*
 * Subnet holds an inclusive IP range as strings, a domain name and a cap on how many workstations
 * to generate. SubnetList reads and writes these as "subnet" child elements of a given XML
 * element, one attribute per field.
 */
using System;
using System.Collections.Generic;
using System.Xml;



namespace DCTest
{
	[Serializable]
	public class Subnet
	{
		private string _ipLow;
		private string _ipHigh;
		private string _domainName;
		private int _maxWorkstations;


		public string IPLow
		{
			get { return _ipLow; }
			set { _ipLow = value; }
		}

		public string IPHigh
		{
			get { return _ipHigh; }
			set { _ipHigh = value; }
		}

		public string DomainName
		{
			get { return _domainName; }
			set { _domainName = value; }
		}

		public int MaxWorkstations
		{
			get { return _maxWorkstations; }
			set { _maxWorkstations = value; }
		}

		internal void LoadFrom(XmlElement e)
		{
			// All four attributes must be present: a missing one makes the indexer return null and
			// the .Value access throws, and a non-numeric maxWorkstations makes Convert.ToInt32
			// throw.
			_domainName = e.Attributes["domain"].Value;
			_ipHigh = e.Attributes["ipHigh"].Value;
			_ipLow = e.Attributes["ipLow"].Value;
			_maxWorkstations = Convert.ToInt32(e.Attributes["maxWorkstations"].Value);
		}

		internal void SaveTo(XmlElement e)
		{
			e.SetAttribute("domain", _domainName);
			e.SetAttribute("ipHigh", _ipHigh);
			e.SetAttribute("ipLow", _ipLow);
			e.SetAttribute("maxWorkstations", _maxWorkstations.ToString());
		}
	}

	[Serializable]
	public class SubnetList : List<Subnet>
	{
		internal void LoadFrom(XmlElement subnetSpecs)
		{
			// Loading replaces the list rather than adding to it.
			this.Clear();

			XmlNodeList l = subnetSpecs.SelectNodes("subnet");

			foreach (XmlElement e in l)
			{
				Subnet s = new Subnet();
				s.LoadFrom(e);
				Add(s);
			}
		}

		internal void SaveTo(XmlElement subnetSpecs)
		{
			// New elements are appended after any children subnetSpecs already has, in list order.
			foreach (Subnet s in this)
			{ 
				XmlElement e = subnetSpecs.OwnerDocument.CreateElement("subnet");
				s.SaveTo(e);
				subnetSpecs.AppendChild(e);
			}
		}
	}
}
