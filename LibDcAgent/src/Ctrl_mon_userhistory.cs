/*
 * A user control that shows one day's user session history in a list view, fed by a
 * SessionHistoryLoader whose RecordAdded event adds each record as a row. On load it reads today's
 * file, then a three-second timer reloads it so new records are appended. Picking another date
 * clears the list, points the loader at that day's path and loads it once. A shared counter keeps
 * the tick and date handlers from reloading while another load or picker change is running. Two
 * toolbar buttons export the visible list to a file named for the selected day and open it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Collections;

namespace LibDcAgent
{
	public class Ctrl_mon_userhistory : System.Windows.Forms.UserControl {

    private UserHistoryListView     _userHistory;
		private System.Windows.Forms.DateTimePicker _chooseDate;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.ToolStrip toolStrip1;
    private System.Windows.Forms.ToolStripButton toolStripButton1;
    private System.Windows.Forms.ToolStripButton toolStripButton2;
    private System.Windows.Forms.ToolStripButton _viewAsSpreadsheet;



    protected override void Dispose( bool disposing )
    {
      if( disposing ) {
	if (components != null) {
	  components.Dispose();
	}
	// The timer is created in a field initializer and never added to components, so it needs its
	// own Dispose here.
	_tick.Dispose();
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
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Ctrl_mon_userhistory));
      this._chooseDate = new System.Windows.Forms.DateTimePicker();
      this.panel1 = new System.Windows.Forms.Panel();
      this.toolStrip1 = new System.Windows.Forms.ToolStrip();
      this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
      this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
      this._viewAsSpreadsheet = new System.Windows.Forms.ToolStripButton();
      this.panel2 = new System.Windows.Forms.Panel();
      this._userHistory = new LibDcAgent.UserHistoryListView();
      this.panel1.SuspendLayout();
      this.toolStrip1.SuspendLayout();
      this.panel2.SuspendLayout();
      this.SuspendLayout();
      // 
      // _chooseDate
      // 
      this._chooseDate.Format = System.Windows.Forms.DateTimePickerFormat.Short;
      this._chooseDate.Location = new System.Drawing.Point(14, 4);
      this._chooseDate.Name = "_chooseDate";
      this._chooseDate.ShowUpDown = true;
      this._chooseDate.Size = new System.Drawing.Size(98, 20);
      this._chooseDate.TabIndex = 1;
      this._chooseDate.ValueChanged += new System.EventHandler(this.OnDateChanged);
      // 
      // panel1
      // 
      this.panel1.Controls.Add(this.toolStrip1);
      this.panel1.Controls.Add(this.panel2);
      this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
      this.panel1.Location = new System.Drawing.Point(0, 0);
      this.panel1.Margin = new System.Windows.Forms.Padding(0);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(834, 30);
      this.panel1.TabIndex = 4;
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
      this.toolStrip1.Size = new System.Drawing.Size(698, 25);
      this.toolStrip1.TabIndex = 12;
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
      this.toolStripButton1.Click += new System.EventHandler(this._showConfig_click);
      // 
      // toolStripButton2
      // 
      this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
      this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Black;
      this.toolStripButton2.Name = "toolStripButton2";
      this.toolStripButton2.Size = new System.Drawing.Size(86, 22);
      this.toolStripButton2.Text = "View as &text";
      this.toolStripButton2.Click += new System.EventHandler(this._viewText_LinkClicked);
      // 
      // _viewAsSpreadsheet
      // 
      this._viewAsSpreadsheet.Image = ((System.Drawing.Image)(resources.GetObject("_viewAsSpreadsheet.Image")));
      this._viewAsSpreadsheet.ImageTransparentColor = System.Drawing.Color.Magenta;
      this._viewAsSpreadsheet.Name = "_viewAsSpreadsheet";
      this._viewAsSpreadsheet.Size = new System.Drawing.Size(126, 22);
      this._viewAsSpreadsheet.Text = "View as &spreadsheet";
      this._viewAsSpreadsheet.Click += new System.EventHandler(this._viewSpreadsheet_LinkClicked);
      // 
      // panel2
      // 
      this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
      this.panel2.Controls.Add(this._chooseDate);
      this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
      this.panel2.Location = new System.Drawing.Point(698, 0);
      this.panel2.Name = "panel2";
      this.panel2.Size = new System.Drawing.Size(136, 30);
      this.panel2.TabIndex = 5;
      // 
      // _userHistory
      // 
      this._userHistory.Dock = System.Windows.Forms.DockStyle.Fill;
      this._userHistory.FullRowSelect = true;
      this._userHistory.Location = new System.Drawing.Point(0, 30);
      this._userHistory.Name = "_userHistory";
      this._userHistory.Size = new System.Drawing.Size(834, 562);
      this._userHistory.TabIndex = 0;
      this._userHistory.UseCompatibleStateImageBehavior = false;
      this._userHistory.View = System.Windows.Forms.View.Details;
      // 
      // Ctrl_mon_userhistory
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this._userHistory);
      this.Controls.Add(this.panel1);
      this.Name = "Ctrl_mon_userhistory";
      this.Size = new System.Drawing.Size(834, 592);
      this.Load += new System.EventHandler(this.Ctrl_mon_userhistory_Load);
      this.panel1.ResumeLayout(false);
      this.panel1.PerformLayout();
      this.toolStrip1.ResumeLayout(false);
      this.toolStrip1.PerformLayout();
      this.panel2.ResumeLayout(false);
      this.ResumeLayout(false);

    }
		#endregion

    private System.ComponentModel.IContainer components = null;

    private ListViewColumnSorter      _sorter;
    /// <summary>
    /// One loader serves every day; switching days means setting Path before calling Load again.
    /// </summary>
    private SessionHistoryLoader      _historyLoader = new SessionHistoryLoader();
    private System.Windows.Forms.Timer  _tick = new System.Windows.Forms.Timer();
    private DateTime                  _xtoday = DateTime.Today;
    private bool                      _historyMode = false;

    private string                      _exportTextPathMask;
    private string                      _exportXlsPathMask;

    public Ctrl_mon_userhistory()
		{
			InitializeComponent();
      this._sorter = new ListViewColumnSorter();
      this._sorter.ListView = this._userHistory;
      this._userHistory.ListViewItemSorter = this._sorter;
      
      // Checked once at construction, so a handler registered later does not enable the button
      // until the control is recreated.
      this._viewAsSpreadsheet.Enabled = DCA_Registry.IsXlsHandlerRegistered;
    }

    /// <summary>
    /// A counter rather than a flag, so nested suppression still holds until every increment has
    /// been matched by a decrement.
    /// </summary>
    private int _suppressEventHandlers = 0;
    private void Ctrl_mon_userhistory_Load(object sender, System.EventArgs e)
    {

      // In the designer no file is read and no timer is started.
      if (this.DesignMode)
	return;

      // Keeps the date picker and the timer from reloading while the initial load and the picker
      // range setup are in progress.
      this._suppressEventHandlers++;

      // start loading todays history
      this._historyLoader.Path = SessionHistoryLog.GetPathForDate( DateTime.Today );
      // Subscribed once; later Path changes reuse this subscription, so every Load adds rows to
      // the same list.
      this._historyLoader.RecordAdded += new SessionHistoryLoader.AddRecordHandler( this._userHistory.AddRecord );

      // sort order has no practical effect on load; kill the sorting temporarily to speed just a bit.
      IComparer savedSorter = this._userHistory.ListViewItemSorter;
      this._userHistory.ListViewItemSorter = null;
      this._historyLoader.Load();

      // now enable the sorting again.
      this._userHistory.ListViewItemSorter = savedSorter;

      // {0} is filled with the selected date as year-month-day, so each day gets its own export
      // file.
      this._exportTextPathMask = DCAgentApp.Current.Config.LogDir + "\\UserHistory-{0}.txt";
      this._exportXlsPathMask = DCAgentApp.Current.Config.LogDir + "\\UserHistory-{0}.csv";

      // Changing MaxDate or MinDate can raise ValueChanged; that call is ignored while suppression
      // is active.
      this._chooseDate.MaxDate = DateTime.Today;
      this._chooseDate.MinDate = new DateTime( 2006, 1, 1 );
      this._xtoday = DateTime.Today;
      
      // set up a timer for incremental updates
      this._tick.Interval = 3000;
      this._tick.Tick += new EventHandler(this.onTick);
      // The timer starts only after the paths and picker range are set, but the suppression
      // counter is still raised, so a tick cannot reload before this method finishes.
      this._tick.Start();
      this._suppressEventHandlers--;
    }

    private void onTick(object sender, EventArgs e)
    {
      // Incremental refresh runs only while today is shown; a past day is loaded once in full.
      if (this._historyMode || this._suppressEventHandlers > 0)
	return;

      this._suppressEventHandlers++;
      // After midnight the loader switches to the new day's file, and the picker and the list
      // move on to that day.
      if (this._xtoday != DateTime.Today) {
	this._xtoday = DateTime.Today;
	this._chooseDate.MaxDate = DateTime.Today;
	this._chooseDate.Value = DateTime.Today;
	// The list is cleared before the path changes because the loader appends to whatever rows are
	// already present.
	this._userHistory.Items.Clear();
	this._historyLoader.Path = SessionHistoryLog.GetPathForDate( _xtoday );
      }
      this._historyLoader.Load();
      this._suppressEventHandlers--;
    }
    
    private void OnDateChanged(object sender, System.EventArgs e)
    {
      if (this._suppressEventHandlers > 0)
	return;

      // Picking today's date turns incremental ticking back on; the list is cleared because the
      // loader only appends records.
      this._historyMode = this._chooseDate.Value.Date != DateTime.Now.Date;
      this._userHistory.Items.Clear();
      this._historyLoader.Path = SessionHistoryLog.GetPathForDate( this._chooseDate.Value.Date );

      // sort order has no practical effect on load; kill the sorting temporarily to speed just a bit.
      IComparer savedSorter = this._userHistory.ListViewItemSorter;
      this._userHistory.ListViewItemSorter = null;
      this._historyLoader.Load();
      this._userHistory.ListViewItemSorter = savedSorter;
    }

    private void _viewText_LinkClicked(object sender, System.EventArgs e)
    {
      // The export file is named after the selected day, so exporting the same day again writes to
      // the same file.
      string textPath = String.Format(this._exportTextPathMask, 
				      this._chooseDate.Value.Date.ToString("yyyy-MM-dd"));

      ListViewReportGenerator rptGen = new ListViewReportGenerator();

      // Both export buttons write the same delimited content in UTF-16; only the file extension
      // differs.
      rptGen.WriteDelimitedFile(textPath, this._userHistory, System.Text.Encoding.Unicode);
      // Starting a file path opens it with the program registered for its extension.
      Process.Start(textPath);
    }

    private void _viewSpreadsheet_LinkClicked(object sender, System.EventArgs e)
    {
      string xlsPath = String.Format(this._exportXlsPathMask, 
				     this._chooseDate.Value.Date.ToString("yyyy-MM-dd"));

      ListViewReportGenerator rptGen = new ListViewReportGenerator();

      // The .csv extension is what hands this file to the spreadsheet handler checked in the
      // constructor.
      rptGen.WriteDelimitedFile(xlsPath, this._userHistory, System.Text.Encoding.Unicode);
      Process.Start(xlsPath);

    }

    private void _showConfig_click(object sender, System.EventArgs e)
    {
      ConfigDlg dlg = new ConfigDlg();
      dlg.ShowDialog( this );
      // ShowDialog does not dispose the form when it closes, so it is disposed here after the
      // modal call returns.
      dlg.Dispose();
    }



	}
}
