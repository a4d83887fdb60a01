using System;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using LibRemote;
using LibDcAgent;

namespace Monitor
{
	/// <summary>
	/// Satellite mode: pulls configuration from the primary before start, then runs the scanner
	/// processes.
	/// </summary>
	public class MonitorMainSlave : MonitorMainBase
	{
		#region Instance fields --------------------

		private StateReset _stateReset = new StateReset();

		#endregion

		#region Public, Virtual ---------------------

		protected override bool startMode()
		{
			MyTrace(TraceHelp.NORMAL,
				"Starting this server in SATELLITE mode, primary is {0}",
				Config.MasterServer);

			// Perform state reset, this needs to occur before we contact the primary
			StateReset stateReset = new StateReset();
			stateReset.ExecuteCleanup(Config);

			// Seed initial work assignments until we hear from the primary again
			updateWorkAssignments(null, Int16.MaxValue);

			// start logscan; netscan needs to wait until logscan has found current position in log file
			// Only skip scan apps with -noscan option present
			if (!DisableScannerApps)
			{
				// The null checks keep an already running scanner from being launched a second
				// time.
				if (logscanProcess == null)
					logscanProcess = launch(TraceHelp.ApplicationID.Logscan, "8e6logscan.exe", null);
				if (netscanProcess == null)
					netscanProcess = launch(TraceHelp.ApplicationID.NetScan, "8e6netscan.exe", null);
			}
			else
			{
				MyTrace(TraceHelp.ERROR, "MonitorMainMaster\tWARNING: Logscan/Netscan disabled with -noscan command line option");	
			}
        
			_stateReset.InitSatelliteMonitor();

			return true;
		}

        private bool _inConfigRetrieve;

        public bool InConfigRetrieve 
        { 
            get { return _inConfigRetrieve; }
        }

		/// <summary>
		/// Returns false when the primary declines admission, which holds off startup until the
		/// next service start.
		/// </summary>
		protected override bool preStart()
		{
			bool rqsuccess = base.preStart();

			if (!rqsuccess)
				return false;

            // Exposes that a retrieve is in progress; the finally resets it even if Retrieve
            // throws.
            _inConfigRetrieve = true;
            try
            {
                // Contact our primary to obtain current configuration.  If this
                // fails we wait until next startup and try again.
                MasterConfig master = new MasterConfig();
                // Blocks here, retrying every 7 seconds, until the primary answers.
                rqsuccess = master.Retrieve();
                if (!rqsuccess)
                {
                    _inConfigRetrieve = false;
                    return false;	// wait for next startup
                }
            }
            finally
            {
                _inConfigRetrieve = false;
            }

			return true;
		}

		public override void Stop()
		{
			// Stop all application threads cleanly
			QMail.Shutdown();

			if (netscanProcess != null)
			{
				netscanProcess.Stop();
				// Stop is called first; the process is then registered for terminate in case it
				// does not exit by itself.
				RegisterForTerminate(netscanProcess.ProcessObj);
				netscanProcess = null;
			}

			if (logscanProcess != null)
			{
				logscanProcess.Stop();
				RegisterForTerminate(logscanProcess.ProcessObj);
				logscanProcess = null;
			}

			base.Stop();
		}

		public override string ModeName 
		{
			get { return "Slave"; }
		}

		#endregion
	}

	///<summary>
	/// Retrieve configuration data from master
	///</summary>
	/// <remarks>
	/// Retrieve() encapsulates the complexity in trying to get configuration
	/// from our primary server.  
	/// </remarks>
	public class MasterConfig
	{
		#region instance fields ------

		private int _attemptCounter;
		private bool _configUpdated = false;
		private TraceHelp _trace;
		#endregion

		public MasterConfig()
		{
			if (TraceHelp.Default == null)
			{
				_trace = new TraceHelp();
				_trace.Initialize(TraceHelp.ApplicationID.Monitor, null, false);
			}
		}
	
		/// <summary>
		/// Loops forever until retrieve_imp succeeds. Returns false only when the primary declined
		/// admission (code 402).
		/// </summary>
		public bool Retrieve()
		{
			bool success = false;
			bool retry = true;
			
			// retry the configuration retrieval every 7 seconds until it succeeds
			while (!success)
			{
				try
				{
					success = retrieve_imp(out retry);
				}
				catch (NoServerPipeException nse)
				{
					MyTrace(TraceHelp.NORMAL, 
						"STARTUP PENDING: \t{0}",
						nse.Message);
				}
				catch(Exception e)
				{
					MyTrace(TraceHelp.ERROR, 
						"MasterConfig.Retrieve\tException caught\t{0}",
						e.ToString());
				}
                
				if (!success)
				{
					_attemptCounter++;
					// 7000 ms between attempts; each failure bumps the counter used to throttle
					// event-log writes.
					Thread.Sleep(7000);
				}
			}

			if (_trace != null)
				_trace.Close();
			// A private trace exists only when no default trace was set up; it is closed once
			// retrieval ends.
			_trace = null;

			return !retry;
		}

		///<summary>Flag indicates if we were able to update satellite configuration during startup</summary>
		public bool ConfigUpdated { get { return _configUpdated; } }

		/// <summary>
		/// Obtain current configuration.    If we don't get the full configuration for any reason, then we 
		/// don't modify satellite configuration.  This way the satellite can depend on its existing 
		/// configuration if our primary isn't currently accessible.   Returns true if operation succeeds,
		/// false if we need to retry this call.
		/// </summary>
		/// <returns></returns>
		private bool retrieve_imp(out bool abortStartup)
		{
            abortStartup = false;

			// grab primary configuration info
			TeamConfig tc = new TeamConfig();
			tc.Load();

			// primary is local, so skip
            if ((tc.MasterServer == Environment.MachineName) 
                )
				return true;

			try 
			{
				// Issue request (raw string)
				MyTrace(TraceHelp.DETAILED,
					"MasterConfig.retrieve_imp\tChecking configuration version against primary {0}",
					tc.MasterServer);
				string response = ""; 
				try
				{
					response = Remote_aid.Monitor_GetConfig(tc.MasterServer, tc.TeamName, 
						tc.SchemaVersion, tc.DataVersion, tc.ProductVersion);
				}
				catch (System.Net.Sockets.SocketException sex)
				{
					//let the caller know that it should try again later
					throw new NoServerPipeException(String.Format("Unable to connect to primary server {0} for configuration retrieval. This satellite will continue to attempt connection indefinitely, and will start automatically when the primary agent becomes available.", tc.MasterServer), sex);
				}
						
				// break apart key response code fields
				string[] tokens = response.Split("\n".ToCharArray())[0].Split("\t".ToCharArray());
				int responsecode = Convert.ToInt32(tokens[0]);

                // 402 is handled before the length check, so a short decline reply is still
                // accepted.
                if (responsecode == 402)
                {
                   MyTrace(TraceHelp.ERROR, "MasterConfig.retrieve_imp\tPrimary system {0} declined to admit us to the team.  See primary log for details.", tc.MasterServer);
                   abortStartup = true;
                   return true;
                }

				// validate response
				if (tokens.Length < 5)
					throw new Exception("Unexpected response format from primary server to GetConfig request");
			
				switch (responsecode)
				{
					// 200 means the local schema and data versions are current, so nothing is
					// saved.
					case 200:
						MyTrace(TraceHelp.NORMAL, 
							"MasterConfig.retrieve_imp\tCurrent satellite configuration is valid, no update performed on v{0}.{1}",
							tc.SchemaVersion.ToString(), tc.DataVersion.ToString());
						break;
					
					case 201:
                        MyTrace(TraceHelp.NORMAL, "MasterConfig.retrieve_imp\tRetrieving updated configuration...");
                        string allData = readAllData(response);
						saveConfig(allData, tc.ConfigPath);
						_configUpdated = true;
						break;

					default:
						throw new Exception(String.Format("MasterConfig.retrieve_imp\tUnexpected response code ({0}) to GetConfig request", responsecode));
				}
			}
			finally
			{
			}

			return true;
		}

		private string readAllData(string raw)
		{
			// read all lines
			string[] allLines = raw.Split(new string[] { "\r\n" }, StringSplitOptions.None);

			// skip the 1st line and keep everything up to the last END_OF_DATA line
            int indexOfEndOfData = System.Array.FindLastIndex<string>(allLines, s => s.Contains("END_OF_DATA"));
            if (indexOfEndOfData == -1) {
                throw new Exception(String.Format("MasterConfig.saveConfig\tMissing END_OF_DATA marker in config update stream"));
            }
			string[] dataLines = new string[indexOfEndOfData];
			// Copies lines 1 up to just before the last END_OF_DATA line, dropping the header
			// line. A marker on line 0 gives an empty result.
			System.Array.Copy(allLines, 1, dataLines, 0, dataLines.Length);
			return StringHelp.Join(dataLines);
		}
		
		private void saveConfig(string allData, string savePath)
		{
			// completeness test
			int loc_eof = allData.LastIndexOf("202\tEND_OF_DATA");
			if (loc_eof <= 0)
				throw new Exception(String.Format("MasterConfig.saveConfig\tMissing END_OF_DATA marker in config update stream"));

			// Cuts the marker and the character before it. A marker at index 0 is rejected above,
			// which keeps loc_eof-1 non-negative.
			allData = allData.Substring(0,loc_eof-1);

			// sanity check: make sure data looks like XML data before we write (could thrown an exception)
			System.Xml.XmlDocument xdoc = null;
			try
			{
				xdoc = new System.Xml.XmlDocument();
				// Disables external DTD and entity resolution while parsing data received from the
				// remote primary.
				xdoc.XmlResolver = null;
				xdoc.LoadXml(allData);
			}
			catch(Exception e)
			{
				throw new Exception(String.Format("MasterConfig.saveConfig\tUnable to parse XML config stream: {0}", e.Message));
			}
			
			// finally, save to final destination
			xdoc.Save(savePath);	// if this fails, we'll try again in the next service lifetime
			MyTrace(TraceHelp.DETAILED, "MasterConfig.saveConfig\tUpdated configuration saved to {0}", savePath);
		}

		private void MyTrace(int level, string msg, params object[] vargs)
		{
			string eventText = String.Format(msg, vargs);
			eventText = String.Format("{0}: {1}", level, eventText);
			TraceHelp trace = _trace == null ? TraceHelp.Default : _trace;

			// write each X tries always to the event log
			if (this._attemptCounter % 100 == 0)
			{
				EventLog evtLog = EventLogHelp.GetApplicationLog();
				evtLog.Source = "8e6dcagent";
                evtLog.WriteEntry(eventText, level == 1 ? EventLogEntryType.Error : EventLogEntryType.Information);
			}

			trace.Write(TraceHelp.Channel.General, level, msg, vargs);
		}
	}
}
