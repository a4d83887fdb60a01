using System;

namespace ConfigWiz
{
    /// <summary>
    /// This class is like a console window’s help[html].  However it is multi-purpose
    /// intended to support different kinds of data files.
    /// </summary>
    class HelpBrowser : System.Windows.Forms.WebBrowser
    {
    }

    class AccountSetupInstructionsViewer : HelpBrowser
    {
        public AccountSetupInstructionsViewer()
        {
            this.Location = new System.Drawing.Point(13, 13);
            this.MinimumSize = new System.Drawing.Size(20, 20);
            this.Size = new System.Drawing.Size(472, 331);
            this.TabIndex = 0;
            // The path comes from a fresh TeamConfig rather than Program.WorkingConfig, so it
            // follows that object's own settings.
            Url = new Uri(new LibDcAgent.TeamConfig().HtmlDir + "\\ServiceAccountSetupInstructions.html");
        }
    }
}
