using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LibDcAgent;

namespace ConfigWiz
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        // The working configuration
        public static TeamConfig WorkingConfig = new TeamConfig();
        public static StateCacheType StateCache = new StateCacheType();
        public static string BaseDir;

        [STAThread]
        static void Main()
        {
            //set our process's directory
            string thisLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Cuts the file name, leaving the executable's folder.
            thisLocation = thisLocation.Substring(0, thisLocation.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

            // When run from a "bin" folder, the working directory becomes its parent, keeping the
            // trailing backslash; BaseDir is still the executable's folder. A '/' path (Mono on
            // Linux) does not match, and the working directory stays the one started in.
            if (thisLocation.EndsWith("\\bin"))
            {
                int binSlashIndex = thisLocation.LastIndexOf("\\bin");
                Environment.CurrentDirectory = thisLocation.Substring(0, binSlashIndex + 1);
            }
            BaseDir = thisLocation;

            SecurityHelp.Default = new SecurityHelp();
            TraceHelp.Default = new TraceHelp();
            TraceHelp.Default.Initialize(TraceHelp.ApplicationID.Setup, null, true);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WorkingConfig.Load();

            UpgradeHandler upgradeHandler = new UpgradeHandler(WorkingConfig);
            WizMain wizMain = new WizMain();

            // After a successful upgrade the existing config file is kept, so the commit step
            // neither rereads domains nor saves the file.
            if (upgradeHandler.UpgradeDetected())
            {
                if (upgradeHandler.Execute())
                {
                    wizMain.PreserveConfigFile = true;
                }
            }

            Application.Run(wizMain);
        }

        // make this globally accessible
        public static void LaunchControlPanel()
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.WorkingDirectory = Program.WorkingConfig.BaseDir;
            psi.Arguments = "/L";
            // Mono finds the exe's dlls in the folder before its last separator, so that one is the system's.
            psi.FileName = Program.WorkingConfig.BinDir + System.IO.Path.DirectorySeparatorChar + "8e6user.exe";
            System.Diagnostics.Process.Start(psi);
        }
        
    }

    // Make this a single method call in Dictionary
    public class StateCacheType : Dictionary<string, object>
    {
        /// <summary>
        /// Returns null for a missing key instead of throwing; callers that cast the result to bool
        /// still throw then.
        /// </summary>
        public object GetSafeItem(string key)
        {
            if (ContainsKey(key))
                return this[key];
            else
                return null;
        }
    }
}
