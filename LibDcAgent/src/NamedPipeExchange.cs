using System;
using System.IO;
using System.Text;
using System.Threading;


namespace LibDcAgent
{
	/// <summary>
	/// NamedPipeExchange encapsulates a StreamReader, StreamWriter, and NamedPipeStream.  It controls
	/// reading and writing as a line-oriented request-response exchange with a bounded wait
	/// for the response.
	/// </summary>
	public class NamedPipeExchange
	{
		public NamedPipeExchange ( string pipePath )
		{
			// One pipe stream is shared by the reader and the writer; both use UTF-16
			// (Encoding.Unicode), so the server must use the same encoding.
			NamedPipeStream pipeStream = new NamedPipeStream(pipePath, FileAccess.ReadWrite);
			this._sw = new StreamWriter(pipeStream, Encoding.Unicode);
			this._sw.AutoFlush = true;
			this._sr = new StreamReader(pipeStream, Encoding.Unicode);
		}
		private static  char[]   _fieldDelims = new char[] { '\t', ' ' };
		private         StreamWriter _sw;
		private         StreamReader _sr;
		private         int			 _lastResponseCode;
		public  NamedPipeStream Stream { get { return (this._sr == null)  ?  null  :  (NamedPipeStream) this._sr.BaseStream; } }
		public bool DoExchange ( string request, int timeoutMS, out string response )
		{
			// This is a synchronous request-response transaction.

			// Send request, one line at a time
			int nAttempts = 0;
			// A multi-line request is sent as separate lines, and a trailing CR is removed from
			// each so CRLF and LF input give the same lines.
			for ( int iNL = -1 ; ; )
			{
				int ithNL = iNL;
				iNL = request.IndexOf('\n', ithNL + 1);
				if ( iNL < 0 )
				{
					string lastLine = request.Substring(ithNL + 1);
					this._sw.WriteLine(lastLine);	// also flushes immediately
					break;
				}
				else
				{
					string nextLine = request.Substring(ithNL + 1, iNL - ithNL - 1);
					if ( nextLine.EndsWith("\r") )
						nextLine = nextLine.Substring(0, nextLine.Length - 1);
					this._sw.WriteLine(nextLine);
					if ( ++nAttempts > 5 )
					{
						nAttempts = 0;
					}
				}
			}

			// Get response
			this._lastResponseCode = -1;
			response = null;
			int iTickWait = Environment.TickCount;
			while ( !this.Stream.DataAvailable )
			{
				Thread.Sleep(200);
				// Math.Abs keeps the elapsed-time check positive when TickCount wraps, and the
				// wait is checked every 200 ms, so the timeout can overrun by up to about 200 ms.
				if ( Math.Abs(Environment.TickCount - iTickWait) > timeoutMS )
					return false;
			}
			// An empty line returns false. The leading token before the first tab or space becomes
			// LastResponseCode; if it isn't numeric, the code stays -1 and the call still returns
			// true.
			response = this._sr.ReadLine();
			if ( response.Length > 0 )
			{
				try
				{
					int startPn = response.IndexOfAny(NamedPipeExchange._fieldDelims);
					if ( startPn < 0 )
						startPn = response.Length;
					this._lastResponseCode = Convert.ToInt32(response.Substring(0,startPn));
				}
				catch
				{
					;			// if the response is not formatted, don't parse the response code
				}
				return true;
			}
			return false;
		}

		public void Close()
		{
			if ( this._sr != null )
			{
				this._sr.Close();
				this._sr = null;
				this._sw = null;
			}
		}

		public int LastResponseCode { get { return this._lastResponseCode; } }

	}
}
