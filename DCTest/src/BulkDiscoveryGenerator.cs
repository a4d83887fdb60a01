/*
 * Generates one synthetic login session per IP address across a list of subnets and sends each to
 * a CollectorEventStream. Generate configures the stream from WriteFilesOnly and MasterAgent, then
 * calls generateSubnet for each subnet in order. generateSubnet builds each Session, reports it
 * through the Progress handler and then sends it. The handler can stop the run by setting its ref
 * flag to true; the flag is checked after every session and after every subnet. Machine and user
 * numbering is kept in fields and shared by all subnets.
 */
using System;

using LibDcAgent;

namespace DCTest
{
	/// <summary>
	/// A class for generating a whole pile of "session events" representing logins
	/// from a pile of machines.
	/// </summary>
	public class BulkDiscoveryGenerator
	{
		/// <summary>
		/// Called three ways: with only the subnet when that subnet starts, with the subnet and
		/// session before each send, and with only a message at the end.
		/// </summary>
		public delegate void ProgressHandler(Subnet sbn, Session ses, string msg, ref bool cancel);

		private SubnetList _subnets;
		private bool _writeFilesOnly;
		private string _masterAgent;
		private ProgressHandler _progress;

		/// <summary>
		/// Generate does not reset these, so numbering continues across subnets and across repeated
		/// runs.
		/// </summary>
		private int _nextMachine = 0;
		private int _nextUser = 0;

		private bool _cancelFlag = false;

		private int _loginCount = 0;

// inputs
		public SubnetList SubnetList
		{
			get { return _subnets; }
			set { _subnets = value; }
		}

		public bool WriteFilesOnly
		{	
			get { return _writeFilesOnly; }
			set { _writeFilesOnly = value;  }
		}

		public string MasterAgent
		{
			get
			{
				return _masterAgent;
			}
			set
			{
				_masterAgent = value;
			}
		}

// event to drive a progress bar
		public event ProgressHandler Progress
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { _progress += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { _progress -= value; }
		}

		public void Generate()
		{
			// A cancel or count left from an earlier run does not carry into this one.
			_cancelFlag = false;
			_loginCount = 0;
			using (CollectorEventStream stream = new CollectorEventStream())
			{
				// configure the stream
				stream.EnablePipe = ! _writeFilesOnly;
				stream.Initialize(_masterAgent);

				foreach (Subnet s in _subnets)
				{
					generateSubnet(s, stream);
					if (_cancelFlag)
						break;
				}

				stream.FlushQueue();
				// The flush comes first, so the final count is reported only after queued events
				// have been handed on.
				_progress(null, null, string.Format("Generation {0}, {1} logins written.", _cancelFlag ? "cancelled" : "complete", _loginCount), ref _cancelFlag);
			}
		}

		private void generateSubnet(Subnet s, CollectorEventStream stream)
		{
			_progress(s, null, null, ref _cancelFlag);

			uint ipLow = IP_Help.IPV4_ToUint32(s.IPLow);
			uint ipHigh = IP_Help.IPV4_ToUint32(s.IPHigh);

			int workstationCount = 0;
			for (uint ip = ipLow; ip <= ipHigh; ip++)
			{
				Session ses = new Session();
				ses.IpAddress = IP_Help.Uint32_ToIPV4_String(ip);
				// The 00000 format pads to five digits, so 42 becomes Machine_00042; larger
				// numbers simply get more digits.
				ses.WorkstationName = string.Format("Machine_{0:00000}", _nextMachine++);
				ses.SetLogin(string.Format("{0}\\User_{1:00000}", s.DomainName,_nextUser++), Session.UpdateSourceType.EventLog);

				_progress(s, ses, null, ref _cancelFlag);
				stream.Send(ses.FormatSE());

				_loginCount++;

				// The cap is checked only after a send, so a MaxWorkstations of 0 or less still
				// sends one session.
				if (++workstationCount >= s.MaxWorkstations)
					return;
				if (_cancelFlag)
					return;
			}
		}
	}
}
