/*
 * Represents one server's SWE work and places it on a host agent by priority. An agent explicitly
 * assigned the server wins first, then the host remembered from a previous load if it still has
 * SWE room, then a few random picks, and finally the master agent. Serialize stores the chosen
 * host and reloads it as the previous host for renewal.
 */
using System;
using System.Xml;
using LibDcAgent;

namespace Collector
{
	public class SweWorkItem
	{
		private string _serverName;
		private string _assignedHost;
		private string _prevAssignedHost;

		public SweWorkItem(string serverName)
		{
			_serverName=serverName;
		}

		public void ChooseHostAgent(WorkAllocationContext wac)
		{
			// 1. check for explicitly assigned
			foreach(HostAgent ag in wac.HostAgents)
				if(ag.IsServerAssigned(_serverName))
				{
					// The first agent in HostAgents order wins, even when its SWE booked ratio is
					// already 1.0 or more.
					MyTrace(TraceHelp.DETAILED,"SWE {0} assigned to {1}\t(explicit)",_serverName,ag.MachineName);
					ag.GrantTicket(this);
					_assignedHost=ag.MachineName;
					return;
				}

			// 2. check for renewal
			HostAgent prevHost=wac.GetHostAgentByName(_prevAssignedHost);
			if(prevHost!=null && prevHost.SweBookedRatio<1.0)
			{
				MyTrace(TraceHelp.DETAILED,"SWE {0} assigned to {1}\t(renewal)",_serverName,prevHost.MachineName);
				prevHost.GrantTicket(this);
				_assignedHost=prevHost.MachineName;
				return;
			}

			// 3. random
			int numTrials=Math.Min(10,wac.HostAgents.Length-1);
			for(int ix=0;ix<numTrials;ix++)
			{
				HostAgent ag=wac.RandomSweHost();
				if(ag!=null && ag.SweBookedRatio<1.0)
				{
					ag.GrantTicket(this);
					_assignedHost=ag.MachineName;
					MyTrace(TraceHelp.DETAILED,"SWE {0} assigned to {1}\t(random)",_serverName,ag.MachineName);
					return;
				}
			}

            // 4. master agent
            wac.MasterAgent.GrantTicket(this);
            _assignedHost = wac.MasterAgent.MachineName;
            MyTrace(TraceHelp.DETAILED,"SWE {0} assigned to {1}\t(last resort)",_serverName,wac.MasterAgent.MachineName);
		}

		public void Serialize(XmlElement el, bool save)
		{
			// Saving writes onto el itself, while loading searches el's children for a sweWorkItem
			// with this serverName.
			if(save)
			{
				el.SetAttribute("serverName",_serverName);
				el.SetAttribute("prevAssignedHost",_assignedHost);
			}
			else
			{
				XmlElement prevAssign=el.SelectSingleNode("sweWorkItem[@serverName='"+ _serverName +"']") as XmlElement;
				if(prevAssign!=null)
					_prevAssignedHost=prevAssign.Attributes["prevAssignedHost"].Value;
			}
		}
		public string FormatSW() {
			return String.Format("@!SW.1.1\t{0}",_serverName);
		}

		private void MyTrace(int level,string msg, params object[] vargs) {
			TraceHelp.Default.Write(TraceHelp.Channel.dctask,msg,vargs);
		}

	}
}
