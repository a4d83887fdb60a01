using System;
using System.Net;

namespace LibDcAgent
{
	/// <summary>
	/// IPv4 addresses as text, bytes and 32-bit numbers (most significant byte first).
	/// </summary>
	public class IP_Help
	{
		public static byte[] IPV4_ToBin(string address)
		{
			return IPAddress.Parse(address).GetAddressBytes();
		}

		public static uint btoul32(byte[] b)
		{
			return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
		}

		public static uint IPV4_ToUint32(string address)
		{
			return btoul32(IPV4_ToBin(address));
		}

		public static string Uint32_ToIPV4_String(uint ip)
		{
			return String.Format("{0}.{1}.{2}.{3}", ip >> 24, (ip >> 16) & 0xff, (ip >> 8) & 0xff, ip & 0xff);
		}

		/// <summary>
		/// 1 if op1 &gt; op2, 0 if equal, -1 if op1 &lt; op2.
		/// </summary>
		public static int CompareIpAddress(string op1, string op2)
		{
			return IPV4_ToUint32(op1).CompareTo(IPV4_ToUint32(op2));
		}

		public static bool TestSubnet(uint address, uint subnet, uint netmask)
		{
			return (address & netmask) == (subnet & netmask);
		}
	}
}
