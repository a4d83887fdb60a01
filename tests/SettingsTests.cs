using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LibDcAgent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The control panel's settings dialog (ConfigDlg) shown in this process on a temp base folder
	/// as 8e6user.exe has it: DCAgentApp.Current with bin\dcagent.config loaded (master = this
	/// machine, one satellite SAT1), the 8e6dcagent service installed in the service control
	/// manager stand-in. Message boxes are answered, and their texts kept, by a timer.
	/// </summary>
	public class SettingsTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		string _oldGwa = DCA_Registry.Read("GlobalWorkAllocSignal");
		System.Windows.Forms.Timer _answerer = new System.Windows.Forms.Timer();
		Queue<DialogResult> _answers = new Queue<DialogResult>();
		List<string> _messages = new List<string>();
		List<ConfigDlg> _dlgs = new List<ConfigDlg>();

		public SettingsTests()
		{
			string cfg = F("bin/dcagent.config");
			File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<slaves />", "<slaves><slave machineName=\"SAT1\" /></slaves>"));
			Directory.CreateDirectory(F("host"));
			File.WriteAllText(F("host/services.txt"), "8e6dcagent\tLocalSystem\n");
			Directory.CreateDirectory(F("spool/events"));
			_answerer.Interval = 100;
			_answerer.Tick += delegate {
				foreach (Form f in new ArrayList(Application.OpenForms))
					if (f.GetType().Name == "MessageBoxForm")
					{
						FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
						_messages.Add(text == null ? f.Text : (string)text.GetValue(f));
						f.DialogResult = _answers.Count > 0 ? _answers.Dequeue() : DialogResult.OK;
					}
			};
			_answerer.Start();
		}

		public void Dispose()
		{
			_answerer.Stop();
			// a disposed dialog disposes its pages, so the service control page's timer ends too
			foreach (ConfigDlg d in _dlgs)
				d.Dispose();
			if (File.Exists(F("spool/8e6dcagent.lock")))
				new DcAgentServiceControl().Stop();
			DCA_Registry.Write("GlobalWorkAllocSignal", _oldGwa);
			Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", null);
			_base.Dispose();
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		static string Read(string path)
		{
			try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { return ""; }
		}

		string Log(string app)
		{
			string[] logs = Directory.GetFiles(F("log"), app + "_*.log");
			return logs.Length == 0 ? "" : Read(logs[0]);
		}

		/// <summary>
		/// Runs the message loop until cond holds (or the time is up).
		/// </summary>
		static bool Pump(Func<bool> cond, int seconds)
		{
			for (int i = 0; i < seconds * 20 && !cond(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(50);
			}
			return cond();
		}

		/// <summary>
		/// As 8e6user.exe: the application with its configuration, and the settings dialog opened.
		/// </summary>
		ConfigDlg Open()
		{
			if (DCAgentApp.Current == null || DCAgentApp.Current.Config.BaseDir != _base.Path)
				new DCAgentApp().Initialize(TraceHelp.ApplicationID.User, null, null);
			DCAgentApp.Current.Config.Load();
			ConfigDlg dlg = new ConfigDlg();
			_dlgs.Add(dlg);
			dlg.Show();
			Application.DoEvents();
			return dlg;
		}

		static T Find<T>(Control root, string name) where T : Control
		{
			return (T)root.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Clicks the page's toolstrip button; the page shown in the group box.
		/// </summary>
		static Control Page(ConfigDlg dlg, string link)
		{
			Find<ToolStrip>(dlg, "_toolStrip").Items[link].PerformClick();
			return Find<GroupBox>(dlg, "_groupParent").Controls[0];
		}

		static TeamConfig Saved()
		{
			TeamConfig cfg = new TeamConfig();
			cfg.Load();
			return cfg;
		}

		[Fact]
		public void PagesShowTheConfigApplySavesOkClosesCancelReverts()
		{
			ConfigDlg dlg = Open();
			ListView domains = Find<ListView>(Page(dlg, "_linkDomains"), "_domains");
			Assert.Equal("EXAMPLE", domains.Items[0].Text);
			Assert.True(domains.Items[0].Checked);
			Assert.Equal("127.0.0.1", Find<TextBox>(Page(dlg, "_linkAppliance"), "_address").Text);
			Assert.True(Find<RadioButton>(Page(dlg, "_linkServiceMode"), "_master").Checked);
			Assert.Equal(72, Find<NumericUpDown>(Page(dlg, "_linkOptions"), "_scanbackHours").Value);
			TextBox recipient = Find<TextBox>(Page(dlg, "_linkNotifications"), "_recipient");
			Assert.Equal("admin@localhost", recipient.Text);
			Button apply = Find<Button>(dlg, "_apply");
			Assert.False(apply.Enabled);

			recipient.Text = "ops@localhost";
			Assert.True(apply.Enabled);
			_answers.Enqueue(DialogResult.No);	// no service restart now
			apply.PerformClick();
			Assert.False(apply.Enabled);
			Assert.Contains("must be restarted", _messages[0]);
			Assert.Equal(2, Saved().DataVersion);
			Assert.Equal("ops@localhost", Saved().NotificationConfiguration.Recipient);

			recipient.Text = "nobody@localhost";
			Find<Button>(dlg, "_cancel").PerformClick();
			Assert.True(dlg.IsDisposed);
			Assert.Equal("ops@localhost", recipient.Text);
			Assert.Equal(2, Saved().DataVersion);

			dlg = Open();
			Find<ListView>(Page(dlg, "_linkDomains"), "_domains").Items[0].Checked = false;
			_answers.Enqueue(DialogResult.No);
			Find<Button>(dlg, "_ok").PerformClick();
			Assert.True(dlg.IsDisposed);
			Assert.False(Saved().Domains[0].Enabled);
			Assert.Equal(3, Saved().DataVersion);
		}

		[Fact]
		public void EmptyApplianceAddressIsRefusedAndNothingIsSaved()
		{
			ConfigDlg dlg = Open();
			Find<TextBox>(Page(dlg, "_linkNotifications"), "_recipient").Text = "ops@localhost";
			Find<TextBox>(Page(dlg, "_linkAppliance"), "_address").Text = "";
			Page(dlg, "_linkDomains");

			Find<Button>(dlg, "_apply").PerformClick();
			Assert.Equal(new string[] { "Please enter the address of the appliance." }, _messages.ToArray());
			Assert.Equal("Appliance", Find<GroupBox>(dlg, "_groupParent").Text);
			Assert.True(Find<Button>(dlg, "_apply").Enabled);
			TeamConfig saved = Saved();
			Assert.Equal(1, saved.DataVersion);
			Assert.Equal("127.0.0.1", saved.AppliancesConfig.Appliances[0].Address);
			Assert.Equal("admin@localhost", saved.NotificationConfiguration.Recipient);
		}

		[Fact]
		public void MasterSendsItsNewConfigToTheSatellitesAndTheServicePageReachesMonitorAndCollector()
		{
			string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin");
			foreach (string f in Directory.GetFiles(built))
				if (Path.GetFileName(f) != "dcagent.config")
					File.Copy(f, F("bin/" + Path.GetFileName(f)));
			Directory.CreateDirectory(F("evlog/Application"));
			ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:spool/8e6dcagent.lock bin/8e6dcagent.exe -noscan -noxmit");
			psi.WorkingDirectory = _base.Path;
			psi.UseShellExecute = false;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + F("evlog");
			Process.Start(psi).WaitForExit();
			Assert.True(Pump(() => Log("Monitor").Contains("Admin queue ready") && Log("Collector").Contains("Work allocation report"), 90));
			string pid = Read(F("spool/8e6dcagent.lock")).Trim();
			Func<int> allocations = () => Log("Collector").Split(new string[] { "Work allocation report:\tSAT1" }, StringSplitOptions.None).Length;
			int before = allocations();

			// Apply, restart the service: the new Monitor runs the saved config and mails it to the satellite
			ConfigDlg dlg = Open();
			Find<CheckBox>(Page(dlg, "_linkOptions"), "_wmiProbes").Checked = true;
			_answers.Enqueue(DialogResult.Yes);
			Find<Button>(dlg, "_apply").PerformClick();
			Assert.NotEqual(pid, Read(F("spool/8e6dcagent.lock")).Trim());
			Assert.True(Pump(() => Log("Monitor").Contains("Loaded system configuration file v1.2"), 30));
			QMailMsg sent = null;
			Assert.True(Pump(delegate {
				foreach (string f in Directory.GetFiles(F("mbox/__outbound__"), "*.qmsg"))
				{
					QMailMsg m = new QMailMsg();
					if (m.Read(f) && m.Subject == "ReconfigAndRestart")
						sent = m;
				}
				return sent != null;
			}, 20));
			Assert.Equal("Monitor.Reconfig@SAT1", sent.TargetRecipient);
			Assert.Contains("dataVersion=\"2\"", sent.Body);
			Assert.Contains("<enable_wmi_probes>True</enable_wmi_probes>", sent.Body);
			dlg.Close();

			// Refresh work assignments: the collector allocates again (after the allocation the new
			// configuration's start made)
			Assert.True(Pump(() => allocations() > before, 60));
			before = allocations();
			dlg = Open();
			Button realloc = Find<Button>(Page(dlg, "_linkServiceControl"), "_reallocWork");
			Assert.True(Pump(() => realloc.Enabled, 5));
			realloc.PerformClick();
			Assert.Contains("work assignment evaluation has been requested", _messages[_messages.Count - 1]);
			Assert.True(dlg.IsDisposed);
			Assert.True(Pump(() => allocations() > before, 30));

			// Reset Team State: the Monitor mails the reset to the team, local work allocation deferred
			dlg = Open();
			Button reset = Find<Button>(Page(dlg, "_linkServiceControl"), "_resetTeamState");
			Assert.True(Pump(() => reset.Enabled, 5));
			_answers.Enqueue(DialogResult.OK);
			reset.PerformClick();
			Assert.StartsWith("200\tStateReset sent to 2 agent(s)", _messages[_messages.Count - 1]);
			Assert.Single(new QMailBox("Monitor.StateReset", false).GetMessages());
			Assert.Equal(DCA_Registry.GWA_Type.DEFER, new DCA_Registry().GlobalWorkAllocSignal);

			// Stop Service: the Monitor and its programs end
			dlg = Open();
			Button stop = Find<Button>(Page(dlg, "_linkServiceControl"), "_cmdServiceStop");
			Assert.True(Pump(() => stop.Enabled, 5));
			stop.PerformClick();
			Assert.False(File.Exists(F("spool/8e6dcagent.lock")));
			Assert.Contains("All managed processes have been shut down", Log("Monitor"));
		}

		[Fact]
		public void HelpLinkOpensItsPage()
		{
			string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/help/svc_acct.html");
			Directory.CreateDirectory(F("help"));
			File.Copy(shipped, F("help/svc_acct.html"));
			File.WriteAllText(F("viewer.sh"), "#!/bin/sh\ncp \"${1#file://}\" \"" + F("viewed.html") + "\"\n");
			Process.Start("chmod", "+x " + F("viewer.sh")).WaitForExit();
			Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", F("viewer.sh"));

			LinkLabel help = Find<LinkLabel>(Page(Open(), "_linkServiceControl"), "linkLabel2");
			typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(help, new object[] { new LinkLabelLinkClickedEventArgs(help.Links[0]) });
			Assert.True(Pump(() => File.Exists(F("viewed.html")), 10));
			Assert.Equal(File.ReadAllText(shipped), Read(F("viewed.html")));
		}

		[Fact]
		public void SatelliteCanChangeOnlyTheServiceControlPage()
		{
			string cfg = F("bin/dcagent.config");
			File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("<machineName>" + Environment.MachineName + "<", "<machineName>MASTER1<"));
			ConfigDlg dlg = Open();
			GroupBox group = Find<GroupBox>(dlg, "_groupParent");
			Assert.False(group.Enabled);
			Page(dlg, "_linkServiceControl");
			Assert.True(group.Enabled);
			Assert.Equal("MASTER1", Find<TextBox>(Page(dlg, "_linkServiceMode"), "_masterServer").Text);
			Assert.False(group.Enabled);
		}
	}
}
