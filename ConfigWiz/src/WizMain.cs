using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LibDcAgent;

namespace ConfigWiz
{
	/// <summary>
	/// The wizard window: shows the page of WizFSM's current state, steps the machine with Back
	/// and Next (Next only once the page validates), relays the commit's progress to the
	/// ready-to-start page and shows its error there.
	/// </summary>
	public class WizMain : Form
	{
		WizFSM _fsm = new WizFSM();
		Dictionary<WizFSM.State, Control> _pages = new Dictionary<WizFSM.State, Control>();
		ReadyToStartPage _readyPage;
		FinishedPage _finishedPage;
		Label _title = new Label();
		Panel _pageArea = new Panel();
		internal Button Back = new Button();
		internal Button Next = new Button();
		internal Button Cancel = new Button();

		/// <summary>
		/// Must be set before the window loads, since loading starts the state machine.
		/// </summary>
		public bool PreserveConfigFile
		{
			get { return _fsm.PreserveConfigFile; }
			set { _fsm.PreserveConfigFile = value; }
		}

		public WizFSM.State CurrentState { get { return _fsm.CurrentState; } }
		public Control CurrentPage { get { return _pages[_fsm.CurrentState]; } }

		public WizMain()
		{
			Text = "AD Agent Setup Wizard";
			ClientSize = new Size(520, 460);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;

			_title.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
			_title.SetBounds(12, 10, 496, 24);
			_pageArea.SetBounds(4, 40, 512, 370);
			Back.Text = "< &Back";
			Back.SetBounds(262, 422, 78, 26);
			Back.Click += delegate { _fsm.OnStepBackward(); };
			Next.SetBounds(344, 422, 78, 26);
			Next.Click += delegate { stepForward(); };
			Cancel.Text = "Cancel";
			Cancel.SetBounds(430, 422, 78, 26);
			Cancel.Click += delegate { Close(); };
			Controls.AddRange(new Control[] { _title, _pageArea, Back, Next, Cancel });
			AcceptButton = Next;

			_readyPage = new ReadyToStartPage();
			_finishedPage = new FinishedPage();
			_pages[WizFSM.State.PendingAccountSetup] = new AccountSetupPage();
			_pages[WizFSM.State.PendingAccountPassword] = new AccountPasswordPage();
			// the control panel's role and appliance pages, on the wizard's working configuration
			Ctrl_cfg_mode mode = new Ctrl_cfg_mode();
			mode.Config = Program.WorkingConfig;
			Ctrl_cfg_appliance appliance = new Ctrl_cfg_appliance();
			appliance.Config = Program.WorkingConfig;
			_pages[WizFSM.State.SelectingRole] = new ConfigGroupPage(mode);
			_pages[WizFSM.State.ConfiguringAppliance] = new ConfigGroupPage(appliance);
			_pages[WizFSM.State.ReadyToStart] = _readyPage;
			_pages[WizFSM.State.Finished] = _finishedPage;
			foreach (Control page in _pages.Values)
				page.Dock = DockStyle.Fill;

			_fsm.OnStateChange += delegate { showState(); };
			_fsm.CommitProgress += delegate(object sender, CommitConfig.ProgressArgs e) {
				_readyPage.AddProgress(e.Level, e.Message);
			};
			_fsm.CommitError += delegate { _readyPage.ShowError(); };
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			_fsm.OnStartup();
		}

		/// <summary>
		/// Next validates the page first; on the ready page it runs the commit, on the finished
		/// page it launches the control panel.
		/// </summary>
		void stepForward()
		{
			IValidatable page = CurrentPage as IValidatable;
			if (page != null && !page.Validate())
				return;
			if (_fsm.CurrentState == WizFSM.State.ReadyToStart)
			{
				Back.Enabled = Next.Enabled = Cancel.Enabled = false;
				_readyPage.Clear();
				Cursor = Cursors.WaitCursor;
			}
			try
			{
				_fsm.OnStepComplete();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		void showState()
		{
			WizFSM.State state = _fsm.CurrentState;
			if (state == WizFSM.State.Terminated)
			{
				Close();
				return;
			}
			Control page = _pages[state];
			if (!_pageArea.Controls.Contains(page))
			{
				_pageArea.Controls.Clear();
				_pageArea.Controls.Add(page);
			}
			_title.Text = page.Text;
			if (state == WizFSM.State.Finished)
				_finishedPage.ShowResult(_fsm.ManualSetupRequired, _fsm.ServiceStarted, _readyPage.Progress.Items);

			// No page comes before the first one, nor before the password page of a kept
			// configuration; nothing steps back from Finished.
			Back.Enabled = state != WizFSM.State.PendingAccountSetup && state != WizFSM.State.Finished
				&& !(state == WizFSM.State.PendingAccountPassword && _fsm.PreserveConfigFile);
			Next.Enabled = true;
			Cancel.Enabled = state != WizFSM.State.Finished;
			Next.Text = state == WizFSM.State.ReadyToStart ? "&Apply" : state == WizFSM.State.Finished ? "&Finish" : "&Next >";
			page.Focus();
			page.SelectNextControl(page, true, true, true, false);
		}
	}
}
