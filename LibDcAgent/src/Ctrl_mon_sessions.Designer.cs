namespace LibDcAgent
{
	partial class Ctrl_mon_sessions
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

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.ColumnHeader user;
			System.Windows.Forms.ColumnHeader ipAddress;
			System.Windows.Forms.ColumnHeader workstation;
			System.Windows.Forms.ColumnHeader domain;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ctrl_mon_sessions));
			this._sessionList = new System.Windows.Forms.ListView();
			this.loginTime = new System.Windows.Forms.ColumnHeader();
			this.lastErrorCode = new System.Windows.Forms.ColumnHeader();
			this.lastVerify = new System.Windows.Forms.ColumnHeader();
			this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.propertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.probeworkstationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.toolStrip1 = new System.Windows.Forms.ToolStrip();
			this.toolStripButton4 = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
			this._viewAsSpreadsheet = new System.Windows.Forms.ToolStripButton();
			user = new System.Windows.Forms.ColumnHeader();
			ipAddress = new System.Windows.Forms.ColumnHeader();
			workstation = new System.Windows.Forms.ColumnHeader();
			domain = new System.Windows.Forms.ColumnHeader();
			this._contextMenu.SuspendLayout();
			this.panel1.SuspendLayout();
			this.toolStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// user
			// 
			user.Text = "User";
			user.Width = 100;
			// 
			// ipAddress
			// 
			ipAddress.Tag = "SortAttribute=Tag";
			ipAddress.Text = "IP Address";
			ipAddress.Width = 100;
			// 
			// workstation
			// 
			workstation.Text = "Workstation";
			workstation.Width = 130;
			// 
			// domain
			// 
			domain.Text = "Domain";
			domain.Width = 80;
			// 
			// _sessionList
			// 
			this._sessionList.AllowColumnReorder = true;
			this._sessionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			user,
			ipAddress,
			workstation,
			this.loginTime,
			this.lastErrorCode,
			domain,
			this.lastVerify});
			this._sessionList.ContextMenuStrip = this._contextMenu;
			this._sessionList.Dock = System.Windows.Forms.DockStyle.Fill;
			this._sessionList.FullRowSelect = true;
			this._sessionList.Location = new System.Drawing.Point(0, 26);
			this._sessionList.MultiSelect = false;
			this._sessionList.Name = "_sessionList";
			this._sessionList.Size = new System.Drawing.Size(910, 592);
			this._sessionList.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this._sessionList.TabIndex = 0;
			this._sessionList.UseCompatibleStateImageBehavior = false;
			this._sessionList.View = System.Windows.Forms.View.Details;
			this._sessionList.DoubleClick += new System.EventHandler(this._cmdProperties_Click);
			// 
			// loginTime
			// 
			this.loginTime.Tag = "SortAttribute=Tag";
			this.loginTime.Text = "Login";
			this.loginTime.Width = 80;
			// 
			// lastErrorCode
			// 
			this.lastErrorCode.Text = "Error";
			this.lastErrorCode.Width = 40;
			// 
			// lastVerify
			// 
			this.lastVerify.Text = "Verified";
			this.lastVerify.Width = 80;
			// 
			// _contextMenu
			// 
			this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.propertiesToolStripMenuItem,
			this.probeworkstationToolStripMenuItem});
			this._contextMenu.Name = "_contextMenu";
			this._contextMenu.Size = new System.Drawing.Size(185, 48);
			// 
			// propertiesToolStripMenuItem
			// 
			this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
			this.propertiesToolStripMenuItem.Size = new System.Drawing.Size(184, 22);
			this.propertiesToolStripMenuItem.Text = "&Properties...";
			this.propertiesToolStripMenuItem.Click += new System.EventHandler(this._cmdProperties_Click);
			// 
			// probeworkstationToolStripMenuItem
			// 
			this.probeworkstationToolStripMenuItem.Name = "probeworkstationToolStripMenuItem";
			this.probeworkstationToolStripMenuItem.Size = new System.Drawing.Size(184, 22);
			this.probeworkstationToolStripMenuItem.Text = "Probe &workstation...";
			this.probeworkstationToolStripMenuItem.Click += new System.EventHandler(this._probeNow_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.toolStrip1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(910, 26);
			this.panel1.TabIndex = 8;
			// 
			// toolStrip1
			// 
			this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripButton4,
			this.toolStripButton1,
			this.toolStripButton2,
			this._viewAsSpreadsheet});
			this.toolStrip1.Location = new System.Drawing.Point(0, 0);
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size(910, 25);
			this.toolStrip1.TabIndex = 8;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// toolStripButton4
			// 
			this.toolStripButton4.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.toolStripButton4.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton4.Image")));
			this.toolStripButton4.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton4.Name = "toolStripButton4";
			this.toolStripButton4.Size = new System.Drawing.Size(88, 22);
			this.toolStripButton4.Text = "&Configuration...";
			this.toolStripButton4.Click += new System.EventHandler(this.showConfig_click);
			// 
			// toolStripButton1
			// 
			this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
			this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripButton1.Name = "toolStripButton1";
			this.toolStripButton1.Size = new System.Drawing.Size(76, 22);
			this.toolStripButton1.Text = "&Properties";
			this.toolStripButton1.Click += new System.EventHandler(this._cmdProperties_Click);
			// 
			// toolStripButton2
			// 
			this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
			this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.toolStripButton2.Name = "toolStripButton2";
			this.toolStripButton2.Size = new System.Drawing.Size(114, 22);
			this.toolStripButton2.Text = "P&robe workstation";
			this.toolStripButton2.Click += new System.EventHandler(this._probeNow_Click);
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
			// Ctrl_mon_sessions
			// 
			this.Controls.Add(this._sessionList);
			this.Controls.Add(this.panel1);
			this.Name = "Ctrl_mon_sessions";
			this.Size = new System.Drawing.Size(910, 618);
			this.Load += new System.EventHandler(this.Ctrl_mon_sessions_Load);
			this._contextMenu.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.toolStrip1.ResumeLayout(false);
			this.toolStrip1.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.ListView _sessionList;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.ContextMenuStrip _contextMenu;
		private System.Windows.Forms.ToolStripMenuItem propertiesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem probeworkstationToolStripMenuItem;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton toolStripButton1;
		private System.Windows.Forms.ToolStripButton toolStripButton2;
		private System.Windows.Forms.ToolStripButton _viewAsSpreadsheet;
		private System.Windows.Forms.ToolStripButton toolStripButton4;
	}
}
