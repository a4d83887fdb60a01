using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ConfigWiz
{
	/// <summary>
	/// Finite state machine for DCC Setup Wizard
	/// </summary>
	public class WizFSM
	{
		public enum State
		{
			UNDEFINED = 0,
			PendingAccountSetup,
			PendingAccountPassword,
			SelectingRole,
			ConfiguringAppliance,
			ReadyToStart,
			Finished = 7,
			Terminated
		}
		
		enum Events
		{ 
			Startup = 100,
			StepComplete,
			StepBack,
			Cancel
		}
		
		State _state=State.UNDEFINED;
		public State CurrentState {
			get { return _state; }
		}
		
		public event EventHandler OnStateChange;
		
		public void OnStepComplete()
		{
			doEvent(Events.StepComplete);
		}
		
		public void OnStartup()
		{
			doEvent(Events.Startup);
		}
		
		public event EventHandler CommitError;
		public event CommitConfig.ProgressHandler CommitProgress;
		
		bool _manualSetupRequired=false; // Only relevant after successful wizard completion.  Returns true if a "single server" install needs manual configuration.
		public bool ManualSetupRequired {
			get { return _manualSetupRequired; }
		}
		
		bool _serviceStarted=false; // Only relevant after successful wizard completion.  Returns false if no Service Account credentials were supplied.
		public bool ServiceStarted {
			get { return _serviceStarted; }
		}
		
		bool _preserveConfigFile=false; // set to true if we want to skip all the config pages except service account credentials
		public bool PreserveConfigFile {
			get { return _preserveConfigFile; }
			set { _preserveConfigFile=value; }
		}
		
		void doEvent(Events ev)
		{
			var curState=_state;
			switch(_state) {
				case State.UNDEFINED:
					if(ev==Events.Startup) {
						// PreserveConfigFile must be set before OnStartup; it picks the first page
						// and later disables stepping back from the password page.
						if(_preserveConfigFile)
							_state=State.PendingAccountPassword;
						else
							_state=State.PendingAccountSetup;
					}
					break;

				case State.PendingAccountSetup:
					if(ev==Events.StepComplete)
						_state=State.PendingAccountPassword;
					break;

				case State.PendingAccountPassword:
					if(ev==Events.StepComplete) {
						if(_preserveConfigFile) {
							// bypass all except the service account "Run As" page
							_state=State.ReadyToStart;
						} else {
							// NORMAL execution flow
							_state=State.SelectingRole;
						}
					}
					else if(ev==Events.StepBack) {
						// With a preserved config there is no earlier page, so StepBack leaves the
						// state unchanged and the check below throws.
						if(!_preserveConfigFile)
							_state=State.PendingAccountSetup; // NORMAL backwards execution flow
					}
					break;

				case State.SelectingRole:
					if(ev==Events.StepComplete) {
						// Only master mode visits the appliance page; StepBack from ReadyToStart
						// reads the same flag, so changing it between pages changes the back
						// target.
						if(Program.WorkingConfig.MasterMode)
							_state=State.ConfiguringAppliance;
						else {
							_state=State.ReadyToStart;
						}
					}
					else if(ev==Events.StepBack)
						_state=State.PendingAccountPassword;
					break;

				case State.ConfiguringAppliance:
					if(ev==Events.StepComplete) {
						_state=State.ReadyToStart;
					}
					else if(ev==Events.StepBack)
						_state=State.SelectingRole;
					break;

				case State.ReadyToStart:
					if(ev==Events.StepComplete) {
						// Commit Config and Start service
						State newState;
						// On success the state goes straight to Finished; newState is always
						// Finished and is not read.
						if(applyConfig(out newState)) {							
							_state=State.Finished;
						} else {
						if(CommitError != null) {
								CommitError(this, null);
							}
							// Forcing curState away from _state makes a failed commit raise
							// OnStateChange instead of the unsupported-combination exception, so
							// the page can reset its UI.
							curState=State.UNDEFINED; // hack to allow page to reset UI
						}
					}
					else if(ev==Events.StepBack) {
						if(Program.WorkingConfig.MasterMode)
							_state=State.ConfiguringAppliance;
						else
							_state=State.SelectingRole;
					}
					break;

				case State.Finished:
					if(ev==Events.StepComplete) {
						// The control panel launches only on the step after Finished, which then
						// moves to Terminated.
						Program.LaunchControlPanel();
						_state=State.Terminated;
					}
					break;
			}

			// Any event that leaves the state unchanged throws, including StepBack on the first
			// page and any event after Terminated.
			if(curState!=_state) {
				if(OnStateChange != null)
					OnStateChange(this, null);
			}
			else
				throw new Exception(string.Format("Unsupported FSM state+event combination: {0} / {1}", _state, ev));
		}
		
		/// <summary>
		/// Commits DCC Config settings to disk
		/// </summary>
		/// <returns>True if commit is OK, otherwise false if it failed</returns>
		bool applyConfig(out State newState)
		{
			newState=State.Finished;
			
			var commit=new CommitConfig();
			commit.Config=Program.WorkingConfig;
			commit.ProgressMessage+=delegate(object sender, CommitConfig.ProgressArgs e) {
				if(CommitProgress != null) {
					CommitProgress(sender, e);
				}
			};
			
			// Progress from the commit is relayed through CommitProgress; the out flags are copied
			// only when the commit succeeds.
			if(!commit.Execute(_preserveConfigFile)) {
				return false;
			}
			
			this._manualSetupRequired=commit.ManualSetupRequired;
			this._serviceStarted=commit.ServiceStarted;
			
			return true;
		}

		internal void OnStepBackward()
		{
			doEvent(Events.StepBack);
		}
	}
}
