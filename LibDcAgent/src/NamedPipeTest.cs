/*
 * Runs a named-pipe echo test: with no arguments it serves "testpipe" and answers each received
 * line with "You said: " plus that line, and with any argument it connects as a client that sends
 * console lines and prints the replies. Both sides read and write the same pipe stream as UTF-16
 * text.
 */
using System;
using System.IO;

namespace LibDcAgent {

	public class NamedPipeTest {

		public static void Main (string[] args) {
			if (args.Length == 0) {
				// we're a server...
				NamedPipeStream testpipe = NamedPipeStream.Create("testpipe", NamedPipeStream.ServerMode.Bidirectional);
				StreamReader reader = new StreamReader(testpipe, System.Text.Encoding.Unicode);
				Console.WriteLine("Listening...");
				while (true) {
					// Listen runs again after each client disconnects, so clients are served one
					// after another.
					testpipe.Listen();
					bool processedInput;
					do {
						processedInput = false;
						while (testpipe.DataAvailable) {
							try {
								string line = reader.ReadLine();
								if (line != null && line.Length > 0) {
									StreamWriter writer = new StreamWriter(testpipe, System.Text.Encoding.Unicode);
									writer.Write("You said: ");
									writer.WriteLine(line);
									writer.Flush();
									Console.WriteLine(line);
									processedInput = true;
								}
							}
							catch {
								// ignore the failed line and go on to the next one
							}
						}
						// Polls again after 50 ms while input keeps arriving, otherwise after one
						// second.
						System.Threading.Thread.Sleep(processedInput ? 50 : 1000);
					} while (testpipe.IsConnected);
				}
			} else {
				// connecting to a server
				NamedPipeStream testpipe = new NamedPipeStream("\\\\.\\pipe\\testpipe", FileAccess.ReadWrite);
				Console.WriteLine("Connected to testpipe server...");
				StreamWriter writer = new StreamWriter(testpipe, System.Text.Encoding.Unicode);
				StreamReader reader = new StreamReader(testpipe, System.Text.Encoding.Unicode);
				// Flushing after every write sends each line at once.
				writer.AutoFlush = true;
				while (true) {
					string line = Console.ReadLine();
					if (line == null)
						break;
					writer.WriteLine(line);
					// Waits up to 100 × 100 ms, about ten seconds, for a reply, then reads the
					// next console line without printing one.
					for (int i = 0; i < 100; i++) {
						if (testpipe.DataAvailable) {
							string result = reader.ReadLine();
							Console.WriteLine(result);
							break;
						}
						System.Threading.Thread.Sleep(100);
					}
				}
			}
		}
	}
}
