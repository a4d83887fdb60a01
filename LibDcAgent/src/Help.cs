using System;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Opens the pages of the help folder (TeamConfig.HelpDir): Launch shows a page at once,
	/// BindContext shows it when F1 is pressed on the control.
	/// </summary>
	public class Help
	{
		static Help _default = new Help();
		public static Help Default { get { return _default; } }

		public void BindContext(Control ctl, string page)
		{
			ctl.HelpRequested += delegate(object sender, HelpEventArgs hlpevent)
			{
				Launch(ctl.FindForm(), page);
				hlpevent.Handled = true;
			};
		}

		public static void Launch(Form parent, string page)
		{
			System.Windows.Forms.Help.ShowHelp(parent, new Uri(new TeamConfig().HelpDir + "\\" + page).ToString());
		}
	}
}
