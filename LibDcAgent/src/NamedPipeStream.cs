using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace LibDcAgent
{
	/// <summary>
	/// A named pipe (\\server\pipe\name) as a Stream, either end. What arrives is buffered by a
	/// reader thread, so DataAvailable tells whether a read would find data. A read returns at most
	/// one UTF-16 text line, so a StreamReader's ReadLine takes no more than its line from the pipe.
	/// </summary>
	public class NamedPipeStream : Stream
	{
		public enum ServerMode { InboundOnly, OutboundOnly, Bidirectional }

		PipeStream _pipe;
		NamedPipeServerStream _server;
		List<byte> _rx = new List<byte>();
		bool _eof = true;
		long _delivered;

		/// <summary>
		/// Connects to the server end; throws when there is none.
		/// </summary>
		public NamedPipeStream(string path, FileAccess mode)
		{
			string[] parts = path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			PipeDirection dir = mode == FileAccess.Read ? PipeDirection.In : mode == FileAccess.Write ? PipeDirection.Out : PipeDirection.InOut;
			NamedPipeClientStream client = new NamedPipeClientStream(parts[0], parts[parts.Length - 1], dir);
			client.Connect(2000);
			_pipe = client;
			startReader();
		}

		NamedPipeStream(NamedPipeServerStream server)
		{
			_pipe = _server = server;
		}

		/// <summary>
		/// The server end of the pipe; Listen waits for a client.
		/// </summary>
		public static NamedPipeStream Create(string name, ServerMode mode)
		{
			PipeDirection dir = mode == ServerMode.InboundOnly ? PipeDirection.In : mode == ServerMode.OutboundOnly ? PipeDirection.Out : PipeDirection.InOut;
			return new NamedPipeStream(new NamedPipeServerStream(name, dir, NamedPipeServerStream.MaxAllowedServerInstances));
		}

		/// <summary>
		/// Drops the client before (if any) and waits for the next one.
		/// </summary>
		public bool Listen()
		{
			if (_server.IsConnected || !_eof)
			{
				try { _server.Disconnect(); } catch { }
			}
			_server.WaitForConnection();
			startReader();
			return true;
		}

		void startReader()
		{
			lock (_rx)
			{
				_rx.Clear();
				_eof = false;
				_delivered = 0;
			}
			if (_pipe.CanRead)
			{
				Thread t = new Thread(readerProc);
				t.IsBackground = true;
				t.Start();
			}
		}

		void readerProc()
		{
			byte[] buf = new byte[4096];
			int n;
			do
			{
				try { n = _pipe.Read(buf, 0, buf.Length); }
				catch { n = 0; }
				lock (_rx)
				{
					for (int i = 0; i < n; i++)
						_rx.Add(buf[i]);
					if (n == 0)
						_eof = true;
					System.Threading.Monitor.PulseAll(_rx);
				}
			} while (n > 0);
		}

		public bool DataAvailable { get { lock (_rx) return _rx.Count > 0; } }

		public bool IsConnected { get { lock (_rx) return !_eof && _pipe.IsConnected; } }

		/// <summary>
		/// Discards what has arrived and not been read.
		/// </summary>
		public void FlushReceive()
		{
			lock (_rx) _rx.Clear();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			lock (_rx)
			{
				while (_rx.Count == 0 && !_eof)
					System.Threading.Monitor.Wait(_rx);
				int n = Math.Min(count, _rx.Count);
				for (int i = 0; i + 1 < n; i++)
				{
					if ((_delivered + i) % 2 == 0 && _rx[i] == (byte)'\n' && _rx[i + 1] == 0)
					{
						n = i + 2;
						break;
					}
				}
				_rx.CopyTo(0, buffer, offset, n);
				_rx.RemoveRange(0, n);
				_delivered += n;
				return n;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_pipe.Write(buffer, offset, count);
			_pipe.Flush();
		}

		public override void Flush()
		{
			_pipe.Flush();
		}

		public override void Close()
		{
			_pipe.Close();
			base.Close();
		}

		public override bool CanRead { get { return _pipe.CanRead; } }
		public override bool CanWrite { get { return _pipe.CanWrite; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
	}
}
