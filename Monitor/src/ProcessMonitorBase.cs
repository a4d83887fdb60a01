using System;
using System.Diagnostics;
using LibDcAgent;
using ApplicationID=LibDcAgent.TraceHelp.ApplicationID;
using Channel=LibDcAgent.TraceHelp.Channel;

namespace Monitor
{
    public class ProcessEventArgs : EventArgs
    {
        private ProcessEvent _event;

        public ProcessEventArgs(ProcessEvent ev)
        {
            _event=ev;
        }

        public ProcessEvent Event {get{return _event;}}
    }

    //
    // Base of the monitors that run one program of the suite (BinDir\ExeName with CommandArgs) for the Monitor
    //
    public abstract class ProcessMonitorBase
    {
        public delegate void ProcessEventHandler(object sender,ProcessEventArgs e);
        public event ProcessEventHandler StatusChange;

        //
        // Members
        //
        private string _binDir;
        private string _exeName;
        private string _commandArgs;
        private ApplicationID _appId;
        private DcAgentEventWaitHandle _terminateSignal;

        //
        // Properties
        //
        public string BinDir {get{return _binDir;} set{_binDir=value;}}
        public string ExeName {get{return _exeName;} set{_exeName=value;}}
        public string CommandArgs {get{return _commandArgs;} set{_commandArgs=value;}}
        public ApplicationID AppID {get{return _appId;} set{_appId=value;}}
        public abstract Process ProcessObj {get;}

        //
        // Methods
        //
        public virtual void Initialize()
        {
        }

        public abstract void Start();
        public abstract void Stop();
        public abstract void Restart();

        //
        // Asks the program to end through its terminate event (8e6trm_<AppID>), which DCAgentApp waits on
        //
        public virtual void Terminate()
        {
            TerminateSignal.Set();
        }

        protected DcAgentEventWaitHandle TerminateSignal {
            get {
                if(_terminateSignal == null) {
                    _terminateSignal=new DcAgentEventWaitHandle("8e6trm_"+_appId.ToString());
                }
                return _terminateSignal;
            }
        }

        protected void onStatusChange(ProcessEvent ev)
        {
            if(StatusChange != null) {
                StatusChange(this,new ProcessEventArgs(ev));
            }
        }

        //
        // Points the start info at BinDir\ExeName, run in the base folder; under Mono the exe is run by the mono runtime,
        // which splits the arguments the way a shell does (a backslash escapes the next character)
        //
        protected void setStartInfo(ProcessStartInfo si)
        {
            si.FileName=_binDir+"\\"+_exeName;
            si.WorkingDirectory=DCAgentApp.Current.Config.BaseDir;
            if(Type.GetType("Mono.Runtime") != null) {
                si.Arguments="\""+si.FileName.Replace('\\','/')+"\" "+si.Arguments.Replace("\\","\\\\");
                si.FileName="mono";
            }
        }

        protected void MyTrace(int level,string msg,params object[] vargs)
        {
            TraceHelp.Default.Write(Channel.MONMGR,level,msg,vargs);
        }
    }
}
