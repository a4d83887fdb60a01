/*
 * Builds a paged configuration editor: one UserControl page per ConfigGroup is shown inside a
 * GroupBox, and toolbar buttons switch between pages. Pages that implement IConfigGroup report
 * edits through their Dirty event, which sets a single shared dirty flag. ApplyChanges validates
 * every such page, then saves each one, writes the config to disk and may restart the service,
 * while CancelChanges reverts every page. GroupParent and Links must be set before Initialize,
 * because Initialize creates the pages and immediately shows the Domains page.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;

namespace LibDcAgent {
    public class ConfigEdit {
        /// <summary>
        /// Values double as array indexes into _groupControls and _links, and ENDMARKER gives the
        /// array length.
        /// </summary>
        private enum ConfigGroup {
            Invalid = -1,
            Domains = 0, 
            ServiceControl,
            Appliance,
            ServiceMode,
            Options,
            Notifications,
            ENDMARKER
        }

        private System.Windows.Forms.GroupBox _groupParent;
        /// <summary>
        /// One page for each group from Domains to Notifications.
        /// </summary>
        UserControl[] _groupControls = new UserControl[(int)ConfigGroup.ENDMARKER];
        private DcAgentServiceControl _serviceControl;
        /// <summary>
        /// Button at index i selects the group whose value is i, so the buttons must be given in
        /// enum order.
        /// </summary>
        ToolStripButton[] _links = null;
        ConfigGroup _currentGroup = ConfigGroup.Invalid;

        public GroupBox GroupParent {
            get { return _groupParent; }
            set { _groupParent = value; }
        }

        public ToolStripButton[] Links {
            get { return _links; }
            set {
                _links = value;
                foreach( ToolStripButton b in _links ) {
                    b.Click += new EventHandler( onSelectConfigGroup );
                }
            }
        }
        
        /// <summary>
        /// Event for tracking when changes are being made or have been applied
        /// </summary>
        public event EventHandler DirtyChange;

        /// <summary>
        /// Event for tracking when a new group has been selected.
        /// </summary>
        public event EventHandler GroupChange;

        /// <summary>
        /// Displays the config group UI for the specified index
        /// </summary>
        /// <param name="grp"></param>
        /// <returns></returns>
        private bool selectGroup(ConfigGroup grp) {
            // Reselecting the shown page does nothing and returns true without raising
            // GroupChange.
            if(_currentGroup == grp)
                return true;

            bool did_switch = false;
            // Raising the counter makes onSelectConfigGroup ignore any button click that arrives
            // while the page is being swapped.
            _linkSelectReentry++;
            if(_groupControls[(int)grp]!=null) {
                _links[(int)grp].Select();          // make sure toolstrip button selection reflects actual page
                // The box holds only one page at a time, so the previous page is removed before
                // the new one is added.
                _groupParent.Controls.Clear();
                UserControl c = _groupControls[(int)grp];
                c.Dock = DockStyle.Fill;
                _groupParent.Controls.Add(c);
                _groupParent.Text = c.Text;
                _groupParent.Refresh();
                _currentGroup = grp;
                did_switch = true;
            }
            _linkSelectReentry--;

            // GroupChange is raised even when the page was missing and no switch took place.
            if(GroupChange!=null) {
                GroupChange(this,null);
            }

            return did_switch;
        }

        /// <summary>
        /// Displays the config group UI for the specified control
        /// </summary>
        /// <param name="c"></param>
        private void selectGroup(UserControl c) {
            // Linear search maps a page back to its enum index; a control that is not a page is
            // ignored.
            for(int i=0;i<_groupControls.Length;i++) {
                if(c==_groupControls[i]) {
                    selectGroup((ConfigGroup)i);
                    break;
                }
            }
        }

        /// <summary>
        /// Nesting counter shared by both selection paths; a value above zero marks a selection in
        /// progress.
        /// </summary>
        int _linkSelectReentry = 0;
        /// <summary>
        /// event handler for the toolstripbuttons with attached to config groups. (number 1..n)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void onSelectConfigGroup(object sender, EventArgs e) {
            // Drops clicks that arrive while a selection is already running.
            if (_linkSelectReentry > 0)
                return;
            _linkSelectReentry++;
            ToolStripButton b = (ToolStripButton)sender;

            // find the button they clicked on and figure out which
            // group that corresponds to.
            for (int i=0; i<_links.Length; i++) {
                if(b==_links[i]) {
                    selectGroup((ConfigGroup)i);
                    break;
                }
            }
            _linkSelectReentry--;
        }

        Control _parent;
        internal void Initialize(Control parent) {
            _parent = parent;
            _parent.Disposed += new EventHandler(onParentDisposed);
            // The one service controller is shared by the ServiceControl page and by the restart
            // in ApplyChanges.
            _serviceControl = new DcAgentServiceControl();

            UserControl ctl=null;
            _groupControls[(int)ConfigGroup.ServiceControl]=new Ctrl_cfg_serviceControl();
            ctl = _groupControls[(int)ConfigGroup.ServiceControl];
            ((Ctrl_cfg_serviceControl)ctl).ServiceControl = _serviceControl;
            setPlacement(ctl);

            _groupControls[(int)ConfigGroup.ServiceMode] = ctl = new Ctrl_cfg_mode();
            setPlacement(ctl);
            _groupControls[(int)ConfigGroup.Appliance] = ctl = new Ctrl_cfg_appliance();
            setPlacement(ctl);

            _groupControls[(int)ConfigGroup.Domains] = ctl = new Ctrl_cfg_DCs();
            setPlacement(ctl);

            _groupControls[(int)ConfigGroup.Options] = ctl = new Ctrl_cfg_options();
            setPlacement(ctl);

            _groupControls[(int)ConfigGroup.Notifications] = ctl = new Ctrl_cfg_notifications();
            setPlacement(ctl);

            // Needs _links and _groupParent already set, since selectGroup indexes _links and
            // fills the group box.
            selectGroup(ConfigGroup.Domains);
        }

        /// <summary>
        /// Only the page shown is among the parent's controls, so the others are disposed here.
        /// </summary>
        private void onParentDisposed(object sender, EventArgs e) {
            foreach(UserControl c in _groupControls)
                c.Dispose();
        }

        /// <summary>
        /// Signature of the Editor callback that lets a page reach the ConfigEdit that owns it.
        /// </summary>
        public delegate ConfigEdit EditorSig();
        private void setPlacement(UserControl ctl) {
            // Only IConfigGroup pages are wired; any other page can never mark the editor dirty.
            if (ctl is IConfigGroup) {
                IConfigGroup cg = (IConfigGroup)ctl;
                cg.Dirty += delegate(object sender, EventArgs e) {
                    setDirty(true);
                };
                cg.Editor += delegate() {
                    return this;
                };
            }
        }

        bool _dirty = false;
        private void setDirty(bool b) {
            // DirtyChange fires only when the flag actually changes, so repeated edits raise it
            // once.
            if (b == _dirty)
                return;
            _dirty = b;
            if(DirtyChange!=null)
                DirtyChange(this,null);
        }

        internal void ApplyChanges() {
            // nothing to do if we weren't modified
            if (!_dirty) {
                return;
            }
            
            // verify that all groups have usable data.
            foreach(UserControl ctl in _groupControls) {
                if(ctl is IConfigGroup) {
                    IConfigGroup g = (IConfigGroup)ctl;
                    bool validate_fine=false;
                    string validation_errors="One or more data values is invalid.";
                    try {
                        validate_fine = g.ValidateData(out validation_errors);
                    } catch(Exception e) {
                        // A throwing validator counts as a failure, with the exception text as its
                        // message.
                        validation_errors = "Error validating data: "+e.Message;
                    }
                    if(!validate_fine) {
                        selectGroup(ctl);
                        MessageBox.Show( validation_errors );
                        return;
                    }
                }
            }

            // Calc if a restart is required
            bool restart_reqd = getRestartReqd();

            // Provide all IConfigGroup objects with a chance to save their
            // current settings.
            foreach(UserControl ctl in _groupControls) {
                if(ctl is IConfigGroup) {
                    IConfigGroup grp = (IConfigGroup)ctl;
                    bool b = false;
                    try {
                        b = grp.SaveChanges();
                    } catch {}
                    if(!b) {
                        MessageBox.Show( "One or more settings could not be saved.","Error" );
                        return;
                    }
                }
            }

            // flush changes to disk.
            DCAgentApp.Current.Config.Save();

            // restart the service if necessary
            if (restart_reqd && !new DCA_Registry().SuppressServiceRestartOnConfigChange) {
                // The prompt appears only when some page needs a restart and the registry setting
                // does not suppress it.
                DialogResult r = MessageBox.Show("The AD Agent service must be restarted for your changes to take effect.  Restart the service now?", "Restart AD Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes) {
                    _serviceControl.Restart();
                    ModalProgressDialog p = new ModalProgressDialog();
                    p.Timeout = 30000;
                    // Each status tick checks the service, and serviceRestartStatusTick asks the
                    // dialog to close once it is running.
                    p.StatusTick += new EventHandler(serviceRestartStatusTick);
                    p.ShowDialog(_parent);
                    p.Dispose();
                    // Notify the main loop that it might want to re-read the config file 
                    // so that the password isn't quite so obvious.
                    try {
                        Remote_aid.Monitor_SendReconfigAndRestart();
                    } catch {}
                }
            }

            // We're done - no changes pending anymore.
            setDirty(false);
        }

        private void serviceRestartStatusTick(object sender, EventArgs e) {
            if (_serviceControl.IsRunning) {
                // The sender is the progress dialog that raised the tick.
                ModalProgressDialog p = (ModalProgressDialog)sender;
                p.CloseRequest = true;
            }
        }

        private bool getRestartReqd() {
            // True as soon as any IConfigGroup page reports that it needs a restart.
            foreach(UserControl ctl in _groupControls) {
                if(ctl is IConfigGroup) {
                    IConfigGroup grp = (IConfigGroup)ctl;
                    if(grp.RequiresServiceRestart)
                        return true;
                }
            }
            return false;
        }

        internal void CancelChanges() {
            if (!_dirty)
                return;

            // Every IConfigGroup page is reverted, including pages the user never changed.
            foreach(UserControl ctl in _groupControls) {
                if(ctl is IConfigGroup) {
                    IConfigGroup grp = (IConfigGroup)ctl;
                    grp.RevertChanges();
                }
            }
            setDirty(false);
        }

        public bool Dirty {
            get { return _dirty; }
        }

        public bool MasterMode {
            get {
                // Reads the ServiceMode page directly, so it works only after Initialize has
                // created that page.
                Ctrl_cfg_mode c=(Ctrl_cfg_mode) _groupControls[(int)ConfigGroup.ServiceMode];
                return c.Current == Ctrl_cfg_mode.Mode.Master;
            }
        }

        public string MasterServer {
            get {
                Ctrl_cfg_mode c = (Ctrl_cfg_mode)_groupControls[(int)ConfigGroup.ServiceMode];
                return c.MasterServer;
            }
        }

        public bool IsCurrentPageReadonly {
            get {
                // The ServiceControl page is always editable; every other page is read-only unless
                // the mode page is set to Master.
                if(_currentGroup==ConfigGroup.ServiceControl)
                    return false;
                return !MasterMode;
            }
        }
    }
}
