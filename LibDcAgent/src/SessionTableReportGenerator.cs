using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LibDcAgent
{
	/// <summary>
	/// Writes a session table as a tab-delimited file (one header row, then one row a session) that
	/// a spreadsheet opens, as ListViewReportGenerator does for a ListView.
	/// </summary>
	public class SessionTableReportGenerator
	{
		public SessionTableReportGenerator() {}

		/// <summary>
		/// Returns false on any failure; the exception goes only to debug output.
		/// </summary>
		public bool WriteDelimitedTable(SessionTable table, string filePath)
		{
			StreamWriter	sw = null;
			bool			bSuccess = false;

			try
			{
				FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
				sw = new StreamWriter(fs, Encoding.Unicode);
				sw.WriteLine("IP Address\tWorkstation\tDomain\tUser\tID\tLogged in\tLogin\tUpdated\tVerified\tSource\tLogin type\tQuality\tError");
				foreach (KeyValuePair<string, Session> kvp in table)
				{
					Session s = kvp.Value;
					sw.WriteLine(String.Join("\t", new string[] { s.IpAddress, s.WorkstationName, s.Domain, s.Username, s.ID,
						s.LoggedIn ? "1" : "0", formatTime(s.LoginTime), formatTime(s.LastUpdate), formatTime(s.LastStatusVerify),
						s.UpdateSource.ToString(), s.LoginType.ToString(), s.Quality.ToString(), s.LastErrorCode }));
				}
				bSuccess = true;
			}
			catch ( Exception x )
			{
				Debug.WriteLine(x.ToString());
			}
			finally
			{
				if ( sw != null )
					sw.Close();
			}
			return bSuccess;
		}

		string formatTime(DateTime dt)
		{
			return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}
