using System;
using System.Text;
using LibDcAgent;

namespace Monitor
{
    class AlarmGenerator
    {
        static AlarmGenerator _default;

        TeamConfig _cfg;

        /// <summary>
        /// Collection of deposited alarm messages awaiting aggregation
        /// </summary>
        QMailBox _mailbox;

        /// <summary>
        /// Carries state about the last time a notification occurred, so we can rate limit alarms sent
        /// to the administrator to one per day.
        /// </summary>
        AlarmGeneratorState _state;

        public AlarmGenerator Default
        {
            get
            {
                return _default;
            }
        }

        public AlarmGenerator(TeamConfig cfg)
        {
            _cfg = cfg;

            _state = new AlarmGeneratorState(_cfg.SpoolDir + "\\alarm_generator.state.txt");
            _state.Load();  // sets LastNotificationTime

            if (_default == null)
            {
                _default = this;
                Pulse.Register(onPulse, null);
                _mailbox = new QMailBox("Monitor.AlarmIntake", false);
            }
        }

        /// <summary>
        /// Periodic pulse handler that forwards the collected alarms to the administrator at most once a day.
        /// </summary>
        /// <param name="unused"></param>
        /// <param name="elapsed"></param>
        /// <returns></returns>
        bool onPulse(object unused, int elapsed)
        {
            if (elapsed > 60000)
            {
                if (_mailbox.MessageAvailable)
                {
                    // Send out notification reports if it's time to do so.  Otherwise just ignore the messages for now since
                    // they'll be around for the next pass.
                    if (_state.LastNotificationTime < DateTime.Now.AddHours(-24))
                    {
                        if (!_cfg.NotificationConfiguration.Enabled)
                        {
                            // We're no longer enabled for notification, so quietly discard the messages
                            _mailbox.DeleteAll();
                        }
                        else
                        {
                            try
                            {
                                sendNotificationMessage();
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine(e.ToString());
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Called once-a-day, this method reads all of the outstanding error notification messages in our mail box, and sends them
        /// to the administrator in a summary mail message.  Then the mail box is deleted.
        /// </summary>
        private void sendNotificationMessage()
        {
            const int MAX_NOTIFICATIONS = 50;

            StringBuilder body = new StringBuilder("The following error event(s) were reported by the evleto Internet Filter AD Agent:\r\n" );

            QMailMsgList msgs = _mailbox.GetMessages();
           
            int count = 0;
            foreach (QMailMsg msg in msgs)
            {
                count++;
                if (count <= MAX_NOTIFICATIONS)
                {
                    body.AppendFormat("----------------------------------------------------------------------------------------------------------\r\n"+
                                      "Error notification from: {0}\r\n"+
                                      "Event timestamp: {1}\r\n"+
                                      "Message: {2}\r\n\r\n",
                        msg.From, msg.Date, msg.Body);
                }
                else if (count == MAX_NOTIFICATIONS + 1)
                {
                    body.Insert(0, String.Format("WARNING:  This report has been truncated because more than {0} alarms occurred during the reporting period.\r\n", MAX_NOTIFICATIONS));
                    break;
                }
            }

            AdminEmail admin = new AdminEmail();
            admin.Initialize(_cfg.NotificationConfiguration);
            admin.SendMail("evleto AD Agent Error Report from " + System.Environment.MachineName, body.ToString(), null);

            _state.LastNotificationTime = DateTime.Now;
            _state.Save();

            _mailbox.DeleteAll();

            MyTrace(TraceHelp.TraceLevel.Warning, "sendNotificationMessage\t{0} alarms forwarded to {1} as admin notification mail",
                msgs.Count, _cfg.NotificationConfiguration.Recipient);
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
            TraceHelp.Default.Write(TraceHelp.Channel.RECONFIG, level, msg, vargs);
        }
    }
}
