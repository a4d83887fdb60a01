using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DCTest;
using LibDcAgent;
using LibRemote;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The test tools against an in-test collector intake queue on this machine (or the
	/// Collector.Intake mailbox), with DCTest's own app set up as Program.Run does.
	/// </summary>
	public class DCTestTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();

		public DCTestTests()
		{
			new DCAgentApp().Initialize(TraceHelp.ApplicationID.DCTest, null, null);
			DCAgentApp.Current.Config.Load();
		}

		public void Dispose()
		{
			if (_intake != null) _intake.Dispose();
			_base.Dispose();
		}

		IntakeServer _intake;

		void startIntake()
		{
			_intake = new IntakeServer();
		}

		/// <summary>
		/// The sessions that reach the intake queue within the wait.
		/// </summary>
		static List<Session> received(int waitMs)
		{
			List<Session> list = new List<Session>();
			int end = Environment.TickCount + waitMs;
			while (Environment.TickCount < end)
			{
				string rec = BaseRemoteQueue<CollectorIntakeQueue>.Dequeue();
				if (rec == null) { Thread.Sleep(100); continue; }
				list.Add(new SessionFormatter().ParseSession(rec));
			}
			return list;
		}

		[Fact]
		public void LoginSimSendsGridSessionsAsLogins()
		{
			startIntake();
			using (LoginSim dlg = new LoginSim())
			{
				Control grid = dlg.Controls.Find("_userGrid", false)[0];
				grid.ContextMenuStrip.Items[0].PerformClick();		// "Add session"
				Session s = dlg.SessionTool.Sessions[0];
				s.Username = "alice"; s.Domain = "CORP"; s.IpAddress = "10.9.0.1"; s.WorkstationName = "WS01";
				dlg.SessionTool.SimulateLogin();
			}

			List<Session> got = received(1500);
			Assert.Single(got);
			Assert.True(got[0].LoggedIn);
			Assert.Equal(@"CORP\alice", got[0].FullUser);
			Assert.Equal("WS01", got[0].WorkstationName);
			Assert.Equal(Session.UpdateSourceType.EventLog, got[0].UpdateSource);
		}

		[Fact]
		public void BulkDiscoverySendsNumberedSessionsUpToTheCap()
		{
			startIntake();
			BulkDiscoveryGenerator gen = new BulkDiscoveryGenerator();
			Subnet net = new Subnet();
			net.IPLow = "10.0.0.254"; net.IPHigh = "10.0.1.9"; net.DomainName = "CORP"; net.MaxWorkstations = 3;
			gen.SubnetList = new SubnetList();
			gen.SubnetList.Add(net);
			gen.MasterAgent = "127.0.0.1";
			string done = null;
			gen.Progress += delegate(Subnet sbn, Session ses, string msg, ref bool cancel) { if (msg != null) done = msg; };
			gen.Generate();

			List<Session> got = received(1500);
			Assert.Equal(3, got.Count);
			Assert.Equal("10.0.1.0", got[2].IpAddress);
			Assert.Equal("Machine_00002", got[2].WorkstationName);
			Assert.Equal(@"CORP\User_00002", got[2].FullUser);
			Assert.Equal("Generation complete, 3 logins written.", done);

			// a cancelled run leaves the next run of the generator whole
			bool stop = true;
			gen.Progress += delegate(Subnet sbn, Session ses, string msg, ref bool cancel) { if (ses != null && stop) cancel = true; };
			gen.Generate();
			Assert.Equal("Generation cancelled, 1 logins written.", done);
			stop = false;
			gen.Generate();
			Assert.Equal(4, received(1500).Count);
			Assert.Equal("Generation complete, 3 logins written.", done);
		}

		[Fact]
		public void BulkDiscoveryWriteFilesOnlyLeavesQMailAndKeepsSettings()
		{
			using (Form form = new Form())
			{
				BulkDiscovery page = new BulkDiscovery();
				form.Controls.Add(page);
				form.Show();
				SubnetSpecList specs = (SubnetSpecList)form.Controls.Find("_subnetSpecs", true)[0];
				specs.ContextMenuStrip.Items[1].PerformClick();		// "Delete subnet" on the empty list
				((CheckBox)form.Controls.Find("_writeFilesOnly", true)[0]).Checked = true;
				form.Controls.Find("_targetPrimary", true)[0].Text = Environment.MachineName;
				Subnet net = new Subnet();
				net.IPLow = "10.0.0.300"; net.IPHigh = "10.0.0.2"; net.DomainName = "CORP"; net.MaxWorkstations = 10;
				specs.SubnetList.Add(net);
				Button start = (Button)form.Controls.Find("_startGeneration", true)[0];
				// a mistyped address fails that run; Start takes the corrected one
				Assert.Throws<FormatException>(() => start.PerformClick());
				net.IPLow = "10.0.0.1";
				start.PerformClick();
				form.Close();
			}

			QMailMsgList mail = new QMailBox("Collector.Intake", false).GetMessages();
			Assert.Single(mail);
			Assert.Contains("Machine_00001\tCORP\tUser_00001", mail[0].Body);
			string saved = File.ReadAllText(Path.Combine(_base.Path, "bin", "DcTest_BulkDiscoverConfig.xml"));
			Assert.Contains("writeFilesOnly=\"True\"", saved);
			Assert.Contains("ipHigh=\"10.0.0.2\"", saved);
		}

		[Fact]
		public void HiveSimulatorTogglesTheCollectorTableUntilStopped()
		{
			SessionTable table = new SessionTable();
			Session off = new Session();
			off.IpAddress = "10.0.0.2"; off.WorkstationName = "Machine_00002";
			off.SetLogoff(Session.UpdateSourceType.EventLog);
			table.AddSession(off);
			table.Write(Path.Combine(_base.Path, "spool", "session_table.pend.txt"), Encoding.Unicode);

			HiveSimulator hive = new HiveSimulator();
			hive.MasterServerName = "127.0.0.1";
			hive.Duration = 1;
			hive.SessionChangeRate = 60;		// a batch every 5 s: at least one change, capped at the one session
			hive.RefreshRate = 0;
			string status = null;
			startIntake();
			hive.Status += delegate(HiveSimulator.StatusDetail d) { status = d.Message; };
			hive.LoadSessionTable();
			Assert.Equal("Session table loaded, 1 workstation records.", status);
			Thread worker = null;
			hive.Status += delegate(HiveSimulator.StatusDetail d) { worker = Thread.CurrentThread; };
			hive.Start();
			List<Session> got = received(7000);
			hive.Stop();
			Assert.False(worker.IsAlive);		// Stop returns once the worker has ended
			Thread.Sleep(1500);
			while (BaseRemoteQueue<CollectorIntakeQueue>.Dequeue() != null) ;

			Assert.Contains(got, s => !s.LoggedIn);
			Assert.Contains(got, s => s.IpAddress == "10.0.0.2" && s.LoggedIn && s.Username == "User_00002");
			Assert.Empty(received(2500));
		}
	}
}
