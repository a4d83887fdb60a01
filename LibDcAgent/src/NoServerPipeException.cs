using System;

namespace LibDcAgent
{
	/// <summary>
	/// Thrown by the Remote_aid requests to a Monitor when that Monitor can't be reached.
	/// </summary>
	public class NoServerPipeException : Exception
	{
		public NoServerPipeException(string msg, Exception inner)
			: base(msg, inner)
		{
		}
	}
}
