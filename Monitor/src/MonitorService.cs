using System;
using System.ServiceProcess;
using System.Threading;

namespace Monitor
{
    //
    // The 8e6dcagent service: runs the Monitor that the configuration selects
    //
    public class MonitorService : ServiceBase
    {
        private MonitorMainBase _monitor;
        private Thread _start;

        public MonitorService()
        {
            ServiceName="8e6dcagent";
        }

        public static void Main()
        {
            ServiceBase.Run(new MonitorService());
        }

        //
        // The master and test mode start before OnStart returns, so their admin queue is up once the
        // service runs; a satellite waits in Start until its primary answers, so its Start runs on a
        // thread of its own
        //
        protected override void OnStart(string[] args)
        {
            _monitor=MonitorMainBase.Create();
            if(!(_monitor is MonitorMainSlave)) {
                _monitor.Start(EventLog,args,MonitorMainBase.ShellType.Service);
                return;
            }
            _start=new Thread(delegate() { _monitor.Start(EventLog,args,MonitorMainBase.ShellType.Service); });
            _start.IsBackground=true;
            _start.Start();
        }

        //
        // A satellite still waiting for its primary has nothing to stop
        //
        protected override void OnStop()
        {
            MonitorMainSlave slave=_monitor as MonitorMainSlave;
            if(slave == null || !slave.InConfigRetrieve) {
                if(_start != null)
                    _start.Join();
                _monitor.Stop();
            }
        }
    }
}
