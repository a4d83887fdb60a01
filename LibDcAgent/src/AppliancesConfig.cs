/*
 * Holds the list of appliance entries and maps it to the "filter" child elements of an XML
 * element. Clone copies each entry into a new array. Until Load runs, there is one default entry.
 */
using System;
using System.Xml;

namespace LibDcAgent
{
	public class AppliancesConfig : ICloneable
	{
		ApplianceConfig[] _appliances=new ApplianceConfig[]{ new ApplianceConfig() }; // just one default one!
		public ApplianceConfig[] Appliances 
		{
			get { return _appliances; }
			set { _appliances = value; }
		}

		#region ICloneable Members

		public object Clone()
		{
			ApplianceConfig[] newcfg = new ApplianceConfig[_appliances.Length];
			for (int sn = 0; sn < newcfg.Length; sn++)
				newcfg[sn] = (ApplianceConfig)_appliances[sn].Clone();
			return newcfg;
		}

		#endregion


		#region Loading/saving
		/// <summary>
		/// Replaces the whole array with one entry per filter child, in document order. An entry
		/// with a null or empty Name gets a numbered one; for example, the second child becomes
		/// "Filter #2".
		/// </summary>
		public void Load(XmlElement el)
		{
			XmlNodeList nl = el.SelectNodes("filter");

			_appliances = new ApplianceConfig[nl.Count];
			for (int sn=0;sn<_appliances.Length;sn++)
			{
				_appliances[sn] = new ApplianceConfig();
				_appliances[sn].Load((XmlElement) nl[sn]);

				if (_appliances[sn].Name == null || _appliances[sn].Name=="")
				{
					_appliances[sn].Name = "Filter #" + (sn + 1).ToString();
				}
			}
		}

		public void Save(XmlElement el)
		{
			// Removes every existing child and attribute first, so repeated saves don't pile up
			// old entries.
			el.RemoveAll();
			foreach (ApplianceConfig filt in _appliances)
			{
				XmlElement node = el.OwnerDocument.CreateElement("filter");
				filt.Save(node);
				el.AppendChild(node);
			}
		}
		#endregion
	}
}
