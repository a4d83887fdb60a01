using System;
using System.IO;
using System.Windows.Forms;
using ConfigWiz;
using LibDcAgent;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Drives the set-up wizard's window in this process, on a temp base folder whose host\ holds
	/// the stand-ins' state: the domain account EXAMPLE\svc (password "secret") and the installed,
	/// stopped 8e6dcagent service; and the netapi32 stand-in's data file naming the domain EXAMPLE.
	/// </summary>
	public class ConfigWizTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();
		string _oldGwa = DCA_Registry.Read("GlobalWorkAllocSignal");
		WizMain _wiz;

		public ConfigWizTests()
		{
			// the netapi32 stand-in beside LibDcAgent.dll as loaded (xunit loads a shadow copy), as
			// in base/bin; setacl.exe in the temp bin
			string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../base/bin/");
			string so = Path.Combine(Path.GetDirectoryName(typeof(ADHelp).Assembly.Location), "libnetapi32.so");
			if (!File.Exists(so))
				File.Copy(built + "libnetapi32.so", so);
			File.Copy(built + "setacl.exe", F("bin/setacl.exe"));
			File.WriteAllText(F("netapi32.dat"), "domain\tEXAMPLE\texample.local\n");
			Environment.SetEnvironmentVariable("NETAPI32_DATA", F("netapi32.dat"));
			Directory.CreateDirectory(F("host"));
			File.WriteAllText(F("host/accounts.txt"), "EXAMPLE\\svc\tsecret\n");
			File.WriteAllText(F("host/services.txt"), "8e6dcagent\tLocalSystem\n");
			// the installer's registry key
			Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DCA_Registry.KeyPath).Close();
		}

		public void Dispose()
		{
			if (_wiz != null) _wiz.Dispose();
			DCA_Registry.Write("GlobalWorkAllocSignal", _oldGwa);
			Environment.SetEnvironmentVariable("NETAPI32_DATA", null);
			_base.Dispose();
		}

		string F(string rel) { return Path.Combine(_base.Path, rel); }

		/// <summary>
		/// As Program.Main: the working config loaded from the base folder, the upgrade question
		/// answered (when the marker is there), the window shown.
		/// </summary>
		void start(DialogResult upgradeAnswer)
		{
			Program.WorkingConfig = new TeamConfig();
			Program.WorkingConfig.Load();
			Program.StateCache = new StateCacheType();
			UpgradeHandler upgradeHandler = new UpgradeHandler(Program.WorkingConfig);
			_wiz = new WizMain();
			if (upgradeHandler.UpgradeDetected())
			{
				Timer answer = new Timer();
				answer.Interval = 100;
				answer.Tick += delegate {
					foreach (Form f in Application.OpenForms)
						foreach (Control c in f.Controls)
							if (c is Button && c.Text.Replace("&", "") == upgradeAnswer.ToString())
							{
								answer.Stop();
								((Button)c).PerformClick();
								return;
							}
				};
				answer.Start();
				if (upgradeHandler.Execute())
					_wiz.PreserveConfigFile = true;
			}
			_wiz.Show();
		}

		void account(string name, string password)
		{
			AccountPasswordPage page = (AccountPasswordPage)_wiz.CurrentPage;
			page.Account.Text = name;
			page.Password.Text = page.Confirm.Text = password;
			_wiz.Next.PerformClick();
		}

		Ctrl_cfg_mode rolePage()
		{
			return (Ctrl_cfg_mode)((ConfigGroupPage)_wiz.CurrentPage).Group;
		}

		[Fact]
		public void NewMasterInstallCommitsEverythingAndFinishLaunchesTheControlPanel()
		{
			File.WriteAllText(F("bin/8e6user.exe"), "#!/bin/sh\necho \"$@\" > launched.txt\n");
			System.Diagnostics.Process.Start("chmod", "+x " + F("bin/8e6user.exe")).WaitForExit();
			DCA_Registry.Write("GlobalWorkAllocSignal", "OFF");
			string config = File.ReadAllText(F("bin/dcagent.config"));
			File.WriteAllText(F("bin/dcagent.config"), config.Replace(">" + Environment.MachineName + "<", ">MASTER_NAME<"));
			start(DialogResult.None);
			_wiz.Next.PerformClick();
			account("EXAMPLE\\svc", "secret");
			rolePage().Current = Ctrl_cfg_mode.Mode.Master;
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.ConfiguringAppliance, _wiz.CurrentState);
			Control appliance = ((ConfigGroupPage)_wiz.CurrentPage).Group;
			appliance.Controls.Find("_address", true)[0].Text = "127.0.0.9";
			appliance.Controls.Find("_passphrase", true)[0].Text = "opensesame";
			_wiz.Next.PerformClick();
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.Finished, _wiz.CurrentState);

			TeamConfig saved = new TeamConfig();
			saved.Load();
			Assert.True(saved.MasterMode);
			Assert.NotNull(saved.FindDomain("EXAMPLE.LOCAL"));
			Assert.Equal("127.0.0.9", saved.AppliancesConfig.Appliances[0].Address);
			Assert.Equal("opensesame", saved.AppliancesConfig.Appliances[0].PassphrasePlaintext);
			Assert.DoesNotContain("opensesame", DCA_Registry.Read("filter_" + saved.AppliancesConfig.Appliances[0].Name + "_pass"));
			Assert.Contains("EXAMPLE\\SVC\tSeServiceLogonRight", File.ReadAllText(F("host/rights.txt")));
			string acl = File.ReadAllText(F("host/acl.txt"));
			Assert.Contains("file:" + _base.Path + "/bin\tEXAMPLE\\dcagent_services\tGENERIC_ALL", acl);
			Assert.Contains("reg:HKLM\\Software\\8e6DCAgent\tEXAMPLE\\dcagent_services", acl);
			Assert.Contains("8e6dcagent\tEXAMPLE\\svc\tstart_stop", acl);
			Assert.Equal("GO", DCA_Registry.Read("GlobalWorkAllocSignal"));

			_wiz.Next.PerformClick();
			// the shell makes the file before it writes the line
			for (int i = 0; i < 50 && !(File.Exists(F("launched.txt")) && File.ReadAllText(F("launched.txt")).Trim() != ""); i++)
				System.Threading.Thread.Sleep(100);
			Assert.Equal("/L", File.ReadAllText(F("launched.txt")).Trim());
		}

		[Fact]
		public void SatelliteNamesItsMasterAndSkipsTheAppliancePage()
		{
			// the account given as user@domain, the domain by its DNS name
			File.AppendAllText(F("host/accounts.txt"), "example.local\\svc\tsecret\n");
			start(DialogResult.None);
			_wiz.Next.PerformClick();
			account("svc@example.local", "secret");
			rolePage().Current = Ctrl_cfg_mode.Mode.Satellite;
			rolePage().MasterServer = "master1";
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.ReadyToStart, _wiz.CurrentState);
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.Finished, _wiz.CurrentState);
			TeamConfig saved = new TeamConfig();
			saved.Load();
			Assert.Equal("MASTER1", saved.MasterServer);
			Assert.False(saved.MasterMode);
			Assert.Contains("file:" + _base.Path + "/bin\tEXAMPLE\\dcagent_services\tGENERIC_ALL", File.ReadAllText(F("host/acl.txt")));
		}

		[Fact]
		public void WrongServicePasswordIsRefusedAndBackReturnsToThePasswordPage()
		{
			start(DialogResult.None);
			_wiz.Next.PerformClick();
			account("EXAMPLE\\svc", "wrong");
			Assert.Equal(WizFSM.State.PendingAccountPassword, _wiz.CurrentState);
			Assert.Contains("Logon failure", ((AccountPasswordPage)_wiz.CurrentPage).Error.Text);

			account("EXAMPLE\\svc", "secret");
			Assert.Equal(WizFSM.State.SelectingRole, _wiz.CurrentState);
			_wiz.Back.PerformClick();
			Assert.Equal(WizFSM.State.PendingAccountPassword, _wiz.CurrentState);
		}

		[Fact]
		public void UpgradeKeepingTheConfigShowsOnlyThePasswordPage()
		{
			File.WriteAllText(F("bin/pre103_data_capture_OK.txt"), "");
			byte[] config = File.ReadAllBytes(F("bin/dcagent.config"));
			start(DialogResult.Yes);
			Assert.False(File.Exists(F("bin/pre103_data_capture_OK.txt")));
			Assert.Equal(WizFSM.State.PendingAccountPassword, _wiz.CurrentState);
			Assert.False(_wiz.Back.Enabled);

			account("EXAMPLE\\svc", "secret");
			Assert.Equal(WizFSM.State.ReadyToStart, _wiz.CurrentState);
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.Finished, _wiz.CurrentState);
			Assert.Equal(config, File.ReadAllBytes(F("bin/dcagent.config")));
			Assert.Contains("EXAMPLE\\SVC", File.ReadAllText(F("host/services.txt")));
		}

		[Fact]
		public void CommitWithoutTheServiceInstalledFailsAndSaysSo()
		{
			File.Delete(F("host/services.txt"));
			DCA_Registry.Write("GlobalWorkAllocSignal", "OFF");
			File.WriteAllText(F("bin/pre103_data_capture_OK.txt"), "");
			start(DialogResult.Yes);
			account("EXAMPLE\\svc", "secret");
			_wiz.Next.PerformClick();
			Assert.Equal(WizFSM.State.ReadyToStart, _wiz.CurrentState);
			Assert.Contains("8e6dcagent service is not installed", ((ReadyToStartPage)_wiz.CurrentPage).Status.Text);
			Assert.True(_wiz.Next.Enabled && _wiz.Back.Enabled);
			Assert.NotEqual("GO", DCA_Registry.Read("GlobalWorkAllocSignal"));
		}
	}
}
