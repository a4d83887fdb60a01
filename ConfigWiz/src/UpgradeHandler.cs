/*
 * Asks once whether to keep the earlier configuration when a marker file exists in the configured
 * bin directory; Execute returns that answer, and returns false without the marker.
 */
using System.IO;
using System.Windows.Forms;
using LibDcAgent;

namespace ConfigWiz
{
	internal class UpgradeHandler
	{
		private const string _msgText1 = "Your configuration from the previous version of the AD Agent has been preserved.\r\nWould you like to keep the previous configuration? (Recommended)";
		private const string _title = "evleto AD Agent Upgrade";
		
		private TeamConfig _cfg;
		
		public UpgradeHandler(TeamConfig cfg)
		{
			_cfg = cfg;
		}
		
		private string pre103MarkerFilename {
			get {
				return this._cfg.BinDir + @"\pre103_data_capture_OK.txt";
			}
		}
		
		public bool UpgradeDetected()
		{
			if(File.Exists(pre103MarkerFilename))
				return true;
			
			return false;
		}
		
		public bool Execute()
		{
			if(UpgradeDetected()) {
				var res=MessageBox.Show(_msgText1, _title, MessageBoxButtons.YesNo);
				
				var keepOldConfig=(res==DialogResult.Yes);
				
				try {
					// Deleting the marker keeps later Execute calls from prompting again; a failed
					// delete is ignored.
					File.Delete(pre103MarkerFilename);
				}
				catch {}
				 
				return keepOldConfig;
			}
			
			return false;
		}
	}
}
