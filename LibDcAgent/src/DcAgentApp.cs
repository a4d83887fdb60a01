using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

using LibRemote;

namespace LibDcAgent
{
	/// <summary>
	/// Base Class for all agent applications
	/// </summary>
	public class DCAgentApp
	{


		public DCAgentApp()
		{
		}

		/// <summary>
		/// Static so console handlers and static waits see termination without an app instance.
		/// </summary>
		static bool _terminateSignalReceived;

		public TeamConfig Config { get { return _teamConfig; } }
		public static DCAgentApp Current { get { return _currentApp; } }

		public virtual bool Initialize(TraceHelp.ApplicationID appId, string[] args, CmdArgDef[] argDefs)
		{
			// Set first so Current is usable by code run later in this method.
			_currentApp = this;

			SecurityHelp.Default = new SecurityHelp();
			TraceHelp.Default = new TraceHelp();
			TraceHelp.Default.Initialize(appId, args, true);	// automatically takes args for filename, spawnArgId, loglevels, etc.
			// begin by preventing multiple instances of the same application from running
			try
			{
				bool firstInstance;
				// Named mutex per application id; firstInstance is false when another process already owns
				// it.
				_appSingletonMutex = new Mutex(true, "8e6mtx_" + appId.ToString(), out firstInstance);
				// Named mutexes stay inside one process under Mono: a lock on a spool file refuses a copy in another process.
				Directory.CreateDirectory(Config.SpoolDir);
				_appLockFile = new FileStream(Config.SpoolDir + @"\8e6mtx_" + appId.ToString() + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				try { _appLockFile.Lock(0, 1); } catch (IOException) { firstInstance = false; }
				if (!firstInstance) 
				{
					MyTrace(TraceHelp.NORMAL, "Application {0} is already running, exiting...", appId.ToString());
					return false;
				}
			} catch (Exception ex) {
				MyTrace(TraceHelp.ERROR, "DCAgentApp.Initialize\tException caught\t{0}", ex.ToString());
				return false;
			}
			// also arrange for a signal whenever we're being terminated
			_termSigHandle = new DcAgentEventWaitHandle("8e6trm_" + appId.ToString());
			// begin command line parsing
			if (args != null && !ParseCommandArgs(args, argDefs))
				return false;

			// if there's a stdin argument, open it now
			if (_stdinFilename != null)
			{
				// The stream stays open for the process lifetime and is not closed by Shutdown.
				_stdinStream = File.OpenRead(_stdinFilename);
			}

			// must do this AFTER inbound/outbound directories are determined
			QMail.AliasResolvers.Add(new QMail.AliasResolver(resolveCommonMailAliases));
			// Only the Monitor application gets the second InitializeApp argument as true.
			QMail.InitializeApp(Config.MailDir, (appId == TraceHelp.ApplicationID.Monitor));

			switch (appId)
			{
				case TraceHelp.ApplicationID.Setup: break;
				case TraceHelp.ApplicationID.User: break;
				default:
					// Setup and User applications run without process statistics reporting.
					_procStatsAgent = new ProcessStatsReportingAgent(appId);
					_procStatsAgent.Initialize();
					break;
			}
			// initialize the ConsoleCtrl handler
			_ctrlC_handler = new ConsoleCtrl();
			// Console close or shutdown events only set the flag; loops must poll it to exit.
			_ctrlC_handler.ControlEvent += new ConsoleCtrl.ControlEventHandler(_ctrlC_handler_ControlEvent);
			return true;
		}

		void _ctrlC_handler_ControlEvent(ConsoleCtrl.ConsoleEvent consoleEvent)
		{
			// the user has done something rude and terminated us
			switch (consoleEvent)
			{
				case ConsoleCtrl.ConsoleEvent.CtrlBreak:
				case ConsoleCtrl.ConsoleEvent.CtrlC:
				case ConsoleCtrl.ConsoleEvent.CtrlClose:
				case ConsoleCtrl.ConsoleEvent.CtrlShutdown:
					_terminateSignalReceived = true;
					break;
			}
		}

		private bool resolveCommonMailAliases(string alias, out string[] result)
		{
			result = null;
			// all aliases must be in the form <name>@<domain>
			string[] parts = alias.Split('@');
			// A string without "@" is not an alias; only the text after the first "@" is taken as
			// the domain.
			if (parts.Length < 2) return false;
			// case is significant because it could conceivably match a username
			string domain = parts[1];
			switch (domain)
			{
				case "!AllTeam":
					// all known machines (including the master)
					result = new string[Config.Slaves.Count + 1];
					result[0] = parts[0] + "@" + Config.MasterServer;
					for (int i = 1; i < result.Length; i++)
						result[i] = parts[0] + "@" + Config.Slaves[i - 1].MachineName;
					return true;
				case "!AllSlaves":
					// all known machines (excluding the master)
					result = new string[Config.Slaves.Count];
					for (int i = 0; i < result.Length; i++)
						result[i] = parts[0] + "@" + Config.Slaves[i].MachineName;
					return true;
				case "!Master":
					result = new string[] { parts[0] + "@" + Config.MasterServer };
					return true;
				default:
					return false;
			}
		}

		public bool StdinFileOpen { get { return _stdinStream != null; } }

		public void Shutdown()
		{
			try {
				MyTrace(TraceHelp.NORMAL, "Shutdown in progress");
				if (_termSigHandle != null)
				{
					// Reset before Close clears any pending signal on the named event.
					_termSigHandle.Reset();
					_termSigHandle.Close();
					_termSigHandle = null;
				}
				if (_appSingletonMutex != null)
				{
					_appSingletonMutex.Close();
					_appSingletonMutex = null;
				}
				if (_appLockFile != null)
					_appLockFile.Close();
				TraceHelp.Default.Close();
			} catch {
				// ignore cleanup errors, for now...
			}
		}
		public FileStream StdinFileStream { get { return _stdinStream; } }
		#region private members

		private bool _stdinUnicode = true;
		// if the user selects -i filename, then we need to open this
		// filename, which will function as stdin for lifetime of this
		// process.
		private string _stdinFilename;
		private FileStream _stdinStream;

		private Mutex _appSingletonMutex;
		private FileStream _appLockFile;
		private DcAgentEventWaitHandle _termSigHandle;

		private static DCAgentApp _currentApp;

		private ProcessStatsReportingAgent _procStatsAgent;
		private ConsoleCtrl _ctrlC_handler;
		private TeamConfig _teamConfig = new TeamConfig();
		#endregion
		#region command line parsing

		/// <summary>
		/// Outputs command line arguments and their associated help strings.
		/// </summary>
		/// <param name="argDefs">The arg defs.</param>
		void showUsage(CmdArgDef[] argDefs)
		{
			Console.WriteLine("Options:");
			for (int i = 0; i < argDefs.Length; i++)
			{
				Console.WriteLine("\t-{0}:\t{1}", argDefs[i].Switch, argDefs[i].Help);
			}
		}
		#endregion

		private Nullable<bool> _weAreDomainAdmin;
		public bool AreWeDomainAdmin()
		{
			if (!_weAreDomainAdmin.HasValue)
			{
				try
				{
					// If this throws, the caller gets that error and the value stays unset, so the
					// next call asks again.
					_weAreDomainAdmin = DCHelp.AreWeDomainAdmin();
				} catch { throw; };
			}
			return _weAreDomainAdmin.Value;
		}
		public virtual bool ParseCommandArgs(string[] args, CmdArgDef[] argDefs)
		{
			for (int i = 0; i < args.Length; i++)
			{
				// Switches are lowercased before lookup, so definitions must use lowercase Switch
				// names.
				string sw = args[i].ToLower();
				// Each option needs "-" plus at least one character; bare words are rejected.
				if (sw.Length < 2 || sw[0] != '-')
				{
					MyTrace(TraceHelp.ERROR, "Invalid command option: " + sw);
					return false;
				}
				sw = sw.Substring(1);
				// this is a special case so the user can request help
				if (sw == "?")
				{
					showUsage(argDefs);
					// Asking for help stops parsing and makes Initialize fail, so the program
					// exits after usage.
					return false;
				}
				string param = null;
				// find the argument
				CmdArgDef def = default(CmdArgDef);
				try
				{
					def = findArgDef(argDefs, sw);
				} catch (Exception ex) {
					MyTrace(TraceHelp.ERROR, "ParseCommandArgs\tException\t{0}", ex.ToString());
					return false;
				}
				if (def.RequiresParam)
				{
					if (i + 1 >= args.Length)
					{
						MyTrace(TraceHelp.ERROR, "Missing parameter for command line option -" + sw);
						return false;
					}
					// The parameter is consumed here so the loop does not treat it as the next
					// switch.
					param = args[++i];
				}
				if (!OnCommandArgParse(def, param))
				{
					return false;
				}
			}
			return true;
		}
		protected virtual bool OnCommandArgParse(CmdArgDef def, string param)
		{
			if (def.Switch == "i")
			{
				if (!File.Exists(param))
				{
					string msg = string.Format("Error: input file {0} does not exist or can't be read", param);
					MyTrace(TraceHelp.ERROR, "OnCommandArgParse\t{0}", msg);
					return false;
				}
				_stdinFilename = param;
				return true;
			} else if (def.Switch == "iu") {
				// Non-numeric text fails parsing.
				int unicode;
				if (!int.TryParse(param, out unicode))
					return false;
				_stdinUnicode = (unicode != 0);
				return true;
			} else if (def.Switch == "debug") {
				bool emitted = false;
				// Blocks startup indefinitely until a debugger attaches, checking once a second.
				while (!Debugger.IsAttached)
				{
					if (!emitted)
					{
						MyTrace(TraceHelp.ERROR, "-debug option specified, waiting for debugger to attach...");
					}
					emitted = true;
					Thread.Sleep(1000);
				}
				// Breaks only if we actually waited, not when a debugger was already attached at
				// start.
				if (emitted) Debugger.Break();
				return true;
			}
			// Any switch not handled here fails parsing unless a subclass overrides this.
			return false;
		}

		CmdArgDef findArgDef(CmdArgDef[] argDefs, string sw)
		{
			for (int i = 0; i < argDefs.Length; i++)
				if (argDefs[i].Switch == sw)
				{
					return argDefs[i];
				}
			// Unknown switches throw so ParseCommandArgs can log and fail in one place.
			throw new Exception("Invalid command line switch: " + sw);
		}

		public static void MyTrace(int traceLevel, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.General, traceLevel, msg, vargs);
		}

		/// <summary>
		/// Simply waits for a signal indicating termination
		/// </summary>
		public static bool TerminateSignalWait(int waitMs)
		{
			// if no current app or no termination handle, we can never be signalled, so report termination
			if (Current == null || Current._termSigHandle == null || _terminateSignalReceived)
				return true;
			try
			{
				// Zero waitMs only checks the current state; Timeout.Infinite blocks until
				// signalled.
				if (!Current._termSigHandle.WaitOne(waitMs, false))
				{	
					// false => timeout
					return false;
				}
				// termination was signalled
			} catch (ThreadInterruptedException) { }
			// Once set, the flag makes every later wait return true immediately.
			_terminateSignalReceived = true;
			return true;
		}
		public static void SetTerminateFlag()
		{
			_terminateSignalReceived = true;
		}
		public static bool GetTerminateFlag() { return _terminateSignalReceived; }

		public struct CmdArgDef
		{
			public string Switch;
			public string Name;
			public bool RequiresParam;
			public string Help;
			public CmdArgDef(string xswitch, string name, bool requiresParam, string help)
			{
				Switch = xswitch;
				Name = name;
				RequiresParam = requiresParam;
				Help = help;
			}
		}

	}

}
