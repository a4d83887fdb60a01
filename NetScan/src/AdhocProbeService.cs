/*
 * Serves line-based probe requests over a named text pipe, one tab-separated command per line,
 * answering with a numeric status code first: 200 for success, 400 for a bad command or missing
 * address, 401 for a failed probe, and 101 for each trace line produced while a probe request is
 * served. StartInstances queues several listeners on the thread pool, and all of them share one
 * session table and its lock. A probe request copies the workstation's session from that table
 * under a reader lock, runs a WMI or NWKSTA probe with it, and on success returns the probe
 * state's session in formatted form.
 */
using System;
using System.Threading;
using System.IO;
using LibDcAgent;

namespace NetScan
{
   public class AdhocProbeService : PipeTextServer
   {
      /// <summary>
      /// Member names must match the first field of a line exactly, since parseCmd maps text to
      /// these values by name; Invalid is also what any unrecognised text maps to.
      /// </summary>
      private enum CmdType
      {
         Invalid = 0,
         Hello,
         DoWmiProbe,
         DoNwkstaProbe,
         DoAllProbe,
         Help
      };
   
      public AdhocProbeService(SessionTable sessionTable, ReaderWriterLock sessionTableLock)
         : base("8e6probeService")
      {
         _sessionTable = sessionTable;
         _sessionTableLock = sessionTableLock;
      }

      protected override bool OnClientLineReceived(string text, StreamReader sr)
      {
         string[] vCmd = text.Split('\t');
         CmdType cmd = parseCmd(vCmd[0]);
         MyTrace(TraceHelp.EXTREMELY_DETAILED, "AdhocProbeService\tCommand received: {0}", vCmd[0]);

         // With only a command name this is an empty array, and doProbe answers 400.
         string[] vParms = new string[vCmd.Length - 1];
         Array.Copy(vCmd, 1, vParms, 0, vParms.Length);
         switch (cmd)
         {
         case CmdType.Hello:
            WriteLine("200\tHello");
            break;
         case CmdType.Help:
            sendHelp();
            break;
         case CmdType.DoWmiProbe:
            doProbe(vParms, Session.UpdateSourceType.Probe_WMI);
            break;
         case CmdType.DoNwkstaProbe:
            doProbe(vParms, Session.UpdateSourceType.Probe_NWKSTA);
            break;
         default:
            WriteLine("400\tInvalid command {0}", vCmd[0]);
            break;
         }
         return true;
      }

      /// <summary>
      /// Created on first use and then kept for this instance, so every request on one listener
      /// reuses a probe that was put into snoop mode once; separate listeners do not share it.
      /// </summary>
      WorkstationProbe Probe
      {
         get
         { 
            if (null == _probe)
            {
               _probe = new WorkstationProbe();
               _probe.InitializeSnoopMode();
            }
            return _probe;
         }
      }

      /// <summary>
      /// Given to each probe state as its trace sink, so the client receives these progress lines
      /// before the final 200 or 401 line.
      /// </summary>
      private void onProbeTrace(int level, string msg, params object[] vargs)
      {
         WriteLine("101\t{0}\t{1}", level, string.Format(msg, vargs));
      }


      private void doProbe(string[] parms, Session.UpdateSourceType type)
      {
         if (parms.Length == 0)
         {
            WriteLine("400\tMissing address");
            return;
         }
         string ip = parms[0];

         // The session is filled in before the probe runs; if the address is not in the table, or
         // the table cannot be read, it is a fresh session carrying only the address.
         WorkstationProbe.probeState vState = new WorkstationProbe.probeState(Probe);
         vState.ExternTrace = onProbeTrace;
         vState.ses = dumpSessionState(vState, ip);

         bool retVal = false;
         if (type == Session.UpdateSourceType.Probe_WMI)
         {
            retVal = Probe.WmiProbe(ref vState);
         }
         else if (type == Session.UpdateSourceType.Probe_NWKSTA)
         {
            retVal = Probe.NwstaProbe(ref vState);
         }

         if (retVal)
         {
            WriteLine("200\tSuccess\t{0}", vState.ses.FormatSE());
         }
         else
            WriteLine("401\tFail");
      }


      /** <summary>
       *  dumpSessionState
       * 
       *  Initialize a Probe session block with a copy of that from
       *  the the current in-memory session table. Necessary in order 
       *  to update the block and draw probe updates, since we can't 
       *  assume that the caller is connection to the service host.
       * </summary>
       */
      private Session dumpSessionState(WorkstationProbe.probeState state, string ipAddr)
      {
         Session retVal = null;
         try
         {
            // Waits at most ten seconds; a timeout throws, is sent to the client as an ERROR trace
            // line, and leaves retVal null.
            _sessionTableLock.AcquireReaderLock(10000);
            if (!_sessionTable.ContainsKey(ipAddr))
            {
               state.ExternTrace(TraceHelp.EXTREMELY_DETAILED, "Workstation {0} is not present in local netscan in-memory session table", ipAddr);
            }
            else
            {
               Session ses = _sessionTable[ipAddr];
               state.ExternTrace(TraceHelp.EXTREMELY_DETAILED, "In-memory session table record for this workstation: {0}", ses.TraceData1());
               state.ExternTrace(TraceHelp.EXTREMELY_DETAILED, "Extended attributes: {0}", ((IDebug)ses.AppReference).Dump());

               // Returns a clone rather than the table's own entry, so the probe works on the
               // returned object instead of the one held in the shared table.
               retVal = (Session)ses.Clone();
            }
         }
         catch (Exception exc)
         {
            state.ExternTrace(TraceHelp.ERROR, "dumpSessionState\tException caught\t{0}", exc.ToString());
         }
         finally
         {
            // Checked because the acquire may have timed out, and releasing a reader lock that is
            // not held would throw.
            if (_sessionTableLock.IsReaderLockHeld)
               _sessionTableLock.ReleaseLock();
         }
         if (retVal == null)
         {
            retVal = new Session();
            retVal.IpAddress = ipAddr;
         }
         return retVal;
      }

      private void MyTrace(int level, string msg, params object[] vargs)
      {
         TraceHelp.Default.Write(TraceHelp.Channel.Service, msg, vargs);
      }

      private void sendHelp()
      {
         WriteLine("200 Help\nHello: Say hello back\n" +
            "DoWmiProbe\\t{{host_ip}}:  Run a WMI probe against specified host\n" +
            "DoNwkstaProbe\\t{{host_ip}}: Run a Nwksta probe against specified host\n" +
            "DoAllProbe\\t{{host_ip}}: Run all probes against specified host\n" +
            "Help:  This page.\n"
            );
      }


      /// <summary>
      /// Enum.Parse is case-sensitive here and also accepts numeric text, so "2" parses as
      /// DoWmiProbe; any text it rejects, including an empty command, becomes Invalid.
      /// </summary>
      private CmdType parseCmd(string cmd)
      {
         try
         {
            return (CmdType)Enum.Parse(typeof(CmdType), cmd);
         }
         catch 
         { 
            // do nothing
         }
         return CmdType.Invalid;
      }


      /// <summary>
      /// Each instance gets its own thread-pool work item running the base Run loop; all of them
      /// share the same session table and lock.
      /// </summary>
      public static void StartInstances(int instanceCount, SessionTable sessionTable, ReaderWriterLock sessionTableLock)
      {
         for (int i = 0; i < instanceCount; i++)
         {
            AdhocProbeService instance = new AdhocProbeService(sessionTable, sessionTableLock);
            ThreadPool.QueueUserWorkItem(new WaitCallback(instance.Run));
         }
      }

      private SessionTable _sessionTable;
      private ReaderWriterLock _sessionTableLock;
      private WorkstationProbe _probe;
   }
}
