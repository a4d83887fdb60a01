using System;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// A "please wait" dialog: StatusTick is raised twice a second, and the dialog closes once a
	/// handler sets CloseRequest or when Timeout milliseconds have passed.
	/// </summary>
	public class ModalProgressDialog : Form
	{
		private System.Windows.Forms.Label _label;
		private System.Windows.Forms.ProgressBar _progress;
		private System.Windows.Forms.Timer _timer;
		private System.ComponentModel.IContainer components = null;

		int _timeout = 30000;
		bool _closeRequest;
		DateTime _started;

		public int Timeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}

		public bool CloseRequest
		{
			get { return _closeRequest; }
			set { _closeRequest = value; }
		}

		public event EventHandler StatusTick;

		public ModalProgressDialog()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this._label = new System.Windows.Forms.Label();
			this._progress = new System.Windows.Forms.ProgressBar();
			this._timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// _label
			// 
			this._label.Location = new System.Drawing.Point(12, 12);
			this._label.Name = "_label";
			this._label.Size = new System.Drawing.Size(300, 20);
			this._label.Text = "Please wait...";
			// 
			// _progress
			// 
			this._progress.Location = new System.Drawing.Point(12, 40);
			this._progress.Name = "_progress";
			this._progress.Size = new System.Drawing.Size(300, 20);
			// 
			// _timer
			// 
			this._timer.Interval = 500;
			this._timer.Tick += new System.EventHandler(this._timer_Tick);
			// 
			// ModalProgressDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(324, 74);
			this.ControlBox = false;
			this.Controls.Add(this._label);
			this.Controls.Add(this._progress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ModalProgressDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "AD Agent";
			this.Load += new System.EventHandler(this.ModalProgressDialog_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void ModalProgressDialog_Load(object sender, EventArgs e)
		{
			_started = DateTime.Now;
			_progress.Maximum = _timeout;
			_timer.Start();
		}

		private void _timer_Tick(object sender, EventArgs e)
		{
			if (StatusTick != null)
				StatusTick(this, e);
			int elapsed = (int)(DateTime.Now - _started).TotalMilliseconds;
			_progress.Value = Math.Min(elapsed, _timeout);
			if (_closeRequest || elapsed >= _timeout)
			{
				_timer.Stop();
				Close();
			}
		}
	}
}
