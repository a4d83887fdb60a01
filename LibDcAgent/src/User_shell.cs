using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// The control panel's main window (8e6user.exe): one page each for the sessions, the activity
	/// log and the user history. Each page's "Configuration..." button opens the settings dialog.
	/// </summary>
	public class User_shell : Form
	{
		TabControl _pages;
		Ctrl_mon_sessions _sessions;
		Ctrl_mon_activity _activity;
		Ctrl_mon_userhistory _userHistory;

		public User_shell(string[] args)
		{
			InitializeComponent();
		}

		void InitializeComponent()
		{
			_pages = new TabControl();
			_sessions = new Ctrl_mon_sessions();
			_activity = new Ctrl_mon_activity();
			_userHistory = new Ctrl_mon_userhistory();
			SuspendLayout();

			_pages.Dock = DockStyle.Fill;
			_pages.Name = "_pages";
			addPage("Sessions", _sessions);
			addPage("Activity", _activity);
			addPage("User history", _userHistory);

			ClientSize = new Size(920, 660);
			Controls.Add(_pages);
			Name = "User_shell";
			Text = "Active Directory Agent";
			ResumeLayout(false);
		}

		void addPage(string title, Control page)
		{
			TabPage tab = new TabPage(title);
			page.Dock = DockStyle.Fill;
			tab.Controls.Add(page);
			_pages.TabPages.Add(tab);
		}
	}
}
