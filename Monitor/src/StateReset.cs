using System;
using System.IO;
using LibDcAgent;

namespace Monitor
{
    //
    // A team state reset (ordered through MonitorPipeService) arrives as a message in Monitor.StateReset;
    // ExecuteCleanup discards this agent's session and process state before the programs start
    //
    public class StateReset
    {
        private static readonly string[] _stateMasks=new string[] {
            "session_table.*","*_state.*","*.state.txt","chaff_table.*"
        };

        private QMailBox _mailbox;

        private QMailBox mailbox {
            get {
                if(_mailbox == null) {
                    _mailbox=new QMailBox("Monitor.StateReset",false);
                }
                return _mailbox;
            }
        }

        public void ExecuteCleanup(TeamConfig cfg)
        {
            if(!mailbox.MessageAvailable) {
                return;
            }

            int count=0;
            foreach(string mask in _stateMasks) {
                foreach(string path in Directory.GetFiles(cfg.SpoolDir,mask)) {
                    File.Delete(path);
                    count++;
                }
            }
            mailbox.DeleteAll();
            MyTrace(TraceHelp.NORMAL,"StateReset.ExecuteCleanup\tState reset: {0} state files removed from {1}",count,cfg.SpoolDir);
        }

        //
        // A satellite that gets a state reset while running restarts its service so that ExecuteCleanup runs
        //
        public void InitSatelliteMonitor()
        {
            Pulse.Register(new Pulse.PulseHandler(onPulse),null);
        }

        private bool onPulse(object unused,int elapsed)
        {
            if(elapsed < 30000) {
                return false;
            }
            if(mailbox.MessageAvailable) {
                MyTrace(TraceHelp.NORMAL,"StateReset\tState reset received, restarting the service");
                new ServiceRestart("8e6dcagent").Restart();
            }
            return true;
        }

        private void MyTrace(int level,string msg,params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.main_service,level,msg,vargs);
        }
    }
}
