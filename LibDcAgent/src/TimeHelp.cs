using System;
using System.Globalization;

namespace LibDcAgent
{
	/// <summary>
	/// The time formats of the records: "Z" (UTC, sortable, as yyyy-MM-ddTHH:mm:ssZ) and RFC 822
	/// for the mail Date header.
	/// </summary>
	public class TimeHelp
	{
		const string ZFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
		const string RFC822Format = "ddd, dd MMM yyyy HH:mm:ss 'GMT'";

		public static string FormatZ(DateTime utc)
		{
			return utc.ToString(ZFormat, CultureInfo.InvariantCulture);
		}

		public static DateTime ParseDateZ(string text)
		{
			return DateTime.ParseExact(text, ZFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		public static string FormatRFC822(DateTime utc)
		{
			return utc.ToString(RFC822Format, CultureInfo.InvariantCulture);
		}

		public static DateTime ParseRFC822(string text)
		{
			return DateTime.ParseExact(text, RFC822Format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}
	}
}
