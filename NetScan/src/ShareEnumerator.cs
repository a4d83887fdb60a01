/*
 * Finds workstations from the NetBIOS sessions open on a list of servers, adds the ones not yet
 * known to a shared session table, and forwards each one to a collector stream. Initialize
 * registers two pulse handlers. Every five minutes one of them queues a thread-pool scan per
 * server, and each scan queues a DNS lookup per new session: forward for a workstation name,
 * reverse for an address. Finished lookups post the session to an interthread queue, which the
 * second handler drains every ten seconds under the table's writer lock, adding each candidate
 * whose address is still absent; scans read the table under the reader side of the same lock.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using LibDcAgent;

namespace NetScan
{
   internal class ShareEnumerator
   {
      private List<string> _hostList;
      private SessionTable _sessionTable;
      private ReaderWriterLock _sessionTableLock;

      private Regex _ipAddrRegex = new Regex("([0-9]{1,3}\\.){3}[0-9]{1,3}");
      /// <summary>
      /// Hand-off point between the DNS lookup threads, which post finished candidates, and
      /// pulseUnloadNewCandidates, the only code that takes items out.
      /// </summary>
      private InterthreadMessageQueue<Session> _newCandidatesQueue = new InterthreadMessageQueue<Session>();
      private CollectorEventStream _collectorStream = new CollectorEventStream();


      /// <summary>
      /// When set, traces go to the console at every level instead of to the trace channel.
      /// </summary>
      bool _consoleMode = false;
      public bool ConsoleMode
      {
         get { return _consoleMode; } 
         set { _consoleMode = value; }
      }

      /// <summary>
      /// Stores the shared table and lock before registering the handlers that use them, and
      /// returns true unconditionally.
      /// </summary>
      public bool Initialize(List<string> hostList, SessionTable sessionTable, ReaderWriterLock sessionTableLock, string collectorServerName)
      {
         _hostList = hostList;
         _sessionTable = sessionTable;
         _sessionTableLock = sessionTableLock;
         
         _collectorStream.Initialize(collectorServerName);

         Pulse.Register(new Pulse.PulseHandler(pulseShareEnumeration), null);
         Pulse.Register(new Pulse.PulseHandler(pulseUnloadNewCandidates), null);

         return true;
      }


      /// <summary>
      /// Returns true only when delta exceeds 300000, five minutes in milliseconds, and the scans
      /// have been queued. Each host is scanned on its own pool thread, so one slow server does not
      /// hold up the others.
      /// </summary>
      private bool pulseShareEnumeration(object appRef, int delta)
      {
         if (delta > 60 * 5 * 1000) // once every five minutes
         {
            foreach (string host in _hostList)
            {
               ThreadPool.QueueUserWorkItem(new WaitCallback(enumerateSharesOnHost), host);
            }
            return true;
         }
         return false;
      }

      
      /// <summary>
      /// Returns false until delta passes ten seconds; an empty queue counts as done without taking
      /// the lock.
      /// </summary>
      private bool pulseUnloadNewCandidates(object appRef, int delta)
      {
         if (delta > 10 * 1000) // once every ten seconds
         {
            if (_newCandidatesQueue.Count == 0)
               return true;

            try
            {
               // On a timeout the candidates stay queued and are added on a later pulse.
               _sessionTableLock.AcquireWriterLock(1000);
            }
            catch
            {
               return false;
            }
            try
            {
               Session item = null;
               while (true)
               {
                  // Polls with a zero wait so the loop ends as soon as the queue is empty, instead
                  // of blocking while the writer lock is held.
                  item = _newCandidatesQueue.GetItem(0);
                  if (null == item)
                     break;

                  try
                  {
                     // Checked again here because a workstation can be queued more than once
                     // before it is added; a later duplicate is dropped silently.
                     if (!_sessionTable.ContainsKey(item.IpAddress))
                     {
                        item.Quality = Session.SWE_QUALITY;
                        item.LastStatusVerify = DateTime.UtcNow;
                        item.LoginType = DCHelp.LogonEventType.Unknown;

                        // Added before forwarding, so a candidate is sent to the collector only
                        // once it is in the table; an exception from either call is traced and the
                        // loop moves on to the next item.
                        _sessionTable.AddSession(item);

                        // forward to collector
                        _collectorStream.Send(item.FormatSE());

                        MyTrace(TraceHelp.EXTREMELY_DETAILED, "pulseUnloadNewCandidates\tItem added to local session table and forwarded to collector: {0}", item.TraceData1());
                     }

                  }
                  catch (Exception exc)
                  {
                     MyTrace(TraceHelp.ERROR, "pulseUnloadNewCandidates\tException caught in AddSession({0}): {1}", item.TraceData1(), exc.ToString());
                  }
               }
            }
            finally
            {
               _sessionTableLock.ReleaseLock();
            }
            return true;
         }
         return false;
      }

      /// <summary>
      /// Enumerate all netbios sessions on the target host and forward to collector
      /// any not currently in the in-memory session table.
      /// </summary>
      private int enumerateNetbiosSessions(string serverName, SessionTable table)
      {
         // Runs before the lock is taken, so the remote enumeration does not hold the lock while
         // it works; an exception here propagates to enumerateSharesOnHost.
         NetbiosHelp.SESSION_INFO_502[] vSessions = NetbiosHelp.EnumSessions(serverName);

         // retVal counts every new candidate and newCandidateCount only those queued for forward
         // DNS, so their difference is the number queued for reverse lookup: for example, 5 and 3
         // mean 2 reverse lookups.
         int retVal = 0;
         int newCandidateCount = 0;
         MyTrace(TraceHelp.EXTREMELY_DETAILED, "Starting SWE scan for server {0}, {1} raw records", serverName, vSessions.Length);

         try
         {
            // The reader lock covers only the duplicate checks. Entries are added later under the
            // writer lock, so a workstation can still be queued twice before that happens. The scan
            // waits while the writer lock is held rather than giving up the host for this cycle.
            _sessionTableLock.AcquireReaderLock(Timeout.Infinite);

            foreach (NetbiosHelp.SESSION_INFO_502 session in vSessions)       // for each session
            {
               bool bIpAsWksName = false;

               MyTrace(5, "Raw record: cname={0},username={1}", session.sesi502_cname, session.sesi502_username);

               if (_ipAddrRegex.IsMatch(session.sesi502_cname)) // check for ip address in workstation field
               {
                  if (null != _sessionTable.FindBy_IPAddress(session.sesi502_cname)) // if it's already there, skip it
                  {
                     continue;
                  }
                  // Loopback is skipped after the table check, so it is never queued whether or
                  // not the table holds it.
                  if (session.sesi502_cname == "127.0.0.1") // skip this one too
                  {
                     continue;
                  }
                  bIpAsWksName = true;
               }
               else
               {
                  if (null != _sessionTable.FindBy_Workstation(session.sesi502_cname, serverName)) // if it's already there, skip it
                  {
                     continue;
                  }
               }
               // Candidate sessions start Disabled, with the server name as their domain; only one
               // of address or workstation name is known at this point, and the pool lookup fills
               // in the other.
               Session ses = new Session();
               NetscanSessionState state = new NetscanSessionState();
               ses.AppReference = state;
               state.State = NetscanSessionState.States.Disabled;
               if (bIpAsWksName)
               {
                  ses.IpAddress = session.sesi502_cname;
               } 
               else
               {
                  ses.WorkstationName = session.sesi502_cname;
               }
               ses.Username = session.sesi502_username;
               ses.Domain = serverName;
               // sesi502_time is the session's age in seconds, so a value of 600 sets the login
               // time ten minutes before now.
               ses.LoginTime = DateTime.UtcNow.AddSeconds(-session.sesi502_time);
               ses.LastUpdate = DateTime.MinValue; // force default to NULL IN DB
               ses.UpdateSource = Session.UpdateSourceType.SWE;

               if (!bIpAsWksName)
               {
                  // enqueue for ip addr resolution
                  ThreadPool.QueueUserWorkItem(new WaitCallback(resolveIpAddr), ses);

                  MyTrace(TraceHelp.EXTREMELY_DETAILED, "enumerateNetbiosSessions\tNew workstation found: {0}.{1}, queueing for DNS lookup", ses.WorkstationName, ses.Domain);
                  ++newCandidateCount;
               }
               else
               {
                  // enqueue for workstation name lookup
                  ThreadPool.QueueUserWorkItem(new WaitCallback(resolveWorkstationName), ses);
                  MyTrace(TraceHelp.EXTREMELY_DETAILED, "enumerateNetbiosSessions\tNew workstation found @ {0}.{1}, queuing for machine name lookup", ses.IpAddress, ses.Domain);
               }
               ++retVal;
            }
         }
         finally
         {
            _sessionTableLock.ReleaseLock();
         }

         if (retVal > 0)
         {
            MyTrace(TraceHelp.DETAILED, "enumerateNetbiosSessions\t{0} new workstations found, {1} queued for DNS lookup, {2} for workstation lookup", retVal, newCandidateCount, (retVal - newCandidateCount));
         }
         else
         {
            MyTrace(TraceHelp.EXTREMELY_DETAILED, "enumerateNetbiosSessions\t0 new workstations found on host {0} ({1} sessions scanned)", serverName, vSessions.Length);
         }
         return retVal;
      }

      /// <summary>
      /// Outside console mode, levels above 4 are dropped before reaching the trace channel, so the
      /// level-5 raw record lines appear only on the console.
      /// </summary>
      private void MyTrace(int level, string msg, params object[] vargs)
      {
         if (_consoleMode)
         {
            Console.WriteLine(msg, vargs);
         }
         else
         {
            if (level > 4)
               return;
            TraceHelp.Default.Write(TraceHelp.Channel.SessionTable, level, msg, vargs);
         }

      }

      /// <summary>
      /// Runs on a pool thread. A lookup that throws or returns no address drops the candidate, and
      /// when several addresses come back only the first is kept.
      /// </summary>
      private void resolveIpAddr(object xsession)
      {
         Session session = xsession as Session;
         try
         {
            IPAddress[] hostAddrs;
            hostAddrs = Dns.GetHostAddresses(session.WorkstationName);
            switch (hostAddrs.Length)
            {
            case 1:
               session.IpAddress = hostAddrs[0].ToString();
               MyTrace(TraceHelp.EXTREMELY_DETAILED, "resolveIpAddr\tDNS lookup OK for {0}", session.TraceData1());

               // enqueue the completed candidate
               _newCandidatesQueue.PostItem(session);
               break;

            case 0:
               MyTrace(TraceHelp.NORMAL, "resolveIpAddr\tDNS lookup failed for workstation {0} / {1}", session.WorkstationName, session.Domain);
               // nothing more can be done; we can't get from machine name to ip address
               // without dns being available
               break;

            default:
               session.IpAddress = hostAddrs[0].ToString();
               MyTrace(TraceHelp.DETAILED, "resolveIpAddr\tDNS lookup returned more than one IP address for {0}, selecting first only", session.TraceData1());
               
               // enqueue the completed candidate
               _newCandidatesQueue.PostItem(session);
               break;
            }
         }
         catch (Exception exc)
         {
            MyTrace(TraceHelp.ERROR, "resolveIpAddr\tException caught on {0}: {1}", session.TraceData1(), exc.ToString());
         }
      }


      /// <summary>
      /// Keeps the first label of the reverse-lookup host name in upper case, so pc12.corp.example
      /// becomes PC12; a failed or throwing lookup drops the candidate.
      /// </summary>
      private void resolveWorkstationName(object xsession)
      {
         Session session = xsession as Session;

         try
         {
            IPHostEntry hostEntry = Dns.GetHostEntry(session.IpAddress);
            if (hostEntry == null)
            {
               MyTrace(TraceHelp.ERROR, "resolveWorkstationName\rRDNS lookup failed for {0}", session.IpAddress);
            }
            else
            {
               session.WorkstationName = hostEntry.HostName.Split('.')[0].ToUpper();
               MyTrace(TraceHelp.EXTREMELY_DETAILED, "resolveWorkstationName\tRDNS lookup OK for {0}", session.TraceData1());

               // enqueue the completed candidate
               _newCandidatesQueue.PostItem(session);
            }
         }
         catch (Exception exc)
         {
            MyTrace(TraceHelp.ERROR, "resolveWorkstationName\tException caught on {0}: {1}", session.TraceData1(), exc.ToString());
         }
      }
      


      /// <summary>
      /// Pool entry point for one server; it catches everything, so a failed scan only traces an
      /// error and never escapes the thread-pool callback.
      /// </summary>
      private void enumerateSharesOnHost(object appRef)
      {
         string hostName = (string)appRef;
         try
         {
            MyTrace(TraceHelp.DETAILED, "enumerateSharesOnHost\tBegin,host={0}", hostName);

            enumerateNetbiosSessions(hostName, _sessionTable);
            
            MyTrace(TraceHelp.DETAILED, "enumerateSharesOnHost\tEnd,host={0}", hostName);
         }
         catch (Exception exc)
         {
            MyTrace(TraceHelp.ERROR, "enumerateSharesOnHost\tException caught\t{0}", exc.ToString());
         }
      }

      /// <summary>
      /// Runs the enumerator standalone. It scans the hosts given as arguments, or the local
      /// machine when none are given, against a fresh empty table with a collector on localhost,
      /// and drives the pulse once a second forever.
      /// </summary>
      public static void ConsoleMain(string[] argv)
      {
         TraceHelp.Default = new TraceHelp();
         TraceHelp.Default.Initialize(TraceHelp.ApplicationID.Enumerator, null, true);

         ShareEnumerator enumerator = new ShareEnumerator();
         enumerator.ConsoleMode = true;

         List<string> hostList = new List<string>();
         if (argv.Length == 0)
            
            hostList.Add(System.Environment.MachineName);
         else
            hostList.AddRange(argv);
   
         SessionTable sessionTable = new SessionTable();
         enumerator.Initialize(hostList, sessionTable, new ReaderWriterLock(), "localhost");

         while (true)
         {
            Thread.Sleep(1000);
            Pulse.Drive();
         }
      }
   }
}
