using System;

namespace LibDcAgent
{
	/// <summary>
	/// Joins parts of string arrays.
	/// </summary>
	public class StringHelp
	{
		/// <summary>
		/// The lines joined with "\r\n".
		/// </summary>
		public static string Join(string[] lines)
		{
			return String.Join("\r\n", lines);
		}

		public static string Join(string[] parts, char separator)
		{
			return String.Join(separator.ToString(), parts);
		}

		public static string Join(string[] parts, int start, int count, char separator)
		{
			return String.Join(separator.ToString(), parts, start, count);
		}

		public static string Join(string[] parts, int start, int count, string separator)
		{
			return String.Join(separator, parts, start, count);
		}
	}
}
