using System;
using System.IO;
using System.Threading;
using LibDcAgent;
using LibRemote;
using Xunit;

namespace Tests
{
	public class LibraryTests : IDisposable
	{
		BaseFolder _base = new BaseFolder();

		public void Dispose() { _base.Dispose(); }

		[Fact]
		public void QMailToLocalMailboxIsReadBack()
		{
			QMailMsg msg = new QMailMsg();
			msg.AddRecipient("Test.Box@" + Environment.MachineName);
			msg.Subject = "hello";
			msg.AppendBodyLine("line one");
			QMail.Send(msg);

			QMailMsgList list = new QMailBox("Test.Box", false).GetMessages();
			Assert.Single(list);
			Assert.Equal("hello", list[0].Subject);
			Assert.Contains("line one", list[0].Body);
			// the mail system of a program that runs no mail services shuts down too
			QMail.Shutdown();
		}

		[Fact]
		public void ShippedConfigLoadsAndSaves()
		{
			TeamConfig cfg = new TeamConfig();
			cfg.Load();
			Assert.True(cfg.MasterMode);
			Assert.Equal("EXAMPLE", cfg.Domains[0].NetbiosName);
			int version = cfg.DataVersion;
			cfg.AppliancesConfig.Appliances[0].Port = 40000;
			cfg.Save();

			TeamConfig again = new TeamConfig();
			again.Load();
			Assert.Equal(version + 1, again.DataVersion);
			Assert.Equal("127.0.0.1", again.AppliancesConfig.Appliances[0].Address);
			Assert.Equal(40000, again.AppliancesConfig.Appliances[0].Port);

			// the master named in upper case is still this machine
			string path = Path.Combine(_base.Path, "bin", "dcagent.config");
			File.WriteAllText(path, File.ReadAllText(path).Replace(">" + Environment.MachineName + "<", ">" + Environment.MachineName.ToUpper() + "<"));
			again.Load();
			Assert.True(again.MasterMode);
		}

		[Fact]
		public void DomainBuiltFromDcNamesIsClonedAndFoundInAnyCase()
		{
			DomainList domains = new DomainList();
			domains.Add(new DomainCfg("EXAMPLE.LOCAL", "EXAMPLE", null, new string[] { "dc1" }));
			Assert.NotNull(((DomainList)domains.Clone())[0].FindDC("dc1"));
			Assert.Same(domains[0], domains.FindByName("example"));
			string got = null;
			Thread other = new Thread(() => got = domains.NormalizeDomainName("dc1"));
			other.Start();
			Assert.True(other.Join(5000));
			Assert.Equal("EXAMPLE", got);
		}

		[Fact]
		public void TraceLineIsReadBackByTheLoader()
		{
			TraceHelp.Default.Write(TraceHelp.Channel.Collector, TraceHelp.ERROR, "disk {0}\tfull", "C");
			TraceFileLoader loader = new TraceFileLoader(TraceHelp.ApplicationID.Collector);
			TraceRecord got = null;
			loader.NewRecord += delegate(TraceRecord r, TraceFileLoader l) { got = r; };
			Assert.True(loader.Load());
			Assert.Equal(TraceHelp.TraceLevel.Error, got.Level);
			Assert.Equal("Collector", got.Channel);
			Assert.Equal("disk C full", got.Message);
		}

		[Fact]
		public void SessionSentThroughEventStreamArrivesInIntakeQueue()
		{
			using (new IntakeServer())
			{
				Session s = new Session();
				s.IpAddress = "10.1.2.3";
				s.WorkstationName = "WS01";
				s.SetLogin(@"CORP\alice", Session.UpdateSourceType.EventLog);
				CollectorEventStream stream = new CollectorEventStream();
				stream.Initialize("127.0.0.1");
				stream.Send(s.FormatSE());

				string rec = BaseRemoteQueue<CollectorIntakeQueue>.Dequeue();
				Session back = new SessionFormatter().ParseSession(rec);
				Assert.Equal("alice", back.Username);
				Assert.Equal("WS01", back.WorkstationName);
				Assert.Equal("10.1.2.3", back.IpAddress);
			}
		}
	}
}
