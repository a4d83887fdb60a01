using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Settings page for the appliance the session table is sent to: its name, address, port,
	/// pass phrase and whether sending to it is enabled (the team's first ApplianceConfig).
	/// </summary>
	public class Ctrl_cfg_appliance : System.Windows.Forms.UserControl, IConfigGroup
	{
		TeamConfig _config;
		bool _loading = false;
		bool _changed = false;
		private System.Windows.Forms.CheckBox _enabled;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox _name;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox _address;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown _port;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox _passphrase;
		private System.ComponentModel.IContainer components = null;

		public event EventHandler Dirty;
		public event ConfigEdit.EditorSig Editor;

		public Ctrl_cfg_appliance()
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

		ApplianceConfig appliance
		{
			get { return _config.AppliancesConfig.Appliances[0]; }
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
			this._enabled = new System.Windows.Forms.CheckBox();
			this.label1 = new System.Windows.Forms.Label();
			this._name = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this._address = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this._port = new System.Windows.Forms.NumericUpDown();
			this.label4 = new System.Windows.Forms.Label();
			this._passphrase = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this._port)).BeginInit();
			this.SuspendLayout();
			// 
			// _enabled
			// 
			this._enabled.AutoSize = true;
			this._enabled.Location = new System.Drawing.Point(53, 30);
			this._enabled.Name = "_enabled";
			this._enabled.Size = new System.Drawing.Size(250, 17);
			this._enabled.TabIndex = 0;
			this._enabled.Text = "&Send the session table to this appliance";
			this._enabled.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(53, 66);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "&Name:";
			// 
			// _name
			// 
			this._name.Location = new System.Drawing.Point(160, 63);
			this._name.Name = "_name";
			this._name.Size = new System.Drawing.Size(200, 20);
			this._name.TabIndex = 2;
			this._name.TextChanged += new System.EventHandler(this.onChange);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(53, 96);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "&Address:";
			// 
			// _address
			// 
			this._address.Location = new System.Drawing.Point(160, 93);
			this._address.Name = "_address";
			this._address.Size = new System.Drawing.Size(200, 20);
			this._address.TabIndex = 4;
			this._address.TextChanged += new System.EventHandler(this.onChange);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(53, 126);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(29, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "&Port:";
			// 
			// _port
			// 
			this._port.Location = new System.Drawing.Point(160, 123);
			this._port.Maximum = new decimal(new int[] { 32767, 0, 0, 0 });
			this._port.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this._port.Name = "_port";
			this._port.Size = new System.Drawing.Size(80, 20);
			this._port.TabIndex = 6;
			this._port.Value = new decimal(new int[] { 26267, 0, 0, 0 });
			this._port.ValueChanged += new System.EventHandler(this.onChange);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(53, 156);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(70, 13);
			this.label4.TabIndex = 7;
			this.label4.Text = "Pass p&hrase:";
			// 
			// _passphrase
			// 
			this._passphrase.Location = new System.Drawing.Point(160, 153);
			this._passphrase.Name = "_passphrase";
			this._passphrase.PasswordChar = '*';
			this._passphrase.Size = new System.Drawing.Size(200, 20);
			this._passphrase.TabIndex = 8;
			this._passphrase.TextChanged += new System.EventHandler(this.onChange);
			// 
			// Ctrl_cfg_appliance
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._enabled);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._name);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._address);
			this.Controls.Add(this.label3);
			this.Controls.Add(this._port);
			this.Controls.Add(this.label4);
			this.Controls.Add(this._passphrase);
			this.Name = "Ctrl_cfg_appliance";
			this.Size = new System.Drawing.Size(550, 440);
			this.Text = "Appliance";
			((System.ComponentModel.ISupportInitialize)(this._port)).EndInit();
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
			// The name also keys the pass phrase in the registry.
			if (_name.Text.Trim().Length == 0)
			{
				errors = "Please enter a name for the appliance.";
				return false;
			}
			if (_address.Text.Trim().Length == 0)
			{
				errors = "Please enter the address of the appliance.";
				return false;
			}
			return true;
		}

		public bool SaveChanges()
		{
			if (_changed)
			{
				appliance.Enabled = _enabled.Checked;
				appliance.Name = _name.Text.Trim();
				appliance.Address = _address.Text.Trim();
				appliance.Port = (int)_port.Value;
				appliance.PassphrasePlaintext = _passphrase.Text;
			}
			_changed = false;
			return true;
		}

		public void RevertChanges()
		{
			_loading = true;
			_enabled.Checked = appliance.Enabled;
			_name.Text = appliance.Name;
			_address.Text = appliance.Address;
			_port.Value = appliance.Port;
			_passphrase.Text = appliance.PassphrasePlaintext;
			_loading = false;
			_changed = false;
		}

		public bool RequiresServiceRestart
		{
			get { return _changed; }
		}
	}
}
