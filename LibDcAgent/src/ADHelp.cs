using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LibDcAgent
{
	/// <summary>
	/// Active Directory domain facts: the domains this machine trusts, through netapi32's
	/// DsEnumerateDomainTrusts.
	/// </summary>
	public class ADHelp
	{
		private const int ERROR_SUCCESS = 0;
		private const uint DS_DOMAIN_IN_FOREST = 0x0001;
		private const uint DS_DOMAIN_DIRECT_OUTBOUND = 0x0002;
		private const uint DS_DOMAIN_TREE_ROOT = 0x0004;
		private const uint DS_DOMAIN_PRIMARY = 0x0008;
		private const uint DS_DOMAIN_NATIVE_MODE = 0x0010;
		private const uint DS_DOMAIN_DIRECT_INBOUND = 0x0020;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct DS_DOMAIN_TRUSTS
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string NetbiosDomainName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string DnsDomainName;
			public uint Flags;
			public uint ParentIndex;
			public uint TrustType;
			public uint TrustAttributes;
			public IntPtr DomainSid;
			public Guid DomainGuid;

			public bool IsTreeRoot { get { return (Flags & DS_DOMAIN_TREE_ROOT) != 0; } }
		}

		[DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int DsEnumerateDomainTrusts(
			[MarshalAs(UnmanagedType.LPWStr)]
			string ServerName,
			uint Flags,
			out IntPtr Domains,
			out uint DomainCount);

		[DllImport("netapi32.dll")]
		static extern int NetApiBufferFree(IntPtr Buffer);

		/// <summary>
		/// Every domain of the forest and every domain trusted directly, in the order the call
		/// returns them (ParentIndex points into that order).
		/// </summary>
		public static DS_DOMAIN_TRUSTS[] GetTrustedDomains()
		{
			IntPtr pDomains;
			uint count;
			int retVal = DsEnumerateDomainTrusts(null,
				DS_DOMAIN_IN_FOREST | DS_DOMAIN_DIRECT_OUTBOUND | DS_DOMAIN_TREE_ROOT | DS_DOMAIN_PRIMARY | DS_DOMAIN_NATIVE_MODE | DS_DOMAIN_DIRECT_INBOUND,
				out pDomains, out count);
			if (retVal != ERROR_SUCCESS)
				throw new Exception(String.Format("DsEnumerateDomainTrusts failed, error {0}", retVal));
			DS_DOMAIN_TRUSTS[] trusts = new DS_DOMAIN_TRUSTS[count];
			try
			{
				int structSize = Marshal.SizeOf(typeof(DS_DOMAIN_TRUSTS));
				for (int i = 0; i < count; i++)
					trusts[i] = (DS_DOMAIN_TRUSTS)Marshal.PtrToStructure(new IntPtr(pDomains.ToInt64() + i * structSize), typeof(DS_DOMAIN_TRUSTS));
			}
			finally
			{
				NetApiBufferFree(pDomains);
			}
			return trusts;
		}

		/// <summary>
		/// The DNS name of the domain whose NetBIOS name is given; the name itself when no trusted
		/// domain has it.
		/// </summary>
		public static string GetDNS_DomainName(string netbiosName)
		{
			foreach (DS_DOMAIN_TRUSTS trust in GetTrustedDomains())
				if (String.Compare(trust.NetbiosDomainName, netbiosName, true) == 0)
					return trust.DnsDomainName;
			return netbiosName;
		}

		/// <summary>
		/// "a.b.com" becomes "DC=a,DC=b,DC=com".
		/// </summary>
		public static string SplitDnsName(string dnsName)
		{
			return "DC=" + String.Join(",DC=", dnsName.Split('.'));
		}
	}
}
