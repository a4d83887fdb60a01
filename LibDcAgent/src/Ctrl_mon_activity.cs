using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using C5;

namespace LibDcAgent
{
	/// <summary>
	/// Contains the common UI control for monitoring trace messages from evleto-filter's TraceHelp class
	/// </summary>
	public partial class Ctrl_mon_activity : UserControl
	{
		// Helper to do the actual record loading
		TraceLoader _loader;

		// Flags we use in timer processing
		bool _refreshReenter = false;

		// Set once on the first refresh to initialize some data
		bool _firstRefresh = true;

		// How many records we display at one time - note we have one of these forms per filter!
		int _maxRecords = 5000;

		// Drives the periodic refresh of the display
		System.Windows.Forms.Timer _refreshTimer = new System.Windows.Forms.Timer();

		/// <summary>
		/// Construct and run InitializeComponent()
		/// </summary>
		public Ctrl_mon_activity()
		{
			InitializeComponent();
			components.Add(_refreshTimer);

			if (!this.DesignMode) // in design mode, don't do querying etc.
			{
				// The loader exists only outside design mode. The Load and Tick handlers use it
				// without a null check.
				_loader = new TraceLoader();

				// Without a registered handler for .xls files, the spreadsheet button stays
				// disabled.
				_viewAsSpreadsheet.Enabled = DCA_Registry.IsXlsHandlerRegistered;
			}
		}

		/// <summary>
		/// Runs when the control loads - loads the trace data and starts the refresh timer.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Ctrl_mon_activity_Load(object sender, EventArgs e)
		{
			// The loader cap matches the display cap, so one load never brings in more than the
			// list keeps.
			_loader.MaxRecords = _maxRecords;
			_loader.Load();

			// The Windows Forms timer ticks on the UI thread once per second, so handlers can
			// touch controls directly.
			_refreshTimer.Interval = 1000;
			_refreshTimer.Tick += new EventHandler(_refreshTimer_Tick);
			_refreshTimer.Start();
		}

		/// <summary>
		/// Decide whether to show the load progress indicator
		/// </summary>
		void progressStart()
		{
			// Setup the progress control - show it only for data sets of more than 100 items
			if (_loader.TraceData.Count > 100)
			{
				_loadProgress.Visible = true;
				_statusMsg.Text = "Loading data:";

				_loadProgress.Minimum = 1;
				// One step is taken per 100 records. For example, 2500 records give Maximum 25. At
				// 100 records or fewer, the bar is hidden and this is skipped.
				_loadProgress.Maximum = _loader.TraceData.Count / 100;
				_loadProgress.Step = 1;

				_traceData.Cursor = Cursors.WaitCursor;
			}
			else
			{
				_loadProgress.Visible = false;
				_statusMsg.Text = "Ready:";
			}
		}

		/// <summary>
		/// End the progress indications
		/// </summary>
		void progressEnd()
		{
			_loadProgress.Visible = false;
			_statusMsg.Text = string.Format("Loaded {0} activity log records for today.", _loader.TraceData.Count);
			_statusMsg.Width = 500;
			_traceData.Cursor = Cursors.Default;
		}

		/// <summary>
		/// This timer writes the records to the output window's list.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        void _refreshTimer_Tick(object sender, EventArgs e)
		{
			// rebuildTraceData calls Application.DoEvents, which can dispatch another Tick while
			// the first is still running. This flag drops that nested tick.
			if (_refreshReenter || this.DesignMode)
				return;
			_refreshReenter = true;

			if (_firstRefresh)
			{
				// Show our progress
				progressStart();

				_firstRefresh = false;
				rebuildTraceData();

				// Restore the cursor
				progressEnd();
			}
			else if (_autoScroll.Checked)
			{
				// Each tick clears the loader's list first. Only records from a Load that returns
				// true are appended to the display, which keeps its earlier rows.
				_loader.TraceData.Clear();
				if (_loader.Load())
				{
					foreach (TraceRecord r in _loader.TraceData)
						addRecord(r);

					// Enforce the autoscroll if enabled
					doAutoScroll();
				}
			}

			_refreshReenter = false;
		}

		/// <summary>
		/// Implement autoscroll if enabled
		/// </summary>
		void doAutoScroll()
		{
			if (_autoScroll.Checked)
				if (_traceData.Items.Count > 0)
					_traceData.EnsureVisible(_traceData.Items.Count - 1);
		}

		/// <summary>
		/// Populates the output window list with trace channel data - this is a one-time shot used for initializing the window
		/// </summary>
		void rebuildTraceData()
		{
			// Make sure we maintain the mouse in wait mode while showing progress
			Cursor oldCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
			Application.DoEvents();

			_traceData.Items.Clear();
			_traceData.BeginUpdate();

			int repaint_count = 0;

			foreach(TraceRecord r in _loader.TraceData)
			{
				// Add the record to the display
				addRecord(r);

				// Record increments the progress bar every 100 records
				if ((++repaint_count) >= 100)
				{
					_loadProgress.PerformStep();
					repaint_count = 0;
				}
			}

			_traceData.EndUpdate();

			// Activate the autoscroll if enabled
			doAutoScroll();

			// Restore the mouse's pointer
			Cursor.Current = oldCursor;
		}

		/// <summary>
		/// Adds an individual record to the control's display
		/// </summary>
		/// <param name="r"></param>
		private void addRecord(TraceRecord r)
		{
			// Columns: timestamp, AppID, Level, Channel, Msg
			ListViewItem item = _traceData.Items.Add(r.Timestamp.ToString("HH:mm:ss"));
			item.SubItems.Add(r.AppID.ToString());
			item.SubItems.Add(r.Level.ToString());
			item.SubItems.Add(r.Channel);
			item.SubItems.Add(r.Message);

			// Add a link to the record that we can fetch later.
			item.Tag = r;

			// Set the foreground color for errors and the background for marker traces
			if (r.Level == TraceHelp.TraceLevel.Error)
			{
				// Error coloring wins. A "###" marker line gets the gray background only when it
				// is not an error.
				item.ForeColor = Color.Red;
			}
			else if (r.Message.StartsWith("###"))
			{
				item.BackColor = Color.Gray;
			}

			// If we are above the max record limit, start trimming them off in order to make room
			// for new records at the end of the show list.
			while (_traceData.Items.Count > _maxRecords)
			{
				_traceData.Items.RemoveAt(0);
			}
		}

		/// <summary>
		/// Shows the displayed records in the registered spreadsheet handler
		/// </summary>
		private void _showSpreadsheet_LinkClicked(object sender, EventArgs e)
		{
			ExportLaunch("xls");
		}

		/// <summary>
		/// Writes the displayed records to a file in the log directory and launches it using the
		/// handler registered for the given extension. The file is a copy, so changes will not affect
		/// the agent logs...
		/// </summary>
		/// <param name="fileExtension"></param>
		private void ExportLaunch(string fileExtension)
		{
			// Set the wait cursor during this bit of report generation
			Cursor oldCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			ListViewReportGenerator rg = new ListViewReportGenerator();

			// The name uses the machine name and today's date in yyyy-MM-dd form. A second export
			// of the same type on the same day overwrites the earlier file.
			string tempPath = string.Format("{0}\\DCAgent-Composite-{1}-{2}.{3}"
				, TraceHelp.GetLogDir()
				, System.Environment.MachineName
				, DateTime.Today.ToString("yyyy-MM-dd")
				, fileExtension);

			// The export is written from the rows currently in the list, so trimmed or
			// not-yet-loaded records are left out.
			rg.WriteDelimitedFile(tempPath, _traceData, System.Text.Encoding.Unicode);

			// Ask the OS to launch the shell with the registered handler
			System.Diagnostics.Process.Start(tempPath);

			Cursor.Current = oldCursor;
		}

		/// <summary>
		/// Toggles the autoscroll checkmark
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _autoScroll_CheckedChanged(object sender, EventArgs e)
		{
			doAutoScroll();
		}

		/// <summary>
		/// Shows the displayed records in the registered text handler
		/// </summary>
		private void _showText_LinkClicked(object sender, EventArgs e)
		{
			ExportLaunch("txt");
		}

		/// <summary>
		/// Shows the configuration dialog
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _showConfig_LinkClicked(object sender, EventArgs e)
		{
			// Turn off autoscrolling temporarily since it messes up the dialog
			bool ascroll = _autoScroll.Checked;
			// Auto-scroll is turned off while the modal dialog is open and restored afterwards to
			// its earlier state.
			_autoScroll.Checked = false;

			// Display the dialog
			ConfigDlg dlg = (new ConfigDlg());
			dlg.ShowDialog(this);
			dlg.Dispose();

			// Restore autoscroll
			_autoScroll.Checked = ascroll;
		}
	}
}
