using System;
using System.Xml.Schema;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

using LibDcAgent;

namespace DCTest
{
	/// <summary>
	/// Session change simulator for the Hive project
	/// </summary>
	public class HiveSimulator
	{
		public struct StatusDetail
		{
			public string Message;
			public int    ChangesIssued;
			public int    RefreshesIssued;
			public int    elapsedSeconds;
		}
		/// <summary>
		/// Delegate definition for status handler.
		/// </summary>
		public delegate void StatusHandler(StatusDetail e);

	

		int			_sessionChangeRate;                    // Session status change rate (changes per minute)
		int			_duration;                             // Simulation duration (sim-time minutes)
		int			_refreshRate;                          // Refresh rate (how often does each session poll status)
		StatusHandler	_statusHandler;                    // Status event handler
		string		_masterServerName;                     // DC master name
		HiveSimulator.StatusDetail _status = new HiveSimulator.StatusDetail();
		bool		_threadStopRequest;                    // Stop request flag
		Thread		_workerThread;                         // Work thread
		int			_simEndTick = 0;                       // End of the simulation, if running
		int			_lastSessionChangeBatchTick = 0;       // Tick of the last status change batch issued
		SessionTable _sessionTable = new SessionTable();

		CollectorEventStream _collectorEventStream;

		Random		_refreshStartRand = new Random();
		SessionTableIndex _refreshIndex;
		Random		_sessionChangeSelectRand = new Random();
		Random		_userIdRandom = new Random();
		/// <summary>
		/// Session status change rate.
		/// </summary>
		public int SessionChangeRate
		{
			get { return _sessionChangeRate; }
			set { _sessionChangeRate = value;	}
		}
		
		/// <summary>
		/// Duration of the simulation run in minutes
		/// </summary>
		public int Duration
		{
			get { return _duration; }
			set { _duration = value; }
		}

		/// <summary>
		/// Session refresh rate in minutes
		/// </summary>
		public int RefreshRate
		{
			get { return _refreshRate; }
			set { _refreshRate = value; }
		}

		/// <summary>
		/// Status event - listen for this to recieve status updates
		/// </summary>
		public event StatusHandler Status
		{
			// Synchronized locks on this instance, so concurrent add and remove calls don't lose
			// handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { _statusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { _statusHandler -= value; }
		}

		/// <summary>
		/// Accesses the name of the master server
		/// </summary>
		public string MasterServerName
		{
			get { return _masterServerName; }
			set { _masterServerName = value; }
		}

		/// <summary>
		/// Loads a session table and initializes app state for each session.
		/// </summary>
		public void LoadSessionTable()
		{
			_sessionTable.Read(SessionTablePath, Encoding.Unicode);

			foreach ( Session sess in _sessionTable.Values )
				sess.AppReference = new HiveSimSessionState();

			setStatusMessage("Session table loaded, {0} workstation records.", _sessionTable.Count);
			fireStatus();
		}

		void setStatusMessage(string msg, params object[] vargs)
		{
			_status.Message = string.Format(msg, vargs);
		}

		void fireStatus()
		{
			// Runs on the calling thread, which during a run is the worker thread. With no
			// subscribers, the status is dropped.
			if ( _statusHandler != null )
				_statusHandler(_status);
		}

		TeamConfig Config
		{
			get { return DCAgentApp.Current.Config; }
		}

		string SessionTablePath
		{
			get { return Config.SpoolDir + @"\session_table.pend.txt"; }
		}

		/// <summary>
		/// Launches the simulator. Simulation time and rates are specified in public members
		/// </summary>
		public void Start()
		{
			_threadStopRequest = false;
			_workerThread = new Thread(new ThreadStart(threadProc));
			_workerThread.Start();
		}

		void threadProc()
		{
			// Start the flood-o-rama.
			_lastSessionChangeBatchTick = Environment.TickCount;
			// Converts the duration in minutes to ticks. For example, 10 minutes = 600000 ms.
			_simEndTick = Environment.TickCount + _duration * 60000;

			// create and init ces
			using ( _collectorEventStream = new CollectorEventStream() )
			{
				_collectorEventStream.Initialize(_masterServerName);

				// Init the refresh process
				refreshInit();

				// Run refresh processes until done or told to stop.
				while ( ! _threadStopRequest && (Environment.TickCount - _simEndTick < 0) )
				{
					runSessionChanges();
					runRefresh();

					Thread.Sleep(1000);
				}

				// Sends any queued events before the stream is disposed.
				_collectorEventStream.FlushQueue();
			}
		}

		void runSessionChanges()
		{
			// figure out how many session changes to do this cycle.
			int sinceLastBatchMS = Math.Abs(Environment.TickCount - _lastSessionChangeBatchTick);

			if ( sinceLastBatchMS < (1000*5) )
				// don't run this too often
				return;

			// Scales the per-minute rate to the elapsed time, truncated toward zero. For example,
			// 120 changes/min over 5000 ms gives 120 / 60000 × 5000 = 10 changes.
			int changeCount = (int)(_sessionChangeRate / 60000.0 * sinceLastBatchMS);

			// Caps one batch at the session count. Picks are random with replacement, so one
			// session can be chosen twice; the flag simply stays set and it flips only once.
			if ( changeCount > _refreshIndex.Data.Length )
			{
				changeCount = _refreshIndex.Data.Length;

				// This message is not fired here; it goes out with the next fireStatus call in
				// runRefresh.
				setStatusMessage("Session change rate is > number of sessions.  A high rate of change overlap will occur.");
			}

			_lastSessionChangeBatchTick = Environment.TickCount;
			for ( int i = 0; i < changeCount; i++ )
			{
				int iremap = _sessionChangeSelectRand.Next(_refreshIndex.Data.Length);

				((HiveSimSessionState)_refreshIndex.Data[iremap].AppReference).ToggleState = true;
			}

			_collectorEventStream.FlushQueue();
		}

		void runRefresh()
		{
			DateTime refreshThreshold = DateTime.Now;
			int cRef = 0;
			int cStChange = 0;

			for ( int ref_i = 0; ref_i < _refreshIndex.Data.Length; ref_i++ )
			{
				Session sess = _refreshIndex.Data[ref_i];
				HiveSimSessionState state = (HiveSimSessionState)sess.AppReference;

				if ( state.NextRefresh >= refreshThreshold )
					continue;

				// do a status update...
				if ( state.ToggleState == true )
				{
					// is it logged in?
					if ( sess.LoggedIn )
					{
						// remember user and domain.
						state.LastDomain = sess.Domain;
						state.LastUser = sess.Username;

						sess.SetLogoff(Session.UpdateSourceType.EventLog);
					}
					else
					{
						if ( state.LastDomain == null || state.LastDomain == "" )
						{
							state.LastDomain = Environment.UserDomainName;
						}

						if ( state.LastUser == null || state.LastUser == "" )
						{
							// Uses the same Machine_ to User_ naming as refreshInit when no user
							// was remembered.
							state.LastUser = sess.WorkstationName.Replace("Machine_", "User_");
						}
						
						sess.SetLogin(state.LastDomain + @"\" + state.LastUser, Session.UpdateSourceType.EventLog);
					}

					cStChange++;
					state.ToggleState = false;
				}    

				// Advances from the previous scheduled time rather than from now, so each session
				// keeps its random offset. A session that is still behind stays due and is
				// refreshed again on the next pass. With a refresh rate of 0, every session is
				// refreshed on every pass.
				state.NextRefresh = state.NextRefresh.AddMinutes(_refreshRate);
				_collectorEventStream.Send(sess.FormatSE());
				cRef++;
			}

			// if we did any work, resort the list
			if ( cRef + cStChange > 0 )
			{
				// NextRefresh values have changed, so the index is re-sorted to keep it ordered by
				// refresh time.
				_refreshIndex.Sort();

				setStatusMessage("Refresh pass complete: {0} workstations refreshed, {1} states changed", cRef, cStChange );
				fireStatus();
			}
		}

		void refreshInit()
		{
			DateTime now = DateTime.Now;

			foreach ( Session sess in _sessionTable.Values )
			{
				// Spreads each session's first refresh evenly over one refresh interval. For
				// example, a 5-minute rate gives offsets of 0–299 seconds.
				int iRBase = _refreshStartRand.Next(_refreshRate*60);

				// Relies on LoadSessionTable having set AppReference on every session. Otherwise
				// this is null and the next line throws.
				HiveSimSessionState state = sess.AppReference as HiveSimSessionState;
				state.NextRefresh = now.AddSeconds(iRBase);

				if ( sess.Username == "" )
				{
					if ( sess.WorkstationName.StartsWith("Machine_") )
					{
						// Drops the 8-character "Machine_" prefix, so "Machine_42" becomes
						// "User_42".
						string strippedMN = sess.WorkstationName.Substring(8, sess.WorkstationName.Length-8);
						sess.Username = "User_" + strippedMN;
					}
					else
					{
						sess.Username = "User_" + _userIdRandom.Next(30000).ToString();
					}

					sess.Domain = Environment.UserDomainName;
				}
			}

			_refreshIndex = new SessionTableIndex( _sessionTable, new HiveRefreshComparer() );
		}


		/// <summary>
		/// Stops the simulator thread if it's running.
		/// </summary>
		public void Stop()
		{
			_threadStopRequest = true;

			// Waits for the worker, also while it sleeps between passes.
			if ( _workerThread != null && _workerThread.IsAlive )
				_workerThread.Join();
		}
	}

	/// <summary>
	/// Session state for hive simulation.
	/// </summary>
	public class HiveSimSessionState
	{
		public DateTime		NextRefresh;
		public string		LastUser;
		public string		LastDomain;
		public bool			ToggleState;

		public int CompareRefreshTime(HiveSimSessionState y)
		{
			return NextRefresh.CompareTo(y.NextRefresh);
		}

		public int CompareRefreshTime(DateTime x)
		{
			return NextRefresh.CompareTo(x);
		}
	}
	internal class HiveRefreshComparer : Comparer<Session>
	{
		public override int Compare(Session x, Session y)
		{
			HiveSimSessionState xhs = (HiveSimSessionState)x.AppReference;
			HiveSimSessionState yhs = (HiveSimSessionState)y.AppReference;

			return xhs.CompareRefreshTime(yhs);
		}
	}
}
