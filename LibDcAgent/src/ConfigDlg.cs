using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// The settings dialog: a toolstrip of configuration groups, the GroupParent box that holds
	/// the selected group's page, and OK / Apply / Cancel; the pages and the saving belong to
	/// ConfigEdit.
	/// </summary>
	public class ConfigDlg : Form
	{
		ConfigEdit _editor = new ConfigEdit();
		private System.Windows.Forms.ToolStrip _toolStrip;
		private System.Windows.Forms.ToolStripButton _linkDomains;
		private System.Windows.Forms.ToolStripButton _linkServiceControl;
		private System.Windows.Forms.ToolStripButton _linkAppliance;
		private System.Windows.Forms.ToolStripButton _linkServiceMode;
		private System.Windows.Forms.ToolStripButton _linkOptions;
		private System.Windows.Forms.ToolStripButton _linkNotifications;
		private System.Windows.Forms.GroupBox _groupParent;
		private System.Windows.Forms.Button _ok;
		private System.Windows.Forms.Button _cancel;
		private System.Windows.Forms.Button _apply;
		private System.ComponentModel.IContainer components = null;

		public ConfigDlg()
		{
			InitializeComponent();

			_editor.GroupParent = _groupParent;
			// In the order of ConfigEdit's ConfigGroup
			_editor.Links = new ToolStripButton[] { _linkDomains, _linkServiceControl, _linkAppliance, _linkServiceMode, _linkOptions, _linkNotifications };
			_editor.DirtyChange += new EventHandler(_editor_DirtyChange);
			_editor.GroupChange += new EventHandler(_editor_GroupChange);
			_editor.Initialize(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this._toolStrip = new System.Windows.Forms.ToolStrip();
			this._linkDomains = new System.Windows.Forms.ToolStripButton();
			this._linkServiceControl = new System.Windows.Forms.ToolStripButton();
			this._linkAppliance = new System.Windows.Forms.ToolStripButton();
			this._linkServiceMode = new System.Windows.Forms.ToolStripButton();
			this._linkOptions = new System.Windows.Forms.ToolStripButton();
			this._linkNotifications = new System.Windows.Forms.ToolStripButton();
			this._groupParent = new System.Windows.Forms.GroupBox();
			this._ok = new System.Windows.Forms.Button();
			this._cancel = new System.Windows.Forms.Button();
			this._apply = new System.Windows.Forms.Button();
			this._toolStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// _toolStrip
			// 
			this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this._linkDomains,
				this._linkServiceControl,
				this._linkAppliance,
				this._linkServiceMode,
				this._linkOptions,
				this._linkNotifications});
			this._toolStrip.Location = new System.Drawing.Point(0, 0);
			this._toolStrip.Name = "_toolStrip";
			this._toolStrip.Size = new System.Drawing.Size(584, 25);
			this._toolStrip.TabIndex = 0;
			// 
			// _linkDomains
			// 
			this._linkDomains.Name = "_linkDomains";
			this._linkDomains.Text = "Domains";
			// 
			// _linkServiceControl
			// 
			this._linkServiceControl.Name = "_linkServiceControl";
			this._linkServiceControl.Text = "Service Control";
			// 
			// _linkAppliance
			// 
			this._linkAppliance.Name = "_linkAppliance";
			this._linkAppliance.Text = "Appliance";
			// 
			// _linkServiceMode
			// 
			this._linkServiceMode.Name = "_linkServiceMode";
			this._linkServiceMode.Text = "Service Mode";
			// 
			// _linkOptions
			// 
			this._linkOptions.Name = "_linkOptions";
			this._linkOptions.Text = "Options";
			// 
			// _linkNotifications
			// 
			this._linkNotifications.Name = "_linkNotifications";
			this._linkNotifications.Text = "Notifications";
			// 
			// _groupParent
			// 
			this._groupParent.Location = new System.Drawing.Point(12, 32);
			this._groupParent.Name = "_groupParent";
			this._groupParent.Size = new System.Drawing.Size(560, 460);
			this._groupParent.TabIndex = 1;
			this._groupParent.TabStop = false;
			// 
			// _ok
			// 
			this._ok.Location = new System.Drawing.Point(335, 502);
			this._ok.Name = "_ok";
			this._ok.Size = new System.Drawing.Size(75, 23);
			this._ok.TabIndex = 2;
			this._ok.Text = "OK";
			this._ok.UseVisualStyleBackColor = true;
			this._ok.Click += new System.EventHandler(this._ok_Click);
			// 
			// _cancel
			// 
			this._cancel.Location = new System.Drawing.Point(416, 502);
			this._cancel.Name = "_cancel";
			this._cancel.Size = new System.Drawing.Size(75, 23);
			this._cancel.TabIndex = 3;
			this._cancel.Text = "Cancel";
			this._cancel.UseVisualStyleBackColor = true;
			this._cancel.Click += new System.EventHandler(this._cancel_Click);
			// 
			// _apply
			// 
			this._apply.Enabled = false;
			this._apply.Location = new System.Drawing.Point(497, 502);
			this._apply.Name = "_apply";
			this._apply.Size = new System.Drawing.Size(75, 23);
			this._apply.TabIndex = 4;
			this._apply.Text = "&Apply";
			this._apply.UseVisualStyleBackColor = true;
			this._apply.Click += new System.EventHandler(this._apply_Click);
			// 
			// ConfigDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this._cancel;
			this.ClientSize = new System.Drawing.Size(584, 537);
			this.Controls.Add(this._toolStrip);
			this.Controls.Add(this._groupParent);
			this.Controls.Add(this._ok);
			this.Controls.Add(this._cancel);
			this.Controls.Add(this._apply);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "AD Agent Settings";
			this._toolStrip.ResumeLayout(false);
			this._toolStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void _editor_DirtyChange(object sender, EventArgs e)
		{
			_apply.Enabled = _editor.Dirty;
		}

		private void _editor_GroupChange(object sender, EventArgs e)
		{
			// A satellite takes its settings from the master, so only the service control page
			// can be changed there.
			_groupParent.Enabled = !_editor.IsCurrentPageReadonly;
		}

		private void _ok_Click(object sender, EventArgs e)
		{
			// A refused or failed apply leaves the editor dirty and the dialog open.
			_editor.ApplyChanges();
			if (!_editor.Dirty)
				Close();
		}

		private void _apply_Click(object sender, EventArgs e)
		{
			_editor.ApplyChanges();
		}

		private void _cancel_Click(object sender, EventArgs e)
		{
			_editor.CancelChanges();
			Close();
		}
	}
}
