/*
 * Holds how many hours back a log scan reaches, 72 by default, and reads and writes it as the text
 * of a scanback_limit_hours child.
 */
using System;
using System.Xml;

namespace LibDcAgent
{
	public class LogscanConfig : ICloneable
	{
		int _scanbackHours;
		public int ScanbackHours
		{
			get { return _scanbackHours; }
			set { _scanbackHours = value; }
		}

		/// <summary>
		/// Text that is not an integer makes Convert.ToInt32 throw.
		/// </summary>
		internal void load(XmlElement myNode)
		{
			// note ALL are required and MUST be present
			_scanbackHours = Convert.ToInt32(myNode.SelectSingleNode("scanback_limit_hours").InnerText);
		}

		/// <summary>
		/// Writes into an existing child and does not create one, so the element must already
		/// contain it.
		/// </summary>
		internal void save(XmlElement myNode)
		{
			myNode.SelectSingleNode("scanback_limit_hours").InnerText = _scanbackHours.ToString();
		}

		public LogscanConfig()
		{
			_scanbackHours = 72;
		}

		#region ICloneable Members

		public object Clone()
		{
			LogscanConfig newObj = new LogscanConfig();
			newObj._scanbackHours = _scanbackHours;
			return newObj;
		}

		#endregion
	}
}
