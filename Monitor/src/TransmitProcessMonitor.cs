using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;  // for System.Timers.Timer object
using LibDcAgent;

namespace Monitor
{
    class TransmitProcessMonitor : ProcessMonitorBase
    {
        private WaitHandle[] _goHandles = new WaitHandle[3];
        private DcAgentEventWaitHandle _goSignal;
        private DcAgentEventWaitHandle _goAllSignal;
        private DcAgentEventWaitHandle _goTestSignal;
        private TraceHelp _trace;
        private Process _proc;             // running process object, null if !running
        private bool _shutdownReq;
        private bool _termDetected;
        private bool _hackShutdownRequest;
        private bool _configReloaded = true;
        private bool _prevXmitEnabledState;
        private int _dataSerial;
        private int _activeSerial;
        private int _sentSerial;
        private System.Timers.Timer _timer = new System.Timers.Timer();
        private TransmitFSM _xmitFSM = new TransmitFSM();

        enum ResponseCode
        {
            INVALID = -1,
            GOOPEN = 1, 
            GOCLOSE = 2, GODONE = 3,
            IDLE = 4, CONNECT = 5, DISCONNECT = 6, AUTHENTICATED = 7, TRANSMIT = 8
        };

        #region public methods

        public override Process ProcessObj
        {
            get
            {
                return _proc;
            }
        }

        #endregion   //    public methods

        #region implementation

        TeamConfig Config
        {
            get
            {
                return DCAgentApp.Current.Config;
            }
        }

        bool IsProcessRunning
        {
            get
            {
                if (_proc == null)
                    return false;

                if (_proc.Id != 0 && !_proc.HasExited)
                    return true;

                return false;
            }
        }

        string committedSessionsPath
        {
            get
            {
                return Config.SpoolDir + "\\session_table.commit.txt";
            }
        }

        void startTransmitter()
        {
            try
            {
                Debug.Assert(_proc == null);

                _proc = new Process();

                _proc.StartInfo.Arguments = String.Format("IS[{0}] {1} LD[4] {2} LT[{3}\\transmit.log]",
                    committedSessionsPath,
                    File.Exists(committedSessionsPath) ? String.Format("IL[{0}]", committedSessionsPath) : "",
                    applianceConfigCommand,
                    Config.SpoolDir);
                setStartInfo(_proc.StartInfo);
                _proc.StartInfo.UseShellExecute = false;
                _proc.StartInfo.RedirectStandardInput = true;
                _proc.StartInfo.RedirectStandardOutput = true;
                _proc.StartInfo.StandardOutputEncoding = Encoding.Unicode;
                _termDetected = false;
                _proc.EnableRaisingEvents = true;
                _proc.Exited += delegate(object sender, EventArgs args)
                {
                    _termDetected = true;
                };
                _proc.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
                _proc.Start();
                _proc.BeginOutputReadLine();

            }
            catch (Exception e)
            {
                MyTrace(TraceHelp.TraceLevel.Error, "startTransmitter\tException caught\t{0}", e.ToString());

                if (_proc != null)
                    _proc.Close();

                _proc = null;
            }
        }

        void monitorThreadproc(object unused)
        {
            while (!_xmitFSM.IsShutdown)
            {
                Idle();
                Thread.Sleep(1000);
            }
            _trace.Close();
        }

        public override void Stop()
        {
            _shutdownReq = true;
        }

        public override void Restart()
        {
        }

        public override void Start()
        {
            foreach (Process proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
            {
                proc.Kill();
                proc.Close();
            }

            _trace = new TraceHelp();
            _trace.Initialize(TraceHelp.ApplicationID.Transmit, null, true);

            _goSignal = new DcAgentEventWaitHandle("8e6xmitgo");
            _goAllSignal = new DcAgentEventWaitHandle("8e6xmitall");
            _goTestSignal = new DcAgentEventWaitHandle("8e6xmittest");

            _goHandles[0] = _goSignal;
            _goHandles[1] = _goAllSignal;
            _goHandles[2] = _goTestSignal;


            MyTrace(TraceHelp.TraceLevel.Info, "TransmitProcessMonitor\tSignal events are open for business");

            Config.Reloaded += delegate(object sender, EventArgs args)
            {
                _configReloaded = true;
            };

            _xmitFSM.StateChanged += new TransmitFSM.StateChangeHandler(_xmitFSM_StateChanged);
            ThreadPool.QueueUserWorkItem(monitorThreadproc);
        }

        void _xmitFSM_StateChanged(object sender, TransmitFSM.StateChangeEventArgs e)
        {
            switch (e.NewState)
            {
                case TransmitFSM.XmitState.DISABLED:
                    terminateTransmitProcess();
                    break;

                case TransmitFSM.XmitState.IDLE:
                    if (!IsProcessRunning)
                    {
                        startTransmitter();
                    }
                    else
                    {
                        if (e.Event == TransmitFSM.XmitEvent.GO_Done && e.OldState == TransmitFSM.XmitState.SENDING)
                        {
                            // Update our serial number for the bits that were sent
                            _sentSerial = _activeSerial;
                        }
                    }
                    break;

                case TransmitFSM.XmitState.LOADING:
                    _activeSerial = _dataSerial;
                    sendCommand("GO[{0} ]", pendingFilePath);
                    break;

                case TransmitFSM.XmitState.CONNECTFAILED:
                    terminateTransmitProcess();
                    _timer = new System.Timers.Timer();         // let runaway timers be garbage collected
                    _timer.Interval = 60000;
                    _timer.Elapsed += delegate(object o, ElapsedEventArgs j)
                    {
                        lock (this)
                        {
                            _timer.Stop();
                            _xmitFSM.EventProc(TransmitFSM.XmitEvent.Connect_Retry);
                        }
                    };
                    _timer.Start();
                    break;

                case TransmitFSM.XmitState.TERMINATING:
                    _timer = new System.Timers.Timer();         // let runaway timers be garbage collected
                    _timer.Interval = 5000;
                    _timer.Elapsed += delegate(object u, ElapsedEventArgs j)
                    {
                        lock (this)
                        {
                            _timer.Stop();
                            _xmitFSM.EventProc(TransmitFSM.XmitEvent.Term_timeout);
                        }
                    };
                    _timer.Start();
                    sendCommand("TM[]");
                    break;

                case TransmitFSM.XmitState.SHUTDOWN:
                    terminateTransmitProcess();
                    break;
            }
        }

        void terminateTransmitProcess()
        {
            if (IsProcessRunning)
            {
                _proc.CancelOutputRead();
                _proc.Kill();

                // Delay to give process chance to exit on its own before checking for hung sub
                Thread.Sleep(1000);

                if (_proc.HasExited)
                    MyTrace(TraceHelp.TraceLevel.Warning, "Transmit process terminated forcibly.");
                else
                    MyTrace(TraceHelp.TraceLevel.Error, "Unable to terminate process " + ExeName);
            }
            _proc = null;
        }

        void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                Debug.WriteLine(e.Data.ToString());

                string data;
                TraceHelp.TraceLevel level;
                TraceHelp.Channel chan = remapRxStream(e.Data, out data, out level);
                bool valid = true;

                // Log status messages at debug level (they're otherwise redundant)
                if (chan == TraceHelp.Channel.TRANSMIT)
                {
                    lock (this)
                    {
                        processStatusMessage(data);
                    }

                    level = TraceHelp.TraceLevel.Debug;
                }

                if (valid)
                    _trace.Write(chan, level, data);
            }
            catch
            {
                ; // don't let exception in delegate kill main thread of execution
            }
        }


        /// <summary>
        /// Parse the fields of a log entry from the transmit helper process into its component fields, which
        /// we reconstruct here.
        /// </summary>
        /// <param name="origData">The data from the log entry</param>
        /// <param name="resultData">A rebuilding of the entry with the repeated source application fields removed</param>
        /// <param name="level">The trace level of the output</param>
        /// <returns>The component of the parent application that generated the trace message</returns>
        TraceHelp.Channel remapRxStream(
            string origData,
            out string resultData,
            out TraceHelp.TraceLevel level)
        {
            string[] parts = origData.Split('\t');
            if (parts.Length < 5)
                throw new Exception("Bad log format from transmitter: " + origData);

            level = (TraceHelp.TraceLevel)Convert.ToInt32(parts[0]); 

            resultData = StringHelp.Join(parts, 4, parts.Length - 4, '\t');

            return (TraceHelp.Channel)Enum.Parse(typeof(TraceHelp.Channel), parts[3]);
        }

        private void processStatusMessage(string txt)
        {
            ResponseCode code = ResponseCode.INVALID;
            string[] parts = txt.Split('\t');
            string r = parts[0];

            try
            {
                code = (ResponseCode)Enum.Parse(typeof(ResponseCode), r);

                switch (code)
                {
                    case ResponseCode.GOCLOSE:
                        _xmitFSM.EventProc(TransmitFSM.XmitEvent.GO_Send);
                        break;

                    case ResponseCode.GODONE:
                        _xmitFSM.EventProc(TransmitFSM.XmitEvent.GO_Done);
                        break;


                    case ResponseCode.CONNECT:
                        if (parts[1] != "SUCCESS")
                            _xmitFSM.EventProc(TransmitFSM.XmitEvent.Connect_Fail);
                        break;
                }
            }
            catch (Exception e)
            {
                MyTrace(TraceHelp.TraceLevel.Error, "processStatusMessage\tUnable to parse response code {0}\t{1}", r, e.ToString());
            }
        }

        protected void Idle()
        {
            lock(this)
            {
                if (_xmitFSM.IsIdle)
                    pulseGoSignals();

                pulseEnable();

                pulseShutdown();
            }
        }

        private void pulseEnable()
        {
            if (_prevXmitEnabledState != applianceConfig.Enabled)
            {
                _prevXmitEnabledState = applianceConfig.Enabled;
                _xmitFSM.EventProc(applianceConfig.Enabled ? TransmitFSM.XmitEvent.Enable_ON : TransmitFSM.XmitEvent.Enable_OFF);
            }
            else
                if (_configReloaded && _xmitFSM.IsIdle)
                {
                    _configReloaded = false;
                    sendConfigToTransmitter();
                }
        }

        public bool HackShutdownRequest
        {
            get
            {
                return _hackShutdownRequest;
            }

            set
            {
                _hackShutdownRequest = true;
            }
        }

        private void pulseShutdown()
        {
            if (_shutdownReq)
            {
                _xmitFSM.EventProc(TransmitFSM.XmitEvent.Shutdown_Req);
                return;
            }

            if (_termDetected)
            {
                _termDetected = false;
                terminateTransmitProcess();
                _xmitFSM.EventProc(TransmitFSM.XmitEvent.Term_detect);
            }
            else if (_hackShutdownRequest)
            {
                MyTrace(TraceHelp.TraceLevel.Info, "Windows 2000 special mode termination for transmit process");
                _xmitFSM.EventProc(TransmitFSM.XmitEvent.Shutdown_Req);
            }
        }

        private void sendConfigToTransmitter()
        {
            MyTrace(TraceHelp.TraceLevel.Warning, "sendConfigToTransmitter\tSending updated connnection info to transmit module: {0}:{1}, *******",
                applianceConfig.Address, applianceConfig.Port);
            sendCommand(applianceConfigCommand);
        }

        private string applianceConfigCommand
        {
            get
            {
                return String.Format("RA[{0}:{1}] UP[{2}]",
                    applianceConfig.Address,
                    applianceConfig.Port,
                    applianceConfig.PassphrasePlaintext);
            }
        }

        private ApplianceConfig applianceConfig
        {
            get
            {
                return Config.AppliancesConfig.Appliances[0];
            }
        }

        private string pendingFilePath
        {
            get
            {
                return Config.SpoolDir + "\\session_table.pend.txt";
            }
        }

        private void pulseGoSignals()
        {
            switch (WaitHandle.WaitAny(_goHandles, 0, false))
            {
                case 0: 
                    _goSignal.Reset();
                    _dataSerial++;
                    MyTrace(TraceHelp.TraceLevel.Debug, "TransmitProcessMonitor\tGO signal recognized, data serial is {0}", _dataSerial);
                    break;


                case 1: 
                    _goAllSignal.Reset();
                    _dataSerial++;
                    MyTrace(TraceHelp.TraceLevel.Warning, "TransmitProcessMonitor\tGO ALL recognized, data serial is {0}", _dataSerial);
                    resetCommittedState();
                    break;
            }


            if (_dataSerial > _sentSerial)
            {
                _xmitFSM.EventProc(TransmitFSM.XmitEvent.GO_Req);
            }
        }

        private void resetCommittedState()
        {
            try
            {
                StreamWriter fs = new StreamWriter(new FileStream(committedSessionsPath, FileMode.Create, FileAccess.Write, FileShare.None),Encoding.Unicode);
                fs.Write("");
                fs.Close();

                sendCommand("IL[{0}]", committedSessionsPath);
            }
            catch (Exception e)
            {
                MyTrace(TraceHelp.TraceLevel.Error, "resetCommittedState\tException caught\t{0}", e.ToString());
            }
        }

        void sendCommand(string msg, params object[] vargs)
        {
            // If not running, silently eat the command since the restarted process will read the
            // committed ref file to determine how much of the session table provider queue to read
            if (IsProcessRunning)
            {
                if (vargs == null || vargs.Length == 0)
                    _proc.StandardInput.WriteLine(msg);
                else
                    _proc.StandardInput.WriteLine(msg, vargs);
            }
        }

        void MyTrace(TraceHelp.TraceLevel level, string msg, params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.MONMGR, level, msg, vargs);
        }
#endregion   // implementation
    }
}
