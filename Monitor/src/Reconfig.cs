using System;
using LibDcAgent;

namespace Monitor
{
    /// <summary>
    /// The ServiceHost object (or console host for testing) may ask the monitor subsystem to check its Email mailboxes for commands
    /// that it might want to follow.  The only command currently supported is ReconfigAndRestart, which does as you'd imagine.
    /// </summary>
    public class Reconfig
    {
        /// <summary>
        /// Mail box object that is owned by this class instance
        /// </summary>
        QMailBox _mbox;

        /// <summary>
        /// True iff we're running as a service.  Only services are allowed to restart themselves.
        /// </summary>
        bool _serviceMode;

        /// <summary>
        /// Connect our Email mailbox and register ourselves for pulse callbacks.
        /// </summary>
        public void Initialize()
        {
            _mbox = new QMailBox("Monitor.Reconfig", true);
            Pulse.Register(pulseCheckMail, null);
        }

        /// <summary>
        /// Set to true to enable service restart when a ReconfigAndRestart command is received in an email.
        /// Console hosts should leave this at false.
        /// </summary>
        public bool ServiceMode
        {
            get
            {
                return _serviceMode;
            }
            set
            {
                _serviceMode = value;
            }
        }

        #region implementation

        /// <summary>
        /// Periodick check incoming mail for messages with commands that we should process.
        /// </summary>
        /// <param name="apRef"></param>
        /// <param name="elapsedTicks"></param>
        /// <returns></returns>
        bool pulseCheckMail(object apRef, int elapsedTicks)
        {
            if (elapsedTicks > 10 * 1000)
            {
                if (_mbox.MessageAvailable)
                {
                    QMailMsgList msgs = _mbox.GetMessages();
                    foreach (QMailMsg msg in msgs)
                    {
                        // All problems processing the message should delete it 
                        try
                        {
                            processInboundMsg(msg);
                        }
                        catch (Exception e)
                        {
                            MyTrace(TraceHelp.TraceLevel.Error, "Reconfig\tpulseCheckMail\tException caught processing message {0}\t{1}", msg.MessageId, e.ToString());
                            _mbox.DeleteMessage(msg);
                        }
                    }
                }

                return true; // take another pulse later
            }

            return false;
        }

        /// <summary>
        /// Process a single inbound message that is processed by this class.  The subject of the message must be a command that this
        /// class recognizes, otherwise it's done with a protocol trace and deleted from further processing.
        /// </summary>
        /// <param name="msg">The message containing the command with supplemental information in its body.</param>
        private void processInboundMsg(QMailMsg msg)
        {
            TeamConfig tcfg;
            ServiceRestart svcr;

            switch (msg.Subject)
            {
                case "ReconfigAndRestart":
                    if (msg.DateUtc.ToLocalTime() >= DateTime.Now.AddHours(-6))
                    {
                        MyTrace(TraceHelp.TraceLevel.Info, "Reconfig\tProcessing configuration change + restart command from {0}", msg.From);

                        // Save the new text to the config file (which triggers a reload event)
                        tcfg = DCAgentApp.Current.Config;
                        tcfg.Save(msg.Body);

                        // Restart our service since configuration changes (especially reporting)
                        // may affect session engine data structures.
                        if (_serviceMode)
                        {
                            svcr = new ServiceRestart("8e6dcagent");
                            svcr.Restart();
                            MyTrace(TraceHelp.TraceLevel.Info, "Reconfig\tService restart in progress.  Deleting all other inbound messages for {0}", _mbox.Name);
                        }
                        else
                        {
                            MyTrace(TraceHelp.TraceLevel.Info, "Reconfig\tWe're not running as a service, so restart command is ignored");
                        }

                        // Clear the inbox of any outdated restart messages, or extra configuration messages, so we
                        // get only the most recent message committed to effect.
                        _mbox.DeleteAll();
                    }
                    else
                    {
                        MyTrace(TraceHelp.TraceLevel.Info, "Reconfig\tDiscarding ReconfigAndRestart command from {0}: message older than 6 hours", msg.From);
                        _mbox.DeleteMessage(msg);
                    }
                    break;

                default :
                    MyTrace(TraceHelp.TraceLevel.Error, "Reconfig\tUnknown command '{0}' in subject of inbound request, discarding message", msg.Subject);
                    break;
            }

            _mbox.DeleteMessage(msg);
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
        #endregion // implementation
    }
}
