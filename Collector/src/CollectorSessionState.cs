using System;
using LibDcAgent;

namespace Collector
{
	/// <summary>
	/// Per "session" (pull) state - cloned for each session from a session template.
	/// </summary>

	[Serializable]
	public class CollectorSessionState : ICloneable,ISessionState
	{
		[Serializable]
			public class SlaveAssignType {
			private DateTime _lastSend;
			public DateTime LastSend {
				get {
					return _lastSend;
				}
				set {
					_lastSend=value;
				}
			}

			private string _slaveName;
			public string SlaveName {
				get {
					return _slaveName;
				}
				set {
					_slaveName=value;
				}
			}
			private bool _assigned;
			public bool Assigned {
				get { return _assigned; } set { _assigned=value; }
			}
		}

		private SlaveAssignType _slaveAssignment;
		private Session _mySession;

		public SlaveAssignType SlaveAssignment {
			get { return _slaveAssignment; } set { _slaveAssignment=value; }
		}

		public object Clone()
		{
			// The clone gets its own copy of the slave assignment and starts with no session.
			CollectorSessionState n=new CollectorSessionState(null);
			n.SlaveAssignment.LastSend=SlaveAssignment.LastSend;
			n.SlaveAssignment.SlaveName=SlaveAssignment.SlaveName;
			n.SlaveAssignment.Assigned=SlaveAssignment.Assigned;
			return n;
		}
		public Session Session {
			get { return _mySession; } set { _mySession=value; }
		}

		/// <summary>
		/// choose the host agent for the session
		/// </summary>
		/// <param name="wac"></param>
		public void ChooseHostAgent(WorkAllocationContext wac) {
			bool overbooked=false;
			HostAgent overbookedAg=wac.MasterAgent;

			// With a single host the master takes the session without any quota check.
			if(wac.HostAgents.Length == 1) {
				buyTicket(overbookedAg);
				return;
			}
			// 1. check IP filters (for ARIN, RIPE)
			foreach(HostAgent ag in wac.IpFilteredHosts) {
				if(ag.FilterByIP(_mySession.IpAddress)) {
					buyTicket(ag);
					return;
				}
			}
			// 2. check previously assigned slave
			if(_slaveAssignment.Assigned) {
				// The previous host is rechecked against its IP filters and must still have spare
				// quota.
				HostAgent ag=testHostCandidate(wac,_slaveAssignment.SlaveName,true,out overbooked);
				if(ag!=null && !overbooked) {
					buyTicket(ag);
					return;
				}
			}
			// 3. pick one at random
				int trials=Math.Min(20,wac.IpUnfilteredHosts.Count);
				for(int tries=0;tries<trials;tries ++) {
					HostAgent ag=wac.RandomSessionHost();
					ag=testHostCandidate(wac,ag,false,out overbooked);
					if(ag!=null) {
						if(overbooked)
							overbookedAg=ag;
						else {
							buyTicket(ag);
							return;
						}
					}
				}

			// Either the last overbooked candidate seen or the master when none was found.
			buyTicket(overbookedAg);
		}

		private void buyTicket(HostAgent ag)
		{
			ag.GrantTicket(_mySession);
			// Recording the host lets the next allocation try it again as the previous assignment.
			SlaveAssignment.SlaveName=ag.MachineName;
			SlaveAssignment.Assigned=true;
		}
		/// <summary>
		/// a convenience method combining the two phases of working on a given candidate.
		/// </summary>
		private HostAgent testHostCandidate(WorkAllocationContext wac,string machineName,bool testIpFilters,out bool overbooked) {
			return testHostCandidate(wac,wac.GetHostAgentByName(machineName),testIpFilters,out overbooked);
		}

		/// <summary>
		/// return the candidate, flagged as overbooked when it is fully booked; return null when it fails the IP filters.
		/// </summary>
		private HostAgent testHostCandidate(WorkAllocationContext wac,HostAgent ag,bool testIpFilters,out bool overbooked) {
			overbooked=false;
			if(ag==null)
				return null;
			if(testIpFilters) {
				if(!ag.FilterByIP(_mySession.IpAddress)) {
					return null;
				}
			}
			// A ratio of exactly 1.0 already counts as overbooked.
			if(ag.SessionsBookedRatio>=1.0) {
				overbooked=true;
			}
			return ag;
		}

		string ISessionState.SlaveHostMachine
		{
			get { return _slaveAssignment.SlaveName; }
			set { _slaveAssignment.SlaveName=value; }
		}

		public CollectorSessionState(Session mySession)
		{
			_slaveAssignment=new SlaveAssignType();
			_mySession=mySession;
		}
	}
}
