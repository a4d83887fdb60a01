using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Shows every field of one session, read only.
	/// </summary>
	public class Dlg_session_properties : Form
	{
		ListView _fields;
		Button _ok;

		public Dlg_session_properties(Session ses)
		{
			InitializeComponent();

			addField("User", ses.Username);
			addField("Domain", ses.Domain);
			addField("Workstation", ses.WorkstationName);
			addField("IP Address", ses.IpAddress);
			addField("Logged in", ses.LoggedIn.ToString());
			addField("Login", formatTime(ses.LoginTime));
			addField("Updated", formatTime(ses.LastUpdate));
			addField("Verified", formatTime(ses.LastStatusVerify));
			addField("Source", ses.UpdateSource.ToString());
			addField("Login type", ses.LoginType.ToString());
			addField("Quality", ses.Quality.ToString());
			addField("Error", ses.LastErrorCode);
			addField("ID", ses.ID);
		}

		void addField(string name, string value)
		{
			ListViewItem it = new ListViewItem(name);
			it.SubItems.Add(value);
			_fields.Items.Add(it);
		}

		string formatTime(DateTime dt)
		{
			return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
		}

		void InitializeComponent()
		{
			_fields = new ListView();
			_ok = new Button();
			SuspendLayout();

			_fields.Columns.Add("Property", 100);
			_fields.Columns.Add("Value", 260);
			_fields.FullRowSelect = true;
			_fields.View = View.Details;
			_fields.Location = new Point(8, 8);
			_fields.Size = new Size(384, 290);
			_fields.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			_ok.Text = "OK";
			_ok.DialogResult = DialogResult.OK;
			_ok.Location = new Point(317, 306);
			_ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

			AcceptButton = _ok;
			CancelButton = _ok;
			ClientSize = new Size(400, 338);
			Controls.Add(_fields);
			Controls.Add(_ok);
			FormBorderStyle = FormBorderStyle.SizableToolWindow;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Session properties";
			ResumeLayout(false);
		}
	}
}
