using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Watches the Collector's session table file (spool\session_table.pend.txt) and loads it
	/// again whenever it is rewritten. A Windows Forms timer checks the file, so TableLoaded is
	/// raised on the UI thread.
	/// </summary>
	public class SessionTableMonitor
	{
		SessionTable _current = new SessionTable();
		DateTime _lastWrite = DateTime.MinValue;
		string _path;
		Timer _tick = new Timer();

		public event EventHandler TableLoaded;

		public SessionTableMonitor()
		{
			_path = DCAgentApp.Current.Config.SpoolDir + @"\session_table.pend.txt";
			load();

			_tick.Interval = 2000;
			_tick.Tick += new EventHandler(onTick);
			_tick.Start();
		}

		/// <summary>
		/// The table as last loaded (empty until the file exists).
		/// </summary>
		public SessionTable Current
		{
			get { return _current; }
		}

		void onTick(object sender, EventArgs e)
		{
			if (load() && TableLoaded != null)
				TableLoaded(this, EventArgs.Empty);
		}

		bool load()
		{
			// The Collector writes the file in full each time, so a new write time means a new table.
			DateTime written = File.GetLastWriteTimeUtc(_path);
			if (written == _lastWrite || !File.Exists(_path))
				return false;
			SessionTable tbl = new SessionTable();
			if (!tbl.Read(_path, Encoding.Unicode))
				return false;
			_lastWrite = written;
			_current = tbl;
			return true;
		}
	}
}
