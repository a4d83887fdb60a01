/*
 * Keeps sessions in a SortedDictionary keyed by each session's IP address, so lookups, text output
 * and dumps run in key order. AddSession sets DirtyFlag. A successful binary save, a text write,
 * any text read, or a load clears it. There are two ways to persist the table. SaveAll/LoadAll use
 * BinaryFormatter on the whole table. Write/Read emit and parse one SessionFormatter line per
 * session, and their file variants retry on sharing violations.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace LibDcAgent
{
    [Serializable()]
    public class SessionTable : SortedDictionary<string, Session>, IDebug
    {
        // Detect when a session is added or removed from the session table.
        private bool _dirtyFlag = false;
        public SessionTable()
        {
        }

        public bool DirtyFlag { get { return _dirtyFlag; } set { _dirtyFlag = value; } }

        /// <summary>
        /// Keys are IP addresses, so this is a single dictionary lookup; it returns null instead of
        /// throwing when the address is absent.
        /// </summary>
        public Session FindBy_IPAddress(string ipAddr)
        {
            if( !ContainsKey(ipAddr) ) return null;
            return this[ipAddr];
        }

        // This barfs if the key exists.
        public void AddSession(Session ses)
        {
            // The key comes from the session itself, so a second session with the same IP address
            // throws before Add and leaves both the table and DirtyFlag unchanged.
            string key = ses.IpAddress;
            if (this.ContainsKey(key)) { throw new Exception("Session with key '" + key + "' already exists"); }
            this.Add(key, ses);
            _dirtyFlag = true;
        }

        /// <summary>
        /// Walks the table in IP-key order and returns the first session whose WorkstationName
        /// equals the given name under the case-sensitive, ordinal string ==; returns null when
        /// none matches.
        /// </summary>
        public Session FindBy_Workstation(
            string workstationName, string domain)
        {
            foreach (KeyValuePair<string, Session> kvp in this)
            {
                if (kvp.Value.WorkstationName == workstationName)
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Exceptions are traced and swallowed, so a failed save shows up only as DirtyFlag staying
        /// set; FileMode.Create replaces any existing file.
        /// </summary>
        public void SaveAll(string filename)
        {
            BinaryFormatter fmt=new BinaryFormatter();
            Stream s=null;

            try
            {
                s = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
                fmt.Serialize(s, this);

                // Successfully serialized to file, clear DirtyFlag.
                _dirtyFlag = false;
            }
            catch (Exception exc)
            {
                TraceHelp.Default.Write("SessionTable.SaveAll\tException caught\t{0}", exc.ToString());
            }
            finally
            {
                if (null != s)
                {
                    s.Close();
                }
            }
        }

        /// <summary>
        /// Returns null both when the file is missing and when opening or deserializing fails; a
        /// loaded table starts clean whatever flag value was saved with it.
        /// </summary>
        public static SessionTable LoadAll(string path)
        {
            if( !File.Exists(path) ) return null;
            BinaryFormatter fmt=new BinaryFormatter();
            try
            {
                Stream s=File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    SessionTable st=(SessionTable) fmt.Deserialize(s);
                    st.DirtyFlag = false;
                    return st;
                }
                finally
                {
                    if( null != s ) s.Close();
                }
            }
            catch (Exception exc)
            {
                TraceHelp.Default.Write("SessionTable.LoadAll\tException\t{0}", exc.ToString());
            }
            return null;
        }

        /// <summary>
        /// Opens the file up to three times with a 200 ms pause after each sharing violation. It
        /// then writes every session as text and clears DirtyFlag only if writing did not throw.
        /// </summary>
        public void Write(string filename, Encoding encoding)
        {
            Stream s = null;
            // Try multiple times on a sharing violation.
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    s = File.Open(filename, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                catch (Exception e)
                {
                    // Only a sharing violation (Win32 error 32) is retried, and the last one is
                    // rethrown; any other exception is rethrown at once.
                    if (e is IOException && (e.HResult & 0xFFFF) == 32 && tries < 2)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    throw;
                }
                // Reached only after a successful open, because a third failure rethrows, so s is
                // non-null when the loop exits.
                break;
            }
            try
            {
                this.Write(s, encoding);
            }
            finally
            {
                s.Close();
            }
            _dirtyFlag = false;
        }
        /// <summary>
        /// Leaves the caller's stream open; Flush pushes the buffered text out because the
        /// StreamWriter is never disposed.
        /// </summary>
        public void Write(Stream stream, Encoding encoding)
        {
            StreamWriter sw = new StreamWriter(stream, encoding);
            foreach (KeyValuePair<string, Session> kvp in this)
            {
                sw.WriteLine(SessionFormatter.FormatSE(kvp.Value));
            }
            sw.Flush();
        }

        /// <summary>
        /// Returns true once the stream is read to its end, even if some records were rejected. A
        /// bad line is traced and skipped, including one whose IP address repeats an earlier line.
        /// </summary>
        public bool Read(Stream stream, Encoding encoding)
        {
            bool rv = false;
            try
            {
                // Clearing first means that afterwards the table holds only the stream's sessions,
                // or whatever was read before an I/O failure.
                this.Clear();
                SessionFormatter sf = new SessionFormatter();
                StreamReader sr = new StreamReader(stream, encoding);
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if ((null != line) && line.Length > 0)
                    {
                        try
                        {
                            Session ses = sf.ParseSession(line);
                            // A null from ParseSession drops the line without tracing it.
                            if (ses != null) this.AddSession(ses);
                        }
                        catch (Exception exp)
                        {
                            TraceHelp.Default.Write(
                                "SessionTable\tRead\tException caught reading input record '{0}': {1}",
                                line, exp.ToString());
                        }
                    }
                }
                rv = true;
            }
            catch (Exception ex)
            {
                string msg = "SessionTable\tRead\tException caught reading input stream:";
                TraceHelp.Default.Write(msg + ex.ToString());
            }
            // DirtyFlag is reset whether or not reading succeeded.
            _dirtyFlag = false;
            return rv;
        }
        /// <summary>
        /// Returns false for a missing file; FileShare.ReadWrite lets another process keep the file
        /// open for writing while this one reads.
        /// </summary>
        public bool Read(String filename, Encoding encoding)
        {
            if( !File.Exists(filename) ) return false;
            Stream reader = null;
            // Try multiple times on a sharing violation.
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    reader = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (Exception e)
                {
                    // Unlike Write, every sharing violation continues the loop, so after three in
                    // a row reader stays null and false is returned.
                    if (e is IOException && (e.HResult & 0xFFFF) == 32)
                    {
                        Thread.Sleep(200);
                        continue;
                    }
                    throw;
                }
                break;
            }
            bool rv = false;
            if( null != reader)
            {
                rv = Read(reader, encoding);
                // Reached normally because Read(Stream) catches its own exceptions.
                reader.Close();
            }
            return rv;
        }

        /// <summary>
        /// Builds a text dump between separator lines: one FormatSE line per session, plus the
        /// application reference's own Dump when it implements IDebug.
        /// </summary>
        public string Dump()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("#################################################################");
            sb.AppendFormat("SessionTable.Dump(): {0} records in table\r\n", this.Count);
            foreach (KeyValuePair<string, Session> kvp in this )
            {
                Session s = kvp.Value;
                String sDump = s.FormatSE();
                if(s.AppReference is IDebug)
                {
                    sDump += " apref={" + ((IDebug)s.AppReference).Dump() + "}";
                }
                sb.AppendLine(sDump);
            }
            sb.AppendLine("#################################################################");
            return sb.ToString();
        }

        public void Stub(string param)
        {
            return;
        }
    }
}
