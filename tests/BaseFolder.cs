using System;
using System.IO;
using LibDcAgent;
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

		public void Dispose()
		{
			TraceHelp.Default.Close();
			Environment.CurrentDirectory = _oldDir;
			try { Directory.Delete(Path, true); } catch { }
		}
	}
}
