using System;
using System.Collections.Generic;
using System.Threading;

using LibDcAgent;

namespace NetScan
{
	public class WorkstationProbe
	{
		private LibDcAgent.InterthreadMessageQueue<Session> _workQueue = new InterthreadMessageQueue<Session>();
		private LibDcAgent.InterthreadMessageQueue<Session> _resultQueue = new InterthreadMessageQueue<Session>();		

		private SessionTable _sessionTable = null;
		private ReaderWriterLock _sessionTableLock = null;

		private CollectorEventStream _collectorStream = new CollectorEventStream();

		private DCA_Registry _debugReg = new DCA_Registry();

        private bool _wmiProbesEnabled = false;
        private bool _nwkstaProbesEnabled = false;

		private SessionWorkitemComparer _workorderComparer = new SessionWorkitemComparer();

		private bool _probeDebugBypass = false;
		private bool _autoLogoffDeadMachines;

		public void Initialize(SessionTable sessionTable, ReaderWriterLock sessionTableLock, string collectorServerName)
		{
			_sessionTable = sessionTable;
			_sessionTableLock = sessionTableLock;
			_collectorStream.Initialize(collectorServerName);

            _wmiProbesEnabled = DCAgentApp.Current.Config.NetscanConfiguration.EnableWmiProbes;
            _machineOptions = DCAgentApp.Current.Config.MachineOptions;
            _nwkstaProbesEnabled = DCAgentApp.Current.Config.NetscanConfiguration.EnableNwkstaProbes;
            _domains = (DomainList) DCAgentApp.Current.Config.Domains.Clone();
            

            // With both probe types disabled, no pulse handlers and no thread pool are set up, so
            // Shutdown must tolerate a null pool; its catch blocks absorb the failure.
            if (!_wmiProbesEnabled && !_nwkstaProbesEnabled)
            {
                MyTrace(TraceHelp.DETAILED, "WorkstationProbe.Initialize\tWorkstation probes are completely disabled.");
                return;
            }
            else if (_wmiProbesEnabled && !DCAgentApp.Current.AreWeDomainAdmin())
            {
                MyTrace(TraceHelp.ERROR, "WorkstationProbe.Initialize\tWMI probes are enabled, but our service account is not a member of Domain Admins.  WMI probes will fail in this account configuration.");
            }
			
			_autoLogoffDeadMachines = DCAgentApp.Current.Config.NetscanConfiguration.AutoLogoffDeadMachines;

			InitializeSnoopMode();

			Pulse.Register(new Pulse.PulseHandler(pulseFillWorkQueue), null);
			Pulse.Register(new Pulse.PulseHandler(pulseDrainResultQueue), null);

			Amib.Threading.STPStartInfo stpOpts = new Amib.Threading.STPStartInfo();
			// The pool runs 10 to 50 workers, and threads left idle for 10 seconds are released.
			stpOpts.IdleTimeout = 10000;	// 10 seconds - kill idle threads to minimize resource impact
			stpOpts.MaxWorkerThreads = 50;
			stpOpts.MinWorkerThreads = 10;

			_threadPool = new Amib.Threading.SmartThreadPool(stpOpts);
		}


		public void InitializeSnoopMode()
		{
			// Debug mode parameters.
			_snoopEnabled = _debugReg.AnySnoopsDefined;
		}

		private bool getWmiProbeEnabled()
		{
            if (DCAgentApp.Current.Config.NetscanConfiguration.EnableWmiProbes)
            {
                return DCAgentApp.Current.AreWeDomainAdmin();
            }
            
            return false;
		}

		#region public interface

		private LibDcAgent.TeamConfig Config
		{
			get
			{
				return LibDcAgent.DCAgentApp.Current.Config;
			}
		}

		//----------------------------------------------------------------
		// Invoked by the global ticker - wake up and pick N workstations
		// who have not been probed for awhile - and submit them to the threadpool
		// so they can be probed.
		private bool pulseFillWorkQueue(object unused, int elapsed)
		{
			// Only acts after more than 10 seconds have elapsed since the last accepted pulse;
			// returning false leaves the ticker to call again.
			if (elapsed > 10000)
			{
				if ( _snoopEnabled ) snoopDump("pulseFillWorkQueue START", DCA_Registry.SnoopModeFlag.WorkstationProbe );

				DateTime minTime = DateTime.Now.AddMinutes(- Config.NetscanConfiguration.MinProbeIntervalMinutes);
				// A session stuck in Probing for over 10 minutes is treated as abandoned and made
				// eligible again, so one hung WMI or NetWkstaUserEnum call cannot exclude a
				// machine for good.
				DateTime recoveryTime = DateTime.Now.AddMinutes(-10);
				Session last_machine_in_list = null;
				// The index is ordered by LastProbeAttempt ascending through
				// SessionWorkitemComparer, which is what lets the loop stop at the first recently
				// probed session.
				SessionTableIndex stable = new SessionTableIndex(_sessionTable, _workorderComparer);

				int machinesInList = 0;

				// Walk through the table and find workstations with a last update time
				// earlier than the one we just calculated.
				for (int i = 0; i < stable.Data.Length; i++)
				{
					Session s = stable.Data[i];
					NetscanSessionState state = (NetscanSessionState) s.AppReference;
					if ( state.State == NetscanSessionState.States.Probing )
					{
						// We are thinking this session is actively being probed...
						// we should resynchronize with the actual agent thread state.  but we simply
						// assume from an elapsed time perspective that it is close enough.

						// external (i.e wmi, nwksta call) cause of lengthy session update time:  any unfinished session
						// that shows over 10 minutes of elapsed time is resumed.
						if (state.LastProbeAttempt < recoveryTime)
							state.State = NetscanSessionState.States.Normal;
                        else
						    continue;
					}
					else if ( state.State == NetscanSessionState.States.Disabled)
					{
						continue;
					}

					// the index is ordered by last probe attempt, so every session after this
					// one has been probed recently as well.
					if (state.LastProbeAttempt >= minTime)
						break;

					// The attempt time is stamped before the scan-disabled check, so a disabled
					// machine also moves to the back of the order and is not re-examined every
					// pulse.
					state.LastProbeAttempt = System.DateTime.Now;

					if ( _machineOptions.IsScanDisabled(s.WorkstationName) )
						continue;
					
					// Flag the session as potentially being sent to the "probe" thread.
					state.State = NetscanSessionState.States.Probing;

					if ( last_machine_in_list == null )
						last_machine_in_list = s;
					machinesInList ++;

					// The session object itself, not a copy, goes to the worker; the probe then
					// mutates the live table entry outside the table lock.
					_threadPool.QueueWorkItem(new Amib.Threading.WorkItemCallback(probeWorkstation), new probeState(this, s));
				}

				if ( _snoopEnabled )
				{
					snoopDump( "pulseFillWorkQueue END", DCA_Registry.SnoopModeFlag.WorkstationProbe );
				}
                
				return true;
			}
			else
				return false;
		}

		// fails silently.
		private bool pulseDrainResultQueue(object appRef, int delta)
		{
			// Runs on the pulse only after more than 5 seconds have elapsed; returning false tells
			// the ticker nothing was done this time.
			if (delta > 5000)
			{
				if (_resultQueue.Count > 0)
				{
					try
					{
						// Waits at most one second for the writer lock; on timeout the results
						// stay queued and are merged on a later pulse.
						_sessionTableLock.AcquireWriterLock(1000);
					}
					catch
					{
						return false;
					}
					try
					{
						Session ses = null;
						while (true)
						{
							ses = _resultQueue.GetItem(0);
							if (ses == null)
								break;
							ses.Domain = _domains.NormalizeDomainName(ses.Domain);
							// Results are merged by IP address: an unknown address becomes a new
							// table entry, a known one is overwritten only when the result is
							// newer, so a stale probe never replaces fresher data.
							Session master = _sessionTable.FindBy_IPAddress(ses.IpAddress);
							if (master == null)
							{
								_sessionTable.AddSession(ses);
							}
							else
							{
								if (ses.LastUpdate > master.LastUpdate)
								{
									ses.CopyTo(master);
								}
								((NetscanSessionState)master.AppReference).State = NetscanSessionState.States.Normal;
							}
						}
					}
					finally
					{
						_sessionTableLock.ReleaseLock();
					}
				}
				return true;
			}
			else
				return false;
		}
		#endregion

		

		/// <summary>
		/// Orders sessions by LastProbeAttempt, oldest first; every session must carry a
		/// NetscanSessionState in AppReference or the cast throws.
		/// </summary>
		private class SessionWorkitemComparer : System.Collections.Generic.Comparer<Session>
		{
			public override int Compare(Session x, Session y)
			{
				NetscanSessionState sx = (NetscanSessionState) x.AppReference;
				NetscanSessionState sy = (NetscanSessionState) y.AppReference;

				return sx.LastProbeAttempt.CompareTo(sy.LastProbeAttempt);
			}
		}

		
#region debugging aids
		private void snoopDump(Session ses, string title,DCA_Registry.SnoopModeFlag flag)
		{
			if ( _debugReg.IsSnoopFlagSet(ses.IpAddress, flag ))
			{
				MyTrace(TraceHelp.NORMAL, "snoopDump({0})\t{1}\tSession detail={2}", 
					title, flag, ((IDebug) ses).Dump() );
			}
		}

		private void snoopDump(string title, DCA_Registry.SnoopModeFlag flag)
		{
			foreach ( KeyValuePair<string, DCA_Registry.SnoopModeFlag> pair in _debugReg.SnoopModeItems )
			{
				if ((flag & pair.Value) != 0)
				{
					if ( _sessionTable.ContainsKey(pair.Key) )
					{
						MyTrace(TraceHelp.NORMAL, "snoopDump({0})\t{1}\tSession detail={2}", 
							title, flag, ((IDebug) _sessionTable[pair.Key]).Dump() );
					}
					else
					{
						MyTrace(TraceHelp.NORMAL, "snoopDump({0})\t{1}\tMachine {2} is not in session table", 
							title, flag, pair.Key );
					}
				}
			}
		}

		private string snoopDumpNetwkstaResult(string ipAddr, string[] usersFound, ErrorCode.Session errCode)
		{
			return String.Format("snoopDump(NetwkstaResult)\tIP={0}\tErrcode={1}\tUserlist={2}",
				ipAddr, errCode, StringHelp.Join(usersFound, ','));
		}
#endregion




		// This struct contains parameters that influence the ending results of a 
		// workstation probe.
		public struct probeState
		{
			public Session ses;
			public bool doPrint;		// should we send the results to our output stream
			public WorkstationProbe owner;
			public delegate void ExternalTraceLine(int level, string msg, params object[] vargs);
			public ExternalTraceLine ExternTrace;

			public void MyTrace(int level, string msg, params object[] vargs)
			{
				if ( ExternTrace != null )
				{
					ExternTrace(level, msg, vargs);
				}
				else
					owner.MyTrace(level, msg, vargs );
			}

			public probeState(WorkstationProbe xowner, Session session)
			{
				owner = xowner;
				ses = session;
				doPrint= false;
				ExternTrace = null;
			}

			public probeState(WorkstationProbe xowner) : this(xowner, null)
			{
			}
		}


		//----------------------------------------
		// This is the threadpool worker -
		// it executes methods on the agent thread that actual
		// do probing work.
		private object probeWorkstation(object xprobeState)
		{
			probeState state = (probeState) xprobeState;
			try
			{
				state = probeWorkstation_imp(state);
			}
			catch (Exception ex)
			{
				MyTrace( TraceHelp.ERROR, "probeWorkstation\tException caught\t{0}", ex.ToString());
				
			}
			return null;
		}


		/// <summary>
		/// When the caller passes no session, one is taken from the work queue and cloned; a null
		/// from the queue leaves the method a no-op that still returns the state.
		/// </summary>
		private probeState probeWorkstation_imp(probeState state)
		{
            if (state.ses == null)
            {
                Session ses = _workQueue.GetItem(0);
			    if (ses != null)
				    state.ses = lockAndCopySession(ses);
            }

			if (state.ses != null)
			{
				if (_snoopEnabled)
					snoopDump(state.ses, "probeWorkstation START", DCA_Registry.SnoopModeFlag.ProbeBegEnd);

                // Look at the session and determine which probe type we want to use on
                // the workstation.  

                Session.UpdateSourceType updatetype = selectProbeType(state.ses);


                if (updatetype == Session.UpdateSourceType.Probe_WMI)
                {
                    // A failed WMI probe falls back to NWKSTA, so one pass may run both probes and
                    // both may set doPrint.
                    if ( !this.WmiProbe(ref state) )
                        this.NwstaProbe(ref state);
                }
                else
                    this.NwstaProbe(ref state);


				// Only a probe that set doPrint forwards the session to the collector and queues
				// it for the merge on the pulse thread.
				if ( state.doPrint )
				{
					printSession(state.ses);
					_resultQueue.PostItem(state.ses);
				}

				if (_snoopEnabled)
					snoopDump(state.ses, "probeWorkstation END", DCA_Registry.SnoopModeFlag.ProbeBegEnd);

				((NetscanSessionState) state.ses.AppReference).VerifyCount ++;

			}
			return state;
		}

		public bool NwstaProbe(ref probeState state)
		{
			Session ses = state.ses;
			bool detailed_debug = _snoopEnabled && _debugReg.IsSnoopFlagSet(ses.IpAddress, DCA_Registry.SnoopModeFlag.ProbeBegEnd);

			bool success = false;
			string[] usersFound;

			int thread_id = System.Threading.Thread.CurrentThread.ManagedThreadId ;
			state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "NwstaProbe\t{0}\tStarting item {1}",
				thread_id, ses.TraceData1() );

			if (ses.WorkstationName == null || ses.WorkstationName == "" )
			{
				ses.WorkstationName = lookupWorkstationName(ses.IpAddress);
			}
            if (_probeDebugBypass)
                return true;

			ErrorCode.Session code;
            bool scanned = NetWorkstationUserEnum.ScanHost(ses.IpAddress, out usersFound, out code);

			if ( detailed_debug )
				state.MyTrace(TraceHelp.NORMAL, snoopDumpNetwkstaResult(ses.IpAddress, usersFound, code) );

			// we found a user, congratulations!
			if (scanned)
			{
				// we expect a user to be logged in.
				if (ses.LoggedIn == true)
				{
					// do a logged in user check...
					string logged_username = ses.FullUser.ToLower();
					bool found_logged_user = false;

					foreach ( string user in usersFound )
					{
						if ( user.ToLower() == logged_username )
						{
							found_logged_user = true;
							break;
						}
					}
					if (found_logged_user)
					{
						ses.LastStatusVerify = ses.LastUpdate = DateTime.UtcNow;
						ses.ResetError();
						ses.UpdateSource = Session.UpdateSourceType.Probe_NWKSTA;
						state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "NwkstaProbe\t{2}\tUser login re-confirmed for {0} at {1}", logged_username, ses.IpAddress, thread_id );
						state.doPrint = true;
					}
					else
					{
						// most any machine that's sitting at a login prompt has "Logged Out" as the current account.
						// so handle that as a normal condition.
						string betterLogin = selectNwkstaBestCandidateUser(usersFound, ses.WorkstationName);
						if ( betterLogin == "" )
						{
							state.MyTrace(TraceHelp.DETAILED, "NwkstaProbe\t{2}\tUser logoff for {0} at {1}", logged_username, ses.IpAddress, thread_id );

							ses.SetLogoff( Session.UpdateSourceType.Probe_NWKSTA );
							state.doPrint = true;
						}
						else
						{
							// we had a login name, but it wasn't the name we expected - maybe the
							// user just changed
							state.MyTrace(TraceHelp.DETAILED, "NwkstaProbe\t{3}\tUser CHANGE declared at {0}; new={1}, old={2}", 
								ses.IpAddress, betterLogin, logged_username, thread_id);
							ses.SetLogin(betterLogin, Session.UpdateSourceType.Probe_NWKSTA);
							state.doPrint = true;
						}
					}

				}
				else
				{
					// at this time, an empty login just means the login UI is up.
					string betterLogin = selectNwkstaBestCandidateUser(usersFound, ses.WorkstationName);

					if ( betterLogin != "" )
					{
						state.MyTrace(TraceHelp.DETAILED, "NwkstaProbe\t{2}\tUser LOGIN declared at {0} for {1}", ses.IpAddress, betterLogin, thread_id);
						ses.SetLogin(betterLogin, Session.UpdateSourceType.Probe_NWKSTA );
						state.doPrint = true;
					}
					else
					{
						// No user and none expected still counts as a verification, so the error
						// state is cleared and the session is forwarded.
						ses.LastStatusVerify = DateTime.UtcNow;
						ses.ResetError();
						ses.UpdateSource = Session.UpdateSourceType.Probe_NWKSTA;
						state.doPrint = true;
					}
				}
				success = true;
			}
			else
			{
				// hold off on throwing offline here, 
				// people logging off and on the network, or being in a situtation where they 
				// need no active connection to log in, will create thousands of these
				// false "entire workstation down" messages per day.
				//
				// as we do more than just account updates this may have to become a configurable, or
				// perhaps more predictable "off-line detection" setting.
                if (code == ErrorCode.Session.E_NwsktaWorkstationProbe_BadNetpath && _autoLogoffDeadMachines)
                {
                    state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "NwkstaProbe\t{2}\tBadNetpath error, workstation {0} shutdown presumed; user logoff {1}",
                        ses.WorkstationName, ses.FullUser, thread_id);

                    ses.SetLogoff( Session.UpdateSourceType.Probe_NWKSTA );
                    state.doPrint = true;
                }
                else
                {
                    ses.LoginType = DCHelp.LogonEventType.Undefined;
                    ses.SetError(code, Session.UpdateSourceType.Probe_NWKSTA);
                    state.MyTrace(TraceHelp.DETAILED, "NwkstaProbe\t{3}\tError probing {0}, error is {1} / {2}", 
                        ses.IpAddress, ses.LastErrorCode, code, thread_id);
                    state.doPrint = true;
                }

			}
			return success;
		}


		/// <summary>
		/// Skips names ending in "$" (computer accounts) and the agent's own service account. The
		/// first remaining name is kept, but any later name not starting with the machine name
		/// replaces it, so the last non-local user wins. Example: for machine PC1 and users
		/// PC1\admin then CORP\jdoe, the result is CORP\jdoe. Returns "" when nothing qualifies.
		/// </summary>
		private static string selectNwkstaBestCandidateUser(string[] usersFound, string machineName)
		{
			string candidate = "";

			for ( int i = 0; i < usersFound.Length; i ++ )
			{
				if ( !usersFound[i].EndsWith("$") )
				{
					string user = usersFound[i];
					if ( user.EndsWith("dcagent_service") )
						continue;

					// we'll take anything except a machine name
					if ( candidate == "" )
						candidate = user;

					if ( !user.StartsWith(machineName ) )
					{
						if ( user != "dcagent_service" )
						{
							candidate = user;
						}
					}
				}
			}
			return candidate;
		}


		/// <summary>
		/// NWKSTA is the default. A session last updated by NWKSTA gets WMI only when its
		/// LastUpdate falls on a different day of the month than now, which gives roughly one WMI
		/// probe per day. Any other source goes to WMI whenever it is enabled. If NWKSTA is
		/// disabled the result is forced to WMI even when WMI is disabled too.
		/// </summary>
		private Session.UpdateSourceType selectProbeType(Session ses)
		{
            Session.UpdateSourceType type = Session.UpdateSourceType.Probe_NWKSTA;

			if( ses.UpdateSource ==  Session.UpdateSourceType.Probe_NWKSTA)
			{
				// we are using NWKSTA scanning MOST of the time...
				if ( DateTime.Now.Day != ses.LastUpdate.Day)
				{
					// we do WMI scanning once a day if it's enabled (which already includes the check for the
					// necessary domain account permissions.)  IF wmi scan fails, we leave our source tracking
					// type unchanged (it is used in other places by the way based on the source type.)
					if ( _wmiProbesEnabled )
					{
						type = Session.UpdateSourceType.Probe_WMI;
					}
				}
			}
			else
			{
				if ( _wmiProbesEnabled )
					type = Session.UpdateSourceType.Probe_WMI;
			}

            if (type == Session.UpdateSourceType.Probe_NWKSTA && !_nwkstaProbesEnabled)
            {
                type = Session.UpdateSourceType.Probe_WMI;
            }

			return type;
		}

		//------------------------------------------------------------
		// Does an actual probe and digests the result.
		// This is executed in a plain asynchronous thread.
		public bool WmiProbe( ref probeState state  )
		{
			bool success = false;
			Session ses = state.ses;

			int thread_id = System.Threading.Thread.CurrentThread.ManagedThreadId ;
			try
			{
				state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "WmiProbe\t{0}\tStarting WMI probe on machine {1}", 
					thread_id, ses.IpAddress );

				ErrorCode.Session errCode = 0;
				string loggedInRealUsername = WmiHelp.QueryLoggedOnUser(ses.IpAddress, ref errCode );

				if (ses.WorkstationName == null || ses.WorkstationName == "" )
				{
					ses.WorkstationName = lookupWorkstationName(ses.IpAddress);
				}

				// Success depends only on the WMI error code; an empty user with code 0 means no
				// one is logged on and is not treated as a failure.
				success = (errCode == 0);

				if (loggedInRealUsername == null || loggedInRealUsername == "" )
				{
					// is the session closed?
					if ( errCode == 0 )
					{
						// A logoff is declared only when a username was recorded; otherwise a
						// clean empty result changes nothing and sends nothing.
						if ( ses.Username != "" )
						{
							state.MyTrace(TraceHelp.DETAILED, "WmiProbe\t{2}\tUser {0} has logged off from {1}",
								ses.Username, ses.WorkstationName, thread_id );

							ses.SetLogoff( Session.UpdateSourceType.Probe_WMI );
							state.doPrint = true;
						}
					}
					else
					{
						ses.SetError(errCode, Session.UpdateSourceType.Probe_WMI);
						ses.LoginType = DCHelp.LogonEventType.Undefined;
                        
                        state.MyTrace(TraceHelp.DETAILED, "WmiProbe\t{3}\tError probing workstation {0}:  {1} / {2}",
							ses.IpAddress, ses.LastErrorCode, errCode, thread_id);

						state.doPrint = true;
					}
				}
				else
				{
					bool changed = loginUserChanged(ses, loggedInRealUsername);
					if (ses.LoggedIn == false )
					{
						state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "WmiProbe\t{1}\tNEW user login: {0}", loggedInRealUsername, thread_id );
						ses.SetLogin(loggedInRealUsername, Session.UpdateSourceType.Probe_WMI);
						state.doPrint = true;
					}
					else
					{
						if (changed)
						{
							state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "WmiProbe\t{2}\tCHANGED user login, new={0}, old={1}", 
								loggedInRealUsername, ses.FullUser, thread_id );
							ses.SetLogin(loggedInRealUsername, Session.UpdateSourceType.Probe_WMI);
							state.doPrint = true;
						}
						else
						{
							ses.LastStatusVerify = ses.LastUpdate = DateTime.UtcNow;
							ses.ResetError();
							// make the last success known to the system.
							ses.UpdateSource = Session.UpdateSourceType.Probe_WMI;
							state.doPrint = true;
						}
					}
				}  // end else true login

				state.MyTrace(TraceHelp.EXTREMELY_DETAILED, "WmiProbe\t{1}\tWMI probe result, user='{0}'",loggedInRealUsername, thread_id );
			}
			catch (Exception ex)
			{
				state.MyTrace(TraceHelp.ERROR, "WmiProbe\t{2}\tException\t{0}\t{1}", ses.IpAddress, ex.ToString(), thread_id);
			}
			// Any exception leaves success false, so the caller falls back to NWKSTA.
			return success;
		}

		private string lookupWorkstationName(string ipAddr)
		{
			try
			{
				System.Net.IPHostEntry entry = System.Net.Dns.GetHostEntry(ipAddr);

				string fqname  = entry.HostName;

				//  Stop when we find the first "dot." 
				return fqname.Split(new Char[] {'.'})[0].ToUpper();
			}
			catch (Exception ex)
			{
				MyTrace(TraceHelp.NORMAL, "lookupWorkstationName\tException caught in reverse lookup for '{0}': {1}", ipAddr, ex.ToString());
			}
			return ipAddr;
		}


		// another one of these "exactness" deltas:  would it be smarter for the
		// session table to store FQ names and for peopel to use all lower case, or only
		// use FQ
		private bool loginUserChanged(Session ses, string login)
		{
			// The comparison ignores case, so "CORP\JDoe" and "corp\jdoe" count as the same user.
			if (login.ToLower() != ses.FullUser.ToLower())
				return true;
			else
				return false;
		}

		private Session lockAndCopySession(Session ses)
		{
			Session ses_copy = null;
			ReaderWriterLock l = _sessionTableLock;

			try
			{
				l.AcquireReaderLock(Timeout.Infinite);
				ses_copy = (Session) ses.Clone();
			}
			finally
			{
				l.ReleaseLock();
			}
			return ses_copy;
		}

		private void printSession(Session ses)
		{
			string ses_summary = ses.FormatSE();
			_collectorStream.Send(ses_summary);
			Console.WriteLine(ses_summary);
			// Every tenth verification is traced at DETAILED and the rest at EXTREMELY_DETAILED,
			// which thins the log for frequently confirmed machines.
			int pri = ((NetscanSessionState) ses.AppReference).VerifyCount % 10 == 0 ? TraceHelp.DETAILED : TraceHelp.EXTREMELY_DETAILED;
			MyTrace(pri, "printSession\tFwd_to_collector\t{0}", ses_summary);
		}

		//------------------------------------------------
		// print trace messages to the console, given a certain priority level.  Generally
		// the trace file should be channelled to a nice .CSV so that processing it offline is easy
		// and there should be another channel (logging configuration) to pick up only higher level
		// error messages and send them somewhere.
		private void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.NetscanProbeThread, level, msg, vargs);
		}


		public void Shutdown()
		{
			// Cancel the probes we're not using anymore...
			try
			{
				// Cancel drops queued probes first, then Shutdown waits up to 10 seconds for
				// running ones; any failure in either step is ignored.
				_threadPool.Cancel();
			}
			catch {}

			try
			{
			    // shut them all down garcefully
				_threadPool.Shutdown(true, 10000);
			}
			catch {}
		}

		#region privates
		// diagnostic variables used only when debugging is turned on.
		private bool _snoopEnabled = false;
		private Amib.Threading.SmartThreadPool _threadPool = null;

		#endregion

		private LibDcAgent.MachineOptionList _machineOptions;
		private LibDcAgent.DomainList _domains;
	}
}
