using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Settings page for the alarm mail (NotificationConfig): whether it is sent, the SMTP server
	/// and port, the sender and the recipient.
	/// </summary>
	public class Ctrl_cfg_notifications : System.Windows.Forms.UserControl, IConfigGroup
	{
		bool _loading = false;
		bool _changed = false;
		private System.Windows.Forms.CheckBox _enabled;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox _server;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.NumericUpDown _port;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox _sender;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox _recipient;
		private System.ComponentModel.IContainer components = null;

		public event EventHandler Dirty;
		public event ConfigEdit.EditorSig Editor;

		public Ctrl_cfg_notifications()
		{
			// This call is required by the Windows Forms Designer.
			InitializeComponent();

			RevertChanges();
		}

		NotificationConfig notifications
		{
			get { return DCAgentApp.Current.Config.NotificationConfiguration; }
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
			this._server = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this._port = new System.Windows.Forms.NumericUpDown();
			this.label3 = new System.Windows.Forms.Label();
			this._sender = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this._recipient = new System.Windows.Forms.TextBox();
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
			this._enabled.Text = "&Send alarms by e-mail";
			this._enabled.CheckedChanged += new System.EventHandler(this.onChange);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(53, 66);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(70, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "SMTP ser&ver:";
			// 
			// _server
			// 
			this._server.Location = new System.Drawing.Point(160, 63);
			this._server.Name = "_server";
			this._server.Size = new System.Drawing.Size(200, 20);
			this._server.TabIndex = 2;
			this._server.TextChanged += new System.EventHandler(this.onChange);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(53, 96);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(29, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "&Port:";
			// 
			// _port
			// 
			this._port.Location = new System.Drawing.Point(160, 93);
			this._port.Maximum = new decimal(new int[] { 32767, 0, 0, 0 });
			this._port.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this._port.Name = "_port";
			this._port.Size = new System.Drawing.Size(80, 20);
			this._port.TabIndex = 4;
			this._port.Value = new decimal(new int[] { 25, 0, 0, 0 });
			this._port.ValueChanged += new System.EventHandler(this.onChange);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(53, 126);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(44, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "Se&nder:";
			// 
			// _sender
			// 
			this._sender.Location = new System.Drawing.Point(160, 123);
			this._sender.Name = "_sender";
			this._sender.Size = new System.Drawing.Size(200, 20);
			this._sender.TabIndex = 6;
			this._sender.TextChanged += new System.EventHandler(this.onChange);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(53, 156);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(55, 13);
			this.label4.TabIndex = 7;
			this.label4.Text = "&Recipient:";
			// 
			// _recipient
			// 
			this._recipient.Location = new System.Drawing.Point(160, 153);
			this._recipient.Name = "_recipient";
			this._recipient.Size = new System.Drawing.Size(200, 20);
			this._recipient.TabIndex = 8;
			this._recipient.TextChanged += new System.EventHandler(this.onChange);
			// 
			// Ctrl_cfg_notifications
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._enabled);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._server);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._port);
			this.Controls.Add(this.label3);
			this.Controls.Add(this._sender);
			this.Controls.Add(this.label4);
			this.Controls.Add(this._recipient);
			this.Name = "Ctrl_cfg_notifications";
			this.Size = new System.Drawing.Size(550, 440);
			this.Text = "Notifications";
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
			// The mail can only go out with a server and both addresses.
			if (_enabled.Checked && (_server.Text.Trim().Length == 0 || _sender.Text.Trim().Length == 0 || _recipient.Text.Trim().Length == 0))
			{
				errors = "Please enter the SMTP server, the sender and the recipient of the alarm mail.";
				return false;
			}
			return true;
		}

		public bool SaveChanges()
		{
			if (_changed)
			{
				notifications.Enabled = _enabled.Checked;
				notifications.ServerAddress = _server.Text.Trim();
				notifications.Port = (int)_port.Value;
				notifications.SenderAddress = _sender.Text.Trim();
				notifications.Recipient = _recipient.Text.Trim();
			}
			_changed = false;
			return true;
		}

		public void RevertChanges()
		{
			_loading = true;
			_enabled.Checked = notifications.Enabled;
			_server.Text = notifications.ServerAddress;
			_port.Value = notifications.Port;
			_sender.Text = notifications.SenderAddress;
			_recipient.Text = notifications.Recipient;
			_loading = false;
			_changed = false;
		}

		public bool RequiresServiceRestart
		{
			get { return _changed; }
		}
	}
}
