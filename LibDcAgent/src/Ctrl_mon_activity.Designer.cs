namespace LibDcAgent
{
	partial class Ctrl_mon_activity
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ctrl_mon_activity));
			this._traceData = new System.Windows.Forms.ListView();
			this.timestamp = new System.Windows.Forms.ColumnHeader();
			this.appId = new System.Windows.Forms.ColumnHeader();
			this.level = new System.Windows.Forms.ColumnHeader();
			this.channel = new System.Windows.Forms.ColumnHeader();
			this.message = new System.Windows.Forms.ColumnHeader();
			this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this._autoScroll = new System.Windows.Forms.ToolStripMenuItem();
			this._statusPanel = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this._loadProgress = new System.Windows.Forms.ProgressBar();
			this._statusMsg = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
			this._viewAsSpreadsheet = new System.Windows.Forms.ToolStripButton();
			this._contextMenu.SuspendLayout();
			this._statusPanel.SuspendLayout();
			this.panel1.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// _traceData
			// 
			this._traceData.AllowColumnReorder = true;
			this._traceData.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.timestamp,
			this.appId,
			this.level,
			this.channel,
			this.message});
			this._traceData.ContextMenuStrip = this._contextMenu;
			this._traceData.Dock = System.Windows.Forms.DockStyle.Fill;
			this._traceData.FullRowSelect = true;
			this._traceData.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._traceData.Location = new System.Drawing.Point(0, 52);
			this._traceData.Name = "_traceData";
			this._traceData.Size = new System.Drawing.Size(881, 526);
			this._traceData.TabIndex = 3;
			this._traceData.UseCompatibleStateImageBehavior = false;
			this._traceData.View = System.Windows.Forms.View.Details;
			// 
			// timestamp
			// 
			this.timestamp.Text = "Time";
			// 
			// appId
			// 
			this.appId.Text = "Application";
			this.appId.Width = 80;
			// 
			// level
			// 
			this.level.Text = "Level";
			// 
			// channel
			// 
			this.channel.Text = "Channel";
			// 
			// message
			// 
			this.message.Text = "Message";
			this.message.Width = 1800;
			// 
			// _contextMenu
			// 
			this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._autoScroll});
			this._contextMenu.Name = "_contextMenu";
			this._contextMenu.ShowCheckMargin = true;
			this._contextMenu.Size = new System.Drawing.Size(159, 26);
			// 
			// _autoScroll
			// 
			this._autoScroll.Checked = true;
			this._autoScroll.CheckOnClick = true;
			this._autoScroll.CheckState = System.Windows.Forms.CheckState.Checked;
			this._autoScroll.Name = "_autoScroll";
			this._autoScroll.Size = new System.Drawing.Size(158, 22);
			this._autoScroll.Text = "&Auto-scroll";
			// 
			// _statusPanel
			// 
			this._statusPanel.Controls.Add(this.panel2);
			this._statusPanel.Controls.Add(this._loadProgress);
			this._statusPanel.Controls.Add(this._statusMsg);
			this._statusPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._statusPanel.Location = new System.Drawing.Point(0, 29);
			this._statusPanel.Name = "_statusPanel";
			this._statusPanel.Size = new System.Drawing.Size(881, 23);
			this._statusPanel.TabIndex = 6;
			// 
			// panel2
			// 
			this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel2.Location = new System.Drawing.Point(854, 0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(27, 23);
			this.panel2.TabIndex = 2;
			// 
			// _loadProgress
			// 
			this._loadProgress.Dock = System.Windows.Forms.DockStyle.Fill;
			this._loadProgress.Location = new System.Drawing.Point(84, 0);
			this._loadProgress.Name = "_loadProgress";
			this._loadProgress.Size = new System.Drawing.Size(797, 23);
			this._loadProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
			this._loadProgress.TabIndex = 1;
			// 
			// _statusMsg
			// 
			this._statusMsg.Dock = System.Windows.Forms.DockStyle.Left;
			this._statusMsg.Location = new System.Drawing.Point(0, 0);
			this._statusMsg.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
			this._statusMsg.Name = "_statusMsg";
			this._statusMsg.Size = new System.Drawing.Size(84, 23);
			this._statusMsg.TabIndex = 0;
			this._statusMsg.Text = "Loading data:";
			this._statusMsg.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.toolStrip1);
			this.panel1.Controls.Add(this._statusPanel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(881, 52);
			this.panel1.TabIndex = 8;
			// 
			// toolStrip1
			// 
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripButton1,
			this.toolStripButton2,
			this._viewAsSpreadsheet});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(881, 25);
			this.toolStrip1.TabIndex = 11;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(88, 22);
			this.toolStripButton1.Text = "&Configuration...";
			this.toolStripButton1.Click += new System.EventHandler(this._showConfig_LinkClicked);
			// 
			// toolStripButton2
			// 
			this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
			this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Black;
			this.toolStripButton2.Name = "toolStripButton2";
			this.toolStripButton2.Size = new System.Drawing.Size(86, 22);
			this.toolStripButton2.Text = "View as &text";
			this.toolStripButton2.Click += new System.EventHandler(this._showText_LinkClicked);
			// 
			// _viewAsSpreadsheet
			// 
			this._viewAsSpreadsheet.Image = ((System.Drawing.Image)(resources.GetObject("_viewAsSpreadsheet.Image")));
			this._viewAsSpreadsheet.ImageTransparentColor = System.Drawing.Color.Magenta;
			this._viewAsSpreadsheet.Name = "_viewAsSpreadsheet";
			this._viewAsSpreadsheet.Size = new System.Drawing.Size(126, 22);
			this._viewAsSpreadsheet.Text = "View as &spreadsheet";
			this._viewAsSpreadsheet.Click += new System.EventHandler(this._showSpreadsheet_LinkClicked);
			// 
			// Ctrl_mon_activity
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.Controls.Add(this._traceData);
			this.Controls.Add(this.panel1);
			this.Name = "Ctrl_mon_activity";
			this.Size = new System.Drawing.Size(881, 578);
			this.Load += new System.EventHandler(this.Ctrl_mon_activity_Load);
			this._contextMenu.ResumeLayout(false);
			this._statusPanel.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.ListView _traceData;
		private System.Windows.Forms.ColumnHeader appId;
		private System.Windows.Forms.ColumnHeader level;
		private System.Windows.Forms.ColumnHeader timestamp;
		private System.Windows.Forms.ColumnHeader channel;
		private System.Windows.Forms.ColumnHeader message;
		private System.Windows.Forms.Panel _statusPanel;
		private System.Windows.Forms.ProgressBar _loadProgress;
		private System.Windows.Forms.Label _statusMsg;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton toolStripButton1;
		private System.Windows.Forms.ToolStripButton toolStripButton2;
		private System.Windows.Forms.ToolStripButton _viewAsSpreadsheet;
		private System.Windows.Forms.ContextMenuStrip _contextMenu;
		private System.Windows.Forms.ToolStripMenuItem _autoScroll;
	}
}
