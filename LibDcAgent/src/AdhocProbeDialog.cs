using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Probes the workstation of one session (TestItem) through the local NetScan's probe pipe
	/// (AdhocProbeClient) and shows each line that comes back.
	/// </summary>
	public class AdhocProbeDialog : Form
	{
		AdhocProbeClient _client = new AdhocProbeClient();
		Label _target;
		TextBox _results;
		Button _wmi;
		Button _nwksta;
		Button _close;

		public AdhocProbeDialog()
		{
			InitializeComponent();
			_client.ResultText += new AdhocProbeClient.ResultTextHandler(onResultText);
		}

		/// <summary>
		/// The session probed; after a successful probe, the session as the probe found it.
		/// </summary>
		public Session TestItem
		{
			get { return _client.SessionItem; }
			set
			{
				_client.SessionItem = value;
				_target.Text = value.IpAddress + "  " + value.WorkstationName;
			}
		}

		void onResultText(AdhocProbeClient sender, string text)
		{
			_results.AppendText(text + "\r\n");
		}

		void _wmi_Click(object sender, EventArgs e)
		{
			_client.Execute(AdhocProbeClient.ProbeType.WMI);
		}

		void _nwksta_Click(object sender, EventArgs e)
		{
			_client.Execute(AdhocProbeClient.ProbeType.Nwksta);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_client.Close();
			base.OnFormClosed(e);
		}

		void InitializeComponent()
		{
			_target = new Label();
			_results = new TextBox();
			_wmi = new Button();
			_nwksta = new Button();
			_close = new Button();
			SuspendLayout();

			_target.Location = new Point(8, 12);
			_target.Size = new Size(300, 20);

			_wmi.Text = "&WMI probe";
			_wmi.Location = new Point(330, 8);
			_wmi.Size = new Size(100, 23);
			_wmi.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			_wmi.Click += new EventHandler(_wmi_Click);

			_nwksta.Text = "&Nwksta probe";
			_nwksta.Location = new Point(436, 8);
			_nwksta.Size = new Size(100, 23);
			_nwksta.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			_nwksta.Click += new EventHandler(_nwksta_Click);

			_results.Multiline = true;
			_results.ReadOnly = true;
			_results.ScrollBars = ScrollBars.Both;
			_results.WordWrap = false;
			_results.Location = new Point(8, 40);
			_results.Size = new Size(528, 280);
			_results.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			_close.Text = "Close";
			_close.DialogResult = DialogResult.Cancel;
			_close.Location = new Point(461, 328);
			_close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

			CancelButton = _close;
			ClientSize = new Size(544, 360);
			Controls.Add(_target);
			Controls.Add(_wmi);
			Controls.Add(_nwksta);
			Controls.Add(_results);
			Controls.Add(_close);
			StartPosition = FormStartPosition.CenterParent;
			Text = "Probe workstation";
			ResumeLayout(false);
		}
	}
}
