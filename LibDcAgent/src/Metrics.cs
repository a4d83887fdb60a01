using System;
using System.Diagnostics;
using System.Threading;
using System.Security;
using System.Net.Mail;
using System.Net.Sockets;
using Microsoft.Win32;
using System.DirectoryServices.ActiveDirectory;


namespace LibDcAgent {
	/// <summary>
	/// Each server (Master and Slaves) collects Metrics, which are numeric observations
	/// of various internal data structures and system resources.  Every 10 minutes
	/// (i.e., at dates/times with minutes set to 00,10,20,30,40,50), each component sends
	/// a MetricsReport describing the observations it has recorded within its local NOTES
	/// environment.  These reports are "delivered" to the Aggregator objects,
	/// which write the data in each report into the MetricsArchive.
	/// 
	/// Each Metric consists of some combination of the following attributes:
	///     - nominal report datetime: e.g., 2007-08-08 12:20:00
	///     - namespace or source of the metric (e.g., CPU, LogscanProcStats, NetScanQueue)
	///     - source instance (e.g., SLAVE01, or global if global)
	///     - 9-byte fixed decimal numeric value - e.g., 10293.0234, or 999999999.9999
	///     
	/// The metrics reporting code is in three layers:
	///     (1) code that runs in a single DCAgent component on a single machine that generates
	///         measurement values, and bundles them up into a QMailMsg object
	///     (2) transport code to send these bundles (MetricsReports) back to the 
	///         Master machine
	///     (3) code that unbundles these messages on the Master machine and 
	///         commits more permanently to disc (i.e., the MetricsArchive)
	/// </summary>
	public class Metrics
	{
		public static readonly TimeSpan DefaultRecordInterval = new TimeSpan(0, 10, 0); //10 minutes

		public enum SeriesID : int {
			INVALID = -1,

			OS_CpuUsedAll = 100,

			OS_CpuUsedOurs = 110,
			OS_AvailMemoryPct = 120,
			OS_MemoryUsedOurs = 121,

			OS_ThreadCountOurs = 130,

			WS_Count = 300,						//count of workstations in this team
			WS_LateCount = 310,					//count of workstations that are late (missing update)
			WS_AvgProbeAge = 320,				//time since WS_LAST_PROBE updated, based on UTC 
			WS_VerifiedCount = 321,				//self-contact by WS is verified
			WS_DeadCount = 322,					//WS has not contacted server for a very long time (not relevant)

			EventLogItemCount = 400,
            EventLogScanDuration = 410,
		}

		// This enumeration should NOT be used as a sourceID in the ME-2 report.  It exists
		// as a historical artifact to ease migration between ME-1 and ME-2.  The ID is
        // defined as [appID * 100]
		public enum SourceID : int {
			LogscanProcStats = 100,
			NetscanProcStats = 200,
			MonitorProcStats = 400,
			CollectorProcStats = 300,
            NetscanWorkStats = 201
		}
	}

    /// <summary>
    /// The MetricsReport at the tail of this inheritance chain is the working class.
    /// </summary>
    public abstract class MetricsReportingAgent
    {
        Metrics.SourceID _sourceID;
        MetricsReport _currentReport;    //current report, waiting to be transmitted
        /// <summary>
        /// The flag starts false, so an agent that starts during a boundary minute skips that
        /// report and waits for the next boundary.
        /// </summary>
        bool _reportTrigger;
        DateTime _lastReportTime;


        public MetricsReportingAgent(Metrics.SourceID source)
        {
            _sourceID = source;
            _currentReport = new MetricsReport(source);
        }

        public virtual void Initialize()
        {
            //Check if any new data points need to be logged, every second
            Pulse.Register(new Pulse.PulseHandler(onPulse), null);
        }

        /// <summary>
        /// GenerateReport is the main overrideable method for this abstract class.
        /// </summary>
        protected abstract void GenerateReport();

        protected MetricsReport CurrentReport
        {
            get { return _currentReport; }
        }


        private bool onPulse(object unused, int elapsed)
        {
            //A report is generated on the first pulse within a 10-minute boundary minute (UTC).
            //The trigger is re-armed on every pulse outside such a minute, so only one
            //report is generated per boundary.
            DateTime now = DateTime.UtcNow;
            if (now.Minute % 10 == 0)
            {
                if (_reportTrigger)
                {
                    try
                    {
                        //The nominal time is the current time rounded down to the 10-minute
                        //boundary (at seconds=0), so all metrics reporting agents agree
                        //about the reporting time.
                        this._currentReport.NominalTimeUtc = now.Date.AddHours(now.Hour).AddMinutes(now.Minute / 10 * 10);
                        this.GenerateReport();
                    }
                    catch (Exception e)
                    {
                        this.MyTrace(TraceHelp.ERROR, "MetricsReportingAgent.GenerateReport\tException caught\t{0}",
                            e.ToString());
                    }
                    // The trigger is disarmed and the report replaced even when GenerateReport
                    // throws, so a failed report is dropped rather than retried.
                    this._reportTrigger = false;

                    // A fresh report is needed because SendReport clears the message, and the old
                    // report cannot be used afterwards.
                    this._currentReport = new MetricsReport(_sourceID);
                }
            }
            else
            {
                this._reportTrigger = true;
            }
            // False is returned on every pulse.
            return false;
        }

        protected void MyTrace(int level, string msg, params object[] vargs)
        {
			TraceHelp.Default.Write(TraceHelp.Channel.Metrics, level, msg, vargs);
        }

        protected void SendCurrentReport()
        {
            this._lastReportTime = DateTime.Now;
            this.CurrentReport.SendReport();
        }

        public DateTime LastReportTime { get { return _lastReportTime; } }
    }

    /// <summary>
    /// ProcessStatsReportingAgent prepares reports about how this process is using
    /// resources: the amount of memory, thread count and CPU seconds.
    /// </summary>
    public class ProcessStatsReportingAgent: MetricsReportingAgent
    {
        Process _myProcess;

        public ProcessStatsReportingAgent(TraceHelp.ApplicationID appId)
            : base((Metrics.SourceID)((int)appId * 100))
        {
            _myProcess = Process.GetCurrentProcess();
        }

        protected override void GenerateReport()
        {
            // The process values are cached until refreshed.
            this._myProcess.Refresh();
            // TotalProcessorTime is written as a TimeSpan, and ParseMetric reads this series back
            // with TimeSpan.Parse.
            CurrentReport.AddItem(Metrics.SeriesID.OS_CpuUsedOurs, this._myProcess.TotalProcessorTime);
            CurrentReport.AddItem(Metrics.SeriesID.OS_MemoryUsedOurs, this._myProcess.WorkingSet64);
            CurrentReport.AddItem(Metrics.SeriesID.OS_ThreadCountOurs, this._myProcess.Threads.Count);
            this.SendCurrentReport();
        }
    }

    /// <summary>
    /// MetricsReport specializes the QMailMsg representaiton to add a few facilities we need:
    ///     -- string constant for metrics stored (in subjects for mbox header collection)
    ///     -- helper function to construct mail inbox "addresses" for MetricsReports
    ///     -- helper function to compose a message, appending single metric reports
    ///     -- gets / sets the primary header: the nominal time of report 
    /// </summary>
    public class MetricsReport
    {
        /// <summary>
        /// Every body line starts with this tag; ParseMetric rejects any line whose first column
        /// differs.
        /// </summary>
        const string RecordType = "@!ME.1.2";

        private QMailMsg _msg;

        //SourceID is in the _from address, of the form Metrics.<SourceId>@<MachineName>
        public MetricsReport(Metrics.SourceID source)
        {
            this._msg = new QMailMsg();
            this._msg.Subject = "MetricsReport";

            //Just some arbitrary unique words that we can easily process on the mailbox
            this._msg.From = "Metrics." + source.ToString() + "@" + Environment.MachineName;

            this._msg.Body = "";
        }

        /// <summary>
        /// AddItem serializes the passed data (value) into the current object,
        /// with an implicit newline (RETURN character) between multiple calls.  Note
        /// the classic issue with serialization is that we want to deserialize back
        /// to the same type of object that we serialized, and we need to know how
        /// value is to be serialized.  In general, we prefer to convert the passed
        /// value type into a primitive value (string, int, long, DateTime) because
        /// most of the representations underlying all these classes are hard to phrase
        /// some of the time.  For example, not all metrics were recorded as TimeSpan,
        /// in order to save space, but all metrics should be listed as TimeSpan
        /// so that Monitor2.exe can get them back.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        public void AddItem(Metrics.SeriesID id, object value)
        {
            //QMailMsg adds newlines between each statement.
            _msg.AppendBodyLine("{0}\t{1}\t{2}", RecordType, (int)id, value);
        }

        public static object ParseMetric(string text, out Metrics.SeriesID id)
        {
            id = Metrics.SeriesID.INVALID;
            object response = null;
            try {
                //Columns are separated by the TAB character.
                string[] columns = text.Split('\t');
                // A value containing a tab produces more than three columns and is rejected.
                if (columns.Length != 3)
                    throw new MetricsElementParseException("Expected 3 fields in: " + text, null);
                if (columns[0] != RecordType)
                    throw new MetricsElementParseException("Invalid record type in: " + text, null);
                id = (Metrics.SeriesID)Convert.ToInt32(columns[1]);
                string val = columns[2];

                // Add code here if you add items to the metrics records.
                switch (id) {
                    case Metrics.SeriesID.OS_MemoryUsedOurs:
                        response = Convert.ToInt64(val);
                        break;
                    case Metrics.SeriesID.OS_ThreadCountOurs:
                        response = Convert.ToInt32(val);
                        break;
                    case Metrics.SeriesID.OS_CpuUsedOurs:
                        response = TimeSpan.Parse(val);
                        break;
                    case Metrics.SeriesID.WS_AvgProbeAge:
                        response = TimeSpan.Parse(val);
                        break;
                    case Metrics.SeriesID.WS_Count:
                        response = Convert.ToInt32(val);
                        break;
                    case Metrics.SeriesID.WS_DeadCount:
                        response = Convert.ToInt32(val);
                        break;
                    case Metrics.SeriesID.WS_LateCount:
                        response = Convert.ToInt32(val);
                        break;
                    case Metrics.SeriesID.WS_VerifiedCount:
                        response = Convert.ToInt32(val);
                        break;
                    default:
                        throw new MetricsElementParseException(
                            String.Format("Can't parse values for SeriesID={0} in ParseMetric", id), null);
                }
            } catch(MetricsElementParseException) {
                //Caller has to deal with our parse errors.
                throw;
            } catch(Exception e) {
                // Every other failure is wrapped, so callers only need to catch
                // MetricsElementParseException.
                throw new MetricsElementParseException(text, e);
            }
            return response;
        }

        TeamConfig Config { get { return DCAgentApp.Current.Config; } }

        public void SendReport()
        {
            //If caller sets nozero number of recipients, our default logic is short-circuited.
            if (_msg.Recipients.Length == 0)
            {
                _msg.AddRecipient(string.Format("Monitor.MetricsAggregator@{0}", Config.MasterServer));
            }
            //delegate to QMail for transmission over to the MetricsAggregator component.
            QMail.Send(this._msg);

            //Indicate to other readers that this message has been "sent" and
            //should not be kept around (or examined) for further updates.
            this._msg = null;
        }


        /// <summary>
        /// NominalTimeUTC is the "key" of this message, viz., the key by which
        /// other components can compare and range over reports to look at the
        /// reported measurements.  This property is set by code in MetricsReportingAgent,
        /// which periodically runs on a 10-minute boundary in real time and attributes
        /// the measurements it generates to the conceptual measurement interval
        /// defined by the report reading day and time.  In other words, the time values
        /// on the own Reports are just a little slippery: the value represents a bucket
        /// of time that includes all measurements within a 10-minute period.
        /// </summary>
        public DateTime NominalTimeUtc
        {
            get
            {
                if (_msg.HeaderDefined("NominalTimeUtc"))
                    return DateTime.ParseExact(_msg.Headers["NominalTimeUtc"], "yyyy-MM-dd HH:mm:ss Z", null);
                // A report with no nominal time set returns DateTime.MinValue.
                return DateTime.MinValue;
            }
            set { _msg.Headers["NominalTimeUtc"] = value.ToString("yyyy-MM-dd HH:mm:ss Z"); }
        }

    }
}
