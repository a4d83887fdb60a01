using System;
using System.Text;
using System.IO;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DCAgent.Tests")]

namespace LibDcAgent
{
	/// <summary>
	/// Sends one probe request at a time to the local probe service over a named pipe and polls for
	/// the reply on a Windows Forms timer, so events are raised on the UI thread.
	/// </summary>
	internal class AdhocProbeClient
	{
		private Session _session;
		public Session SessionItem
		{
			get { return _session; }
			set { _session = value; }
		}

		private bool _responsePending;

		private Timer _tick;

		public AdhocProbeClient()
		{
			_session = new Session();

			_tick = new Timer();
			_tick.Interval = 200;
			_tick.Tick += new EventHandler(onTick);
		}

		public delegate void CompletedHandler(AdhocProbeClient sender, bool success);
		public event CompletedHandler Completed;

		private void onTick(object sender, EventArgs e)
		{
			NamedPipeStream s = Pipe;
			if (s == null)
				return;

			while (s.DataAvailable)
			{
				// Replies are Unicode text lines; a line whose first tab-separated field is a
				// number of 200 or more ends the probe.
				string line = _pipeStreamReader.ReadLine();

				// When a probe code is returned, the result is over...
				string[] fields = line.Split('\t');
				try
				{
					// Progress lines whose first field is not a number throw here and are
					// swallowed, so they are only echoed as text.
					int code = Convert.ToInt32(fields[0]);
					if (code >= 200)
					{
						_tick.Stop();
						_responsePending = false;
						WriteResult("Probe completed, result={0}",code);

						// Codes 200 to 399 count as success; the session is then rebuilt from the
						// fields after the second tab.
						if (code < 400)
						{
							SessionFormatter f = new SessionFormatter();
							_session = f.ParseSession(StringHelp.Join(fields,2,fields.Length-2,'\t'));
						}

						fireCompleted(code < 400);
					}
				}
				catch { }

				// Every line, including the final status line, is passed on as result text.
				WriteResult(line);
			}
		}

		private NamedPipeStream Pipe
		{
			get
			{
				// The pipe is opened lazily and a failed open is retried on every later access.
				if (_pipeStreamWriter == null)
				{
					try
					{
						NamedPipeStream pipe = new NamedPipeStream("\\\\.\\pipe\\8e6probeService", FileAccess.ReadWrite);

						StreamWriter w = new StreamWriter(pipe, Encoding.Unicode);
						StreamReader r = new StreamReader(pipe, Encoding.Unicode);

						w.AutoFlush = true;
						_pipeStreamWriter = w;
						_pipeStreamReader = r;
					}
					catch (Exception e)
					{
						WriteResult("Unable to open probe service pipe (is the service running?)");
						WriteResult(e.ToString());
					}
				}

				if (_pipeStreamWriter == null) // Unable to open the file...
					return null;

				// Reader and writer share the pipe, so the writer's base stream is the pipe
				// itself.
				return (NamedPipeStream)_pipeStreamWriter.BaseStream;
			}
		}

		/// <summary>
		/// Handler for resultant text from the adhoc probe (for UI notifications).
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="text"></param>
		public delegate void ResultTextHandler(AdhocProbeClient sender, string text);
		public event ResultTextHandler ResultText;

		/// <summary>
		/// Fires the result text event with formatting
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="vargs"></param>
		private void WriteResult(string msg, params object[] vargs)
		{
			if (ResultText != null)
			{
				msg = String.Format(msg, vargs);
				ResultText(this, msg);
			}
		}
		
		/// <summary>
		/// Fires the result text event
		/// </summary>
		/// <param name="msg"></param>
		private void WriteResult(string msg)
		{
			if (ResultText != null)
			{
				ResultText(this, msg);
			}
		}

		/// <summary>
		/// The stream reader for pipe input
		/// </summary>
		private StreamReader _pipeStreamReader;

		/// <summary>
		/// The stream writer for pipe output.
		/// </summary>
		private StreamWriter _pipeStreamWriter;

		/// <summary>
		/// The two types of probe
		/// </summary>
		public enum ProbeType : int
		{
			WMI = 2,
			Nwksta = 3
		}

		public void Execute(ProbeType type)
		{
			// Ensure the pipe is open...
			if (Pipe == null)
			{
				WriteResult("Error: Unable to open probe service");
				fireCompleted(false);
				return;
			}

			// Only one probe may be outstanding; a second request is rejected without raising
			// Completed.
			if (_responsePending)
			{
				WriteResult("Error: Response is still pending on previous probe attempt...");
				return;
			}

			_pipeStreamWriter.WriteLine("{0}\t{1}", (type == ProbeType.WMI) ? "DoWmiProbe" : "DoNwkstaProbe", _session.IpAddress);
			_responsePending = true;

			_tick.Start();
		}

		private void fireCompleted(bool result)
		{
			if (Completed != null)
			{
				Completed(this, result);
			}
		}

		public void Close()
		{
			if (_pipeStreamWriter != null)
			{
				// Closing the writer closes the shared pipe, so the reader is dropped too and the
				// next Execute reopens it.
				_pipeStreamWriter.Close();
				_pipeStreamWriter = null;
				_pipeStreamReader = null;
			}
		}
	}

}
