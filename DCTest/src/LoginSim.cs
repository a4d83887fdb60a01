/*
 * A dialog that shows the sessions of its own SessionTool in a grid, lets the user add and edit
 * them, and on OK simulates logins for them. The SessionTool is created before InitializeComponent
 * and exposed read-only; columns are built by hand and bound to Session properties by name.
 */
using System;
using System.Windows.Forms;
using LibDcAgent;

namespace DCTest
{
    public partial class LoginSim : Form
    {
        SessionTool _sessionTool;
        public LoginSim()
        {
            _sessionTool = new SessionTool();
            InitializeComponent();
        }

        public SessionTool SessionTool
        {
            get { return _sessionTool; }
        }

        private void LoginSim_Load(object sender, EventArgs e)
        {
            // Designer-only sample row.
            if (DesignMode)
            {
                LibDcAgent.Session sesh = new LibDcAgent.Session();
                sesh.WorkstationName = "FEEDLE";
                sesh.IpAddress = "192.168.10.1";
                sesh.Domain = "FADDLE";
                sesh.Username = "TOM";
                _sessionTool.AddSession(sesh);
            }
            // With automatic columns off, only the four columns below appear, in this order.
            _userGrid.AutoGenerateColumns = false;
            addColumn("Username", "User");
            addColumn("Domain", "Domain");
            addColumn("IpAddress", "IP");
            addColumn("WorkstationName", "Workstation");
            _userGrid.DataSource = _sessionTool.Sessions;
        }

        private DataGridViewColumn addColumn(string propertyBindName, string headerText)
        {
            DataGridViewColumn col = new DataGridViewColumn();
            // Must match a Session property name exactly or the column stays empty.
            col.DataPropertyName = propertyBindName;
            col.CellTemplate = new DataGridViewTextBoxCell();
            col.HeaderText = headerText;
            _userGrid.Columns.Add(col);
            return col;
        }

        private void _menuAddSession_Click(object sender, EventArgs e)
        {
            _sessionTool.AddSession(new LibDcAgent.Session());
        }

        private void _ok_Click(object sender, EventArgs e)
        {
            // Commits the cell being edited so its value reaches the session before SimulateLogin
            // reads it.
            _userGrid.CommitEdit(DataGridViewDataErrorContexts.LeaveControl);
            _sessionTool.SimulateLogin();
            Close();
        }
    }
}
