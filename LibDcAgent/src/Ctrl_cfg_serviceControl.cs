/*
 * Shows the state of a Windows service through a DcAgentServiceControl and offers start, stop and
 * two team-level actions. A one-second forms timer calls _refreshTimer_Tick, which refreshes the
 * status label and enables the buttons that suit that status. Start and stop issue the command and
 * then block in a modal progress dialog, which polls onDlgStatusTick until the status matches
 * _targetStatus. The work-refresh button signals a named event, and the reset button runs a team
 * reset through Remote_aid and sets a registry deferral; each then closes the parent form.
 * ServiceControl must be assigned before the first tick, because the tick dereferences it without
 * a null check.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;

namespace LibDcAgent
{
	/// <summary>
	/// Summary description for Ctrl_cfg_serviceControl.
	/// </summary>
	public class Ctrl_cfg_serviceControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// A forms timer raises Tick on the UI thread, so the handler can update controls directly.
		/// </summary>
		System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer();
		DcAgentServiceControl  _serviceControl;
		/// <summary>
		/// Set by doProgressDlg and compared in onDlgStatusTick to decide when the progress dialog
		/// may close.
		/// </summary>
		ServiceControllerStatus _targetStatus;
		public DcAgentServiceControl ServiceControl
		{
			get { return _serviceControl; }
			set { _serviceControl = value; }
		}
		/// <summary>
		/// Created once in the constructor and only ever Set, by the work-refresh button.
		/// </summary>
		DcAgentEventWaitHandle _workAllocTrigger;
		System.Windows.Forms.LinkLabel linkLabel2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label _lblServiceStatus;
		private System.Windows.Forms.Button _cmdServiceStart;
		private System.Windows.Forms.Button _cmdServiceStop;
		private System.Windows.Forms.Button _reallocWork;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button _resetTeamState;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Ctrl_cfg_serviceControl()
		{
			// This call is required by the Windows Forms Designer.
			InitializeComponent();

			// Create trigger event used to notify service of need to do new work allocation
			this._workAllocTrigger = new DcAgentEventWaitHandle("8e6workAllocTrig");

			this._refreshTimer.Interval = 1000;		// one second
			this._refreshTimer.Tick += new EventHandler(_refreshTimer_Tick);
			this._refreshTimer.Start();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
				// Disposing the timer stops further ticks once the control is torn down.
				_refreshTimer.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ctrl_cfg_serviceControl));
			this.linkLabel2 = new System.Windows.Forms.LinkLabel();
			this.label4 = new System.Windows.Forms.Label();
			this._lblServiceStatus = new System.Windows.Forms.Label();
			this._cmdServiceStart = new System.Windows.Forms.Button();
			this._cmdServiceStop = new System.Windows.Forms.Button();
			this._reallocWork = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this._resetTeamState = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// linkLabel2
			// 
			this.linkLabel2.AutoSize = true;
			this.linkLabel2.Location = new System.Drawing.Point(421, 94);
			this.linkLabel2.Name = "linkLabel2";
			this.linkLabel2.Size = new System.Drawing.Size(29, 13);
			this.linkLabel2.TabIndex = 20;
			this.linkLabel2.TabStop = true;
			this.linkLabel2.Text = "Help";
			this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(53, 30);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(460, 64);
			this.label4.TabIndex = 16;
			this.label4.Text = resources.GetString("label4.Text");
			// 
			// _lblServiceStatus
			// 
			this._lblServiceStatus.AutoSize = true;
			this._lblServiceStatus.Location = new System.Drawing.Point(84, 94);
			this._lblServiceStatus.Name = "_lblServiceStatus";
			this._lblServiceStatus.Size = new System.Drawing.Size(132, 13);
			this._lblServiceStatus.TabIndex = 19;
			this._lblServiceStatus.Text = "Service status: (Unknown)";
			// 
			// _cmdServiceStart
			// 
			this._cmdServiceStart.Enabled = false;
			this._cmdServiceStart.Location = new System.Drawing.Point(142, 121);
			this._cmdServiceStart.Name = "_cmdServiceStart";
			this._cmdServiceStart.Size = new System.Drawing.Size(119, 23);
			this._cmdServiceStart.TabIndex = 18;
			this._cmdServiceStart.Text = "&Start Service";
			this._cmdServiceStart.UseVisualStyleBackColor = true;
			this._cmdServiceStart.Click += new System.EventHandler(this._cmdServiceStart_Click);
			// 
			// _cmdServiceStop
			// 
			this._cmdServiceStop.Enabled = false;
			this._cmdServiceStop.Location = new System.Drawing.Point(267, 121);
			this._cmdServiceStop.Name = "_cmdServiceStop";
			this._cmdServiceStop.Size = new System.Drawing.Size(120, 23);
			this._cmdServiceStop.TabIndex = 17;
			this._cmdServiceStop.Text = "S&top Service";
			this._cmdServiceStop.UseVisualStyleBackColor = true;
			this._cmdServiceStop.Click += new System.EventHandler(this._cmdServiceStop_Click);
			// 
			// _reallocWork
			// 
			this._reallocWork.Location = new System.Drawing.Point(164, 237);
			this._reallocWork.Name = "_reallocWork";
			this._reallocWork.Size = new System.Drawing.Size(183, 23);
			this._reallocWork.TabIndex = 21;
			this._reallocWork.Text = "Refresh work assignments";
			this._reallocWork.UseVisualStyleBackColor = true;
			this._reallocWork.Click += new System.EventHandler(this._reallocWork_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(53, 159);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(444, 65);
			this.label1.TabIndex = 22;
			this.label1.Text = resources.GetString("label1.Text");
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(53, 275);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(420, 39);
			this.label2.TabIndex = 24;
			this.label2.Text = resources.GetString("label2.Text");
			// 
			// _resetTeamState
			// 
			this._resetTeamState.Location = new System.Drawing.Point(184, 329);
			this._resetTeamState.Name = "_resetTeamState";
			this._resetTeamState.Size = new System.Drawing.Size(128, 23);
			this._resetTeamState.TabIndex = 23;
			this._resetTeamState.Text = "Reset Team State";
			this._resetTeamState.UseVisualStyleBackColor = true;
			this._resetTeamState.Click += new System.EventHandler(this._resetTeamState_Click);
			// 
			// Ctrl_cfg_serviceControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.label2);
			this.Controls.Add(this._resetTeamState);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._reallocWork);
			this.Controls.Add(this.linkLabel2);
			this.Controls.Add(this.label4);
			this.Controls.Add(this._lblServiceStatus);
			this.Controls.Add(this._cmdServiceStart);
			this.Controls.Add(this._cmdServiceStop);
			this.Name = "Ctrl_cfg_serviceControl";
			this.Size = new System.Drawing.Size(550, 440);
			this.Load += new System.EventHandler(this.Ctrl_cfg_serviceControl_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void _cmdServiceStart_Click(object sender, System.EventArgs e)
		{
			// Disabling the button first blocks a second click; the next tick re-enables it if the
			// service reports Stopped.
			this._cmdServiceStart.Enabled = false;
			// If Start fails, the error text is shown and no progress dialog opens.
			if ( this._serviceControl.Start() )
				this.doProgressDlg(ServiceControllerStatus.Running);
			else
				MessageBox.Show(String.Format("Error: {0}\r\nCheck Windows event log for details.",
											  this._serviceControl.ErrorMessage),
								"Error");
		}

		private void _cmdServiceStop_Click(object sender, System.EventArgs e)
		{
			this._cmdServiceStop.Enabled = false;
			// A failed Stop opens no dialog and shows no message; the next tick restores the
			// buttons.
			if ( this._serviceControl.Stop() )
				this.doProgressDlg(ServiceControllerStatus.Stopped);
		}


		void doProgressDlg ( ServiceControllerStatus targetStatus )
		{
			this._targetStatus = targetStatus;
			// Calling the tick directly updates the label and buttons at once instead of up to a
			// second later.
			this._refreshTimer_Tick(null, null);		// one to get things lit up
			ModalProgressDialog  dlgProgress = new ModalProgressDialog();
			// The value is 30000 ms, i.e. 30 seconds.
			dlgProgress.Timeout = 30000;				// 30 seconds
			dlgProgress.StatusTick += new  EventHandler(this.onDlgStatusTick);
			dlgProgress.ShowDialog(this);
			dlgProgress.Dispose();
		}
		
		void onDlgStatusTick ( object sender, EventArgs e )
		{
			// Close the progress dialog once the service has reached the target status.
			if ( this._serviceControl.Status == this._targetStatus )
				((ModalProgressDialog) sender).CloseRequest = true;
		}

		private void _refreshTimer_Tick(object sender, System.EventArgs e)
		{
			// Get the current state and display it
			bool		bEnableCmds = false;

			// When not connected, the start and stop buttons keep their previous state; only the
			// two work buttons are disabled, because bEnableCmds stays false.
			if ( !this._serviceControl.Connected )
				this._lblServiceStatus.Text = "Service status: {unknown}";
			else
			{
				this._serviceControl.Refresh();
				ServiceControllerStatus status = this._serviceControl.Status;
				this._lblServiceStatus.Text = "Service status: " + status.ToString();
				
				if ( status == ServiceControllerStatus.Stopped )
				{
					this._cmdServiceStart.Enabled = true;
					this._cmdServiceStop.Enabled = false;
				}

				else if ( status == ServiceControllerStatus.Running )
				{
					this._cmdServiceStop.Enabled = true;
					this._cmdServiceStart.Enabled = false;
					// The work buttons are enabled only while the service is Running and the
					// configuration's MasterMode is true.
					bEnableCmds = DCAgentApp.Current.Config.MasterMode;
				}

				else
					this._cmdServiceStop.Enabled = this._cmdServiceStart.Enabled = false;
			}

			// For example, a status of StartPending disables start, stop and both work buttons.
			this._resetTeamState.Enabled = this._reallocWork.Enabled = bEnableCmds;
		}

		private void Ctrl_cfg_serviceControl_Load(object sender, System.EventArgs e)
		{
			// Bind help support
			Help.Default.BindContext(this, "svc_acct.html");
		}

		private void linkLabel2_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			//	Show help
			Help.Launch(this.FindForm(), "svc_acct.html");
		}

		private void _reallocWork_Click(object sender, System.EventArgs e)
		{
			// This only signals the event and does not wait for any response.
			this._workAllocTrigger.Set();
			MessageBox.Show("A new work assignment evaluation has been requested.");
			this.ParentForm.Close();
		}

		private void _resetTeamState_Click(object sender, System.EventArgs e)
		{
			DialogResult	result = MessageBox.Show("Are you sure you want to perform a global state reset?\r\n" + 
													 "This will cause all accumulated session and process state data to be discarded and\r\n" + 
													 "rebuilt for the entire team of AD agents.  Normally this is necessary only when a major\r\n" + 
													 "network reconfiguration has occurred.\r\n\r\n" + 
													 "This process takes approximately 3 minutes to purge old data, and may take several hours\r\n" + 
													 "to rebuild all data, depending on team configuration and network state.",
													 "Confirm Global State Reset",
													 MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
													 MessageBoxDefaultButton.Button2);
			if ( result == DialogResult.OK )
			{
				// Tell Remote_aid to do the setup for the team reset
				this.Cursor = Cursors.WaitCursor;
				string resultMsg = Remote_aid.Monitor_TeamStateReset();
				// Defer the local agent's global work allocation so the new state can be populated
				new DCA_Registry().GlobalWorkAllocSignal = DCA_Registry.GWA_Type.DEFER;
				this.Cursor = Cursors.Default;
				// A popup info msg to this effect.
				MessageBox.Show(resultMsg);
				this.ParentForm.Close();
			}
		}
	}
}
