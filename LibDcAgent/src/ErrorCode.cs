namespace LibDcAgent
{
	/// <summary>
	/// This class is a placeholder for a set of conventions used to characterize the types of errors
	/// that can be reported.  Codes from 301 thru 399 are warnings and are formatted with a 'W' prefix;
	/// codes from 401 thru 499 are errors and are formatted with an 'E' prefix.
	/// </summary>
	public class ErrorCode
	{
		/// <summary>
		/// For example, E_WmiWorkstationProbe_AccessDenied (405) gives "E405" and W_Unspecified
		/// (301) gives "W301". NoError and any value outside 300 to 499 give an empty string.
		/// </summary>
		public static string  MakeSessionErrorCode(ErrorCode.Session e)
		{
			if ( e != ErrorCode.Session.NoError )
			{
				int code = (int) e;
				if ( 400 <= code && code < 500 )  return "E" + code.ToString();
				if ( 300 <= code && code < 400 )  return "W" + code.ToString();
			}
			return "";		// NoError response
		}

		public ErrorCode()
		{
			// instances of this class not useful.  This is really just an 'enum' with some semantic guides
		}

		public enum Session : int
		{
			NoError = 0,                                                 
			                                                             
			//  Warnings                                                 
			//  --------
			W_Unspecified = 301,			// Has to be a value from 301 thru 399

			//  Errors
			//  ------
			E_Unspecified = 401	,			// Has to be a value from 401 thru 499
			/// <summary>
			/// New error codes must stay within 401 to 499, or MakeSessionErrorCode formats them as
			/// an empty string.
			/// </summary>
			E_WmiWorkstationProbe_Exception = 402,
			E_WmiWorkstationProbe_AccessDenied = 405,
			E_WmiWorkstationProbe_RPC_Unavailable = 406,
			E_WmiWorkstationProbe_ClassNotRegistered = 407,
			E_NwsktaWorkstationProbe_Fail = 451,
			E_NwsktaWorkstationProbe_BadNetpath = 453,
			E_NwsktaWorkstationProbe_AccessDenied = 455

		}
	}
}
