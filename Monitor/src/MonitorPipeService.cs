using System;
using System.IO;
using LibDcAgent;
using LibRemote;

namespace Monitor
{
    //
    // The Monitor's server for the admin requests that Remote_aid sends to the MonitorAdminQueue (8e6MonitorAdmin):
    //   GetConfig TAB machine TAB team TAB schemaVersion TAB dataVersion TAB productVersion
    //   TeamStateReset
    //   SendReconfigAndRestart
    // Each reply starts with a code: 200/201 done, 402 not admitted, 400 error
    //
    public class MonitorPipeService
    {
        public void Initialize()
        {
            string result="";
            MonitorAdminQueue.ServerCallback+=new MonitorAdminQueue.ServerCallbackHandler(onRequest);
            if(BaseRemoteQueue<MonitorAdminQueue>.ServerInitialize(new MonitorAdminQueue(),
                new DCA_Registry().RemoteQueuePort("8e6MonitorAdmin",MonitorAdminQueue.DefaultPort),ref result)) {
                MyTrace(TraceHelp.DETAILED,"MonitorPipeService.Initialize\tAdmin queue ready\t{0}",result);
            } else {
                MyTrace(TraceHelp.ERROR,"MonitorPipeService.Initialize\tAdmin queue failed\t{0}",result);
            }
        }

        public void Terminate()
        {
            string result="";
            MonitorAdminQueue.ServerCallback-=new MonitorAdminQueue.ServerCallbackHandler(onRequest);
            BaseRemoteQueue<MonitorAdminQueue>.ServerShutdown(ref result);
            MyTrace(TraceHelp.EXTREMELY_DETAILED,"MonitorPipeService.Terminate\tAdmin queue shutdown result={0}",result);
        }

        private string onRequest(string request)
        {
            try {
                string[] parts=request.Split('\t');
                MyTrace(TraceHelp.DETAILED,"MonitorPipeService\tRequest {0}",parts[0]);
                switch(parts[0]) {
                case "GetConfig":
                    return getConfig(parts[1],parts[2],Convert.ToInt32(parts[3]),Convert.ToInt32(parts[4]));
                case "TeamStateReset":
                    return sendToTeam("StateReset","Monitor.StateReset@!AllTeam",null);
                case "SendReconfigAndRestart":
                    return sendToTeam("ReconfigAndRestart","Monitor.Reconfig@!AllSlaves",File.ReadAllText(DCAgentApp.Current.Config.ConfigPath));
                default:
                    return String.Format("400\tUnknown request '{0}'",parts[0]);
                }
            } catch(Exception e) {
                MyTrace(TraceHelp.ERROR,"MonitorPipeService\tException caught\t{0}",e.ToString());
                return String.Format("400\tException caught\t{0}",e.Message);
            }
        }

        //
        // A satellite of this team gets the configuration file unless it has this version already
        //
        private string getConfig(string machine,string teamName,int schemaVersion,int dataVersion)
        {
            TeamConfig cfg=new TeamConfig();
            cfg.Load();

            bool member=false;
            foreach(SlaveConfig slave in cfg.Slaves) {
                if(String.Compare(slave.MachineName,machine,true) == 0) {
                    member=true;
                }
            }
            if(teamName != cfg.TeamName || !member) {
                MyTrace(TraceHelp.ERROR,"MonitorPipeService\tGetConfig from {0} (team {1}) declined: not a satellite of team {2}",machine,teamName,cfg.TeamName);
                return String.Format("402\t{0}\tnot a satellite of team {1}",machine,cfg.TeamName);
            }

            string head=String.Format("\t{0}\t{1}\t{2}\t{3}",cfg.TeamName,cfg.SchemaVersion,cfg.DataVersion,cfg.ProductVersion);
            if(schemaVersion == cfg.SchemaVersion && dataVersion == cfg.DataVersion) {
                return "200"+head;
            }
            MyTrace(TraceHelp.NORMAL,"MonitorPipeService\tSending configuration v{0}.{1} to {2}",cfg.SchemaVersion,cfg.DataVersion,machine);
            return "201"+head+"\r\n"+File.ReadAllText(cfg.ConfigPath).TrimEnd()+"\r\n202\tEND_OF_DATA";
        }

        private string sendToTeam(string subject,string recipient,string body)
        {
            QMailMsg msg=new QMailMsg();
            msg.Subject=subject;
            msg.AddRecipient(recipient);
            if(body != null) {
                msg.Body=body;
            }
            QMail.Send(msg);
            return String.Format("200\t{0} sent to {1} agent(s)",subject,DCAgentApp.Current.Config.Slaves.Count+(recipient.EndsWith("!AllTeam") ? 1 : 0));
        }

        private void MyTrace(int level,string msg,params object[] vargs)
        {
            TraceHelp.Default.Write(TraceHelp.Channel.main_service,level,msg,vargs);
        }
    }
}
