/*
 * Entry point: it applies Windows Forms visual settings, initializes the agent app as DCTest,
 * loads its configuration and then shows the main form until that form closes.
 */
using System;
using System.Windows.Forms;


using LibDcAgent;
using static LibDcAgent.TraceHelp;



namespace DCTest
{
	class Program
		:DCAgentApp
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Program p = new Program();

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			p.Run();
		}

		private void Run()
		{
			Initialize(ApplicationID.DCTest, null, null);

			Config.Load();
			Application.Run(new DCTest_main());
		}
	}
}
