using System;
using System.Windows.Forms;

namespace User
{
	/// <summary>
	/// Main app for the elveza user agent control panel application.
	/// </summary>
	internal class User_main : LibDcAgent.DCAgentApp
	{
		/// <summary>
		/// STAThread is required for WinForms message loops and clipboard or dialog COM calls.
		/// </summary>
		[STAThread] static void Main(string[] args)
		{
			//
			// create the main app object and kick off main proc
			//
			User_main app = new User_main();
			app.Main_imp(args);
		}

		//
		// Main function for the main app instance
		//
		private void Main_imp(string[] args)
		{
			//
			// initialize the app
			//
			try
			{
				// A false return means initialization declined to continue, so the app exits
				// quietly without showing a window or loading config.
				if (! base.Initialize(LibDcAgent.TraceHelp.ApplicationID.User,new string[] {},new LibDcAgent.DCAgentApp.CmdArgDef[] {}))
				{
					return;
				}
			}
			catch (System.UnauthorizedAccessException ex)
			{
				// Only access denial is caught here; other initialization exceptions propagate and
				// end the process.
				System.Windows.Forms.MessageBox.Show("Could not start the Active Directory Agent control panel: " + ex.Message + "\r\nYou must be a member of the dcagent_services or Domain Admins group to use this application.",
					"evleto Active Directory Agent",
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}

			System.Diagnostics.Debug.WriteLine(string.Format("AD Agent Product version = {0}",Config.ProductVersion));

			//
			// Load config file
			//
			Config.Load();

			//
			// kick off the app
			//
			System.Windows.Forms.Application.EnableVisualStyles();
			// Must run before any window is created, or WinForms throws InvalidOperationException.
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			System.Windows.Forms.Application.Run(new LibDcAgent.User_shell(args));
		}
	} // class User_main
}
