using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

namespace LibDcAgent
{
	public partial class Ctrl_mon_sessions : UserControl
	{
		enum ColumnId
		{
			User = 0,
			IPAddr = 1,
			Workstation = 2,
			LoginTime = 3,
			Error = 4,
			Domain = 5,
			VerifyTime = 6
		}
		enum ImageId
		{
			UserNormal = 0,
			UserErr = 1,
			Computer = 2
		}

		/// <summary>
		/// Dictionary mapping IP address to list view items.  IP address is stored in N.NNN.NNN.NNN 
		/// form.
		/// </summary>
		SortedDictionary<string,ListViewItem> _listIndex = new SortedDictionary<string,ListViewItem>();

		ColumnHeader loginTime;
		ColumnHeader lastErrorCode;
		ColumnHeader lastVerify;
		ListViewColumnSorter _sessionSorter;
		SessionTableMonitor _monitor;
		ImageList _imageList = new ImageList();
		MachineOptionList _machineOptions;

		public Ctrl_mon_sessions()
		{
			InitializeComponent();

			_sessionSorter = new ListViewColumnSorter();
			_sessionSorter.ListView = _sessionList;
			_viewAsSpreadsheet.Enabled = DCA_Registry.IsXlsHandlerRegistered;
		}

		ListViewItem findRecord(string ipAddr)
		{
			if (_listIndex.ContainsKey(ipAddr))
				return _listIndex[ipAddr];
			return null;
		}

		private void Ctrl_mon_sessions_Load(object sender, EventArgs e)
		{
			if (!DesignMode)
			{
				_imageList.Images.Add(LibDcAgentRes.user16x);
				_imageList.Images.Add(LibDcAgentRes.userErr16x);
				_imageList.Images.Add(LibDcAgentRes.server16x);
				_sessionList.SmallImageList = _imageList;

				_monitor = new SessionTableMonitor();
				_monitor.TableLoaded += OnTableReload;

				if (DCAgentApp.Current != null)
				{
					_machineOptions = DCAgentApp.Current.Config.MachineOptions;
					OnTableReload(null, null);
				}
			}
		}

		/// <summary>
		/// Updates the session list view whenever a new copy of the
		/// session table becomes available.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>

		void OnTableReload(object sender, EventArgs e)
		{
			SessionTable tbl = _monitor.Current;
			int original = _sessionList.Items.Count;
			int diff;
			int i;

			// start by reloading any entries from the session table
			// that are already in the list indicating new/updated data.
			diff = loadTableRows(tbl, original == 0);

			// next, verify that this isn't a new, larger table, so we have the
			// same number of rows are the table.
			diff = original + diff - tbl.Count;

			// now, go through each row of the list and query the table to
			// see if those entries are present in the table--if not, then
			// they should be removed.
			for (i = 0;  diff > 0 && i < _sessionList.Items.Count;  i++)
			{
				Session ses = (Session)_sessionList.Items[i].Tag;
				if (tbl.FindBy_IPAddress(ses.IpAddress) == null)
				{
					_listIndex.Remove(ses.IpAddress);
					_sessionList.Items.RemoveAt(i--);
					diff--;
				}
			}
		}

		//
		// atomically updates all rows of table.  returns number of new
		// rows, to help facilitate the deletion of stale rows.
		//
		private int loadTableRows(SessionTable tbl, bool initialLoad)
		{
			int newCount = (initialLoad ? tbl.Count : 0);

			// there is no reason to sort a bunch of rows as we load them--
			// so disable sorting while we load them.
			_sessionList.ListViewItemSorter = null;

			foreach (KeyValuePair<string,Session> kvp in tbl)
			{
				if (initialLoad)
				{
					// this is the first update of the data--the list is empty,
					// so just start adding rows to the bottom of the list
					loadTableRow(kvp.Value);
				}
				else
				{
					// check to see if there is already a row for this session
					ListViewItem li = findRecord(kvp.Key);
					if (li != null)
					{
						// yes, a row already exists, so just update it inline.
						// this will not result in flickering, as only the updated
						// cells will be redrawn.
						updateTableRow(li, kvp.Value);
					}
					else
					{
						// no, this new item.  add it as a new row.
						newCount++;
						loadTableRow(kvp.Value);
					}
				}
			}
			return newCount;
		}

		/// <summary>
		/// Updates all cells in a table row.
		/// </summary>
		/// <param name="it"></param>
		/// <param name="ses"></param>

		private void updateTableRow(ListViewItem it, Session ses)
		{
			Session currValue = (Session)it.Tag;

			// this check sort of defeats the purpose of the Value comparer
			// in the first place, but whatever--
			if (((IEquatable<Session>)ses).Equals(currValue))
				return;

			selectRowIcon(ses, it);

			it.Text = ses.Username;

			// note that we store the numeric value of the IP address in the
			// tag object, where it can be used for sorting purposes.
			it.SubItems[(int)ColumnId.IPAddr].Text = ses.IpAddress;

			it.SubItems[(int)ColumnId.Workstation].Text = ses.WorkstationName;

			string s = formatTime(ses.LoginTime);
			it.SubItems[(int)ColumnId.LoginTime].Text = s;
			it.SubItems[(int)ColumnId.LoginTime].Tag = ses.LoginTime;

			it.SubItems[(int)ColumnId.Error].Text = ses.LastErrorCode;
			it.SubItems[(int)ColumnId.Domain].Text = ses.Domain;

			s = formatTime(ses.LastStatusVerify);
			it.SubItems[(int)ColumnId.VerifyTime].Text = s;
			it.SubItems[(int)ColumnId.VerifyTime].Tag = ses.LastStatusVerify;

			// save the new session object to the tag
			it.Tag = ses;
		}

		string formatTime(DateTime dt)
		{
			return dt.ToLocalTime().ToString("MM/dd HH:mm");
		}

		/// <summary>
		/// Loads a new table row into the list view.
		/// </summary>
		/// <param name="ses"></param>

		private void loadTableRow(Session ses)
		{
			// don't add table options for machines that are scan disabled
			if (_machineOptions.IsScanDisabled(ses.WorkstationName))
				return;

			ListViewItem it = new ListViewItem(ses.Username);

			selectRowIcon(ses, it);

			// store the numeric IP in the Tag property
			ListViewItem.ListViewSubItem lvsi = it.SubItems.Add(ses.IpAddress);
			lvsi.Tag = IP_Help.IPV4_ToUint32(ses.IpAddress);
			it.SubItems.Add(ses.WorkstationName);

			string s = formatTime(ses.LoginTime);
			lvsi = it.SubItems.Add(s);
			lvsi.Tag = ses.LoginTime;
			it.SubItems.Add(ses.LastErrorCode);
			it.SubItems.Add(ses.Domain);

			s = formatTime(ses.LastStatusVerify);
			lvsi = it.SubItems.Add(s);
			lvsi.Tag = ses.LastStatusVerify;

			// store the session object pointer in the tag
			it.Tag = ses;

			_listIndex[ses.IpAddress] = it;
			_sessionList.Items.Add(it);
		}

		private static void selectRowIcon(Session ses, ListViewItem it)
		{

			if (ses.Username == null || ses.Username == "")
			{
				it.ImageIndex = (int)ImageId.Computer;
			}
			else if (ses.LastErrorCode == null || ses.LastErrorCode == "")
			{
				it.ImageIndex = (int)ImageId.UserNormal;
			}
			else
			{
				it.ImageIndex = (int)ImageId.UserErr;
			}
		}
		/// <summary>
		/// Opens a dialog w/ more details about a session.
		/// </summary>

		private void _cmdProperties_Click(object sender, EventArgs e)
		{
			if (_sessionList.SelectedItems.Count > 0)
			{
				// if the user didn't select one, then ignore keystroke
				ListViewItem li = _sessionList.SelectedItems[0];

				// retrieve the session object from the context information embedded
				// in the list view items--we can just as easily show the dialog
				// with a copy of what is in the table.
				Session ses = (Session)li.Tag;
				Dlg_session_properties dlg = new Dlg_session_properties(ses);
				dlg.ShowDialog(this);
				dlg.Dispose();
			}
		}

		/// <summary>
		/// Called when the user clicks the link to open the session table
		/// in Microsoft Excel.  This method will generate a read-only
		/// spreadsheet will fill with an equivalent copy of the current
		/// session table and open it in Microsoft Excel.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>

		private void _showSpreadsheet_LinkClicked(object sender, EventArgs e)
		{
			Cursor curs = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			try
			{
				launchSpreadsheet(_monitor.Current);
			}
			catch (Exception ex)
			{
				TraceHelp.Default.Write(TraceHelp.Channel.Ui, TraceHelp.TraceLevel.Info,
						"launchSpreadsheet\tException: {0}", ex.ToString());
			}

			Cursor.Current = curs;
		}

		private void launchSpreadsheet(SessionTable table)
		{
			try
			{
				SessionTableReportGenerator rg = new SessionTableReportGenerator();
				string filename = string.Format(
						"{0}\\..\\log\\Session-Table-{1}-{2}.xls", 
						AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), 
						Environment.MachineName,
						DateTime.Today.ToString("yyyy-MM-dd"));

				if (rg.WriteDelimitedTable(table, filename))
				{
					Process.Start(filename);
				}
			}
			catch (Exception ex)
			{
				TraceHelp.Default.Write(TraceHelp.Channel.Ui, TraceHelp.TraceLevel.Info,
							"launchSpreadsheet\tException\t{0}", ex.ToString());
				MessageBox.Show("Error launching spreadsheet: " + ex.ToString(), 
						"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void _probeNow_Click(object sender, EventArgs e)
		{
			if (_sessionList.SelectedItems.Count < 1)
				return;
			
			AdhocProbeDialog dlg = new AdhocProbeDialog();

			dlg.TestItem = (Session)_sessionList.SelectedItems[0].Tag;

			dlg.ShowDialog(this);
			dlg.Dispose();
		}

		public ListView SessionListView
		{
			get
			{
				return _sessionList;
			}
		}

		private void showConfig_click(object sender, EventArgs e)
		{
			ConfigDlg d = new ConfigDlg();

			d.ShowDialog(this);
			d.Dispose();
		}
	}
}
