using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LibDcAgent;

namespace ConfigWiz
{
	/// <summary>
	/// First page: the service account set-up instructions from the help folder.
	/// </summary>
	class AccountSetupPage : UserControl
	{
		public AccountSetupPage()
		{
			Text = "Service account set-up";
			Controls.Add(new AccountSetupInstructionsViewer());
		}
	}

	/// <summary>
	/// The service account and its password, put into Program.StateCache for the commit. Unless
	/// the service account is left as it is, the password must be typed twice and pass a logon
	/// test.
	/// </summary>
	class AccountPasswordPage : UserControl, IValidatable
	{
		internal TextBox Account = new TextBox();
		internal TextBox Password = new TextBox();
		internal TextBox Confirm = new TextBox();
		internal CheckBox NoChanges = new CheckBox();
		internal Label Error = new Label();

		public AccountPasswordPage()
		{
			Text = "Service account logon";
			Label intro = new Label();
			intro.Text = "The agent service runs as this domain account (DOMAIN\\user or user@domain), a member of the dcagent_services group.";
			intro.SetBounds(13, 13, 480, 36);
			addRow("Account:", Account, 60);
			addRow("Password:", Password, 92);
			addRow("Confirm password:", Confirm, 124);
			Password.UseSystemPasswordChar = Confirm.UseSystemPasswordChar = true;
			NoChanges.Text = "Keep the service's current logon account and password";
			NoChanges.SetBounds(13, 160, 480, 22);
			Error.ForeColor = Color.Red;
			Error.SetBounds(13, 192, 480, 60);
			Controls.AddRange(new Control[] { intro, NoChanges, Error });
			Account.Text = Environment.UserDomainName + "\\" + TeamConfig.ServiceAccountName;
		}

		void addRow(string label, TextBox box, int y)
		{
			Label l = new Label();
			l.Text = label;
			l.SetBounds(13, y + 3, 130, 20);
			box.SetBounds(150, y, 300, 22);
			Controls.Add(l);
			Controls.Add(box);
		}

		public bool Validate()
		{
			Error.Text = "";
			string account = Account.Text.Trim();
			if (account.Split('\\').Length != 2 && account.Split('@').Length != 2)
			{
				Error.Text = "Enter the account as DOMAIN\\user or user@domain.";
				return false;
			}
			if (!NoChanges.Checked)
			{
				if (Password.Text != Confirm.Text)
				{
					Error.Text = "The passwords do not match.";
					return false;
				}
				string[] words = account.Contains("\\") ? account.Split('\\') : new string[] { account.Split('@')[1], account.Split('@')[0] };
				try
				{
					using (new Impersonator(words[1], words[0], Password.Text, Impersonator.LogonType.LOGON32_LOGON_NETWORK))
					{
					}
				}
				catch (Win32Exception ex)
				{
					Error.Text = ex.Message + ": the logon of " + account + " was refused. Please recheck the account name and password.";
					return false;
				}
			}
			Program.StateCache["ServiceAccountName"] = account;
			Program.StateCache["ServiceAccountPassword"] = Password.Text;
			Program.StateCache["ServiceAccountNoChanges"] = NoChanges.Checked;
			return true;
		}
	}

	/// <summary>
	/// Hosts a control-panel settings page (role, appliance) on Program.WorkingConfig; Next
	/// validates and saves it into the working configuration.
	/// </summary>
	class ConfigGroupPage : UserControl, IValidatable
	{
		internal UserControl Group;
		Label _error = new Label();

		public ConfigGroupPage(UserControl group)
		{
			Group = group;
			Text = group.Text;
			group.Dock = DockStyle.Fill;
			_error.ForeColor = Color.Red;
			_error.Dock = DockStyle.Bottom;
			_error.Height = 40;
			Controls.Add(group);
			Controls.Add(_error);
		}

		public bool Validate()
		{
			IConfigGroup group = (IConfigGroup)Group;
			string msg;
			if (!group.ValidateData(out msg))
			{
				_error.Text = msg;
				return false;
			}
			_error.Text = "";
			return group.SaveChanges();
		}
	}

	/// <summary>
	/// Applying the configuration: the commit's progress, one line a message, and its error.
	/// </summary>
	class ReadyToStartPage : UserControl
	{
		internal ListBox Progress = new ListBox();
		internal Label Status = new Label();
		string _lastError;

		public ReadyToStartPage()
		{
			Text = "Ready to apply the configuration";
			Status.Text = "Apply sets up the service account, grants it access to the agent's folder, registry key and service, and saves the configuration (unless the previous one is kept).";
			Status.SetBounds(13, 8, 484, 48);
			Progress.SetBounds(13, 60, 484, 300);
			Progress.HorizontalScrollbar = true;
			Controls.Add(Status);
			Controls.Add(Progress);
		}

		internal void Clear()
		{
			Progress.Items.Clear();
			_lastError = null;
			Status.ForeColor = ForeColor;
			Status.Text = "Applying the configuration...";
		}

		internal void AddProgress(TraceHelp.TraceLevel level, string message)
		{
			if (level == TraceHelp.TraceLevel.Error)
				_lastError = message;
			Progress.Items.Add((level == TraceHelp.TraceLevel.Error ? "ERROR  " : level == TraceHelp.TraceLevel.Warning ? "WARNING  " : "") + message);
			Progress.TopIndex = Progress.Items.Count - 1;
			Progress.Update();
			TraceHelp.Default.Write(TraceHelp.Channel.General, level, message);
		}

		internal void ShowError()
		{
			Status.ForeColor = Color.Red;
			Status.Text = "The configuration could not be applied: " + _lastError;
		}
	}

	/// <summary>
	/// The outcome, with the commit's messages; Finish starts the control panel.
	/// </summary>
	class FinishedPage : UserControl
	{
		internal Label Result = new Label();
		internal ListBox Messages = new ListBox();

		public FinishedPage()
		{
			Text = "Finished";
			Result.SetBounds(13, 8, 484, 64);
			Messages.SetBounds(13, 76, 484, 284);
			Messages.HorizontalScrollbar = true;
			Controls.Add(Result);
			Controls.Add(Messages);
		}

		internal void ShowResult(bool manualSetupRequired, bool serviceStarted, ListBox.ObjectCollection messages)
		{
			if (manualSetupRequired)
				Result.Text = "The configuration is applied, but some steps below must be done by hand before the 8e6dcagent service is started.";
			else if (serviceStarted)
				Result.Text = "The configuration is applied and the 8e6dcagent service is running.";
			else
				Result.Text = "The configuration is applied.";
			Result.Text += " Finish opens the control panel.";
			Messages.Items.Clear();
			foreach (object line in messages)
				Messages.Items.Add(line);
		}
	}
}
