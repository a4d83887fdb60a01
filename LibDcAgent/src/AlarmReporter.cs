/*
 * Routes an application's alarm message to mail, addressed to the master server's alarm intake,
 * and to the Windows Application event log as an error, each switched by team configuration.
 * Configuration is read lazily on the first call that finds a current app.
 */
namespace LibDcAgent
{
    using System;
    using System.Diagnostics;

    public class AlarmReporter
    {
        private TeamConfig _cfg;
        private EventLog _eventLog;

        public AlarmReporter()
        {
        }

        public void Write(TraceHelp.ApplicationID app, string message)
        {
            // With no current app, the message is dropped and the next call retries.
            if (this._cfg == null)
            {
                if (DCAgentApp.Current == null)
                {
                    return;
                }
                this._cfg = DCAgentApp.Current.Config;
            }
            if (this._cfg.NotificationConfiguration.Enabled)
            {
                // A non-master agent mails nothing that mentions xmitMessageThread.
                if (this._cfg.MasterMode || !message.Contains("xmitMessageThread"))
                {
                    QMailMsg msg = new QMailMsg();
                    msg.AddRecipient("Monitor.AlarmIntake@" + this._cfg.MasterServer);
                    msg.From = app.ToString() + ".AlarmReporter@" + Environment.MachineName;
                    msg.Body = message;
                    QMail.Send(msg);
                }
            }
            if (this._cfg.EnableLogAlarms)
            {
                // Opened once, then reused for later entries.
                if (this._eventLog == null)
                {
                    this._eventLog = EventLogHelp.GetApplicationLog();
                    this._eventLog.Source = "8e6dcagent";
                }
                this._eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
        }
    }
}
