using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

using LibRemote;

namespace LibDcAgent
{
	/// <summary>
	/// An insanely lightweight e-mail implementation
	/// </summary>
	public class QMailMsg
	{
		/// <summary>
		/// Header names are matched case-sensitively, so "To" and "to" are separate keys.
		/// </summary>
		private Dictionary<string, string> _headers;
		private string _parseError;
		private StringBuilder _body;

		public string ParseError { get { return _parseError; } }

		public Dictionary<string, string> Headers { get { return _headers; } }
		public string Body
		{
			get { return _body.ToString(); }
			set {
				// Clearing in place keeps the same builder; a null value leaves the body empty.
				_body.Length = 0;
				if (value != null) _body.Append(value);
			}
		}

		public void AddRecipient(string addr)
		{
			// Recipients are kept as one ";"-joined string; Recipients splits it back.
			if (_headers.ContainsKey("To"))
				_headers["To"] += ";" + addr;
			else
				_headers["To"] = addr;
		}

		public string Date
		{
			// Throws KeyNotFoundException when no Date header was set or read.
			get { return _headers["Date"]; }
			set { _headers["Date"] = value; }
		}
		public DateTime DateUtc { get { return TimeHelp.ParseRFC822(_headers["Date"]); } }

		public string MessageId
		{
			// Missing Message-Id reads as an empty string, never null, unlike the other header
			// getters.
			get { return (_headers.ContainsKey("Message-Id") ? _headers["Message-Id"] : ""); }
			set { _headers["Message-Id"] = value; }
		}
		public string ContentType
		{
			get { return (_headers.ContainsKey("Content-Type") ? _headers["Content-Type"] : null); }
			set { _headers["Content-Type"] = value; }
		}
		public string Subject
		{
			get { return (_headers.ContainsKey("Subject") ? _headers["Subject"] : null); }
			set { _headers["Subject"] = value; }
		}
		public string From
		{
			get { return (_headers.ContainsKey("From") ? _headers["From"] : null); }
			set { _headers["From"] = value; }
		}
		public string ReplyTo
		{
			get { return (_headers.ContainsKey("ReplyTo") ? _headers["ReplyTo"] : null); }
			set { _headers["ReplyTo"] = value; }
		}
		public string TargetRecipient
		{
			get { return (_headers.ContainsKey("TargetRecipient") ? _headers["TargetRecipient"] : null); }
			set { _headers["TargetRecipient"] = value; }
		}
		public bool TestHeader(string header, string testValue, bool caseSensitive)
		{
			if (_headers.ContainsKey(header))
			{
				if (caseSensitive)
					return _headers[header] == testValue;
				// Case-insensitive compare lowercases both sides; a null testValue throws here.
				return _headers[header].ToLower() == testValue.ToLower();
			}
			return false;
		}
		public string[] Recipients
		{
			get
			{
				// No "To" header gives an empty array rather than null.
				if (!_headers.ContainsKey("To")) return new string[0];
				string t = _headers["To"];
				return t.Split(';');
			}
		}

		// begin public interface:

		public QMailMsg()
		{
			_body = new StringBuilder();
			_headers = new Dictionary<string, string>();
		}

		public bool Read(string path)
		{
			StreamReader sr;
			try {
				// FileShare.Read lets other readers open the file while it is being loaded.
				sr = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));
			} catch {
				return false;
			}
			try {
				// Any read failure, including a malformed stream, reports false rather than
				// throwing.
				if (!Read(sr, true))
					return false;
			} catch {
				sr.Close();
				return false;
			}
			// impute msg-filename if not provided
			if (!path.EndsWith(MessageId + ".qmsg"))
			{
				// user helpfully renamed the msg file without updating the contents
				// so we can't use msg-filename to impute the messageId; use the NEW filename
				// to set Loaded-From-Filename
				Headers["Loaded-From-Filename"] = Path.GetFileName(path);
			}
			return true;
		}
		/// <summary>
		/// Load a message from the specified StreamReader.
		/// </summary>
		/// <param name="sr">An opened StreamReader on a QMailMsg file</param>
		/// <param name="closeAfterRead">If true, closes stream at the end of the read operation</param>
		public bool Read(StreamReader sr, bool closeAfterRead)
		{
			// ReadHeaders never returns false, so a header parse problem shows only in ParseError.
			if (!ReadHeaders(sr))
			{
				if (closeAfterRead) sr.Close();
				return false;
			}
			// Everything after the blank separator line becomes the body, including trailing
			// newlines.
			Body = sr.ReadToEnd();
			if (closeAfterRead) sr.Close();
			return true;
		}
		public void Save(string path)
		{
			// Files are written as UTF-16 with a byte order mark; FileMode.Create overwrites an
			// existing message.
			StreamWriter sw = new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None),
				Encoding.Unicode);
			Save(sw);
			sw.Close();
		}
		private void Save(StreamWriter sw)
		{
			WriteHeaders(sw);
			// The empty line separates headers from body and is what ReadHeaders stops on.
			sw.WriteLine();
			sw.Write(_body);
		}
		public override string ToString()
		{
			MemoryStream ms = new MemoryStream();
			StreamWriter sw = new StreamWriter(ms, Encoding.Unicode);
			Save(sw);
			sw.Flush();
			// ToArray still works on a closed MemoryStream, so the bytes are read after closing.
			ms.Close();	// can't use a StreamReader until closed
			// The UTF-16 preamble is part of the bytes, so the string may begin with a byte order
			// mark character.
			return Encoding.Unicode.GetString(ms.ToArray());
		}
		public void WriteHeaders(TextWriter tw)
		{
			foreach (KeyValuePair<string, string> kvp in _headers)
			{
				tw.WriteLine("{0}: {1}", kvp.Key, kvp.Value);
			}
		}
		private bool readHeader(TextReader tr)
		{
			try
			{
				// A missing ':' or a duplicate key is caught below, recorded in ParseError and
				// skipped; reading goes on.
				string ln = tr.ReadLine();
				// end of stream: no headers remain
				if (ln == null) return false;
				// ensure there is existence
				if (ln.Length > 0)
				{
					int cp = ln.IndexOf(':');
					// A colon at position 0 would give an empty key, so it is rejected too.
					if (cp <= 0)
						throw new Exception("Invalid header format (not key:value)");
					_headers.Add(ln.Substring(0, cp), ln.Substring(cp + 1).Trim());
				} else return false;
			} catch (Exception ex)
			{
				_parseError = ex.ToString();
			}
			return true;
		}
		/// <summary>
		/// Load mail headers, terminated by a single empty CRLF
		/// </summary>
		public bool ReadHeaders(TextReader tr)
		{
			// plow through headers...this terminates on the empty CRLF we left unread at
			// the end of the body text
			while (readHeader(tr)) ;
			return true;
		}
		public void AddHeader(string header, string value)
		{
			_headers.Add(header, value);
		}
		public void AppendBodyLine(string rec)
		{
			_body.Append(rec + "\r\n");
		}
		public void AppendBodyLine(string fmt, params object[] vargs)
		{
			_body.AppendFormat(fmt + "\r\n", vargs);
		}
		public bool Parse(string text)
		{
			// Text is round-tripped through UTF-16 bytes so the same StreamReader path as file
			// loading is used.
			MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(text), false);
			StreamReader sr = new StreamReader(ms, Encoding.Unicode);
			return Read(sr, false);
		}
		public void ClearRecipients()
		{
			Headers.Remove("To");
		}
		public bool HeaderDefined(string headerName)
		{
			return Headers.ContainsKey(headerName);
		}
	}

	public class QMailMsgList : List<QMailMsg>
	{
	}


}
