/*
 * Runs the monitor in test mode. startMode creates a ConfigTester, starts it with the base class
 * configuration and returns false to the base class. Stop halts the tester and then calls the base
 * Stop.
 */
using System.Threading;
using System.ServiceProcess;
using System.Security.Principal;
using LibDcAgent;

namespace Monitor
{
    internal class MonitorMainTest : MonitorMainBase
    {
        #region private fields
        private ConfigTester _configTester;
        #endregion
		#region public / virtual

        protected override bool startMode()
		{
            _configTester = new ConfigTester();
            _configTester.Start(Config);
            return false;
		}

		/// <summary>
		/// Stops the tester, then the services that Start began.
		/// </summary>
		public override void Stop()
		{
			MyTrace(TraceHelp.NORMAL, 
				"Monitor_main.Stop called");
			
            // The tester is only set once startMode has run, so Stop checks for null first.
            if (_configTester != null)
            {
                this._configTester.Stop();
                _configTester = null;
            }
            base.Stop();
		}

		public override string ModeName { get { return "Test"; } }

		#endregion
	} // end of class MonitorMainTest
}
