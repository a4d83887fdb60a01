using System;
using System.Diagnostics;  // for Debug.Assert
using System.IO;           // Path, StreamWriter
using System.Reflection;   // AssemblyName
using LibDcAgent;

namespace Monitor
{
    /// <summary>
    /// This class periodically checks for incoming metrics reports (arriving by email from AD Agent minions)
    /// and incorporates their data into the active MetricsGlobalDataset instance, which gets
    /// periodically written to disk.
    /// </summary>
    class MetricsAggregator
    {
        #region static members

        /// <summary>
        /// Singleton instance of the aggregator instance, or null if unintialized
        /// </summary>
        private static MetricsAggregator _current = null;

        /// <summary>
        /// Get the active singleton instance of this class
        /// </summary>
        public static MetricsAggregator Current
        {
            get
            {
                return _current;
            }
        }

        #endregion static members

        /// <summary>
        /// Inbox messages from satellite AD Agent boxes that describe how they're doing
        /// </summary>
        private QMailBox _mailBox;

        /// <summary>
        /// Process config info
        /// </summary>
        private TeamConfig _cfg;

        /// <summary>
        /// Current day's aggregation buffer
        /// </summary>
        private MetricsGlobalDataset _dataSet;

        /// <summary>
        /// Initialize the aggregator and register it with the pulse manager so it will periodically check for new metrics
        /// reports to incorporate into the daily statistics
        /// </summary>
        /// <param name="cfg"></param>
        public MetricsAggregator(TeamConfig cfg)
        {
            _cfg = cfg;

            if (_current == null)
                _current = this;

            Pulse.Register(onPulse, null);

            _mailBox = new QMailBox("Monitor.MetricsAggregator", false);

            _dataSet = MetricsGlobalDataset.Create(cfg, Metrics.DefaultRecordInterval, DateTime.Now.Date);
            _dataSet.Load();
        }
    
        /// <summary>
        /// This is the periodic pulse handler.  Here we check to see if it's time to update the metrics dataset
        /// buffer for today's date, and incorporate any pending messages from our satellite AD agent boxes.
        /// </summary>
        /// <param name="unused"></param>
        /// <param name="elapsed"></param>
        /// <returns></returns>
        bool onPulse(object unused, int elapsed)
        {

            if (elapsed > 15000)
            {
                try
                {
                    onPulse_imp();
                }
                catch (Exception e)
                {
                    MyTrace(TraceHelp.TraceLevel.Error, "MetricsAggregator.onPulse\tUnhandled exception\t{0}", e.ToString());
                }

                return true;
            }
            else
                return false;

        }

        /// <summary>
        /// This does the actual work of the onPulse() handler, outside of the global exception handler.
        /// </summary>
        void onPulse_imp()
        {
            // Check to see if the date in our dataset buffer just rolled over
            if (_dataSet.Date != DateTime.Now.Date)
            {
                // If so, then create a new buffer with the update date.
                _dataSet = MetricsGlobalDataset.Create(_cfg, Metrics.DefaultRecordInterval, DateTime.Now.Date);
            }
            
            // Incorporate the messages from our satellite agents, if any
            QMailMsgList msgs = _mailBox.GetMessages();

            foreach (QMailMsg msg in msgs)
            {
                try
                {
                    loadMetricReport(msg);
                }
                catch (MetricsReportException e)
                {
                    MyTrace(TraceHelp.TraceLevel.Error, "loadMetricReport\tException caught\tid={0}\t{1}", msg.MessageId, e.ToString());
                }
                finally
                {
                    _mailBox.DeleteMessage(msg);
                }
            }

            // Flush the data to disk if we've added any fresh updates
            if (_dataSet.Dirty)
            {
                _dataSet.Save(true);
            }
        }


        /// <summary>
        /// Emit a diagnostic message of a particular severity level.  
        /// Normally, these messages go to the trace.log file for debugging.
        /// However, if the service is running under the debugger (VSTS only),
        /// the message goes to the output window in Visual Studio, so you
        /// can see the logging info eminating from all parts of the program
        /// in real time.
        /// </summary>
        /// <param name="level">Severity level of the message (eg. Error)</param>
        /// <param name="msg">A printf-style format string, see string.Format()</param>
        /// <param name="vargs">The arguments of msg are zero or more objects to print</param>
        void MyTrace(TraceHelp.TraceLevel level, string msg, params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.AGGREGATOR, level, msg, vargs);
        }


        /// <summary>
        /// Parse the text in an inboud mail message.  
        /// Pass the parsed data to an instance of the MetricsMachineRow
        /// class, which stores them in a memory image of the day's totals so far.
        /// </summary>
        /// <param name="msg">Mail message with a metric report as sent by a satellite AD Agent instance</param>
        void loadMetricReport(QMailMsg msg)
        {
            string[] parts = msg.From.Split('@');
            string machineName = parts[1];

            // Validate the source machine is one of our descendants
            if (!_dataSet.ContainsKey(machineName))
                throw new MetricsReportException("Unknown source machine: " + machineName, null);

            // Get the nominal time of the report
            DateTime reportDate = Convert.ToDateTime(msg.Headers["NominalTimeUtc"]).ToLocalTime();

            // Ignore out of date reports.  This check is necessary because we may (re-)delete all cloned
            // instances of metric report messages that are unprocessed within 24 hours of arrival, so they
            // don't pile up indefinitely
            if (reportDate.Date < DateTime.Now.Date)
                return;

            // A busy clock on the satellite could lead to metric reports dated in the future, which we cannot
            // accept, and can only discard.
            if (reportDate.Date > DateTime.Now.Date)
                return;
        
            // Load the element text into the matching metrics row of our in-memory dataset
            MetricsMachineRow row = _dataSet[machineName].SelectRowByNominalTime(reportDate, true);

            if (row == null)
                throw new MetricsReportException("No metrics dataset row for nominal time " + reportDate, null);

            if (loadMetrics(row, msg.Body, parts[0]))
            {
                MyTrace(TraceHelp.TraceLevel.Debug, "loadMetricReport\tMetrics report processed from {0}", msg.From);

                // Mark this dataset dirty
                _dataSet[machineName].Dirty = true;
            }
        }


        /// <summary>
        /// Load a row from a machine's metrics buffer inside the MetricsDataset structure.
        /// </summary>
        /// <param name="row">Row of the MetricsMachine</param>
        /// <param name="text">The text to parse</param>
        /// <param name="source">Name of the source program</param>
        /// <returns>true iff row was accepted</returns>
        bool loadMetrics(MetricsMachineRow row, string text, String source)
        {
            bool result = false;

            // Decompose the report into its lines
            foreach (string part in text.Split('\n'))
            {
                // Load the updates into the row in memory
                try
                {
                    if (loadMetric(row, part.TrimEnd()))
                        result = true;
                }
                catch (MetricsElementParseException e)
                {
                    MyTrace(TraceHelp.TraceLevel.Error, "loadMetrics\tException parsing metric row:{0}\t{1}", part, e.ToString());
                }
                catch (MetricsReportException e)
                {
                    MyTrace(TraceHelp.TraceLevel.Error, "loadMetrics\tException parsing metric row:{0}\t{1}", part, e.ToString());
                }
            }
            string[] sourceParts = source.Split('.');
            Metrics.SourceID sourceID = 
                (Metrics.SourceID)Enum.Parse(typeof(Metrics.SourceID), sourceParts[1]);
            row.AddReportSource(sourceID);

            return result;
        }

        /// <summary>
        /// Add the data of an individual metric to the MetricsMachine that's
        /// being accumulated into a today's copy of the metrics dataset (_dataSet)
        /// in memory.  The deserialized data set is periodically flushed to disk
        /// to track the machine's performance.
        /// </summary>
        /// <param name="text"></param>
        bool loadMetric(MetricsMachineRow row, string text)
        {
            if (text == "")     // Blank line, that's ok if a satellite is not running the near realtime elements
                return false;

            // Separate the metrics identifier from its value as a text string
            
            Metrics.SeriesID serie;

            object value = MetricsReport.ParseMetric(text, out serie);

            // Deserialize the updated value into its final form, and accumulate it in the day's
            // buffer for uploading at the next flush interval.
            switch (serie)
            {
                case Metrics.SeriesID.WS_AvgProbeAge:
                    row.AvgProbeAge = (TimeSpan)value;
                    return true;
                case Metrics.SeriesID.OS_MemoryUsedOurs:
                    row.MemoryUsedOurs += (long)value;
                    return true;
                case Metrics.SeriesID.OS_CpuUsedOurs:
                    row.CpuUsedOurs += (TimeSpan)value;
                    return true;
                case Metrics.SeriesID.OS_ThreadCountOurs:
                    row.ThreadCountOurs += (int)value;
                    return true;
                case Metrics.SeriesID.WS_Count:
                    row.WorkstationCount = (int)value;
                    return true;
                case Metrics.SeriesID.WS_VerifiedCount:
                    row.WorkstationsVerifiedCount = (int)value;
                    return true;
                case Metrics.SeriesID.WS_DeadCount:
                    row.WorkstationsDeadCount = (int)value;
                    return true;
                case Metrics.SeriesID.WS_LateCount:
                    row.WorkstationsLateCount = (int)value;
                    return true;
                default:
                    throw new MetricsReportException("Unknown SeriesID value " + serie.ToString(), null);
            }
        }
    }
}
