using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Settings page for the agent's role: master of the team (this machine is the master server)
	/// or satellite of a named master server.
	/// </summary>
	public class Ctrl_cfg_mode : System.Windows.Forms.UserControl, IConfigGroup
	{
		public enum Mode { Master, Satellite }

		TeamConfig _config;
		bool _loading = false;
		bool _changed = false;
		private System.Windows.Forms.RadioButton _master;
		private System.Windows.Forms.RadioButton _satellite;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox _masterServer;
		private System.ComponentModel.IContainer components = null;

		public event EventHandler Dirty;
		public event ConfigEdit.EditorSig Editor;

		public Ctrl_cfg_mode()
		{
			// This call is required by the Windows Forms Designer.
			InitializeComponent();

			if (DCAgentApp.Current != null)
				Config = DCAgentApp.Current.Config;
		}

		/// <summary>
		/// The configuration edited; the control panel edits the application's, the set-up wizard
		/// hands in its own.
		/// </summary>
		public TeamConfig Config
		{
			get { return _config; }
			set { _config = value; RevertChanges(); }
		}

		public Mode Current
		{
			get { return _master.Checked ? Mode.Master : Mode.Satellite; }
			set
			{
				_master.Checked = (value == Mode.Master);
				_satellite.Checked = (value == Mode.Satellite);
			}
		}

		public string MasterServer
		{
			get { return _masterServer.Text.Trim(); }
			set { _masterServer.Text = value; }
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
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this._master = new System.Windows.Forms.RadioButton();
			this._satellite = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this._masterServer = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// _master
			// 
			this._master.AutoSize = true;
			this._master.Location = new System.Drawing.Point(53, 40);
			this._master.Name = "_master";
			this._master.Size = new System.Drawing.Size(300, 17);
			this._master.TabIndex = 0;
			this._master.Text = "&Master: this machine leads the team of AD agents";
			this._master.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// _satellite
			// 
			this._satellite.AutoSize = true;
			this._satellite.Location = new System.Drawing.Point(53, 70);
			this._satellite.Name = "_satellite";
			this._satellite.Size = new System.Drawing.Size(300, 17);
			this._satellite.TabIndex = 1;
			this._satellite.Text = "&Satellite: this machine takes its settings from the master";
			this._satellite.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(70, 103);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(80, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "Master server:";
			// 
			// _masterServer
			// 
			this._masterServer.Location = new System.Drawing.Point(160, 100);
			this._masterServer.Name = "_masterServer";
			this._masterServer.Size = new System.Drawing.Size(200, 20);
			this._masterServer.TabIndex = 3;
			this._masterServer.TextChanged += new System.EventHandler(this.onChange);
			// 
			// Ctrl_cfg_mode
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._master);
			this.Controls.Add(this._satellite);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._masterServer);
			this.Name = "Ctrl_cfg_mode";
			this.Size = new System.Drawing.Size(550, 440);
			this.Text = "Service Mode";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void onChange(object sender, EventArgs e)
		{
			// A master is its own master server; only a satellite names another one.
			_masterServer.Enabled = _satellite.Checked;
			if (_master.Checked)
				_masterServer.Text = Environment.MachineName;
			if (_loading)
				return;
			_changed = true;
			if (Dirty != null)
				Dirty(this, null);
		}

		public bool ValidateData(out string errors)
		{
			errors = null;
			if (Current == Mode.Satellite && MasterServer.Length == 0)
			{
				errors = "Please enter the name of the master server.";
				return false;
			}
			return true;
		}

		public bool SaveChanges()
		{
			if (_changed)
				_config.MasterServer = MasterServer;
			_changed = false;
			return true;
		}

		public void RevertChanges()
		{
			_loading = true;
			MasterServer = _config.MasterServer;
			Current = _config.MasterMode ? Mode.Master : Mode.Satellite;
			_loading = false;
			_changed = false;
		}

		public bool RequiresServiceRestart
		{
			get { return _changed; }
		}
	}
}
