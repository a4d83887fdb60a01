/*
 * Turns domain-controller logon sessions into workstation records and forwards them to a
 * collector, and reports newly seen machine identifiers for discovery. Logscan_main reads
 * switches, lets a queued work assignment replace the DC list, starts one LogScanner per DC and
 * polls for a terminate signal. DnsResolver takes sessions whose AppReference holds a
 * LogscanSessionState and confirms the workstation by DNS before printing each one. Machine
 * accounts go through a forward lookup that checks the session IP. Other accounts go through a
 * reverse lookup only when fizzleTest allows it. ChaffCatcher keeps a per-DC table of identifiers,
 * mails the unsent ones in batches and saves the table to a spool file.
 */
namespace Logscan
{
   using System;
   using System.Collections.Generic;
   using System.Collections.Specialized;
   using System.Globalization;
   using System.Net;
   using System.Net.Sockets;
   using System.Diagnostics;
   using System.Threading;
   using LibDcAgent;
   using System.IO;
   using System.Text.RegularExpressions;

   #region Local defs

   /// <summary>
   /// Per-session application state carried in Session.AppReference; DnsResolver casts AppReference
   /// to this type, so every session it receives must carry one.
   /// </summary>
   public class LogscanSessionState : ICloneable
   {
      /// <summary>
      /// Account name from the logon record; a trailing '$' selects the forward-lookup path in
      /// DnsResolver.Enqueue.
      /// </summary>
      public string
         ServiceName;
      public LibDcAgent.EventLogEntryShell
         LogEntry;
      /// <summary>
      /// Set by Enqueue before a reverse lookup, so OnRdnsResolveResult knows to lower the
      /// session's Quality.
      /// </summary>
      public bool
         FizzleRecord;

      #region ICloneable Members

      /// <summary>
      /// Member-by-member copy done by plain assignment of the three fields.
      /// </summary>
      public object Clone()
      {
         LogscanSessionState ses = new LogscanSessionState();

         ses.ServiceName = ServiceName;
         ses.LogEntry = LogEntry;
         ses.FizzleRecord = FizzleRecord;
         
         return ses;
      }

      #endregion
   }

   #endregion
      
   #region DNS resolution class

   /// <summary>
   /// Resolves each session's workstation name asynchronously through System.Net.Dns and sends
   /// every resolved session to the collector stream.
   /// </summary>
   public class DnsResolver
   {
      #region Local data

      /// <summary>
      /// Unanchored dotted-quad pattern, so it matches an address anywhere inside a host name; it
      /// also serves as the lock object in OnRdnsResolveResult.
      /// </summary>
      private Regex
         _rgxIpAddr = new Regex("([0-9]{1,3}\\.){3}[0-9]{1,3}");
      /// <summary>
      /// Count of forward lookups in flight, changed only through Interlocked; reverse lookups are
      /// not counted.
      /// </summary>
      private long
         _pendingCount;
      /// <summary>
      /// Domain DNS name mapped to that domain's Enabled flag, filled once in the constructor and
      /// read by fizzleTest.
      /// </summary>
      private Dictionary<string, bool>
         _domainCache = new Dictionary<string, bool>();
      private CollectorEventStream
         _outputStream;

      #endregion

      /// <summary>
      /// Lets a caller such as the test Main wait until forward lookups finish.
      /// </summary>
      public long PendingCount
      {
         get { return Interlocked.Read(ref _pendingCount); }
      }

      /// <summary>
      /// Reverse-lookup callback: names the workstation after the host returned for the session IP,
      /// marks the session RDNS-derived and prints it.
      /// </summary>
      private void OnRdnsResolveResult(IAsyncResult result)
      {
         try
         {
            IPHostEntry
               hostList = Dns.EndGetHostEntry(result);
            Session
               ses = (Session)result.AsyncState;

            // Callbacks can run at the same time on pool threads; the lock serializes use of the
            // shared regex.
            lock (_rgxIpAddr)
            {
               if (_rgxIpAddr.IsMatch(hostList.HostName))
               {
                  // No RNAME resolved
                  ses.WorkstationName = "UNKNOWN-" + hostList.HostName;
               }
               else
               {
                  // RNAME resolved, save it.
                  ses.WorkstationName = hostList.HostName.Split('.')[0].ToUpper();
               }
            }

            // Every session reaching this callback had FizzleRecord set in Enqueue, so this branch
            // applies to every successful reverse lookup.
            if (((LogscanSessionState)ses.AppReference).FizzleRecord)
            {
               // This was not supposed to be there, ouch...
               ses.Quality = 46;

            }

            // Note that this came from RDNS
            ses.LoginType = DCHelp.LogonEventType.RDNS_DERIVED;
            // Sessions without an ID get "!" plus a new GUID so each printed record carries an
            // identifier.
            if (ses.ID == null)
               ses.ID = "!" + Guid.NewGuid().ToString();

            // Send it away.
            printSession(ses);
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.NORMAL, "OnRdnsResolveResult\tException caught\t{0}", e.ToString());
         }
      }

      /// <summary>
      /// Forward-lookup callback: accepts the session only if its own IP appears among the
      /// addresses of its service name, and always releases the pending count.
      /// </summary>
      private void OnDnsResolveResult(IAsyncResult result)
      {
         IPAddress[]
            addrList = null;
         try
         {
            // A failed lookup leaves addrList null, so the session is dropped without being
            // printed.
            addrList = Dns.EndGetHostAddresses(result);
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.DETAILED, "OnDnsResolveResult\tLookup failed, session dropped\t{0}", e.Message);
         }

         try
         {
            Session
               ses = (Session)result.AsyncState;

            if (addrList != null)
            {
               // Search for a resolved name that matches the original
               // forward resolution that we used to get here.  We do this
               // because a Dns (or WINS) server can return a '127.0.0.1'
               // if the name is not found.  It happens far less often
               // with the Dns.GetHostAddr() with a single argument vs
               // the Session.Resolve() method, which will iterate addresses
               // and accept the first one that returns non-empty.
               for (int j = 0; j < addrList.Length; j++)
               {
                  // IPs are compared as strings, so the session IP must be in the same text form
                  // that IPAddress.ToString produces.
                  if (ses.IpAddress == addrList[j].ToString())
                  {
                     // This one is completely resolved.
                     ses.WorkstationName = ((LogscanSessionState)ses.AppReference).ServiceName.Trim('$');
                     // On a match the workstation name is the service name stripped of '$' at both
                     // ends.
                     ses.LoginType = DCHelp.LogonEventType.RDNS_DERIVED;

                     if (ses.ID == null)
                        ses.ID = "!" + Guid.NewGuid().ToString();
                     
                     // Setting j past the end stops the scan at the first match.
                     j = addrList.Length;
                  }
               }

               // Only sessions with a name are printed, and a matching address always sets one.
               if (ses.WorkstationName != null)
                  printSession(ses);
            }
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "OnResolveResult\tException caught\t{0}", e.ToString());
         }
         finally
         {
            // Runs on success, failure and exception alike, so PendingCount returns to zero once
            // every callback has run.
            Interlocked.Decrement(ref _pendingCount);
         }
      }

      /// <summary>
      /// Formats the session once and sends that same text to the collector stream and to the
      /// console.
      /// </summary>
      private void printSession(LibDcAgent.Session ses)
      {
         string
            rec = ses.FormatSE();

         _outputStream.Send(rec);
         Console.WriteLine(rec);

         MyTrace(TraceHelp.DETAILED, "printSession\tFwd_to_collector\t{0}", rec);
      }

      /// <summary>
      /// Entry point for each session: picks an immediate print, a forward lookup or a reverse
      /// lookup, or discards the session, based on its service name and IP.
      /// </summary>
      public void Enqueue(Session session)
      {
         try
         {
            // Throws if AppReference is not a LogscanSessionState; the outer catch then traces it
            // and drops the session.
            string
               servName = ((LogscanSessionState)session.AppReference).ServiceName;

            // Notice if we have a computer assignment or the SE is specifically
            // throwing a flag for this session to be fizzled.
            if (!(servName.EndsWith("$")))
            {
               // This SE session is not to be caught here.  Send it off for later investigation.
               if (!fizzleTest(servName))
               {
                  // Accounts without '$' are kept only when fizzleTest allows them; all others
                  // stop here.
                  MyTrace(TraceHelp.DETAILED, "Enqueue\tDiscarded (servicename '{0}' is not a machine account, or domain is not assigned to this agent): {1}", servName, session.TraceData1());
                  return;
               }

               // Forward the IP
               // This will attempt to find the specific session that should have already been sent        
               ((LogscanSessionState)session.AppReference).FizzleRecord = true;
               MyTrace(TraceHelp.DETAILED, "Enqueue\tQueue_for_RDNS (fizzle record): {0}", session.IpAddress);
               // The reverse lookup is keyed by the session IP, and OnRdnsResolveResult receives
               // the session as the async state.
               Dns.BeginGetHostEntry(session.IpAddress, new AsyncCallback(OnRdnsResolveResult), session);
            }
            else
            {
               #region In our domain (and looks like a machine account)
               // Remove the trailing '$'
               servName = servName.TrimEnd('$');
               
               // Loopback sessions skip resolution and are printed as they are.
               if (session.IpAddress == "127.0.0.1")
               {
                  // Ignore the machine name resolution, and just live with the service name we have.
                  printSession(session);
               }
               else
               {
                  // try to resolve the name we were given, and make sure the current IP
                  // is one of the ones in the list.  
               
                  MyTrace(TraceHelp.DETAILED, "Enqueue\tQueue_for_DNS: {0}", session.TraceData1());

                  // Resolves the trimmed name, e.g. "XPPRO1$" is looked up as "XPPRO1".
                  Dns.BeginGetHostAddresses(servName, new AsyncCallback(OnDnsResolveResult), session);
                  // Incremented only after the request is issued, so a BeginGetHostAddresses that
                  // throws leaves the count unchanged.
                  Interlocked.Increment(ref _pendingCount);
               }
               #endregion
            }
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "DnsResolver.Enqueue\tException caught\t{0}", e.ToString());
         }
      }

      /// <summary>
      /// Names found in the domain cache return that domain's Enabled flag; any other name passes
      /// only if it is exactly "krbtgt".
      /// </summary>
      private bool fizzleTest(string serviceName)
      {
         return (_domainCache.ContainsKey(serviceName)) ? 
            _domainCache[serviceName] : 
            serviceName == "krbtgt";
      }

      /// <summary>
      /// Requires DCAgentApp.Current and its Config to exist already; a repeated DnsName makes
      /// Dictionary.Add throw here.
      /// </summary>
      public DnsResolver(CollectorEventStream outputStream)
      {
         _outputStream = outputStream;

         foreach (DomainCfg dc in DCAgentApp.Current.Config.Domains)
         {
            _domainCache.Add(dc.DnsName, dc.Enabled);
         }
      }

      private void MyTrace(int level, string msg, params object[] vargs)
      {
         TraceHelp.Default.Write(TraceHelp.Channel.DNS, level, msg, vargs);
      }

      /// <summary>
      /// Test harness: queues two machine-account sessions and polls each second until both forward
      /// lookups finish.
      /// </summary>
      public static void Main(string[] args)
      {
         DnsResolver dr = new DnsResolver(new CollectorEventStream());
         Session ses;

         ses = new Session();
         ses.AppReference = new LogscanSessionState();
         ((LogscanSessionState)ses.AppReference).ServiceName = "LES5150$";
         ses.IpAddress = "192.168.10.3";

         dr.Enqueue(ses);

         ses = new Session();
         ses.AppReference = new LogscanSessionState();
         ((LogscanSessionState)ses.AppReference).ServiceName = "XPPRO1$";
         ses.IpAddress = "192.168.10.20";

         dr.Enqueue(ses);

         while (dr.PendingCount > 0)
         {
            Thread.Sleep(1000);
         }
      }

   }

   #endregion

   #region Work assignment loader

   /// <summary>
   /// Reads the newest matching work-assignment message and collects the DC names listed in it.
   /// </summary>
   class WorkAssignmentLoader
   {
      public List<string>
         DCList
      {
         get { return _dcList; }
      }

      /// <summary>
      /// Returns false on any exception, so the caller keeps its own DC list, even if some names
      /// were added here before the throw.
      /// </summary>
      public bool Load()
      {
         // Attach to the message queue 'assignment'.  The semantics
         // we establish here are the following:
         //
         // 1.  The message queue presents messages in time-stamp order.
         // 2.  This reader will scan from top to bottom, loading up some
         //     global table, and possibly other instances lists.
         // 3.  When we reach a mismatch role-type, we will delete the message
         //     and issue a warning.
         //
         // That it.

         try
         {
            return Load_imp();
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "WorkAssigmentLoader\tException caught\t{0}", e.ToString());
         }

         return false;
      }

      /// <summary>
      /// Deletes newest messages of other types until one of type GlobalWorkAssignment is found,
      /// then processes that one and stops; an empty mailbox returns false.
      /// </summary>
      private bool Load_imp()
      {
         bool
            readNewWork = false;
         QMailBox
            mbox = new QMailBox("Logscan.WorkAssignment", false);

         while (true)
         {
            QMailMsg
               msg = mbox.GetNewestMessage();

            if (msg == null)
               return false;

            if (!msg.TestHeader("Type", "GlobalWorkAssignment", true))
            {
               MyTrace(TraceHelp.ERROR, "WorkAssignmentLoader\tUnknown message type from {0}", msg.From);
               mbox.DeleteMessage(msg);
            }
            else
            {

               // Process the body in the message.
               string[] records = msg.Body.Split('\n');
               foreach (string record in records)
               {
                  // Body records are read in order; the first "@!SE." record ends the scan, and
                  // records of any other prefix are skipped.
                  if (record.StartsWith("@!SE."))
                     break;
                  else if (record.StartsWith("@!DC."))
                  {
                     loadDC(record);
                     // True only when at least one DC record was read, so a message with no DC
                     // lines leaves the caller's list unchanged.
                     readNewWork = true;
                  }
               }

               MyTrace(TraceHelp.DETAILED, "WorkAssignmentLoader\tLoaded {0} DC assignments for log scanning", _dcList.Count);
               break;
            }
         }

         return readNewWork;
      }

      /// <summary>
      /// Only version "@!DC.1.3" is accepted; any other "@!DC." record throws, which makes Load
      /// return false. For "@!DC.1.3\tDC01\t..." the name added is "DC01".
      /// </summary>
      private void loadDC(string rec)
      {
         if (!rec.StartsWith("@!DC.1.3"))
            throw new Exception("Unrecognized record type in loadDC: " + rec);

         // The only relevant part we need is the DC name (2nd column).
         _dcList.Add(rec.Split('\t')[1]);
      }

      private void MyTrace(int level, string msg, params object[] vargs)
      {
         TraceHelp.Default.Write(TraceHelp.Channel.WRKASGN, level, msg, vargs);
      }

      #region Working objects

      private List<string> _dcList = new List<string>();

      #endregion
   }

   #endregion

   #region Logscan main class

   /// <summary>
   /// Process entry class: merges switches, configuration and work assignment, then runs one
   /// LogScanner per DC until told to stop.
   /// </summary>
   class Logscan_main : DCAgentApp
   {
      #region CmdArgDef statics

      /// <summary>
      /// Switch table passed to Initialize; each parsed switch reaches OnCommandArgParse.
      /// </summary>
      private static CmdArgDef[] _argDefs = new CmdArgDef[]
         {
            new CmdArgDef("s", "Server_name", true, "Read event logs on this DC.  Multiple DC's may be specified"),
            new CmdArgDef("ntlm", "Ntlm_enable", true, "Enable NTLM login parsing (default is false)"),
            new CmdArgDef("m", "Master_addr", true, "Send output to this collector server.  Default is localhost."),
         };

      #endregion

      #region Command line vars

      /// <summary>
      /// Filled by repeated -s switches and replaced as a whole by a loaded work assignment.
      /// </summary>
      private List<string>
         _dcList = new List<string>();
      private bool
         _ntlmParse = false;
      /// <summary>
      /// Null means -m was not given, and Main_imp falls back to Config.MasterServer.
      /// </summary>
      private string
         _masterAddr = null;

      #endregion

      #region Main run method (normal flavor of main())

      /// <summary>
      /// Returns 1 if initialization fails and 0 after a normal shutdown.
      /// </summary>
      private int Main_imp(string[] args)
      {
         if (! Initialize(LibDcAgent.TraceHelp.ApplicationID.Logscan, args, _argDefs))
         {
            MyTrace(TraceHelp.NORMAL, "Main_imp\tbase.Initialize() failed");
            return 1;
         }

         // Load the configuration file.
         Config.Load();

         // Load up work assignments
         WorkAssignmentLoader
            wal = new WorkAssignmentLoader();

         // A loaded work assignment takes priority over any -s switches.
         if (wal.Load())
         {
            _dcList = wal.DCList;
         }

         if (_masterAddr == null)
            _masterAddr = Config.MasterServer;

         // Create a new LogScanner object for each DC in the list
         LogScanner[]
            logscan = new LogScanner[_dcList.Count];

         // Every scanner gets the same collector address and NTLM setting, with one DC name each.
         for (int j = 0; j < logscan.Length; j++)
         {
            logscan[j] = new LogScanner();
            logscan[j].Run(_masterAddr, _dcList[j], _ntlmParse);
         }

         // Polls once per pass with 1000 until TerminateSignalWait returns true.
         do
         {
         } while (!TerminateSignalWait(1000));

         // Stop each scanner and wait for its thread, so the process can end.
         for (int j = 0; j < logscan.Length; j++)
            logscan[j].ShutdownRequest = true;

         Shutdown();
         
         return 0;
      }

      #endregion

      #region Entry point main()

      public static int Main(string[] args)
      {
         Logscan_main
            main = new Logscan_main();

         // Starts at 1 so an exception from Main_imp still gives a failing exit code.
         int r = 1;
         try
         {
            r = main.Main_imp(args);
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "Main\tException caught\t{0}", e.ToString());
         }

         return r;
      }

      #endregion

      #region Utility methods

      /// <summary>
      /// Writes each event's time, instance ID, category and message to the console, separated by a
      /// dashed line.
      /// </summary>
      private static void dumpEntries(LibDcAgent.EventLogEntryList entries)
      {
         TextWriter
            sout = Console.Out;

         foreach (EventLogEntry ele in entries)
         {
            sout.WriteLine("---------------------------------------------------------------------------------");
            sout.WriteLine("timeG({0}),id({1}),catNum({2}),cat({3}), \n {4}",
               ele.TimeGenerated, ele.InstanceId, ele.CategoryNumber, ele.Category, ele.Message);
         }
      }

      #endregion

      #region Overrides

      /// <summary>
      /// Handles the three switches defined in _argDefs and passes any other to the base class.
      /// </summary>
      protected override bool OnCommandArgParse(CmdArgDef def, string param)
      {
            switch (def.Switch)
            {
               case "s":
                  // Add this DC name to the work list
                  _dcList.Add(param);
                  return true;
               case "m":
                  _masterAddr = param;
                  return true;
               case "ntlm":
                  // Only the exact text "1" enables NTLM parsing; "true" or "yes" leave it off.
                  _ntlmParse = (param == "1") ? true : false;
                  return true;
            }

         return base.OnCommandArgParse(def, param);
      }
      #endregion

   }
   #endregion

   /// <summary>
   /// Records machine identifiers seen on one DC and forwards those not yet reported to the
   /// collector's machine-discovery mailbox.
   /// </summary>
   internal class ChaffCatcher
   {
      #region Local defs

      private string
         _dcName, _masterName;
      /// <summary>
      /// Identifiers added since the last delta; a nonzero value is what triggers sending in Idle
      /// and Shutdown.
      /// </summary>
      private int
         _newItemCount = 0;
      /// <summary>
      /// Maps each identifier to the UTC time it was sent; DateTime.MinValue marks an identifier
      /// not yet sent.
      /// </summary>
      private Dictionary<string, DateTime>
         _chaffTable = new Dictionary<string, DateTime>();
      /// <summary>
      /// Starts at construction time, so Idle sends nothing during the first 90 seconds.
      /// </summary>
      private DateTime
         _lastNetscanFwd = DateTime.Now;

      #endregion

      public string DCName
      {
         get { return _dcName; }
      }

      public ChaffCatcher(string dcName, string masterName)
      {
         _dcName = dcName;
         _masterName = masterName;

         // Restores identifiers already recorded for this DC so they are not reported again after
         // a restart.
         loadStatefile();
      }

      #region Chaff table state save/restore

      /// <summary>
      /// One state file per DC, named chaff_table.&lt;dcName&gt;.bin in the spool directory.
      /// </summary>
      private string stateFilePath
      {
         get { return DCAgentApp.Current.Config.SpoolDir + @"\chaff_table." + _dcName + ".bin"; }
      }
      
      private void loadStatefile()
      {
         if (!File.Exists(stateFilePath))
            return;

         try
         {
            Dictionary<string, DateTime>
               table = new Dictionary<string, DateTime>();

            // Each line holds an identifier, a tab and DateTime.ToBinary as an invariant-culture
            // number, the form saveStatefile writes.
            using (StreamReader sr = new StreamReader(new FileStream(stateFilePath, FileMode.Open, FileAccess.Read, FileShare.None)))
            {
               string line;
               while ((line = sr.ReadLine()) != null)
               {
                  if (line.Length == 0)
                     continue;

                  string[] cols = line.Split('\t');
                  // A repeated key keeps its last value instead of throwing.
                  table[cols[0]] = DateTime.FromBinary(long.Parse(cols[1], CultureInfo.InvariantCulture));
               }
            }

            // The table is swapped in only after the whole file parses; any error leaves the
            // existing empty table in place.
            _chaffTable = table;
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "ChaffCatcher.loadStateFile\tException caught\t{0}", e.ToString());
         }
      }

      private void saveStatefile()
      {
         try
         {
            // FileMode.Create truncates the file, so each save rewrites the whole table.
            using (StreamWriter sw = new StreamWriter(new FileStream(stateFilePath, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
               foreach (KeyValuePair<string, DateTime> kv in _chaffTable)
               {
                  sw.WriteLine("{0}\t{1}", kv.Key, kv.Value.ToBinary().ToString(CultureInfo.InvariantCulture));
               }
            }
         }
         catch (Exception e)
         {
            MyTrace(TraceHelp.ERROR, "ChaffCatcher.saveStatefile\tException caught\t{0}", e.ToString());
         }
      }
 
      #endregion

      private void MyTrace(int level, string msg, params object[] vargs)
      {
         TraceHelp.Default.Write(TraceHelp.Channel.ChaffCatcher, level, msg, vargs);
      }

      /// <summary>
      /// Normalizes to upper case and cuts at the first '$' when the name ends in one, e.g. "ws01$"
      /// becomes "WS01".
      /// </summary>
      public void Add(string ident)
      {
         // Discard single '$'
         ident = ident.ToUpper();
         if (ident.EndsWith("$"))
         {
            ident = ident.Substring(0, ident.IndexOf('$'));
         }

         // Discard if already (ever) reported
         if (_chaffTable.ContainsKey(ident))
         {
            // Entries are never removed, so an identifier is counted as new only once.
            return;
         }

         _chaffTable.Add(ident, DateTime.MinValue);
         _newItemCount++;
      }

      /// <summary>
      /// Sends a delta when new identifiers exist and more than 90 seconds have passed since the
      /// last send, then saves the table.
      /// </summary>
      public void Idle()
      {
         if (_newItemCount > 0 && _lastNetscanFwd < DateTime.Now.AddSeconds(-90))
         {
            sendNetscanDelta();
            saveStatefile();
         }
      }

      #region Sender

      /// <summary>
      /// Builds one mail with a line per unsent identifier, all carrying the same UTC timestamp.
      /// </summary>
      private void sendNetscanDelta()
      {
         QMailMsg
            qm = new QMailMsg();

         qm.Subject = string.Format("ChaffCatcher output from {0} for DC {1}",
            Environment.MachineName, _dcName);
         
         DateTime
            ts = DateTime.UtcNow;
         StringCollection
            sc = new StringCollection();

         foreach (string key in _chaffTable.Keys)
         {
            if (_chaffTable[key] == DateTime.MinValue)
            {
               qm.AppendBodyLine("@!CC.1.2\t{0}\t{1}", key, TimeHelp.FormatZ(ts));
               sc.Add(key);
            }
         }
         // Nothing is mailed and _lastNetscanFwd is unchanged when no entry is unsent.
         if (sc.Count > 0)
         {
            QMail.Send(qm, "Collector.MachineDiscovery@" + _masterName);
            _lastNetscanFwd = DateTime.Now;
         }

         // Stamped only once the mail is sent, so a failed send leaves them for the next delta.
         // Copying the keys out before stamping them is required: assigning through the indexer
         // while enumerating Keys would invalidate the enumerator and throw.
         foreach (string key in sc)
         {
            _chaffTable[key] = ts;
         }

         // Reset even when nothing was sent, so Idle waits for new Add calls.
         _newItemCount = 0;
      }

      /// <summary>
      /// Sends any pending identifiers and saves the table without waiting for the 90-second
      /// interval.
      /// </summary>
      internal void Shutdown()
      {
         if (_newItemCount > 0)
         {
            sendNetscanDelta();
            saveStatefile();
         }
      }
      #endregion
   }
}
