using System;
using System.Diagnostics;
using System.Threading;
using LibDcAgent;

namespace Monitor
{
    //
    // Runs one program of the suite and keeps it running: a program that ends is started again
    // until Stop or Terminate is called; Restart ends it through its terminate event and starts it at once
    //
    public class ProcessMonitor : ProcessMonitorBase
    {
        private const int RestartDelayMs=10000;

        //
        // Members
        //
        private Process _proc;
        private bool _stopReq;
        private bool _restartReq;

        //
        // Properties
        //
        public override Process ProcessObj {
            get {return _proc;}
        }

        //
        // Methods
        //
        public override void Start()
        {
            _stopReq=false;
            Thread watch=new Thread(new ThreadStart(watchThread));
            watch.IsBackground=true;
            watch.Start();
        }

        public override void Stop()
        {
            Terminate();
        }

        public override void Terminate()
        {
            _stopReq=true;
            base.Terminate();
        }

        public override void Restart()
        {
            _restartReq=true;
            base.Terminate();
        }

        private void watchThread()
        {
            while(!_stopReq) {
                try {
                    //
                    // A terminate event left set (from an earlier run or a restart) would end the new process at once
                    //
                    TerminateSignal.Reset();
                    _restartReq=false;

                    Process proc=new Process();
                    proc.StartInfo.Arguments=CommandArgs;
                    proc.StartInfo.UseShellExecute=false;
                    setStartInfo(proc.StartInfo);
                    proc.Start();
                    _proc=proc;
                    MyTrace(TraceHelp.NORMAL,"ProcessMonitor\tStarted {0} (pid {1})",ExeName,proc.Id);
                    onStatusChange(ProcessEvent.Started);

                    proc.WaitForExit();
                    MyTrace(_stopReq || _restartReq ? 2 : 1,"ProcessMonitor\t{0} ended with exit code {1}",ExeName,proc.ExitCode);
                    onStatusChange(ProcessEvent.Stopped);
                } catch(Exception e) {
                    MyTrace(TraceHelp.ERROR,"ProcessMonitor\tException caught running {0}\t{1}",ExeName,e.ToString());
                }

                //
                // Wait a while before starting a program that ended by itself again
                //
                for(int waited=0; waited < RestartDelayMs && !_stopReq && !_restartReq; waited+=500) {
                    Thread.Sleep(500);
                }
            }
        }
    }
}
