/*
 * Asks a remote machine over WMI for the UserName of its Win32_ComputerSystem object. It returns
 * null when the query yields no rows. On an exception it returns an empty string, sets an error
 * code and writes a trace. Main runs the query against two sample hosts.
 */
using System;

using System.Management;

namespace LibDcAgent {
    /// <summary>
    /// Wrapper class for some WMI calls I need right now.
    /// </summary>
    public class WmiHelp {
        /// <summary>
        /// One shared query object is reused for every machine.
        /// </summary>
        static ObjectQuery _userQuery = new ObjectQuery( "select UserName from Win32_ComputerSystem" );

        /// <summary>
        /// errCode is written only when the query fails, so callers must set it to NoError first.
        /// </summary>
        public static string QueryLoggedOnUser( string machineName, ref ErrorCode.Session errCode ) {
            try {
                ManagementScope scope = new System.Management.ManagementScope( @"\\" + machineName + @"\root\cimv2" );

                ManagementObjectSearcher s = new ManagementObjectSearcher( scope, _userQuery );
                ManagementObjectCollection c = s.Get();
                ManagementObjectCollection.ManagementObjectEnumerator u = c.GetEnumerator();
                string ret = null;
                // Only the first returned object is read.
                if( u.MoveNext() ) {
                    ret = (string)u.Current["UserName"];
                }
                u.Dispose();
                c.Dispose();
                s.Dispose();
                return ret;
            } catch(Exception e) {
                // The error is classified by searching the exception message for these codes; any
                // other message becomes the generic probe error.
                if( e.Message.Contains( "0x80070005" ) ) {
                    errCode = ErrorCode.Session.E_WmiWorkstationProbe_AccessDenied;
                } else if( e.Message.Contains( "0x800706BA" ) ) {
                    errCode = ErrorCode.Session.E_WmiWorkstationProbe_RPC_Unavailable;
                } else {
                    errCode = ErrorCode.Session.E_WmiWorkstationProbe_Exception;
                }
                TraceHelp.Default.Write( TraceHelp.Channel.Probe, 3, "WmiHelp.QueryLoggedOnUser\t{0}\t{1}", machineName, e.ToString() );
            }
            return "";
        }

        public static void Main( string[] args ) {
            ErrorCode.Session code = ErrorCode.Session.NoError;
            WmiHelp.QueryLoggedOnUser( "host1.example", ref code );
            WmiHelp.QueryLoggedOnUser( "host2.example", ref code );
        }
    }
}
