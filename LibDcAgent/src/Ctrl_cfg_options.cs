using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Settings page for the scan options: how far back the logscan reads the Security logs
	/// (LogscanConfig) and how the netscan probes workstations (NetscanConfig).
	/// </summary>
	public class Ctrl_cfg_options : System.Windows.Forms.UserControl, IConfigGroup
	{
		bool _loading = false;
		bool _changed = false;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.NumericUpDown _scanbackHours;
		private System.Windows.Forms.CheckBox _wmiProbes;
		private System.Windows.Forms.CheckBox _nwkstaProbes;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown _probeInterval;
		private System.Windows.Forms.CheckBox _autoLogoff;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox _sweHosts;
		private System.ComponentModel.IContainer components = null;

		public event EventHandler Dirty;
		public event ConfigEdit.EditorSig Editor;

		public Ctrl_cfg_options()
		{
			// This call is required by the Windows Forms Designer.
			InitializeComponent();

			RevertChanges();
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
			this.label1 = new System.Windows.Forms.Label();
			this._scanbackHours = new System.Windows.Forms.NumericUpDown();
			this._wmiProbes = new System.Windows.Forms.CheckBox();
			this._nwkstaProbes = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this._probeInterval = new System.Windows.Forms.NumericUpDown();
			this._autoLogoff = new System.Windows.Forms.CheckBox();
			this.label3 = new System.Windows.Forms.Label();
			this._sweHosts = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this._scanbackHours)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._probeInterval)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(53, 33);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(240, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Read the security logs back this many &hours:";
			// 
			// _scanbackHours
			// 
			this._scanbackHours.Location = new System.Drawing.Point(330, 30);
			this._scanbackHours.Maximum = new decimal(new int[] { 2147483647, 0, 0, 0 });
			this._scanbackHours.Name = "_scanbackHours";
			this._scanbackHours.Size = new System.Drawing.Size(80, 20);
			this._scanbackHours.TabIndex = 1;
			this._scanbackHours.ValueChanged += new System.EventHandler(this.onChange);
			// 
			// _wmiProbes
			// 
			this._wmiProbes.AutoSize = true;
			this._wmiProbes.Location = new System.Drawing.Point(53, 70);
			this._wmiProbes.Name = "_wmiProbes";
			this._wmiProbes.Size = new System.Drawing.Size(250, 17);
			this._wmiProbes.TabIndex = 2;
			this._wmiProbes.Text = "Probe workstations with &WMI";
			this._wmiProbes.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// _nwkstaProbes
			// 
			this._nwkstaProbes.AutoSize = true;
			this._nwkstaProbes.Location = new System.Drawing.Point(53, 95);
			this._nwkstaProbes.Name = "_nwkstaProbes";
			this._nwkstaProbes.Size = new System.Drawing.Size(250, 17);
			this._nwkstaProbes.TabIndex = 3;
			this._nwkstaProbes.Text = "Probe workstations with &NetWkstaUserEnum";
			this._nwkstaProbes.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(53, 125);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(240, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = "Probe a workstation at most every &minutes:";
			// 
			// _probeInterval
			// 
			this._probeInterval.Location = new System.Drawing.Point(330, 122);
			this._probeInterval.Maximum = new decimal(new int[] { 2147483647, 0, 0, 0 });
			this._probeInterval.Minimum = new decimal(new int[] { NetscanConfig.PROBE_INTERVAL_MINIMUM_LIMIT, 0, 0, 0 });
			this._probeInterval.Name = "_probeInterval";
			this._probeInterval.Size = new System.Drawing.Size(80, 20);
			this._probeInterval.TabIndex = 5;
			this._probeInterval.ValueChanged += new System.EventHandler(this.onChange);
			// 
			// _autoLogoff
			// 
			this._autoLogoff.AutoSize = true;
			this._autoLogoff.Location = new System.Drawing.Point(53, 155);
			this._autoLogoff.Name = "_autoLogoff";
			this._autoLogoff.Size = new System.Drawing.Size(300, 17);
			this._autoLogoff.TabIndex = 6;
			this._autoLogoff.Text = "&Log off the users of workstations that no longer answer";
			this._autoLogoff.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(53, 190);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(300, 13);
			this.label3.TabIndex = 7;
			this.label3.Text = "&Switch hosts whose SMB sessions are listed (separate by spaces):";
			// 
			// _sweHosts
			// 
			this._sweHosts.Location = new System.Drawing.Point(53, 210);
			this._sweHosts.Name = "_sweHosts";
			this._sweHosts.Size = new System.Drawing.Size(357, 20);
			this._sweHosts.TabIndex = 8;
			this._sweHosts.TextChanged += new System.EventHandler(this.onChange);
			// 
			// Ctrl_cfg_options
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.label1);
			this.Controls.Add(this._scanbackHours);
			this.Controls.Add(this._wmiProbes);
			this.Controls.Add(this._nwkstaProbes);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._probeInterval);
			this.Controls.Add(this._autoLogoff);
			this.Controls.Add(this.label3);
			this.Controls.Add(this._sweHosts);
			this.Name = "Ctrl_cfg_options";
			this.Size = new System.Drawing.Size(550, 440);
			this.Text = "Options";
			((System.ComponentModel.ISupportInitialize)(this._scanbackHours)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._probeInterval)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void onChange(object sender, EventArgs e)
		{
			if (_loading)
				return;
			_changed = true;
			if (Dirty != null)
				Dirty(this, null);
		}

		public bool ValidateData(out string errors)
		{
			errors = null;
			return true;
		}

		public bool SaveChanges()
		{
			if (_changed)
			{
				DCAgentApp.Current.Config.LogscanConfiguration.ScanbackHours = (int)_scanbackHours.Value;
				NetscanConfig netscan = DCAgentApp.Current.Config.NetscanConfiguration;
				netscan.EnableWmiProbes = _wmiProbes.Checked;
				netscan.EnableNwkstaProbes = _nwkstaProbes.Checked;
				netscan.MinProbeIntervalMinutes = (int)_probeInterval.Value;
				netscan.AutoLogoffDeadMachines = _autoLogoff.Checked;
				netscan.SweHosts = _sweHosts.Text.Trim();
			}
			_changed = false;
			return true;
		}

		public void RevertChanges()
		{
			_loading = true;
			_scanbackHours.Value = DCAgentApp.Current.Config.LogscanConfiguration.ScanbackHours;
			NetscanConfig netscan = DCAgentApp.Current.Config.NetscanConfiguration;
			_wmiProbes.Checked = netscan.EnableWmiProbes;
			_nwkstaProbes.Checked = netscan.EnableNwkstaProbes;
			_probeInterval.Value = netscan.MinProbeIntervalMinutes;
			_autoLogoff.Checked = netscan.AutoLogoffDeadMachines;
			_sweHosts.Text = netscan.SweHosts;
			_loading = false;
			_changed = false;
		}

		public bool RequiresServiceRestart
		{
			get { return _changed; }
		}
	}
}
