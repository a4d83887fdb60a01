using System;
using System.Security.Principal;

namespace LibDcAgent
{
	/// <summary>
	/// Domain controller facts: the Security log's logon event ids and logon types.
	/// </summary>
	public class DCHelp
	{
		public enum LogonEventID
		{
			NETLogon = 540,
			NETonlyLogon = 672,
			NTLMLogon = 673
		}

		/// <summary>
		/// The Windows logon types (as event 540 reports them) and the agent's own kinds.
		/// </summary>
		public enum LogonEventType
		{
			Undefined = -1,
			Unknown = 0,
			Interactive = 2,
			Network = 3,
			Local = 101,
			RDNS_DERIVED = 102
		}

		public static bool AreWeDomainAdmin()
		{
			return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole("Domain Admins");
		}
	}
}
