using System;
using System.Windows.Forms;
using LibDcAgent;

namespace DCTest
{
    /// <summary>
    /// The main window: the login simulator (a dialog), the bulk discovery generator and the hive
    /// simulator.
    /// </summary>
    public partial class DCTest_main : Form
    {
        HiveSimulator _hive;

        public DCTest_main()
        {
            InitializeComponent();
        }

        private void DCTest_main_Load(object sender, EventArgs e)
        {
            _hiveMaster.Text = DCAgentApp.Current.Config.MasterServer;
        }

        private void DCTest_main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_hive != null) _hive.Stop();
        }

        private void _menuLoginSim_Click(object sender, EventArgs e)
        {
            using (LoginSim dlg = new LoginSim())
                dlg.ShowDialog(this);
        }

        private void _hiveStart_Click(object sender, EventArgs e)
        {
            if (_hive != null) _hive.Stop();
            _hive = new HiveSimulator();
            _hive.MasterServerName = _hiveMaster.Text;
            _hive.Duration = (int)_hiveDuration.Value;
            _hive.SessionChangeRate = (int)_hiveChangeRate.Value;
            _hive.RefreshRate = (int)_hiveRefreshRate.Value;
            _hive.Status += new HiveSimulator.StatusHandler(hiveStatus);
            _hive.LoadSessionTable();
            _hive.Start();
        }

        private void _hiveStop_Click(object sender, EventArgs e)
        {
            if (_hive != null) _hive.Stop();
            _hiveStatus.Text = "Stopped.";
        }

        // Fired on the simulator's worker thread during a run.
        void hiveStatus(HiveSimulator.StatusDetail e)
        {
            BeginInvoke(new MethodInvoker(delegate { _hiveStatus.Text = e.Message; }));
        }
    }
}
