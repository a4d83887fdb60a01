/*
 * A details-mode list showing session history, one row per record with IP, local time, workstation
 * and user columns and a red or green icon for logout or login. Each row's first cell carries the
 * IP as a number in its Tag, which the IP header's "SortAttribute=Tag" string refers to.
 */
using System.Windows.Forms;

namespace LibDcAgent
{
    class UserHistoryListView : ListView
    {
        ImageList _icons = null;

        ColumnHeader _headIpAddr = new ColumnHeader();
        ColumnHeader _headTime = new ColumnHeader();
        ColumnHeader _headWorkstation = new ColumnHeader();
        ColumnHeader _headUser = new ColumnHeader();

        public UserHistoryListView()
        {
            // Suspending layout lets the columns, widths and icons apply with one relayout at
            // ResumeLayout.
            SuspendLayout();

            Columns.AddRange(new ColumnHeader[] {_headIpAddr, _headTime, _headWorkstation, _headUser});

            this.View = System.Windows.Forms.View.Details;

            _headIpAddr.Text = "IP";
            _headIpAddr.Width = 120;
            _headIpAddr.Tag = "SortAttribute=Tag";
            _headTime.Text = "Time";
            _headTime.Width = 100;
            _headWorkstation.Text = "Workstation";
            _headWorkstation.Width = 100;
            _headUser.Text = "User";
            _headUser.Width = 410;

            FullRowSelect = true;

            // Image order matters: index 0 is red, 1 is green, matching ImageIndex in AddRecord.
            _icons = new ImageList();
            _icons.Images.Add(LibDcAgentRes.redlight16x);
            _icons.Images.Add(LibDcAgentRes.greenlight16x);
            SmallImageList = _icons;

            ResumeLayout(); 
        }

        public void AddRecord(SessionHistoryRecord record)
        {
            ListViewItem item = new ListViewItem(record.IpAddress);
            item.ImageIndex = record.Login ? 1 : 0;
            // Sub-items follow column order after the IP text.
            item.SubItems.Add(record.Timestamp.ToLocalTime().ToString("MM/dd HH:mm:ss"));
            item.SubItems.Add(record.Workstation);
            item.SubItems.Add(record.FullUser);

            item.SubItems[0].Tag = IP_Help.IPV4_ToUint32(record.IpAddress); 

            Items.Add(item);
        }
    }
}
