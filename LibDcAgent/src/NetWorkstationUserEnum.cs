using System;
using System.Runtime.InteropServices;
namespace LibDcAgent
{
	public class NetWorkstationUserEnum
	{
        /// <summary>
        /// Return codes compared against NetWkstaUserEnum's result; 234 means more entries remain
        /// and the loop must call again.
        /// </summary>
        private const int NERR_SUCCESS = 0;
        private const int ERROR_BAD_NETPATH = 53;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_MORE_DATA = 234;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WKSTA_USER_INFO_0 
		{
			public string wkui0_username;
		}
		
		/// <summary>
		/// The layout must match the native level-1 record, which is four Unicode string pointers
		/// in this order, so Marshal.SizeOf gives the stride between entries in the returned
		/// buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public  struct WKSTA_USER_INFO_1 
		{    
			public string wkui1_username;
			public string wkui1_logon_domain;
			public string wkui1_oth_domains;
			public string wkui1_logon_server;
		}

		[DllImport("netapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
		static extern int NetWkstaUserEnum(
			[MarshalAs(UnmanagedType.LPWStr)]
			string servername,
			int level,
			out IntPtr bufptr,
			int prefmaxlen,
			out int entriesread,
			out int totalentries,
			ref int resume_handle);

		[DllImport("netapi32.dll")]
		static extern int NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Returns true only when at least one user was collected; nwkstaErr stays NoError unless a
        /// call fails, and that failure also ends the loop.
        /// </summary>
        public static bool ScanHost(string hostName, out string[] usersFound, out ErrorCode.Session nwkstaErr)
        {
            IntPtr pUserInfo = IntPtr.Zero;
            int entriesRead;
            int totalEntries = 0;
            // Must start at zero for a fresh enumeration; the API updates it so that later calls
            // resume the listing.
            int resumeHandle = 0;
            usersFound = null;
            nwkstaErr = ErrorCode.Session.NoError;

            // Enumerate the users on this machine.
            int retVal;
            Type t = typeof(WKSTA_USER_INFO_1);
            int structSize = Marshal.SizeOf(t);
            WKSTA_USER_INFO_1 wkstaInfo;
            int numFound = 0;
            do
            {
                retVal = NetWkstaUserEnum(hostName, 1, out pUserInfo, 32768,
                    out entriesRead, out totalEntries, ref resumeHandle);

                // Grows the array before copying: a first call reading 3 entries gives length 3,
                // and a second reading 2 resizes it to 5, with numFound continuing from 3.
                if (entriesRead > 0)
                {
                    if (null == usersFound)
                    {
                        usersFound = new string[entriesRead];
                    }
                    else
                    {
                        Array.Resize<String>(ref usersFound, usersFound.Length + entriesRead);
                    }
                }

                if (retVal == NERR_SUCCESS | retVal == ERROR_MORE_DATA)
                {
                    if (entriesRead > 0)
                    {
                        IntPtr iptr = pUserInfo;
                        for (int i = 0; i < entriesRead; ++i)
                        {
                            // Each record holds pointers into the API buffer; the marshaller
                            // builds managed strings from them, so the records stay usable after
                            // the buffer is freed.
                            wkstaInfo = (WKSTA_USER_INFO_1)Marshal.PtrToStructure(iptr, t);

                            string fullUser = string.Format(@"{0}\{1}",
                                wkstaInfo.wkui1_logon_domain, wkstaInfo.wkui1_username
                                );

                            usersFound[numFound++] = fullUser;
                            iptr = IntPtr.Add(iptr, structSize);
                        }
                    }
                }
                else
                {
                    TraceHelp.Default.Write(TraceHelp.Channel.Policy, TraceHelp.TraceLevel.Error,
                        "Host {0} error #{1} in NetWkstaUserEnum", hostName, retVal);
                    #region WKSTA_ERR
                    if (retVal == ERROR_BAD_NETPATH)
                    {
                        nwkstaErr = ErrorCode.Session.E_NwsktaWorkstationProbe_BadNetpath;
                    }
                    else if (retVal == ERROR_ACCESS_DENIED)
                    {
                        nwkstaErr = ErrorCode.Session.E_NwsktaWorkstationProbe_AccessDenied;
                    }
                    else
                        nwkstaErr = ErrorCode.Session.E_NwsktaWorkstationProbe_Fail;
                    #endregion WKSTA_ERR
                }
                // Frees the buffer on every pass where the API left one, including failed passes,
                // before the next call allocates a new one.
                if (pUserInfo != IntPtr.Zero) NetApiBufferFree(pUserInfo);
            }
            while (retVal == ERROR_MORE_DATA);
 
            if(null != usersFound && usersFound.Length>0) return true;

            return false;
        }

        /// <summary>
        /// Scans the local machine name unless a host name is given as the first argument.
        /// </summary>
        public static void Main(string[] args)
        {
            String s = System.Environment.MachineName;
            if (args.Length > 0)
            {
                s = args[0];
            }
            string[] users;
            ErrorCode.Session err;
            ScanHost(s, out users, out err);
            return;
        }
    }
}
