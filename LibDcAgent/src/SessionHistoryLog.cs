using System;
using System.Text;
using System.IO;

namespace LibDcAgent
{
	public class SessionHistoryRecord
	{
		private string _ipAddr;
		private string _workstation;
		private DateTime _timestamp;
		private bool _login;
		private string _fullUser;

		public string IpAddress { get { return _ipAddr; } set { _ipAddr = value; } }
		public string Workstation { get { return _workstation; } set { _workstation = value; } }
		public DateTime Timestamp { get { return _timestamp; } set { _timestamp = value; } }
		public bool Login { get { return _login; } set { _login = value; } }
		public string FullUser { get { return _fullUser; } set { _fullUser = value; } }

	}


	public class SessionHistoryLog
	{
		/// <summary>
		/// Gets the standard path used for any particular day.
		/// </summary>
		/// <param name="dt">The day whose log path is wanted</param>
		public static string GetPathForDate(DateTime dt)
		{
			// One file per local calendar day; e.g. 5 March 2024 gives
			// user_history_2024-03-05.txt.
			return string.Format("{0}\\user_history_{1}.txt",
				DCAgentApp.Current.Config.SpoolDir,
				dt.ToString("yyyy-MM-dd"));
		}

		/// <summary>
		/// When current log file is switched we need to be able to report the date
		/// to the monitor client.
		/// </summary>
		private DateTime _currentFileDate;
		private StreamWriter _output;
		private StreamWriter Out { get { return getCurrentOutput(); } }

		private StreamWriter getCurrentOutput()
		{
			// Uses local date, so the file switches at local midnight.
			DateTime today = DateTime.Today;
			// Open a new file
			if (_output == null)
			{
				string path = GetPathForDate(today);
				// Append mode continues an existing day's file after a restart; readers may share
				// it.
				FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
				_output = new StreamWriter(fs, Encoding.Unicode);
				_currentFileDate = today;
			} else if (today != _currentFileDate) {
				// we have a close down and start a new file
				Close();
				// Close clears _output, so this recursion opens today's file and ends after one
				// step.
				return getCurrentOutput();
			}
			return _output;
		}
		public void Close()
		{
			if (_output != null) _output.Close();
			_output = null;
			// MinValue can never equal today, so a stale date is never matched.
			_currentFileDate = DateTime.MinValue;
		}

		public bool LogChanges(Session newState, SessionUpdater.UpdateType changeType, string oldUser)
		{
			switch (changeType)
			{
				case SessionUpdater.UpdateType.ChangeUser:
					// A user change logs the old user's logoff before the new logon.
					logNewSession(newState, oldUser);
					return true;
				case SessionUpdater.UpdateType.Logon:
					logNewSession(newState, null);
					return true;
				case SessionUpdater.UpdateType.Logoff:
					logEndSession(newState, oldUser);
					return true;
				default:
					return false;
			}
		}

		private void logEndSession(Session newState, string oldUser)
		{
			string outLine = SessionFormatter.FormatHI(newState.IpAddress, newState.LastUpdate,
				newState.WorkstationName, false, oldUser);
			// Logoff records use LastUpdate as their time, logons use LoginTime.
			Out.WriteLine(outLine);
			Out.Flush();
		}

		private void logNewSession(Session newState, string oldUser)
		{
			// Only ChangeUser passes an old user; a plain logon writes one record.
			if (oldUser != null)
			{
				// generate a bogus logout session so the history stays clean
				logEndSession(newState, oldUser);
			}
			string outLine = SessionFormatter.FormatHI(newState.IpAddress, newState.LoginTime,
				newState.WorkstationName, true, newState.FullUser);
			Out.WriteLine(outLine);
			Out.Flush();
		}
	}
}
