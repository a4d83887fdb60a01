using System;

namespace LibDcAgent
{
	/// <summary>
	/// The text records of sessions: SE (a whole session, as the scanners send it to the Collector
	/// and the session table is written), CN (who is on which machine) and HI (a user history line,
	/// as SessionHistoryLoader reads it). Fields are tab-separated after the record type; times are
	/// TimeHelp's Z format.
	/// </summary>
	public class SessionFormatter
	{
		const string SE_Type = "@!SE.1.13";
		const string CN_Type = "@!CN.1.3";
		const string HI_Type = "@!HI.1.5";

		/// <summary>
		/// address, workstation, domain, user, id, logged in (1/0), login time, last update, last
		/// verify, update source, login type, quality, error code
		/// </summary>
		public static string FormatSE(Session s)
		{
			return String.Join("\t", new string[] { SE_Type, s.IpAddress, s.WorkstationName, s.Domain, s.Username, s.ID,
				s.LoggedIn ? "1" : "0", TimeHelp.FormatZ(s.LoginTime), TimeHelp.FormatZ(s.LastUpdate), TimeHelp.FormatZ(s.LastStatusVerify),
				s.UpdateSource.ToString(), ((int)s.LoginType).ToString(), s.Quality.ToString(), s.LastErrorCode });
		}

		public static string FormatCN(Session s)
		{
			return String.Join("\t", new string[] { CN_Type, s.IpAddress, s.WorkstationName, s.LoggedIn ? s.FullUser : "" });
		}

		public static string FormatHI(string ipAddress, DateTime timestamp, string workstation, bool login, string fullUser)
		{
			return String.Join("\t", new string[] { HI_Type, ipAddress, TimeHelp.FormatZ(timestamp), workstation, login ? "Login" : "Logout", fullUser });
		}

		/// <summary>
		/// The session of an SE record; throws on any other record.
		/// </summary>
		public Session ParseSession(string record)
		{
			string[] fields = record.TrimEnd('\r', '\n').Split('\t');
			if (fields[0] != SE_Type || fields.Length != 14)
				throw new FormatException("Not a session record: " + record);
			Session s = new Session();
			s.IpAddress = fields[1].Length > 0 ? fields[1] : null;
			s.WorkstationName = fields[2];
			s.Domain = fields[3];
			s.Username = fields[4];
			s.ID = fields[5];
			s.LoggedIn = fields[6] == "1";
			s.LoginTime = TimeHelp.ParseDateZ(fields[7]);
			s.LastUpdate = TimeHelp.ParseDateZ(fields[8]);
			s.LastStatusVerify = TimeHelp.ParseDateZ(fields[9]);
			s.UpdateSource = (Session.UpdateSourceType)Enum.Parse(typeof(Session.UpdateSourceType), fields[10]);
			s.LoginType = (DCHelp.LogonEventType)Convert.ToInt32(fields[11]);
			s.Quality = Convert.ToInt32(fields[12]);
			if (fields[13].Length > 0)
				s.SetError(fields[13]);
			return s;
		}
	}
}
