using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LibDcAgent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The control panel's pages (8e6user.exe) on a form under Xvfb, in a temp base folder with the
	/// User application current. Opening an export needs a program registered for the file type,
	/// which this host lacks: Process.Start then throws once the file is written.
	/// </summary>
	public class UserTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		DCAgentApp _app = new DCAgentApp();
		Form _form = new Form();
		Process _netscan;

		public UserTests()
		{
			_app.Initialize(TraceHelp.ApplicationID.User, null, null);
		}

		public void Dispose()
		{
			if (_netscan != null && !_netscan.HasExited) _netscan.Kill();
			_form.Dispose();
			_app.Shutdown();
			_base.Dispose();
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		string Today { get { return DateTime.Today.ToString("yyyy-MM-dd"); } }

		T Show<T>(T page) where T : Control
		{
			page.Dock = DockStyle.Fill;
			_form.Controls.Add(page);
			_form.Show();
			Application.DoEvents();
			return page;
		}

		static void WaitFor(Func<bool> cond)
		{
			for (int i = 0; i < 200 && !cond(); i++) { Application.DoEvents(); Thread.Sleep(50); }
			Assert.True(cond());
		}

		static T Find<T>(Control parent) where T : Control
		{
			foreach (Control c in parent.Controls)
			{
				T found = c as T ?? Find<T>(c);
				if (found != null) return found;
			}
			return null;
		}

		static ToolStripItem Button(Control page, string text)
		{
			foreach (ToolStripItem it in Find<ToolStrip>(page).Items)
				if (it.Text == text) return it;
			return null;
		}

		static void ClickExport(ToolStripItem button)
		{
			try { button.PerformClick(); } catch (Win32Exception) { }
		}

		static string Column(ListView lv, int col)
		{
			StringBuilder sb = new StringBuilder();
			foreach (ListViewItem it in lv.Items) sb.Append(it.SubItems[col].Text).Append(' ');
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Once a modal dialog of type T is shown, looks at it and closes it.
		/// </summary>
		static void CloseWhenShown<T>(Action<T> look) where T : Form
		{
			System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
			closer.Interval = 200;
			closer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
					if (f is T) { closer.Stop(); look((T)f); f.Close(); break; }
			};
			closer.Start();
		}

		void WriteTable(params string[] ipUser)
		{
			SessionTable t = new SessionTable();
			for (int i = 0; i < ipUser.Length; i += 2)
			{
				Session s = new Session();
				s.IpAddress = ipUser[i];
				s.WorkstationName = "WS" + i;
				s.SetLogin(@"EXAMPLE\" + ipUser[i + 1], Session.UpdateSourceType.EventLog);
				t.AddSession(s);
			}
			t.Write(F("spool/session_table.pend.txt"), Encoding.Unicode);
		}

		[Fact]
		public void SessionsPageListsSortsByIpFollowsTheTableAndShowsProperties()
		{
			WriteTable("10.0.0.10", "bob", "9.1.1.1", "carol", "10.0.0.9", "alice");
			ListView lv = Show(new Ctrl_mon_sessions()).SessionListView;
			Assert.Equal(3, lv.Items.Count);

			typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lv, new object[] { new ColumnClickEventArgs(1) });
			Assert.Equal("9.1.1.1 10.0.0.9 10.0.0.10", Column(lv, 1));

			Thread.Sleep(20);
			WriteTable("10.0.0.10", "bob", "9.1.1.1", "carol", "10.0.0.9", "alice", "10.0.0.11", "dave");
			WaitFor(() => lv.Items.Count == 4);
			Assert.Equal("dave", lv.Items[3].Text);

			string shown = null;
			CloseWhenShown<Dlg_session_properties>(delegate (Dlg_session_properties f) { shown = Column(Find<ListView>(f), 1); });
			lv.Items[3].Selected = true;
			Button(lv.Parent, "&Properties").PerformClick();
			Assert.Contains("dave EXAMPLE WS6 10.0.0.11 True", shown);

			Assert.True(new SessionTableReportGenerator().WriteDelimitedTable(new SessionTableMonitor().Current, F("log/table.xls")));
			string[] lines = File.ReadAllLines(F("log/table.xls"), Encoding.Unicode);
			Assert.Equal(5, lines.Length);
			Assert.StartsWith("10.0.0.11\tWS6\tEXAMPLE\tdave\t", lines[2]);
		}

		[Fact]
		public void ActivityPageMergesTraceFilesInTimeOrderFollowsThemAndExports()
		{
			TraceHelp collector = new TraceHelp(), netscan = new TraceHelp();
			collector.Initialize(TraceHelp.ApplicationID.Collector, null, false);
			netscan.Initialize(TraceHelp.ApplicationID.NetScan, null, false);
			// past 100 records the page's first load steps its progress bar
			for (int i = 0; i < 150; i++)
				netscan.Write(TraceHelp.Channel.Probe, TraceHelp.NORMAL, "zero");
			Thread.Sleep(20);
			collector.Write(TraceHelp.Channel.Collector, TraceHelp.NORMAL, "one");
			Thread.Sleep(20);
			netscan.Write(TraceHelp.Channel.Probe, TraceHelp.ERROR, "two");
			Thread.Sleep(20);
			collector.Write(TraceHelp.Channel.Collector, TraceHelp.NORMAL, "three");

			ListView lv = Find<ListView>(Show(new Ctrl_mon_activity()));
			WaitFor(() => lv.Items.Count == 153);
			Assert.EndsWith("zero one two three", Column(lv, 4));
			Assert.EndsWith("NetScan Collector NetScan Collector", Column(lv, 1));

			netscan.Write(TraceHelp.Channel.Probe, TraceHelp.NORMAL, "four");
			WaitFor(() => lv.Items.Count == 154);
			collector.Close();
			netscan.Close();

			ClickExport(Button(lv.Parent, "View as &text"));
			string[] lines = File.ReadAllLines(F("log/DCAgent-Composite-" + Environment.MachineName + "-" + Today + ".txt"), Encoding.Unicode);
			Assert.Equal(155, lines.Length);
			Assert.EndsWith("\tNetScan\tInfo\tProbe\tfour\t", lines[154]);
		}

		[Fact]
		public void UserHistoryPageListsTodaysRecordsFollowsTheFileAndExportsTextAndCsv()
		{
			// a record cut short is skipped, and those before it are not listed again
			File.WriteAllLines(F("spool/user_history_" + Today + ".txt"), new string[] {
				SessionFormatter.FormatHI("10.0.0.10", DateTime.UtcNow, "WS10", true, @"EXAMPLE\alice"),
				SessionFormatter.FormatHI("9.1.1.1", DateTime.UtcNow, "WS09", false, @"EXAMPLE\bob"), "@!HI.1.5\t10.0.0.11" }, Encoding.Unicode);
			Ctrl_mon_userhistory page = Show(new Ctrl_mon_userhistory());
			ListView lv = Find<ListView>(page);
			Assert.Equal(@"EXAMPLE\alice EXAMPLE\bob", Column(lv, 3));
			Assert.Equal(1, lv.Items[0].ImageIndex);

			ClickExport(Button(page, "View as &text"));
			ToolStripItem xls = Button(page, "View as &spreadsheet");
			xls.Enabled = true;	// as when a spreadsheet program is registered
			ClickExport(xls);
			foreach (string ext in new string[] { "txt", "csv" })
			{
				string[] lines = File.ReadAllLines(F("log/UserHistory-" + Today + "." + ext), Encoding.Unicode);
				Assert.Equal("IP\tTime\tWorkstation\tUser\t", lines[0]);
				Assert.StartsWith("9.1.1.1\t", lines[2]);
			}

			File.AppendAllText(F("spool/user_history_" + Today + ".txt"), SessionFormatter.FormatHI("10.0.0.12", DateTime.UtcNow, "WS12", true, @"EXAMPLE\dave") + "\r\n", Encoding.Unicode);
			WaitFor(() => lv.Items.Count == 3);
			Assert.Equal(@"EXAMPLE\alice EXAMPLE\bob EXAMPLE\dave", Column(lv, 3));

			// the settings dialog, closed on another page than Service Control, leaves that page's
			// service status polling stopped
			Label status = null;
			CloseWhenShown<ConfigDlg>(delegate (ConfigDlg dlg) {
				ToolStrip links = (ToolStrip)dlg.Controls.Find("_toolStrip", true)[0];
				links.Items["_linkServiceControl"].PerformClick();
				status = (Label)dlg.Controls.Find("_lblServiceStatus", true)[0];
				links.Items["_linkDomains"].PerformClick();
			});
			Button(page, "&Configuration...").PerformClick();
			status.Text = "";
			DateTime until = DateTime.Now.AddSeconds(2);
			WaitFor(() => DateTime.Now > until);
			Assert.Equal("", status.Text);
		}

		AdhocProbeDialog Probe(string ip)
		{
			AdhocProbeDialog dlg = new AdhocProbeDialog();
			Session s = new Session();
			s.IpAddress = ip;
			dlg.TestItem = s;
			dlg.Show();
			return dlg;
		}

		static string ProbeOnce(AdhocProbeDialog dlg)
		{
			TextBox text = Find<TextBox>(dlg);
			text.Clear();
			foreach (Control c in dlg.Controls)
				if (c.Text == "&Nwksta probe") ((Button)c).PerformClick();
			WaitFor(() => text.Text.Contains("Probe completed") || text.Text.Contains("Error:"));
			return text.Text;
		}

		[Fact]
		public void ProbeDialogShowsTheCodesErrorWithoutNetScanAndRepliesFromIt()
		{
			AdhocProbeDialog dlg = Probe("127.0.0.3");
			string text = ProbeOnce(dlg);
			Assert.Contains("Unable to open probe service pipe (is the service running?)", text);
			Assert.Contains("Error: Unable to open probe service", text);
			dlg.Close();

			File.WriteAllText(F("netapi32.dat"), "host\t127.0.0.3\tWS03\nuser\tWS03\tEXAMPLE\tbob\n");
			ProcessStartInfo psi = new ProcessStartInfo("mono", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin/8e6netscan.exe")));
			psi.WorkingDirectory = _base.Path;
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["NETAPI32_DATA"] = F("netapi32.dat");
			_netscan = Process.Start(psi);

			dlg = Probe("127.0.0.3");
			for (int i = 0; i < 20 && !(text = ProbeOnce(dlg)).Contains("Probe completed"); i++)
				Thread.Sleep(500);
			Assert.Contains("Probe completed, result=200", text);
			Assert.Contains("\tEXAMPLE\tbob\t", text);
			Assert.Equal("bob", dlg.TestItem.Username);
			dlg.Close();

			Directory.CreateDirectory(F("spool/events"));
			File.WriteAllText(F("spool/events/8e6trm_NetScan"), "");
			Assert.True(_netscan.WaitForExit(20000));

			// a pipe server that leaves lines to its own handler answers at once
			Thread server = new Thread(new PlainPipeServer().Run);
			server.IsBackground = true;
			server.Start();
			dlg = Probe("127.0.0.3");
			Assert.Contains("Probe completed, result=400", ProbeOnce(dlg));
			dlg.Close();
			server.Abort();
		}

		class PlainPipeServer : PipeTextServer
		{
			public PlainPipeServer() : base("8e6probeService") { }
			// parks the server once its client has gone, to be aborted
			protected override void OnClientDisconnect() { Thread.Sleep(Timeout.Infinite); }
		}
	}
}
