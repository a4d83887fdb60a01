using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using LibRemote;

namespace LibDcAgent
{
	/// <summary>
	/// Client side of the remoting queues; each port comes from the registry value its server reads.
	/// </summary>
	public class Remote_aid
	{
		public static CollectorIntakeQueue CreateCollectorIntakeQueueClient(string serverName)
		{
			return BaseRemoteQueue<CollectorIntakeQueue>.ClientCreate(serverName, CollectorIntakeQueue.QueueName,
				new DCA_Registry().RemoteQueuePort("solviLiaIntake", CollectorIntakeQueue.DefaultPort));
		}

		public static QMailMessageQueue GetQmailMessageQueue(string serverName)
		{
			return BaseRemoteQueue<QMailMessageQueue>.ClientCreate(serverName, QMailMessageQueue.QueueName,
				new DCA_Registry().RemoteQueuePort("8e6qmailRx", QMailMessageQueue.DefaultPort));
		}

		/// <summary>
		/// Asks the primary for its configuration: the reply's first line is "code TAB team TAB
		/// schema TAB data TAB product"; 200 current, 201 the config text follows up to
		/// "202 TAB END_OF_DATA", 402 not admitted to the team.
		/// </summary>
		public static string Monitor_GetConfig(string masterServer, string teamName, int schemaVersion, int dataVersion, string productVersion)
		{
			return monitorRequest(masterServer, String.Format("GetConfig\t{0}\t{1}\t{2}\t{3}\t{4}",
				Environment.MachineName, teamName, schemaVersion, dataVersion, productVersion));
		}

		/// <summary>
		/// Asks this machine's Monitor to order a state reset of the whole team.
		/// </summary>
		public static string Monitor_TeamStateReset()
		{
			return monitorRequest("localhost", "TeamStateReset");
		}

		/// <summary>
		/// Asks this machine's Monitor to send its configuration to the satellites (ReconfigAndRestart).
		/// </summary>
		public static string Monitor_SendReconfigAndRestart()
		{
			return monitorRequest("localhost", "SendReconfigAndRestart");
		}

		static string monitorRequest(string serverName, string request)
		{
			try
			{
				return BaseRemoteQueue<MonitorAdminQueue>.ClientCreate(serverName, MonitorAdminQueue.QueueName,
					new DCA_Registry().RemoteQueuePort("8e6MonitorAdmin", MonitorAdminQueue.DefaultPort)).Enqueue(request);
			}
			catch (Exception e)
			{
				if (!(e is SocketException || e is RemotingException))
					throw;
				throw new NoServerPipeException(String.Format("The AD Agent monitor on {0} can't be reached: {1}", serverName, e.Message), e);
			}
		}
	}
}
