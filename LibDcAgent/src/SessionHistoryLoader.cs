using System;
using System.Text;
using System.IO;

namespace LibDcAgent
{

	public class SessionHistoryLoader
	{
		public delegate void AddRecordHandler(SessionHistoryRecord record);

		public String Path
		{
			get { return _path; }
			set
			{
				if (_path == value)
					return;
				// A new path restarts reading from offset zero regardless of the file's write
				// time.
				_path = value;
				_lastFileMod = DateTime.MinValue;
				_lastLoadPosition = 0;
			}
		}

		public DateTime CurrentDate
		{
			get { return _lastFileMod.Date; }
		}

		public void Load()
		{
			try
			{
				DateTime time = File.GetLastWriteTime(_path);
				// If the file was deleted, GetLastWriteTime will return 
				// 1/1/1601 07:00:00.  If the file doesn't exist, don't even
				// try to open it.
				if ((time.Year < 1900) ||
					(time <= _lastFileMod))
					return;
				// FileShare.ReadWrite to allow concurrent access with filter
				// (at this time the filter does perform blocking reads).
				StreamReader file = new StreamReader(
					new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite),
					Encoding.Unicode);
				file.BaseStream.Seek(_lastLoadPosition, SeekOrigin.Begin);
				// Read the data and break it into records
				string[] records = file.ReadToEnd().Split('\n');
				for (int i = 0; i < records.Length; i++)
				{
					// The empty text after the file's last newline is no record. A record that
					// fails to parse is traced and skipped, so the load goes on past it.
					if (records[i].Length == 0)
						continue;
					try
					{
						ParseRecord(records[i]);
					}
					catch (Exception e)
					{
						TraceHelp.Default.WriteError("SessionHistoryList.Load\tBad record\t{0}\t{1}", records[i], e.Message);
					}
				}
				// Save the position in the file where we have loaded up then
				// close up shop until later.
				_lastLoadPosition = file.BaseStream.Position;
				file.Close();
				// Stored only after a successful read, so after an exception the next Load rereads
				// from the same position.
				_lastFileMod = time;
			}
			catch (Exception e)
			{
				TraceHelp.Default.WriteError("SessionHistoryList.Load\tException\t{0}", e.ToString());
			}
		}

		public event AddRecordHandler RecordAdded;

		private SessionHistoryRecord ParseRecord(string rec)
		{
			SessionHistoryRecord history = null;
			if (rec.StartsWith(_recType))
			{
				history = new SessionHistoryRecord();
				String[] parts = rec.Split('\t');
				// Index 0 holds the record-type prefix, so fields start at 1 in the order address,
				// timestamp, workstation, login flag, user.
				int i = 1;
				history.IpAddress = parts[i++];
				history.Timestamp = TimeHelp.ParseDateZ(parts[i++]);
				history.Workstation = parts[i++];
				// Any value other than exactly "Login" is taken as a logout.
				history.Login = (parts[i++] == "Login");
				// Lines are split on '\n' only, so a trailing '\r' from CRLF endings is stripped
				// here.
				history.FullUser = parts[i++].TrimEnd('\r');
				// If anyone is interested in this event
				// then send it to them
				if (RecordAdded != null)
					RecordAdded(history);
			}
			else
			{
				TraceHelp.Default.WriteError(
					"SessionHistory.ParseRecord\tUnexpected start-of-record: {0}",
					rec.Substring(0, Math.Min(10, rec.Length)));
			}
			return history;
		}


		private string _path;
		private long _lastLoadPosition;
		private DateTime _lastFileMod;
		private String _recType = "@!HI.1.5";
	}
}
