using System;

namespace Collector
{
	/// <summary>
	/// The state a session carries in its AppReference: the host the session is assigned to.
	/// </summary>
	public interface ISessionState
	{
		string SlaveHostMachine { get; set; }
	}
}
