/*
 * Console harness that opens five pipe listeners on "testpipe" and prints each line taken from the
 * receiver's queue, looping without end.
 */
using System;
using System.Collections.Generic;

namespace LibDcAgent
{
	public class PipeTextReceiverTest
	{
		public static void Main(string[] args)
		{
			TraceHelp.Default.Initialize(TraceHelp.ApplicationID.Setup, args, true);

			PipeTextReceiver rx = new PipeTextReceiver();
			rx.Open("testpipe", 5);

			while (true)
			{
				PipeTextItem it = rx.Queue.GetItem();
				string s = it.Text;
				Console.WriteLine(s);
			}
		}
	}
}
