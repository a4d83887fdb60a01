/*
 * Scans a server's Windows security event log for logon events, turns the relevant ones into
 * Session records and sends them to a collector. Run records the collector address, server and
 * NTLM flag, restores the saved cutoff time and starts threadProc on its own thread. That thread
 * first replays XML events from the drop directory, then loops, calling RetrieveAuthRecordsSince,
 * UpdateSessionData and ResolveAndPrintEntries in that order and saving the advanced cutoff.
 * parseEvent filters every record and fills _queryContext's cache, which the later two steps read,
 * so they must follow a scan.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;

using Diagnostics = System.Diagnostics;
using Threading = System.Threading;
using LibDcAgent;

namespace Logscan
{
	public class LogScanner
	{
		/// <summary>
		/// Per-scan state handed to parseEvent as appContext: the cutoff to stop at, the newest
		/// write time seen so far, the sessions found, the NTLM flag and the server's own account
		/// name.
		/// </summary>
		private class QueryContext
		{
			public DateTime _dtCutoff;
			/// <summary>
			/// Starts equal to _dtCutoff and is raised to each later TimeWritten, so after a scan
			/// it holds the newest record time; RetrieveAuthRecordsSince copies it back to the
			/// caller's cutoff.
			/// </summary>
			public DateTime _newDtCutoff;
			public Dictionary<string, Session> _queryCache;
			public bool _ntlmParse;
		    /// <summary>
		    /// Server name upper-cased with "$" appended, e.g. "DC01" gives "DC01$"; parseEvent
		    /// drops events whose service name equals it.
		    /// </summary>
		    public string DCName;
		}

	    private DomainList       _domains;
		private string _badEventsDir;
		private string _dropEventsDir;
		private bool _ntlmParse;
	    private bool   _firstPass      = true;
		/// <summary>
		/// One instance is reused for every scan; RetrieveAuthRecordsSince resets all its fields
		/// before each query.
		/// </summary>
		private QueryContext _queryContext = new QueryContext();
		private DateTime _cutoffDate;
		private string _masterAddr;
	    private int    _exceptionCount;
		private ChaffCatcher _chaffCatcher;
		
		const string LOOPBACK_ADDR = "127.0.0.1";

		/// <summary>
		/// The server defaults to "." until Run sets it. Both spool subdirectories are created up
		/// front; CreateDirectory does nothing when a directory already exists.
		/// </summary>
		public LogScanner()
		{
			_serverName = ".";
			
			// Prepare to filter out events from our known domains.
			_domains = (DomainList) DCAgentApp.Current.Config.Domains.Clone();
			
			// Prepare to dump unparseable events.
		    _badEventsDir = DCAgentApp.Current.Config.SpoolDir + "\\badEvents";
			_dropEventsDir = DCAgentApp.Current.Config.SpoolDir + "\\dropEvents";
			Directory.CreateDirectory(_badEventsDir);
			Directory.CreateDirectory(_dropEventsDir);

			_domains.Lockless = true;
		}
		
		/// <summary>
		/// Counts consecutive failed scans: each exception in RetrieveAuthRecordsSince adds one and
		/// any successful scan resets it to 0; threadProc slows scanning once it reaches 3.
		/// </summary>
		public int ExceptionCount
		{
			get		{	return _exceptionCount;		}
			set		{	_exceptionCount = value;	}
		}
		
		public bool NtlmParse
		{
			get { return _ntlmParse;	}
			set { _ntlmParse = value;	}
		}

	    private string _serverName;
	    public  string ServerName
	    {
	        get         { return _serverName;   }
	        set         { _serverName = value;  }
	    }

	    /// <summary>
	    /// Each scan replaces this dictionary with a new one, so a reference kept by a caller does
	    /// not see later scans.
	    /// </summary>
	    public Dictionary<string,Session>
	    SessionCache
	    {
	        get             { return _queryContext._queryCache;     }
	    }

		/// <summary>
		/// Reads the security log newest-first through queryPredicate. On success the caller's
		/// cutoff moves to the newest write time seen, including records later filtered out; on an
		/// exception it returns null, bumps _exceptionCount and leaves the cutoff unchanged.
		/// Records written exactly at the cutoff are not older than it, so the next scan reads them
		/// again.
		/// </summary>
		public EventLogEntryList RetrieveAuthRecordsSince(ref DateTime dtCutoff)
		{
			_queryContext._dtCutoff = _queryContext._newDtCutoff = dtCutoff;
			_queryContext._queryCache = new Dictionary<string,Session>();
		    _queryContext._ntlmParse  = _ntlmParse;
		    _queryContext.DCName      = _serverName.ToUpper() + "$";

		    int   cRejected = 0;
			try
			{
	            EventLog seclog = EventLogHelp.GetSecurityLog(_serverName);
				EventLogEntryList entries = EventLogHelp.QueryRecords(seclog, EventLogHelp.ScanDirection.SCAN_BACK, 
				    new EventLogHelp.QueryPredicate(queryPredicate), _queryContext, out cRejected);

				// The summary trace is written only for the first scan of this instance.
				if (_firstPass)
				{
					_firstPass = false;
					MyTrace(TraceHelp.DETAILED, "Initial scan found {0} of {1} relevant events back to cutoff time {2} L", entries.Count, seclog.Entries.Count, dtCutoff);
				}
				dtCutoff = _queryContext._newDtCutoff;
				
				if (cRejected > 0)
				{
					MyTrace(TraceHelp.DETAILED, "{0} corrupted event log records were discarded in the most recent scan for '{1}'", cRejected, _serverName);
					cRejected = 0;		// clean
				}
				_exceptionCount = 0;	// clean
				return entries;
			}
			catch (Exception x)
			{
				MyTrace(TraceHelp.NORMAL, "RetrieveAuthRecordsSince\tException in QueryRecords\t{0}", x.ToString());
				_exceptionCount++;
			}
			return null;
		}
		
		/// <summary>
		/// Wraps parseEvent so that one record that throws is saved to the bad-events directory and
		/// rejected, and the scan goes on.
		/// </summary>
		private EventLogHelp.PredicateResult queryPredicate(EventLogEntry e, object appContext)
		{
			try
			{
				return parseEvent(new EventLogEntryShell(e), appContext);
			}
			catch (Exception x)
			{
				MyTrace(TraceHelp.EXTREMELY_DETAILED, "queryPredicate\t{0}", x.ToString());
				recordUnparseableEvent(e);
			}
			return EventLogHelp.PredicateResult.FALSE;
		}
		
		/// <summary>
		/// Writes a "root" element holding the shell's saved form to a file named by a fresh GUID
		/// in "N" format (32 hex digits, no hyphens), so files never overwrite each other.
		/// </summary>
		private void recordUnparseableEvent(EventLogEntry e)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("root"));
			
			EventLogEntryShell shell = new EventLogEntryShell(e);
			shell.Save(doc.FirstChild);
			
			string file = Guid.NewGuid().ToString("N") + ".xml";
			doc.Save(_badEventsDir + "\\" + file);
		}
		
		/// <summary>
		/// Order matters: the age check must come first so a record older than the cutoff returns
		/// DONE. Since the log is read newest-first, every record after it is older too. The
		/// newest-time update comes before any filtering.
		/// </summary>
		private EventLogHelp.PredicateResult parseEvent(EventLogEntryShell e, object appContext)
		{
			QueryContext qc = (QueryContext) appContext;
			
			if (e.TimeWritten < qc._dtCutoff)
                return EventLogHelp.PredicateResult.DONE;
    
            if (e.TimeWritten > qc._newDtCutoff)
				qc._newDtCutoff = e.TimeWritten;
				
			// Only categories 2 and 9 go on; all others are rejected, though they still advanced
			// the new cutoff above.
			if (e.CategoryNumber != 2 && e.CategoryNumber != 9)
				return EventLogHelp.PredicateResult.FALSE;
			
			// NTLMLogon and NETonlyLogon pass straight on. NETLogon passes only when NTLM parsing
			// is on and AUTHTYPE is exactly "NTLM"; other NETLogon events only feed a
			// machine-account user name (ending in "$") to the chaff catcher.
			switch ((DCHelp.LogonEventID)e.InstanceId)
			{
			    case DCHelp.LogonEventID.NTLMLogon:
			    case DCHelp.LogonEventID.NETonlyLogon:
			        break;

			    case DCHelp.LogonEventID.NETLogon:
			        if (!qc._ntlmParse)
			            return EventLogHelp.PredicateResult.FALSE;
                    if (e.ReplacementStrings[(int)K540_Replacement_String_Indices.AUTHTYPE] != "NTLM")
                    {
			            string wsid0 = e.ReplacementStrings[(int)K540_Replacement_String_Indices.USERNAME];
			            if (wsid0.EndsWith("$"))
                            _chaffCatcher.Add(wsid0);
			            return EventLogHelp.PredicateResult.FALSE;
                    }
			        break;

                default:
                    return EventLogHelp.PredicateResult.FALSE;
			}
			
			string userName = null;
            string domainName = null;
            string wsid = null;
            string serviceName = null;
            
            // ParseUserName fills all four values; false means a required field was empty or
            // missing.
            if (!ParseUserName(e, ref userName, ref domainName, ref wsid, ref serviceName))
			    return EventLogHelp.PredicateResult.FALSE;
    		
    		// A ticket event with no service name still shows which address was active, so that
    		// address is passed to the chaff catcher and the event goes no further. A 540 logon
    		// has no service name (null) and goes on.
    		if (serviceName == "")
    		{
     		    if (wsid != null)
                    _chaffCatcher.Add(wsid);
                return EventLogHelp.PredicateResult.FALSE;
    		}
    		
            // Events for the server's own account are dropped, e.g. service "DC01$" on server
            // DC01.
            if (serviceName == qc.DCName)
                return EventLogHelp.PredicateResult.FALSE;

            // Machine accounts are not sessions; their names go to the chaff catcher instead.
            if (userName.EndsWith("$"))
			{
				_chaffCatcher.Add(userName);
                return EventLogHelp.PredicateResult.FALSE;
			}
			
			if (userName == "dcagent_service")
				return EventLogHelp.PredicateResult.FALSE;
			
			if (wsid == LOOPBACK_ADDR)
				return EventLogHelp.PredicateResult.FALSE;

    		MyTrace(TraceHelp.EXTREMELY_DETAILED, "ParseUserName\t=>{4}=>{0},{1},{2},{3}", userName, domainName, wsid, serviceName, true);
			
			// Skip machine logins
			if (userName[userName.Length-1] == '$')
				return EventLogHelp.PredicateResult.FALSE;

			// The domain is normalized against the cloned domain list so that spellings of one
			// domain share a cache key.
			Session s = new Session();
			s.AppReference	= new LogscanSessionState();
			s.Username 		= userName;
			s.Domain   		= _domains.NormalizeDomainName(domainName);
			s.IpAddress		= wsid;
			((LogscanSessionState)s.AppReference).ServiceName = serviceName;
			((LogscanSessionState)s.AppReference).LogEntry  = e;
			
			string key = string.Format("{0}!{1}!{2}!{3}", wsid, serviceName, s.Username, s.Domain);
			
			MyTrace(TraceHelp.EXTREMELY_DETAILED, "ParseUserName\tCandidate\t{0}", key);
			
			// On a repeated key, an event older than the cached LastUpdate is rejected. Otherwise
			// only LastUpdate moves; the cached session keeps the LogEntry it was created with,
			// and the event still counts as TRUE.
			if (qc._queryCache.ContainsKey(key))
			{
				if (qc._queryCache[key].LastUpdate.CompareTo(e.TimeGenerated) > 0)
					return EventLogHelp.PredicateResult.FALSE;
				qc._queryCache[key].LastUpdate = e.TimeGenerated;
			}
			else
			{
				qc._queryCache.Add(key, s);
			}

			return EventLogHelp.PredicateResult.TRUE;
		}
		
	    /// <summary>
	    /// Positions in ReplacementStrings for NETLogon events; ParseUserName and UpdateSession
	    /// index with it.
	    /// </summary>
	    private enum K540_Replacement_String_Indices
	    {
	        USERNAME = 0,
	        DOMAINNAME = 1,
	        LOGIN_ID = 2,
	        LOGIN_TYPE = 3,
	        AUTHTYPE = 5,
	        SERVICE_NAME = 6,
	        IP_ADDRESS = 13,
	    }


	    /// <summary>
	    /// Positions in ReplacementStrings for NETonlyLogon events.
	    /// </summary>
	    private enum K672_Replacement_String_Indices
	    {
	        USERNAME = 0,
	        DOMAINNAME = 1,
	        SERVICENAME = 3,
	        
	        // need numbering schemes for W2K vs W2K3 :(
	        IP_ADDRESS_W2K = 8,
	        /// <summary>
	        /// ParseUserName picks index 9 when the record has more than 9 strings, otherwise index
	        /// 8.
	        /// </summary>
	        IP_ADDRESS_W2K3 = 9,
	    }
	    
	    /// <summary>
	    /// Positions in ReplacementStrings for NTLMLogon events.
	    /// </summary>
	    private enum K673_Replacement_String_Indices
	    {
	        USERNAME = 0,
	        DOMAINNAME = 1,
	        SERVICENAME = 2,
	        LOGIN_TYPE = 5,
	        IP_ADDRESS = 6,
	        LOGIN_ID = 8,
	    }
	    
	    public static bool
	    ParseUserName(EventLogEntryShell e, ref string userName, ref string domainName, ref string wsid, ref string serviceName)
	    {
	        string[] rs = e.ReplacementStrings;
	        if (e.InstanceId == (long)DCHelp.LogonEventID.NETonlyLogon)
	        {
    		    userName = rs[(int)K672_Replacement_String_Indices.USERNAME];
    		    userName = userName.Split('@')[0];
    		        
    		    serviceName = rs[(int)K672_Replacement_String_Indices.SERVICENAME];
    		    domainName = rs[(int)K672_Replacement_String_Indices.DOMAINNAME];
		    
                wsid = rs.Length > (int)K672_Replacement_String_Indices.IP_ADDRESS_W2K3
                    ? rs[(int) K672_Replacement_String_Indices.IP_ADDRESS_W2K3]
                    : rs[(int) K672_Replacement_String_Indices.IP_ADDRESS_W2K];

		        return userName.Length > 0 && domainName.Length > 0 && wsid.Length > 0;
		        // serviceName is allowed to be empty
    		}
    		
    		if (e.InstanceId == (long)DCHelp.LogonEventID.NTLMLogon)
    		{
    		    userName = rs[(int)K673_Replacement_String_Indices.USERNAME];
    		    userName = userName.Split('@')[0];
    		        
    		    domainName = rs[(int)K673_Replacement_String_Indices.DOMAINNAME];
    		    // An NTLMLogon record with 6 or fewer strings has no address, so it is rejected
    		    // rather than indexed out of range.
    		    if (rs.Length <= (int)K673_Replacement_String_Indices.IP_ADDRESS)
    		        return false;
    		    wsid = rs[(int)K673_Replacement_String_Indices.IP_ADDRESS];
    		    serviceName = rs[(int)K673_Replacement_String_Indices.SERVICENAME];
		        return userName.Length > 0 && domainName.Length > 0 && wsid.Length > 0;
		        // serviceName is allowed to be empty
    		        
    		}
    		
    		if (e.InstanceId == (long)DCHelp.LogonEventID.NETLogon)
    		{
    		    // A NETLogon record needs more than 13 strings to reach the address; shorter ones
    		    // fall through to false.
    		    if (rs.Length > (int)K540_Replacement_String_Indices.IP_ADDRESS)
    		    {
    		        userName = rs[(int) K540_Replacement_String_Indices.USERNAME];
    		        wsid = rs[(int)K540_Replacement_String_Indices.IP_ADDRESS];
    		        domainName = rs[(int)K540_Replacement_String_Indices.DOMAINNAME];
		            return userName.Length > 0 && domainName.Length > 0 && wsid.Length > 0;
    		    }
    		}
    		
    		return false;
    	}

		/// <summary>
		/// Must run after a scan and before ResolveAndPrintEntries, which relies on the
		/// WorkstationName that this pass sets for NETLogon sessions.
		/// </summary>
		public void UpdateSessionData()
		{
			foreach (KeyValuePair<string,Session> kvp in _queryContext._queryCache)
				UpdateSession(kvp.Value);
		}

		/// <summary>
		/// Fills login state, type, times (converted to UTC) and ID from the event stored at parse
		/// time. Any exception is traced and swallowed, so a session can be left partly filled.
		/// </summary>
		private void UpdateSession(Session ses)
		{
			try
			{
				EventLogEntryShell e = ((LogscanSessionState)ses.AppReference).LogEntry;
				string[] rps = e.ReplacementStrings;

				switch ((DCHelp.LogonEventID)e.InstanceId)
				{
			        default:
			            throw new Exception("Unexpected event ID in LogScanner.UpdateSession");
			        
			        case DCHelp.LogonEventID.NETLogon:
			            ses.LoggedIn			= true;
			            ses.LoginTime           = ses.LastUpdate = ses.LastStatusVerify = e.TimeGenerated.ToUniversalTime();
			            ses.UpdateSource		= Session.UpdateSourceType.EventLog;
			            			            
			            try
			            {
			                // A login type string that is not an integer yields Unknown instead of
			                // failing the update.
			                ses.LoginType		= (DCHelp.LogonEventType) int.Parse(rps[(int)K540_Replacement_String_Indices.LOGIN_TYPE]);
			            }
			            catch
			            {
			                ses.LoginType		= DCHelp.LogonEventType.Unknown;
			            }
			            ses.ID					= rps[(int)K540_Replacement_String_Indices.LOGIN_ID];
			            ((LogscanSessionState)ses.AppReference).ServiceName = rps[(int)K540_Replacement_String_Indices.SERVICE_NAME];
			            // Only the NETLogon branch sets WorkstationName here, taken from the
			            // service-name string.
			            ses.WorkstationName		= rps[(int)K540_Replacement_String_Indices.SERVICE_NAME];
			        break;
			        
			        case DCHelp.LogonEventID.NTLMLogon:
			            ses.LoggedIn			= true;
			            ses.LoginType			= DCHelp.LogonEventType.Network;
			            ses.LoginTime           = ses.LastUpdate = ses.LastStatusVerify = e.TimeGenerated.ToUniversalTime();
			            ((LogscanSessionState)ses.AppReference).ServiceName = rps[(int)K673_Replacement_String_Indices.SERVICENAME];
			            ses.UpdateSource		= Session.UpdateSourceType.EventLog;
			            // The login ID at index 8 is optional; without it ID is left as it was.
			            if (rps.Length > (int)K673_Replacement_String_Indices.LOGIN_ID)
			                ses.ID				= rps[(int)K673_Replacement_String_Indices.LOGIN_ID];
			        break;

			        case DCHelp.LogonEventID.NETonlyLogon:
			            ses.LoggedIn			= true;
			            ses.LoginType			= DCHelp.LogonEventType.Local;
			            ses.LoginTime           = ses.LastUpdate = ses.LastStatusVerify = e.TimeGenerated.ToUniversalTime();
			            ((LogscanSessionState)ses.AppReference).ServiceName = rps[(int)K672_Replacement_String_Indices.SERVICENAME];
			            // NETonlyLogon events carry no login ID here, so each session gets a
			            // unique "!"-prefixed GUID.
			            ses.ID					= string.Format("!{0}",Guid.NewGuid().ToString());
			            ses.UpdateSource		= Session.UpdateSourceType.EventLog;
			        break;
				}
				
			}
			catch (Exception x)
			{
				// we failed to update the session with extended information, not a showstopper
				MyTrace(TraceHelp.DETAILED, "LogScanner.UpdateSession\tException caught\t{0}", x.ToString());
			}
		}
		
		/// <summary>
		/// Sessions that already have a workstation name are formatted and sent, and echoed to the
		/// console. The rest are queued on the resolver. The method then waits for the queue to
		/// drain before returning.
		/// </summary>
		public void ResolveAndPrintEntries(CollectorEventStream tw, DnsResolver dnsResolver)
		{
			foreach (KeyValuePair<string,Session> kvp in _queryContext._queryCache)
			{
				Session s = kvp.Value;
				
				if (s.WorkstationName == null || s.WorkstationName.Length == 0)
				{
					dnsResolver.Enqueue(s);
					continue;
				}
				
				try
				{
					string seString = s.FormatSE();
					if (seString != null)
					{
						tw.Send(seString);
					    Console.WriteLine(seString);
						MyTrace(TraceHelp.DETAILED, "ResolveAndPrintEntries\tFwd_to_collector\t{0}", seString);
					}
				}
				catch (Exception x)
				{
					MyTrace(TraceHelp.NORMAL, "ResolveAndPrintEntries\tException caught\t{0}", x.ToString());
				}
			}

			// Give the callback thread a recess
			int tickCount = 400;
			
			// The pre-decrement allows at most 399 sleeps of 100 ms, about 40 seconds. The count
			// reaches 0 only if work is still pending then, while an interrupt breaks out early
			// without the timeout message.
			while (dnsResolver.PendingCount > 0 && --tickCount > 0)
			{
				try		{	Thread.Sleep(100); 		}
				catch (ThreadInterruptedException) { break; }
			}
			
			if (tickCount == 0)
			{
			    string message = "ResolveAndPrintEntries\tTIMEOUT WAITING FOR DnsResolver";
				MyTrace(TraceHelp.ERROR, message);
				Console.Error.WriteLine(message);
			}
		}
		
		// machineName is "!UNKNOWN!" if parsing fails

		private Regex _rgxLoginType = new Regex("Logon\\sType:\\s*(\\d+)");
		/// <summary>
		/// \w+ stops at the first non-word character, so "WS-01" yields "WS".
		/// </summary>
		private Regex _rgxWorkstationName = new Regex("Workstation\\sName:\\s*(\\w+)");

		/// <summary>
		/// Reads the login type and workstation from the message text. loginState is set only when
		/// a type is found. Both score increments run whether or not a pattern matched, so the
		/// result is true whenever the message is read without an exception.
		/// </summary>
		public bool
		ParseEntry(EventLogEntry e, ref string machineName, ref bool loginState, ref DCHelp.LogonEventType loginType)
		{
			int score = 0;
			string m = e.Message;
			
			Match match = _rgxLoginType.Match(m);
			if (match.Success && match.Groups.Count >= 2)
			{
				loginType = (DCHelp.LogonEventType) int.Parse(match.Groups[1].Value);
				loginState = true;
			}
			else
				loginType = DCHelp.LogonEventType.Unknown;
			++score;
			
			match = _rgxWorkstationName.Match(m);
			if (match.Success && match.Groups.Count >= 2)
			{
				machineName = match.Groups[1].Value;
			}
			else
				machineName = "!UNKNOWN!";
			++score;
			
			return score == 2;
		}
		
		/// <summary>
		/// Fills args into msg first, then writes it on the Error channel prefixed with the server
		/// name and a tab.
		/// </summary>
		private void MyTrace(int level, string msg, params object[] args)
		{
			msg = string.Format(msg, args);
			TraceHelp.Default.Write(TraceHelp.Channel.Error, level, "{0}\t{1}", _serverName, msg);
		}

		// This method runs in its own thread
		private void threadProc()
		{
			MyTrace(TraceHelp.DETAILED, "threadProc start");

			_chaffCatcher = new ChaffCatcher(_serverName, _masterAddr);
			CollectorEventStream cw = new CollectorEventStream();
			cw.Initialize(_masterAddr);
			// quantum counts 5-second sleeps and a scan runs only when it is 0. With quantumMax 2
			// that is every 10 seconds; with 120, every 600 seconds.
			int quantum     = 0;
			int quantumMax  = UPDATE_INTERVAL;

		    // Runs after _chaffCatcher is created, because parseEvent feeds it.
		    consumeDropEvents();
		    EventLogEntryList entries;
		    do
			{
			    if (quantum == 0)
			    {
    				try
				    {
    					entries = RetrieveAuthRecordsSince(ref _cutoffDate);
    					if (entries != null && entries.Count > 0)
    					{
    						UpdateSessionData();
    						ResolveAndPrintEntries(cw, new DnsResolver(cw));
						    quantumMax = UPDATE_INTERVAL;
    						// State is saved only after a scan that found entries.
    						saveCurrentState(_serverName);
    					}
    					else
    					{
                            // TCP connection loss returns null
                            if (_exceptionCount >= 3)
                            {
                                // Throttling starts after 3 straight failed scans and ends only
                                // when a later scan returns entries; an empty successful scan
                                // keeps the 120-tick interval.
                                if (quantumMax != 120)
                                {
                                    quantumMax = 120;
                                    MyTrace(TraceHelp.ERROR, "LogScanner.threadProc\tServer {0} is distressed or unresponsive.  Event log scanning will be restricted until the condition is resolved.", _serverName);
                                }
                            }
    					}

						_chaffCatcher.Idle();
				    }
				    catch (Exception x)
				    {
					    MyTrace(TraceHelp.ERROR, x.ToString());
					    // After an unexpected failure the cutoff jumps to now, so events since the
					    // old cutoff are not scanned again.
					    _cutoffDate = DateTime.Now;
				    }
				}

			    if (++quantum >= quantumMax)
				    quantum = 0;
					
			    try
				{
					Thread.Sleep(5000);
				}
				catch (ThreadInterruptedException)
				{
					// An interrupt during the sleep ends the loop after this pass.
					_shutdownRequest = true;
				}
			} while (!_shutdownRequest);
			_chaffCatcher.Shutdown();

			MyTrace(TraceHelp.DETAILED, "threadProc end");
		}

		/// <summary>
		/// Each dropped file is parsed with a fresh context whose cutoff is DateTime.MinValue, so
		/// none is rejected as too old. The file is deleted whether or not parsing succeeded, and
		/// any errors are ignored.
		/// </summary>
		private void consumeDropEvents()
		{
		    string[] files = Directory.GetFiles(_dropEventsDir);
		    if (files.Length > 0)
			{
		        QueryContext qc = new QueryContext();
			    qc._dtCutoff       = DateTime.MinValue;
				qc._queryCache     = new Dictionary<string,Session>();
			    qc._ntlmParse      = _ntlmParse;
			    qc.DCName          = _serverName.ToUpper() + "$";
			    
			    foreach (string file in files)
				{
				    try
				    {
				        try
				        {
				            consumeDropEvent(file, qc);
				        }
				        catch {}
				    }
				    finally
				    {
				        try
				        {
				            File.Delete(file);
				        }
				        catch {}
				    }
				}
			}
		}
		
		private void consumeDropEvent(string file, QueryContext qc)
		{
		    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
		    // With no resolver, external DTDs and entities named in the file are not fetched.
		    doc.XmlResolver = null;
			doc.Load(file);
			// The document's first node must be an element; anything else makes the cast throw and
			// the caller skips the file.
			EventLogEntryShell shell = new EventLogEntryShell((XmlElement)doc.FirstChild);
			parseEvent(shell, qc);
		}

		/// <summary>
		/// Counted in 5-second ticks of threadProc's loop, giving a scan every 10 seconds.
		/// </summary>
		const int UPDATE_INTERVAL = 2;

		/// <summary>
		/// Fields are set before the thread starts, since threadProc reads them. The default cutoff
		/// is ScanbackHours before the current local time, replaced by any saved cutoff.
		/// </summary>
		public void Run(string masterAddr, string serverName, bool ntlmParse)
		{
			_masterAddr = masterAddr;
		    _serverName = serverName;
		    _ntlmParse  = ntlmParse;

   			_cutoffDate = DateTime.Now.AddHours(-DCAgentApp.Current.Config.LogscanConfiguration.ScanbackHours);
			
			loadPreviousState(serverName);
			MyTrace(TraceHelp.NORMAL, "LogScanner.Run\tStarting scan on {0}, cutoff is {1}", serverName, _cutoffDate);
			
			_myThread = new Thread(new ThreadStart(this.threadProc));
			_myThread.Start();
		}

		/// <summary>
		/// The current cutoff is passed as the second indexer argument alongside the saved key.
		/// </summary>
		private void loadPreviousState(string serverName)
		{
			KVSet state = createStateSet(serverName);
		    if (state.Load())
		    {
		    	_cutoffDate = state["cutoff_date", _cutoffDate];
		    }
		}
		
		/// <summary>
		/// State lives in "logscan_state.&lt;server&gt;.txt" under the spool directory with a
		/// single cutoff_date key, whose given default is three days before now.
		/// </summary>
		private static KVSet createStateSet(string serverName)
		{
		    return new KVSet(string.Format(@"{0}\logscan_state.{1}.txt", DCAgentApp.Current.Config.SpoolDir, serverName), 
		        new string[] { "cutoff_date" }, new string[] { DateTime.Now.AddDays(-3).ToString() });
		}
		
		private void saveCurrentState(string serverName)
		{
			KVSet state = createStateSet(serverName);
		    // Saved with DateTime.ToString, so the text uses the current culture's format and
		    // local time.
		    state["cutoff_date"] = _cutoffDate.ToString();
		    state.Save();
		}

        private bool  _shutdownRequest;
        /// <summary>
        /// Setting true blocks until the worker thread ends, which can take up to one 5-second
        /// sleep plus any scan in progress.
        /// </summary>
        public  bool  ShutdownRequest
        {
            get
            {
                return _shutdownRequest;
            }
            set
            {
                _shutdownRequest = value;
                if (_shutdownRequest && _myThread != null && _myThread.IsAlive)
                {
                    _myThread.Join();
                }
            }
        }

        private Thread _myThread;
	}
}
