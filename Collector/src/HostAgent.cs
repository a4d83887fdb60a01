/*
 * Stands in for one slave machine during work allocation. It keeps lists of the sessions, DC items
 * and SWE items granted to it, plus a running ticket count for each kind. Every GrantTicket
 * overload appends to its list and bumps the matching count. The booked ratios divide those counts
 * by the configured targets, and callers treat a ratio of 1.0 or more as full. IP filters and
 * assigned servers come from the SlaveConfig, while Serialize persists or restores only the three
 * counts, keyed by machine name.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Collections.Generic;

using LibDcAgent;

namespace Collector
{
	/// <summary>
	/// HostAgent - a proxy for a DcSlave.
	/// </summary>
	public class HostAgent
	{
		public const string SaveTag="hostAgent";
		
		private List<Session> _ticketedSessions;
		private SlaveConfig _cfg;
		private List<DcWorkItem> _ticketedDCs;
		private List<SweWorkItem> _ticketedSwe;
		private int _sessionTicketTarget;
		private int _dcTicketTarget;
		private int _sweTicketTarget;

		public string MachineName {
			get {
				return _cfg.MachineName;
			}
		}

		/// <summary>
		/// The counts live apart from the lists: ClearTickets(false) empties the lists but keeps
		/// these counts, so the booked ratios stay the same; only ClearTickets(true) zeroes them.
		/// </summary>
		struct tickets {
			public int session,dc,swe;
			public void Clear() {
				session=dc=swe=0;
			}
		}

		public void ClearTickets(bool global) {
			_ticketedDCs.Clear();
			_ticketedSwe.Clear();
			_ticketedSessions.Clear();
			if(global)
				_tickets.Clear();
		}
		private tickets _tickets=new tickets();

		public HostAgent(SlaveConfig cfg)
		{
			// A null config is replaced by a fresh SlaveConfig named after the local machine.
			if(cfg!=null)
				_cfg=cfg;
			else {
				_cfg=new SlaveConfig();
				_cfg.MachineName=System.Environment.MachineName;
			}
			
			_ticketedSessions=new List<Session>();
			_ticketedDCs=new List<DcWorkItem>();
			_ticketedSwe=new List<SweWorkItem>();
		}

		#region ticketed sessions
		public List<Session> TicketedSessions {
			get {
				return _ticketedSessions;
			}
		}
		public void GrantTicket(Session ses) {
			_ticketedSessions.Add(ses);
			_tickets.session++;
		}
		#endregion

		#region ticketed DCs
		public void GrantTicket(DcWorkItem it) {
			_ticketedDCs.Add(it);
			_tickets.dc++;
		}
		public int SessionTicketTarget {
			get {
				return _sessionTicketTarget;
			}
			set {
				_sessionTicketTarget=value;
			}
		}
		public double SessionsBookedRatio {
			get {
				// For example, 3 session tickets against a target of 4 gives 0.75; a target of 0
				// is a double division, so it yields infinity or NaN instead of throwing.
				return (double)_tickets.session/(double)_sessionTicketTarget;
			}
		}
		public double DCsBookedRatio {
			get {
				return (double)_tickets.dc/(double)_dcTicketTarget;
			}
		}
		public int DCTicketTarget {
			get {
				return _dcTicketTarget;
			}
			set {
				_dcTicketTarget=value;
			}
		}
		public List<DcWorkItem> TicketedDCs {
			get {
				return _ticketedDCs;
			}
		}
		#endregion

		#region ticketed SWE

		public void GrantTicket(SweWorkItem it) {
			_ticketedSwe.Add(it);
			_tickets.swe++;
		}
		public int SweTicketTarget {
			get {
				return _sweTicketTarget;
			}
			set {
				_sweTicketTarget=value;
			}
		}
		public double SweBookedRatio {
			get {
				return (double)_tickets.swe/(double)_sweTicketTarget;
			}
		}
		public List<SweWorkItem> TicketedSWE {
			get {
				return _ticketedSwe;
			}
		}

		#endregion

		public bool HasIpFilter {
			get {
				return _cfg.IpFilters.Count>0;
			}
		}
		/// <summary>
		/// An agent with no filters accepts every address; otherwise the address passes as soon as
		/// any one filter's TestAddress accepts it.
		/// </summary>
		public bool FilterByIP(string ipAddr) {
			if(_cfg.IpFilters.Count==0)
				return true;
			for(int ix=0;ix<_cfg.IpFilters.Count;ix++)
				if(_cfg.IpFilters[ix].TestAddress(ipAddr))
					return true;

			return false;
		}

		/// <summary>
		/// Uses an exact, case-sensitive string comparison against each configured server name.
		/// </summary>
		public bool IsServerAssigned(string server) {
			foreach(string s in _cfg.AssignedServers) 
				if(server==s)
					return true;

			return false;
		}

		/// <summary>
		/// Relative to the element given to Serialize, this selects the child hostAgent element
		/// whose hostName equals this machine's name.
		/// </summary>
		private string myXpath {
			get {
				return "hostAgent[@hostName='" + _cfg.MachineName + "']";
			}
		}
		/// <summary>
		/// When saving, it reuses the matching element or creates and appends a new one, then
		/// writes the three counts. When loading, it reads the counts back only if the element
		/// exists, and leaves them unchanged otherwise. The ticket lists are never written.
		/// </summary>
		public void Serialize(XmlElement el, bool save)
		{
			XmlElement e1=el.SelectSingleNode(myXpath) as XmlElement;
			if(save) {
				XmlElement newEl=e1==null ? el.OwnerDocument.CreateElement(SaveTag) : e1;
				newEl.SetAttribute("hostName",_cfg.MachineName);
				newEl.SetAttribute("sessionTickets",_tickets.session.ToString());
				newEl.SetAttribute("dcTickets",_tickets.dc.ToString());
				newEl.SetAttribute("sweTickets",_tickets.swe.ToString());
				if(e1==null) el.AppendChild(newEl);
			} else {
				if(e1!=null) {
					_tickets.session=Convert.ToInt32(e1.Attributes["sessionTickets"].Value);
					_tickets.dc=Convert.ToInt32(e1.Attributes["dcTickets"].Value);
					_tickets.swe=Convert.ToInt32(e1.Attributes["sweTickets"].Value);
				}
			}
		}
	}
}
