/*
 * Serves one client at a time over a named pipe, exchanging UTF-16 text lines. Run creates the
 * pipe once and then loops forever on serviceOneClient. serviceOneClient waits for a client and
 * calls OnClientConnect. It then passes each received line to OnClientLineReceived until that
 * returns false or the pipe disconnects, and finally calls OnClientDisconnect. Subclasses override
 * these hooks and reply through WriteLine, Write and WriteFile, which use the current client's
 * writer; that writer is null before the first client and after each session.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;

namespace LibDcAgent
{
	public class PipeTextServer
	{
		string _pipeName;
		NamedPipeStream _stream;
		TextWriter _clientWriter;

		protected PipeTextServer(string pipeName)
		{
			_pipeName = pipeName;
		}

		/// <summary>
		/// The ignored object parameter matches a thread-start signature. An exception from one
		/// session is traced, and the loop moves on to the next client.
		/// </summary>
		public void Run(object unused)
		{
			Thread.CurrentThread.Name = "PipeTextServer.Run";
			_stream = NamedPipeStream.Create(_pipeName, NamedPipeStream.ServerMode.Bidirectional);
			while (true)
			{
				try
				{
					serviceOneClient();
				}
				catch (Exception err)
				{
					MyTrace(TraceHelp.ERROR, "PipeTextServer({0}).Run caught exception in thread #{1}: {2}", _pipeName, Thread.CurrentThread.ManagedThreadId, err.ToString());
				}
				finally
				{
					// Cleared after every session so a finished client's writer is not reused.
					_clientWriter = null;
				}
			}
		}

		/// <summary>
		/// override me
		/// </summary>
		protected virtual void OnClientConnect()
		{
		}

		void serviceOneClient()
		{
			if (_stream.Listen())
			{
				MyTrace(TraceHelp.EXTREMELY_DETAILED, "serviceOneClient({0}): new client connected", _pipeName);

				// Reader and writer wrap the same pipe with UTF-16, so the client must send and
				// expect Unicode text.
				_clientWriter = new StreamWriter(_stream, Encoding.Unicode);
				StreamReader sr = new StreamReader(_stream, Encoding.Unicode);
				
				try
				{
					OnClientConnect();
				}
				catch (Exception err)
				{
					MyTrace(TraceHelp.ERROR, "serviceOneClient({0}): exception caught in OnClientConnect: {1}", _pipeName, err.ToString());
				}

				// Stays true until a line handler returns false; false ends the session, which is
				// then traced as terminated.
				bool gracefuldisco = true;
				do
				{
					bool didsomething = false;
					// Reads everything that is buffered before sleeping, so a burst of lines is
					// handled in one pass; a line whose handler ends the session stops the reading.
					while (gracefuldisco && _stream.DataAvailable) // it's okay if we already disconnected
					{
						// Read errors are swallowed, and the loop checks DataAvailable again.
						try
						{
							string text = sr.ReadLine();
							if (text != null)
							{
								try
								{
									gracefuldisco = OnClientLineReceived(text, sr);
								}
								catch (Exception err)
								{
									MyTrace(TraceHelp.ERROR, "serviceOneClient({0}): exception caught in OnClientLineReceived(): {1}", _pipeName, err.ToString());
								}

								didsomething = true;
							}
						}
						catch { }
					}
					// Polls again after 50 ms when lines were handled, and after one second when
					// idle.
					Thread.Sleep(didsomething ? 50 : 1000);
				} while (gracefuldisco && _stream.IsConnected); // if stream already disconnected, do not try to read from it

				try
				{
					OnClientDisconnect();
				}
				catch (Exception err)
				{
					MyTrace(TraceHelp.ERROR, "serviceOneClient({0}): exception caught in OnClientDisconnect(): {1}", _pipeName, err.ToString());
				}

				MyTrace(TraceHelp.EXTREMELY_DETAILED, "serviceOneClient({0}): client {1}", _pipeName, gracefuldisco ? "disconnected" : "terminated");
			}
		}

		public void WriteLine(string msg, params object[] vargs)
		{
			// msg is a composite format string, so literal braces in it must be doubled.
			string s = String.Format(msg, vargs);
			// Text with embedded newlines is split, and each piece is written and flushed as its
			// own line; in "a\r\nb" the first piece keeps its trailing \r.
			if (s.IndexOf('\n') < 0)
			{
				// no eol inside
				_clientWriter.WriteLine(s);
				_clientWriter.Flush();
			}
			else
			{
				string[] lines = s.Split('\n');
				for (int sn = 0; sn < lines.Length; sn++)
				{
					_clientWriter.WriteLine(lines[sn]);
					_clientWriter.Flush();
				}
			}
		}

		public void Write(string text)
		{
			// Not flushed here; call FlushSend to push the text to the client.
			_clientWriter.Write(text);
		}

		public void WriteFile(string path)
		{
			// Sends the whole file, read as UTF-16, in one piece. Read and send errors are traced
			// rather than thrown, but failing to open the file throws to the caller.
			StreamReader sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.Unicode);
			try
			{
				string s = sr.ReadToEnd();
				_clientWriter.Write(s);
				_clientWriter.Flush();
			}
			catch (Exception err)
			{
				MyTrace(TraceHelp.ERROR, "PipeTextServer.WriteFile\tException sending file {0}\t{1}", path, err.Message);
			}
			sr.Close();
		}

		public void FlushSend()
		{
			_clientWriter.Flush();
		}

		public void FlushReceive()
		{
			_stream.FlushReceive();
		}



		/// <summary>
		/// Default handler: it discards pending input, replies with a 400 line and returns false,
		/// which ends the session.
		/// </summary>
		protected virtual bool OnClientLineReceived(string text, StreamReader sr)
		{
			FlushReceive(sr);
			WriteLine("400\tUnimplemented OnClientLineReceived");
			FlushSend();
			return false;
		}

		protected virtual void OnClientDisconnect()
		{
		}

		void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.General, level, msg, vargs);
		}

		/// <summary>
		/// Does nothing for a null reader or base stream. If the base stream is not a
		/// NamedPipeStream, the cast gives null and the resulting exception is swallowed.
		/// </summary>
		protected static void FlushReceive(StreamReader sr)
		{
			if (sr == null || sr.BaseStream == null)
				return;

			try
			{
				(sr.BaseStream as NamedPipeStream).FlushReceive();
			}
			catch { }
		}

	}
}
