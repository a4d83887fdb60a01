using System;
using LibDcAgent;

namespace NetScan
{
	/// <summary>
	/// Per "session" probe state - carried in Session.AppReference of every session in the netscan table.
	/// </summary>

	[Serializable]
	public class NetscanSessionState : ICloneable, IDebug
	{
		public enum States
		{
			Normal,
			Probing,
			Disabled
		}

		private States _state = States.Normal;
		public States State
		{
			get { return _state; }
			set { _state = value; }
		}

		private DateTime _lastProbeAttempt = DateTime.MinValue;
		public DateTime LastProbeAttempt
		{
			get { return _lastProbeAttempt; }
			set { _lastProbeAttempt = value; }
		}

		private int _verifyCount;
		public int VerifyCount
		{
			get { return _verifyCount; }
			set { _verifyCount = value; }
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public string Dump()
		{
			return String.Format("State={0},LastProbeAttempt={1},VerifyCount={2}", _state, _lastProbeAttempt, _verifyCount);
		}

		public void Stub(string param)
		{
		}
	}
}
