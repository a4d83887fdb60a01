using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;
using System.Threading;
using LibDcAgent;
using ApplicationID=LibDcAgent.TraceHelp.ApplicationID;
using Channel=LibDcAgent.TraceHelp.Channel;

namespace Monitor
{
    public abstract class MonitorMainBase : DCAgentApp
    {
        public enum ShellType
        {
            Service=1,
            Console=2
        }
        //
        // Members
        //
        private ShellType _shellType;
        private EventLog _eventLog;
        private Reconfig _reconfig;
        private MonitorPipeService _pipeService;
        private AdminEmail _adminEmail;
        private LogCleanup _logCleanup;
        private bool _disableScannerApps;
        private bool _disableTransmitter;

        private QMailBox _workAssignmentMailbox;
        private ProcessMonitorBase _logscanProcess;
        private ProcessMonitorBase _netscanProcess;
        private long _runningProcessCount;

        private CmdArgDef[] _argDefs=new CmdArgDef[] {
            new CmdArgDef("test","testmode",false,"Execute configuration / security tests"),
            new CmdArgDef("debug","debug_wait",false,"Wait for debugger to attach on startup"),
            new CmdArgDef("noscan","scan_diable",false,"Disable logscan & netscan launching"),
            new CmdArgDef("noxmit","xmit_disable",false,"Disable transmit process")
        };
        private List<Process> _terminateRegistry=new List<Process>();

        //
        // Properties
        //
        public abstract string ModeName{get;}
        protected abstract bool startMode();
        public bool DisableScannerApps{get{return _disableScannerApps;}}
        public bool DisableTransmitter{get{return _disableTransmitter;}}

        //
        // Methods
        //
        public bool Start(EventLog eventLog,string[] args,ShellType shellType)
        {
            bool status=preStart();
            if(!status) {
                return false;
            }

            _shellType=shellType;
            _eventLog=eventLog;

            //
            // Create a nice message for the event log that is announced only once when the system starts
            // It might seem irrelevant after hte system has started, but it is important for two reasons:
            //  1. It is a valuable clue when the user is configuring ACL to protect the log files
            //  2. It is an invitation to the user to put their log files on a different drive from the system drive
            //
            string logDir=base.Config.LogDir;
            string startupMsg=String.Format("The evleto AD Agent service is writing its primary activity logs to folder {0}.",logDir);

            _eventLog.Source="8e6dcagent";
            _eventLog.WriteEntry(startupMsg);

            //
            // Now we can announce that the system is starting to the event log
            //
            startupMsg=String.Format("\tStart\tMonitor is starting in {0} shell using account {1}, mode is {2}",
                _shellType,WindowsIdentity.GetCurrent().Name,ModeName);
            _eventLog.WriteEntry(startupMsg,EventLogEntryType.Information);

            //
            // Initialize DCAgentApp, which will in turn read the app configuration file, cmdline and so forth
            // 
            status=base.Initialize(ApplicationID.Monitor,args,_argDefs);
            if(!status) {
                _eventLog.WriteEntry("DCAgentApp.Initialize failed!");
                return false;
            }

            MyTrace(TraceHelp.NORMAL,startupMsg);

            base.Config.Load();
            MyTrace(TraceHelp.NORMAL,"Loaded system configuration file v{0}.{1} from {2}",
                base.Config.SchemaVersion,base.Config.DataVersion,base.Config.ConfigPath);

            _workAssignmentMailbox=new QMailBox("Monitor.WorkAssignment",false);
            _pipeService=new MonitorPipeService();
            _pipeService.Initialize();

            //
            // Tell the actual instance what to do
            //
            status=!startMode();
            if(!status) {
                //
                // Create global system services and start them
                //
                _logCleanup=new LogCleanup();
                _logCleanup.Initialize(base.Config.TeamOptions);

                _adminEmail=new AdminEmail();
                _adminEmail.Initialize(base.Config.NotificationConfiguration);

                _reconfig=new Reconfig();
                _reconfig.ServiceMode=(_shellType==ShellType.Service);
                _reconfig.Initialize();

                //
                // In the primary Monitor instance, handle global work assignments and flag them as needed
                //
                Pulse.Register(new Pulse.PulseHandler(updateWorkAssignments),null);

                //
                // Run the main loop on a separate thread so that the caller isn't stuck indefinately
                //
                Thread _main=new Thread(new ThreadStart(runMain));
                _main.Start();
            }

            return true;
        }

        protected bool updateWorkAssignments(object unused,int elapsed)
        {
            const int heartbeat=30000;
            if(elapsed >= heartbeat) {
                //
                // Read the work assignment mailbox; this loop semi-procedure ONLY handles global work assignments
                // The newest one found is redistributed to each agent mailbox
                //
                QMailMsg msg=_workAssignmentMailbox.GetNewestMessage();
                if(msg != null) {
                    if(!msg.TestHeader("Type","GlobalWorkAssignment",true)) {
                        MyTrace(TraceHelp.ERROR,"updateWorkAssignments\tUnexpected message in {0}, msgid={1}",_workAssignmentMailbox.Name,msg.MessageId);
                        _workAssignmentMailbox.DeleteMessage(msg);
                        return updateWorkAssignments(null,elapsed);
                    }

                    //
                    // Re-distribute the work assignment message (this one)
                    //
                    QMail.PurgeMailbox("Netscan.WorkAssignment");
                    QMail.PurgeMailbox("Logscan.WorkAssignment");

                    msg.ClearRecipients();
                    msg.AddRecipient("Netscan.WorkAssignment@.");
                    msg.AddRecipient("Logscan.WorkAssignment@.");
                    QMail.Send(msg);

                    _workAssignmentMailbox.DeleteAll();
                    postWorkAssignmentsUpdated(msg);

                    MyTrace(TraceHelp.DETAILED,"updateWorkAssignments\tNew global work assignment received from {0}",msg.From);
                    return true;
                }
                return true;
            }

            return false;
        }

        //
        // This function is called when new work assignments were found; after the new assignments are posted to each agent
        // If the derived class overrides, it should call the base impl BEFORE doing whatever is necessary
        //
        protected virtual void postWorkAssignmentsUpdated(QMailMsg msg)
        {
            if(_netscanProcess != null) {
                MyTrace(TraceHelp.NORMAL,"postWorkAssignmentsUpdated\tRestarting Netscan process");
                _netscanProcess.Restart();
            }
            if(_logscanProcess != null) {
                MyTrace(TraceHelp.NORMAL,"postWorkAssignmentsUpdated\tRestarting Logscan process");
                _logscanProcess.Restart();
            }
        }

        private void runMain()
        {
            while(!DCAgentApp.TerminateSignalWait(2000)) {
                Pulse.Drive();
            }
        }

        //
        // Used to control the logscan and netscan processes
        //
        protected ProcessMonitorBase logscanProcess {
            get {return _logscanProcess;}
            set {_logscanProcess=value;}
        }

        protected ProcessMonitorBase netscanProcess {
            get {return _netscanProcess;}
            set {_netscanProcess=value;}
        }

        protected ProcessMonitorBase launch(ApplicationID appId,string exeName,string cmdArgs)
        {
            ProcessMonitorBase proc=null;

            if(appId==ApplicationID.Transmit) {
                proc=new TransmitProcessMonitor();
            } else {
                proc=new ProcessMonitor();
            }

            proc.Initialize();
            return launch(proc,appId,exeName,cmdArgs);
        }

        protected ProcessMonitorBase launch(ProcessMonitorBase newMonitor,ApplicationID appId,string exeName,string cmdArgs)
        {
            ProcessMonitorBase proc=newMonitor;
            proc.BinDir=base.Config.BinDir;
            proc.AppID=appId;
            proc.ExeName=exeName;
            proc.CommandArgs=cmdArgs;
            proc.StatusChange+=new ProcessMonitorBase.ProcessEventHandler(onProcessStatusChanged);
            proc.Start();
            return proc;
        }

        private void onProcessStatusChanged(object sender,ProcessEventArgs e)
        {
            //
            // Count up the total number of running processes since we need to wait for them to timeout and exit
            //
            switch(e.Event) {
            case ProcessEvent.Attached:
                Interlocked.Add(ref _runningProcessCount,1);
                break;
            case ProcessEvent.Started:
                Interlocked.Add(ref _runningProcessCount,1);
                break;
            case ProcessEvent.Stopped:
                //
                // It's worth noting that if the process restarts, we will first see a stopped and then a started event
                //
                Interlocked.Add(ref _runningProcessCount,-1);
                break;
            }
        }

        protected override bool OnCommandArgParse(CmdArgDef def,string param)
        {
            if(def.Switch=="test") {
                base.Config.TestMode=true;
                return true;
            } else if(def.Switch=="noscan") {
                _disableScannerApps=true;
                return true;
            } else if(def.Switch=="noxmit") {
                _disableTransmitter=true;
                return true;
            }

            return base.OnCommandArgParse(def,param);
        }

        public virtual void Stop()
        {
            MyTrace(TraceHelp.NORMAL,"Monitor_main.Stop called");
            _pipeService.Terminate();
            QMail.Shutdown();

            //
            // Wait until all the managed processes have stopped (or timeout)
            //
            int count=10;

            while(true) {
                long running=Interlocked.Read(ref _runningProcessCount);
                if(running==0) {
                    MyTrace(TraceHelp.NORMAL,"All managed processes have been shut down");
                    break;
                }
                Thread.Sleep(1000);
                if((--count) <= 0)
                    break;
            }

            //
            // If the processes did not stop in time, kill any processes that are present in the reg
            //
            if(count <= 0) {
                foreach(Process p in _terminateRegistry) { try {
                        if(p.Id != 0 && !p.HasExited) {
                            MyTrace(TraceHelp.NORMAL,"Terminating obstinate process {0}",p.StartInfo.FileName);
                            p.Kill();
                            Thread.Sleep(1000);
                        }
                        p.Close();
                    } catch(Exception) {}
                }
            }

            base.Shutdown();
            MyTrace(TraceHelp.NORMAL,"############################ Service Shutdown #############################");
        }

        protected virtual bool preStart()
        {
            return true;
        }

        //
        // Helper methods
        //
        protected void MyTrace(int level,string msg,params object[] vargs)
        {
            TraceHelp.Default.Write(Channel.main_service,level,msg,vargs);
        }

        protected void RegisterForTerminate(Process p)
        {
            _terminateRegistry.Add(p);
        }

        //
        // Create and select (based on configuration data) the correct version of the monitor class
        //
        public static MonitorMainBase Create()
        {
            TeamConfig teamConfig=new TeamConfig();
            teamConfig.Load();

            if(teamConfig.TestMode || Array.Exists(Environment.GetCommandLineArgs(),delegate(string arg) {return arg.ToLower()=="-test";})) {
                return new MonitorMainTest();
            } else if(teamConfig.MasterServer == Environment.MachineName) {
                return new MonitorMainMaster();
            }

            return new MonitorMainSlave();
        }
        public virtual void SetHackShutdownRequest() {}
    }

    //
    // Primary monitor instance (which runs global services)
    //
    class MonitorMainMaster : MonitorMainBase
    {
        //
        // Members
        //
        private DcAgentEventWaitHandle _workAllocDoneSig;
        private DcAgentEventWaitHandle _workAllocTrigger;
        private ProcessMonitorBase _collectorProcess;
        private TransmitProcessMonitor _transmitProcess;
        private KVSet _stateFile;
        private AlarmGenerator _alarmGenerator;
        private MetricsAggregator _metricsAggregator;

        //
        // Methods
        //
        protected override bool startMode()
        {
            MyTrace(TraceHelp.NORMAL,"Starting this server in PRIMARY mode");

            //
            // Initialize some stuff
            //
            StateReset reset=new StateReset();
            reset.ExecuteCleanup(base.Config);

            //
            // Read the state file and determine if it's time to run the work allocation job
            //
            _stateFile=new KVSet(base.Config.SpoolDir+"\\monitor_master.state.txt",null,null);
            _stateFile.Add("lastGlobalWorkAlloc",DateTime.MinValue.ToString());
            _stateFile.Add("lastGlobalWorkAlloc_ConfigVersion","0.0");
            _stateFile.Load();

            _metricsAggregator=new MetricsAggregator(base.Config);
            _workAllocDoneSig=new DcAgentEventWaitHandle("8e6workAllocDone");
            _workAllocTrigger=new DcAgentEventWaitHandle("8e6workAllocTrig");

            //
            // Start the collector (for us, not a remote system, since that is the most logical choice)
            // Since the collector startup order will determine if the work allocation runs, launch it first
            //
            bool executeWorkAlloc=orderWorkAllocIfNeeded();
            if(_collectorProcess == null) {
                _collectorProcess=launch(ApplicationID.Collector,"8e6collector.exe",null);

                //
                // We need to give the collector some time to run work alloc functions before letting other processes
                // attach to it, or these processes will start without any work assignments at all
                // We do this by waiting for the collector to signal that it has completed
                //
                if(executeWorkAlloc) {
                    while(true) {
                        if(_workAllocDoneSig.WaitOne(1000,false)) {
                            _workAllocDoneSig.Reset();
                            break;
                        }
                        if(DCAgentApp.TerminateSignalWait(0)) {
                            return false;
                        }
                    }
                } else {
                    Thread.Sleep(3000);
                }
            }

            //
            // Initialize the global work assignments
            //
            updateWorkAssignments(null,Int16.MaxValue);

            //
            // Start the logscan and netscan subprocesses if they are enabled in the configuration
            //
            if(!DisableScannerApps) {
                if(logscanProcess == null) {
                    logscanProcess=launch(ApplicationID.Logscan,"8e6logscan.exe",null);
                }
                if(netscanProcess == null) {
                    netscanProcess=launch(ApplicationID.NetScan,"8e6netscan.exe",null);
                }
            } else {
                MyTrace(TraceHelp.ERROR,"MonitorMainMaster\tWARNING: Logscan/Netscan disabled with -noscan command line option");
            }

            //
            // Start the transmit process if they are enabled in the configuration
            //
            if(!DisableTransmitter) {
                if(_transmitProcess == null) {
                    TransmitProcessMonitor xmit=new TransmitProcessMonitor();
                    _transmitProcess=(TransmitProcessMonitor)launch(xmit,ApplicationID.Transmit,"8e6transmit.exe",null);
                }
            } else {
                MyTrace(TraceHelp.ERROR,"startMode\tWARNING: Transmitter disabled with -noxmit command line option");
            }

            //
            // Start the global alarm generation process
            //
            _alarmGenerator=new AlarmGenerator(base.Config);
            return true;
        }

        //
        // This method decides if the first start work assignment needs to execute based on the state file
        //
        private bool orderWorkAllocIfNeeded()
        {
            bool workAllocDue=false;

            //
            // If our work allocation is more than 90 days old, then it's time to do it again
            //
            DateTime lastGlobalWork=_stateFile["lastGlobalWorkAlloc",DateTime.MinValue];
            DateTime todayLocal=DateTime.Now;

            if(lastGlobalWork < todayLocal.AddDays(-90)) {
                workAllocDue=true;
            } else {
                //
                // Also if the config file version changed since the last work allocation
                //
                if(String.Format("{0}.{1}",base.Config.SchemaVersion,base.Config.DataVersion) != _stateFile["lastGlobalWorkAlloc_ConfigVersion",""]) {
                    workAllocDue=true;
                }
            }

            if(workAllocDue) {
                _workAllocDoneSig.Reset();
                _workAllocTrigger.Set();
            }

            return workAllocDue;
        }

        //
        // Called when the process is cleanly shutting down; its primary job is to terminate any running processes
        //
        public override void Stop()
        {
            if(netscanProcess != null) {
                netscanProcess.Terminate();
                RegisterForTerminate(netscanProcess.ProcessObj);
                netscanProcess=null;
            }
            if(logscanProcess != null) {
                logscanProcess.Terminate();
                RegisterForTerminate(logscanProcess.ProcessObj);
                logscanProcess=null;
            }
            if(_transmitProcess != null) {
                _transmitProcess.Stop();
                RegisterForTerminate(_transmitProcess.ProcessObj);
                _transmitProcess=null;
            }
            if(_collectorProcess != null) {
                _collectorProcess.Terminate();
                RegisterForTerminate(_collectorProcess.ProcessObj);
                _collectorProcess=null;
            }

            base.Stop();
        }

        //
        // Properties
        //
        public override string ModeName {
            get {return "Master";}
        }

        private void loadState()
        {
        }

        protected override void postWorkAssignmentsUpdated(QMailMsg msg)
        {
            base.postWorkAssignmentsUpdated(msg);

            //
            // Mark this activity in the state file against the current configuration (to avoid loop behavior)
            //
            _stateFile["lastGlobalWorkAlloc_ConfigVersion"]=String.Format("{0}.{1}",base.Config.SchemaVersion,base.Config.DataVersion);
            _stateFile["lastGlobalWorkAlloc"]=DateTime.Now.ToString();
            _stateFile.Save();
        }

        public override void SetHackShutdownRequest()
        {
            _transmitProcess.HackShutdownRequest=true;
        }
    }

    public class TransmitFSM
    {
        private int _eventProcDepth;

        //
        // Types
        //
        public enum XmitState
        {
            DISABLED=0,
            IDLE,
            LOADING,
            SENDING,
            CONNECTFAILED,
            TERMINATING,
            SHUTDOWN
        };

        public enum XmitEvent
        {
            Enable_ON=1,
            Enable_OFF,
            GO_Req,
            GO_Send,
            GO_Done,
            GO_Err,
            Connect_Fail,
            Connect_Retry,
            Term_detect,
            Term_timeout,
            Shutdown_Req			// Can enter from any state
        };

        public class StateChangeEventArgs : EventArgs
        {
            public XmitState	NewState;
            public XmitState	OldState;
            public XmitEvent	Event;
        };

        public delegate void StateChangeHandler(object sender,StateChangeEventArgs e);

        //
        // Members
        //
        private XmitState _xmitState=XmitState.DISABLED;
        private StateChangeEventArgs _changeArgs=new StateChangeEventArgs();
        public event StateChangeHandler StateChanged;

        public bool IsIdle {
            get {return (_xmitState==XmitState.IDLE);}
        }
        public bool IsDisabled {
            get {return (_xmitState==XmitState.DISABLED);}
        }
        public bool IsShutdown {
            get {return (_xmitState==XmitState.SHUTDOWN);}
        }

        public void EventProc(XmitEvent ev)
        {
            //
            // We track the depth of recursive calls here because we cannot fire off multiple state change events in quick
            // succession. If that happens then we end up with reentrant calls that will in turn wipe out _xmitState and
            // confuse the fsm logic.
            //
            _eventProcDepth++;

            XmitState prevState=_xmitState;
            bool handled=false;

            switch(_xmitState) {
            case XmitState.DISABLED:
                if(ev == XmitEvent.Enable_ON) {
                    _xmitState=XmitState.IDLE;
                } else if(ev == XmitEvent.Enable_OFF) {
                    handled=true;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    _xmitState=XmitState.SHUTDOWN;
                }
                break;
            case XmitState.IDLE:
                if(ev == XmitEvent.Enable_ON) {
                    handled=true;
                } else if(ev == XmitEvent.Enable_OFF) {
                    _xmitState=XmitState.DISABLED;
                } else if(ev == XmitEvent.GO_Req) {
                    _xmitState=XmitState.LOADING;
                } else if(ev == XmitEvent.Connect_Fail) {
                    _xmitState=XmitState.CONNECTFAILED;
                } else if(ev == XmitEvent.Term_detect) {
                    _xmitState=XmitState.CONNECTFAILED;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    _xmitState=XmitState.TERMINATING;
                }
                break;
            case XmitState.LOADING:
                if(ev == XmitEvent.Enable_OFF) {
                    _xmitState=XmitState.DISABLED;
                } else if(ev == XmitEvent.GO_Send) {
                    _xmitState=XmitState.SENDING;
                } else if(ev == XmitEvent.GO_Err) {
                    _xmitState=XmitState.IDLE;
                } else if(ev == XmitEvent.Term_detect) {
                    _xmitState=XmitState.CONNECTFAILED;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    _xmitState=XmitState.TERMINATING;
                }
                break;
            case XmitState.SENDING:
                if(ev == XmitEvent.Enable_OFF) {
                    _xmitState=XmitState.DISABLED;
                } else if(ev == XmitEvent.GO_Done) {
                    _xmitState=XmitState.IDLE;
                } else if(ev == XmitEvent.GO_Err) {
                    _xmitState=XmitState.IDLE;
                } else if(ev == XmitEvent.Connect_Fail) {
                    _xmitState=XmitState.CONNECTFAILED;
                } else if(ev == XmitEvent.Term_detect) {
                    _xmitState=XmitState.CONNECTFAILED;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    _xmitState=XmitState.TERMINATING;
                }
                break;
            case XmitState.CONNECTFAILED:
                if(ev == XmitEvent.Enable_OFF) {
                    _xmitState=XmitState.DISABLED;
                } else if(ev == XmitEvent.Connect_Retry) {
                    _xmitState=XmitState.IDLE;
                } else if(ev == XmitEvent.Term_detect) {
                    handled=true;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    _xmitState=XmitState.SHUTDOWN;
                }
                break;
            case XmitState.TERMINATING:
                if(ev == XmitEvent.Term_timeout) {
                    _xmitState=XmitState.SHUTDOWN;
                } else if(ev == XmitEvent.Term_detect) {
                    _xmitState=XmitState.SHUTDOWN;
                } else if(ev == XmitEvent.Shutdown_Req) {
                    handled=true;
                }
                break;
            case XmitState.SHUTDOWN:
                //
                // Yes, all events are handled (so that they don't cause warnings) and ignored
                // Take that, warnings!!
                //
                handled=true;
                break;
            }

            //
            // Fire the state change event if _xmitState was modified, otherwise ignore or report as an error
            //
            if(_xmitState != prevState) {
                MyTrace(TraceHelp.EXTREMELY_DETAILED,"TransmitFSM.EventProc\tState change: {0} to {1} on event {2}",prevState,_xmitState,ev);
                onEnterState(_xmitState,ev,prevState);
            } else if(!handled) {
                MyTrace(TraceHelp.ERROR,"TransmitFSM.EventProc\tUnexpected event {0} received in state {1}, event discarded.",ev,_xmitState);
            }

            _eventProcDepth--;
        }

        private void onEnterState(XmitState newState,XmitEvent ev,XmitState prevState)
        {
            if(StateChanged != null) {
                _changeArgs.OldState=prevState;
                _changeArgs.NewState=newState;
                _changeArgs.Event=ev;
                StateChanged(this,_changeArgs);
            }
        }

        private void MyTrace(int level,string msg,params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.main_xmit,level,msg,vargs);
        }
    };
};
