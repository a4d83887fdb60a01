using System;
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
	}
}
