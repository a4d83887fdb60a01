using System;
using System.IO;
using System.Text;

namespace LibDcAgent
{
	/// <summary>
	/// Writes the trace file of one application: log\&lt;AppID&gt;_&lt;yyyyMMdd&gt;.log, one UTF-8 line a
	/// record, "appId TAB level TAB HH:mm:ss.fff L TAB channel TAB message", as TraceRecord.Parse
	/// reads it. Error-level records are also handed to the AlarmReporter.
	/// </summary>
	public class TraceHelp
	{
		public const int ERROR = 1;
		public const int NORMAL = 2;
		public const int DETAILED = 3;
		public const int EXTREMELY_DETAILED = 4;

		public enum ApplicationID
		{
			Unknown = 0,
			Logscan = 1,
			NetScan = 2,
			Collector = 3,
			Monitor = 4,
			Transmit = 5,
			User = 6,
			Setup = 7,
			DCTest = 8,
			Enumerator = 9
		}

		public enum TraceLevel
		{
			Error = ERROR,
			Info = NORMAL,
			Debug = DETAILED,
			Detail = EXTREMELY_DETAILED,
			Warning
		}

		public enum Channel
		{
			General,
			Error,
			Emergent,
			Policy,
			Ui,
			Service,
			Monitor,
			MONMGR,
			RECONFIG,
			Metrics,
			AGGREGATOR,
			QMail,
			Collector,
			CollectorIntake,
			SessionTable,
			WorkDistribution,
			WRKASGN,
			ChaffCatcher,
			DNS,
			Probe,
			NetscanProbeThread,
			dctask,
			TRANSMIT,
			main_service,
			main_xmit
		}

		public static TraceHelp Default;

		ApplicationID _appId;
		bool _reportAlarms;
		AlarmReporter _alarms;
		StreamWriter _writer;
		DateTime _fileDate;
		[ThreadStatic] static bool _inAlarm;

		public void Initialize(ApplicationID appId, string[] args, bool reportAlarms)
		{
			_appId = appId;
			_reportAlarms = reportAlarms;
		}

		public static string GetLogDir()
		{
			TeamConfig cfg = DCAgentApp.Current != null ? DCAgentApp.Current.Config : new TeamConfig();
			return cfg.LogDir;
		}

		public static string GetLogfileName(ApplicationID appId, DateTime date)
		{
			return String.Format(@"{0}\{1}_{2:yyyyMMdd}.log", GetLogDir(), appId, date);
		}

		public void Write(Channel channel, int level, string msg, params object[] vargs)
		{
			string text = (vargs == null || vargs.Length == 0) ? msg : String.Format(msg, vargs);
			DateTime now = DateTime.Now;
			lock (this)
			{
				try
				{
					if (_writer == null || _fileDate != now.Date)
					{
						Close();
						Directory.CreateDirectory(GetLogDir());
						_writer = new StreamWriter(new FileStream(GetLogfileName(_appId, now), FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
						_writer.AutoFlush = true;
						_fileDate = now.Date;
					}
					_writer.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", (int)_appId, level, now.ToString("HH:mm:ss.fff L"), channel, text.Replace("\r", "").Replace("\n", " "));
				}
				catch { }
			}
			if (level == ERROR && _reportAlarms && !_inAlarm)
			{
				_inAlarm = true;
				try
				{
					if (_alarms == null) _alarms = new AlarmReporter();
					_alarms.Write(_appId, text);
				}
				catch { }
				finally { _inAlarm = false; }
			}
		}

		public void Write(Channel channel, TraceLevel level, string msg, params object[] vargs)
		{
			Write(channel, (int)level, msg, vargs);
		}

		public void Write(Channel channel, string msg, params object[] vargs)
		{
			Write(channel, NORMAL, msg, vargs);
		}

		public void Write(string msg, params object[] vargs)
		{
			Write(Channel.General, NORMAL, msg, vargs);
		}

		public void WriteError(string msg, params object[] vargs)
		{
			Write(Channel.General, ERROR, msg, vargs);
		}

		public void Close()
		{
			lock (this)
			{
				if (_writer != null)
					_writer.Close();
				_writer = null;
			}
		}
	}
}
