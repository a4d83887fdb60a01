/*
 * Runs a one-time diagnostic of the service account's rights and writes the results to the Monitor
 * trace channel. Start stores the team configuration and queues threadProc on the thread pool.
 * That worker logs the current Windows account and tries to read the first entry of the
 * application and security event logs on the master server. It then launches pipette.exe with "-?"
 * from the application base folder and captures its output. Each test catches and logs its own
 * exceptions, so a failure in the event log test still lets the process launch test run.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using LibRemote;
using LibDcAgent;

namespace Monitor
{
    /// <summary>
    /// Performs ongoing self-tests to check proper operation of various service internals.
    /// Assists in future troubleshooting of service-account related problems
    /// </summary>
    public class ConfigTester
    {
        #region Instance Fields ---------------------------------
        /// <summary>
        /// Stop sets this on the caller's thread and threadProc reads it on the pool thread, but it
        /// is only checked after both tests have finished.
        /// </summary>
        private bool _haltRequest;
        /// <summary>
        /// Start must assign this before the work item is queued, because threadProc reads
        /// MasterServer from it.
        /// </summary>
        private TeamConfig _config;
        #endregion

        /// <summary>
        /// Simply launch a worker thread to report on internal configuration of our service
        /// </summary>
        public bool Start(TeamConfig config)
        {
            _config = config;
            // Start returns at once and always returns true, so the caller learns nothing about
            // whether the tests passed.
            ThreadPool.QueueUserWorkItem(new WaitCallback(threadProc));
            return true;
        }
        /// <summary>
        /// Let the thread know we want it to halt ASAP
        /// </summary>
        public void Stop()
        {
            _haltRequest = true;
        }

        #region Private -----------------------------------------

        private void threadProc(object unused)
        {
            MyTrace(TraceHelp.NORMAL, "- - - - Starting ConfigTester running in account {0}", WindowsIdentity.GetCurrent().Name);
            testEventLog(_config.MasterServer);
            testProcessLaunch(AppDomain.CurrentDomain.BaseDirectory + "pipette.exe", "-?");

            if (_haltRequest)
                return;
        }

        private void testEventLog(string server)
        {
            try
            {
                EventLog log;
                EventLogEntry ee;
           
                MyTrace(TraceHelp.NORMAL, "- - - - Testing application event log access, server={0}", server);
                log = EventLogHelp.GetApplicationLog(server);
                // This read throws if the log has no entries or cannot be opened, so a "passed"
                // line only appears after a real read.
                ee = log.Entries[0];
                MyTrace(TraceHelp.NORMAL, "Application event log entry [0] source = {0}", ee.Source);
                MyTrace(TraceHelp.NORMAL, "Application event log access test passed");

                MyTrace(TraceHelp.NORMAL, "Testing security event log access, server={0}", server);
                // If this read fails, the application-log pass line has already been written, so
                // the trace shows which of the two logs was not accessible.
                log = EventLogHelp.GetSecurityLog(server);
                ee = log.Entries[0];
                MyTrace(TraceHelp.NORMAL, "Security event log entry [0] source = {0}", ee.Source);

                MyTrace(TraceHelp.NORMAL, "- - - - Event log access tests passed");
            }
            catch(Exception e)
            {
                MyTrace(TraceHelp.ERROR, "* * * * testEventLog\tException caught\t{0}", e.ToString());
            }
        }

        private void testProcessLaunch(string exePath, string args)
        {
            try
            {
                MyTrace(TraceHelp.DETAILED, "- - - - Process launch test: launching {0} {1}", exePath, args);
                ProcessStartInfo si = new ProcessStartInfo();
                si.CreateNoWindow = true;
                si.FileName = exePath;
                si.Arguments = args;
                si.LoadUserProfile = false;
                // Standard output can only be redirected when UseShellExecute is false.
                si.UseShellExecute = false;
                si.WindowStyle = ProcessWindowStyle.Hidden;
                si.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                si.RedirectStandardOutput = true;
                Process proc = Process.Start(si);
                // Stdout is read to the end before WaitForExit, so a child that fills the pipe
                // buffer cannot block both processes.
                string stdout = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                    if (stdout != null)
                        MyTrace(TraceHelp.DETAILED, "Process stdout captured, {0} chars", stdout.Length);
                    
                MyTrace(TraceHelp.DETAILED, "Process returned {0}", proc.ExitCode);
                proc.Dispose();

                MyTrace(TraceHelp.NORMAL, "- - - - Process launch test passed");
            }
            catch(Exception e)
            {
                MyTrace(TraceHelp.ERROR, "* * * * testProcessLaunch\tException caught\t{0}", e.ToString());
            }
        }

        private void MyTrace(int level, string msg, params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.Monitor, level, msg, vargs);
        }
        #endregion
    }
}
