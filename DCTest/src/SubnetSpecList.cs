using System;
using System.Windows.Forms;
using LibDcAgent;
using System.Xml;

namespace DCTest
{
    public partial class SubnetSpecList : UserControl
    {
        SubnetList _subnetList = new SubnetList();
        public SubnetSpecList()
        {
            InitializeComponent();
        }

        public SubnetList SubnetList
        {
            get { return _subnetList; }
        }

        private void SubnetSpecList_Load(object sender, EventArgs e)
        {
            // Binding happens at Load, so the grid's columns are generated from the Subnet
            // properties.
            _specBinding.DataSource = _subnetList;
            _gridSpecs.DataSource = _specBinding;

            // Reverse order of first two columns. lame-assed kludge.
            _gridSpecs.Columns[1].DisplayIndex = 0;
            // Relies on at least two generated columns.
            _gridSpecs.Columns[0].DisplayIndex = 1;
        }

        private void menuAddSubnet(object sender, EventArgs e)
        {
            // Commits any pending row edit before a new row is appended.
            _specBinding.EndEdit();
            Subnet s = new Subnet();
            s.IPLow = "192.168.10.2";
            s.IPHigh = "192.168.10.254";
            s.DomainName = Environment.UserDomainName;
            s.MaxWorkstations = 1000;
            _specBinding.Add(s);
        }

        private void menuDeleteSubnet(object sender, EventArgs e)
        {
            // Position is -1 on an empty list, so Delete then does nothing.
            if (_specBinding.Position >= 0)
                _specBinding.RemoveCurrent();
        }

        internal void LoadFrom(XmlElement subnetSpecs)
        {
            _subnetList.LoadFrom(subnetSpecs);
            // The list was changed directly, not through the binding source, so the grid must be
            // told to refresh; false means the columns are unchanged.
            _specBinding.ResetBindings(false);
        }
    }
}
