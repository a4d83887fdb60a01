using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace LibDcAgent
{
	/// <summary>
	/// PipeTextReceiver monitors one or more named pipes, accepting one text
	/// message per line sent through the pipe.  Each message is written to
	/// a queue of type InterthreadMessageQueue.
	/// </summary>

	public class PipeTextReceiver
	{
		private int _threadsAllocated;
		private string _pipeName;
		InterthreadMessageQueue<PipeTextItem> _rxQueue = new InterthreadMessageQueue<PipeTextItem>();

		public InterthreadMessageQueue<PipeTextItem> Queue
		{
			get
			{
				return _rxQueue;
			}
		}
		public void Open(string pipeName, int listenerPoolBlockSize)
		{
			_pipeName = pipeName;
			startListeners(listenerPoolBlockSize);
		}

		/// <summary>
		/// Create the indicated number of listener threads from the thread
		/// pool. 
		/// </summary>
		/// <param name="count">
		/// The number of threads to start.
		/// </param>

		private void startListeners(int count)
		{
			Interlocked.Add(ref _threadsAllocated, count);
			for (int c = 0;  c < count;  c++)
				ThreadPool.QueueUserWorkItem(threadProc);
		}

		void threadProc(object state)
		{
			NamedPipeStream np = null;
			int tid = Thread.CurrentThread.ManagedThreadId;

			try
			{
				// create a pipe that can accept data only
				// and then wait for client to connect to it
				np = NamedPipeStream.Create(_pipeName, NamedPipeStream.ServerMode.InboundOnly);

				StreamReader sr = new StreamReader(np, Encoding.Unicode);
				while (true)
				{
					if (np.Listen())
					{
						int last = Environment.TickCount;

						do
						{
							// read the next line of data from
							// the pipe and buffer it
							while (np.DataAvailable)
							{
								try
								{
									string s = sr.ReadLine();
									if (s != null)
									{
										_rxQueue.PostItem(new PipeTextItem(s, tid));
										last = Environment.TickCount;
									}
								}
								catch (Exception e)
								{
									TraceHelp.Default.Write("PipeTextReceiver.threadProc\tException reading line\t{0}", e.ToString());
								}
							}
							// after we are done reading all the data, go back to
							// listening if the pipe becomes disconnected.  if there
							// is no more data sitting in the pipe, then wait for
							// more data be written to the pipe

							// calculate how long we have waited between polls
							int diff = Math.Abs(Environment.TickCount - last);

							if (diff < 500)
							{
								// do not wait
							}
							else if (diff < 1500)
							{
								// pause very briefly
								Thread.Sleep(10);
							}
							else
							{
								// pause for a modest interval
								Thread.Sleep(500);
							}
						}
						while (np.IsConnected);
					}
				}
			}
			catch (Exception e)
			{
				TraceHelp.Default.Write("PipeTextReceiver.threadProc\tException caught\t{0}", e.ToString());
			}
			finally
			{
				if (np != null)
					np.Close();
				Interlocked.Add(ref _threadsAllocated, -1);
			}
		}
	}

}
