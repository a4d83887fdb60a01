using System;
using System.Runtime.InteropServices;

using LibDcAgent;

namespace NetScan
{
	/// <summary>
	/// The SMB (netbios) sessions open on a file server, through netapi32's NetSessionEnum.
	/// </summary>
	public class NetbiosHelp
	{
		private const int NERR_SUCCESS = 0;
		private const int ERROR_MORE_DATA = 234;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SESSION_INFO_502
		{
			public string sesi502_cname;
			public string sesi502_username;
			public uint sesi502_num_opens;
			public uint sesi502_time;
			public uint sesi502_idle_time;
			public uint sesi502_user_flags;
			public string sesi502_cltype_name;
			public string sesi502_transport;
		}

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int NetSessionEnum(
			[MarshalAs(UnmanagedType.LPWStr)]
			string servername,
			[MarshalAs(UnmanagedType.LPWStr)]
			string UncClientName,
			[MarshalAs(UnmanagedType.LPWStr)]
			string username,
			int level,
			out IntPtr bufptr,
			int prefmaxlen,
			out int entriesread,
			out int totalentries,
			ref int resume_handle);

		[DllImport("netapi32.dll")]
		static extern int NetApiBufferFree(IntPtr Buffer);

		/// <summary>
		/// Every session on the server; what was read before an error, or none.
		/// </summary>
		public static SESSION_INFO_502[] EnumSessions(string server)
		{
			SESSION_INFO_502[] sessions = new SESSION_INFO_502[0];
			IntPtr pInfo;
			int entriesRead, totalEntries, resumeHandle = 0, retVal;
			int structSize = Marshal.SizeOf(typeof(SESSION_INFO_502));
			do
			{
				retVal = NetSessionEnum(server, null, null, 502, out pInfo, 32768, out entriesRead, out totalEntries, ref resumeHandle);
				if (retVal == NERR_SUCCESS || retVal == ERROR_MORE_DATA)
				{
					int n = sessions.Length;
					Array.Resize<SESSION_INFO_502>(ref sessions, n + entriesRead);
					for (int i = 0; i < entriesRead; i++)
						sessions[n + i] = (SESSION_INFO_502)Marshal.PtrToStructure(IntPtr.Add(pInfo, i * structSize), typeof(SESSION_INFO_502));
				}
				else
				{
					TraceHelp.Default.Write(TraceHelp.Channel.SessionTable, TraceHelp.TraceLevel.Error,
						"Host {0} error #{1} in NetSessionEnum", server, retVal);
				}
				if (pInfo != IntPtr.Zero) NetApiBufferFree(pInfo);
			}
			while (retVal == ERROR_MORE_DATA);

			return sessions;
		}
	}
}
