using System;
using System.IO;
using LibDcAgent;
using LibRemote;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A fresh base folder (bin with the shipped dcagent.config naming this machine as master,
	/// spool, log, mbox) made the current folder, as the programs run.
	/// </summary>
	public class BaseFolder : IDisposable
	{
		public readonly string Path;
		readonly string _oldDir;

		public BaseFolder()
		{
			_oldDir = Environment.CurrentDirectory;
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dca_" + Guid.NewGuid().ToString("N"));
			foreach (string d in new string[] { "bin", "spool", "log", "mbox" })
				Directory.CreateDirectory(System.IO.Path.Combine(Path, d));
			string config = File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dcagent.config"));
			File.WriteAllText(System.IO.Path.Combine(Path, "bin", "dcagent.config"), config.Replace("MASTER_NAME", Environment.MachineName));
			Environment.CurrentDirectory = Path;
			SecurityHelp.Default = new SecurityHelp();
			TraceHelp.Default = new TraceHelp();
			TraceHelp.Default.Initialize(TraceHelp.ApplicationID.Collector, null, false);
			QMail.InitializeApp(Path + @"\mbox", false);
		}

		/// <summary>
		/// Waits until Environment.TickCount, the time since the machine started, passes ms: the programs
		/// count their first scans and polls from it. The cast ends the wait once TickCount has wrapped.
		/// </summary>
		public static void WaitForUptime(int ms)
		{
			while ((uint)Environment.TickCount < ms) System.Threading.Thread.Sleep(1000);
		}

		public void Dispose()
		{
			TraceHelp.Default.Close();
			Environment.CurrentDirectory = _oldDir;
			try { Directory.Delete(Path, true); } catch { }
		}
	}

	/// <summary>
	/// The collector's intake queue served in this process on a port, emptied first. LibRemote
	/// undoes the queue's name only after a record came in, so a later test finds the name still
	/// served and only its channel opened again.
	/// </summary>
	public class IntakeServer : IDisposable
	{
		IChannel _left;

		public IntakeServer() : this(CollectorIntakeQueue.DefaultPort) { }

		public IntakeServer(short port)
		{
			string err = null;
			// a client call made earlier in this process may have left a channel "tcp", which
			// keeps the server's channel of that name from being registered: it is put back after
			_left = ChannelServices.GetChannel("tcp");
			if (_left != null) ChannelServices.UnregisterChannel(_left);
			try
			{
				Assert.True(BaseRemoteQueue<CollectorIntakeQueue>.ServerInitialize(new CollectorIntakeQueue(), port, ref err), err);
			}
			catch (RemotingException) { }
			Assert.DoesNotContain("E+", err);
			while (BaseRemoteQueue<CollectorIntakeQueue>.Dequeue() != null) { }
		}

		public void Dispose()
		{
			string err = null;
			BaseRemoteQueue<CollectorIntakeQueue>.ServerShutdown(ref err);
			// a client call after this one needs a channel "tcp" of its own
			ChannelServices.RegisterChannel(_left != null ? _left : new TcpClientChannel(), false);
		}
	}
}
