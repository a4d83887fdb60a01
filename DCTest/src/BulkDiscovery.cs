/*
 * A user control that collects a primary agent name, a write-files-only flag and a list of
 * subnets, keeps them in an XML file under the config's bin directory, and runs a
 * BulkDiscoveryGenerator with them. Saved state is restored on Load and written back when the
 * hosting form closes and again at the start of each run. Generation runs synchronously inside the
 * Start click handler, and the generator's progress callback is the only point where the UI
 * updates and the Cancel flag is handed back to the generator.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using LibDcAgent;

namespace DCTest
{
    public partial class BulkDiscovery : UserControl
    {
        /// <summary>
        /// Set by the Cancel button, reset at the start of each run, and passed back to the
        /// generator by generatorProgress.
        /// </summary>
        bool _cancelGen = false;
        public BulkDiscovery()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read from the application singleton on every access, not cached.
        /// </summary>
        TeamConfig Config
        {
            get { return DCAgentApp.Current.Config; }
        }

        string savePath
        {
            get { return Config.BinDir + @"\DcTest_BulkDiscoverConfig.xml"; }
        }

        /// <summary>
        /// FindForm returns the hosting form, so the control must already be on a form when Load
        /// fires.
        /// </summary>
        private void BulkDiscovery_Load(object sender, EventArgs e)
        {
            _helpText.Dock = DockStyle.Fill;
            FindForm().FormClosing += new FormClosingEventHandler(BulkDiscovery_FormClosing);
            _writeFilesOnly.CheckedChanged += delegate(object _sndr, EventArgs _evt)
            {
                _targetPrimary.Enabled = !_writeFilesOnly.Checked;
            };
            // Loaded after the handler is attached, so a saved write-files-only disables the box.
            loadState(savePath);
        }

        void BulkDiscovery_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            saveState(savePath);
        }

        /// <summary>
        /// Each attribute is applied only if present, so a missing one leaves the designer default;
        /// Convert.ToBoolean reads the "True"/"False" text that bool.ToString writes in saveState.
        /// </summary>
        void loadState(string filepath)
        {
            XmlDocument dom = initDom(filepath);
            XmlElement rt = (XmlElement)dom.SelectSingleNode("/root");
            XmlElement sub;
            if (rt.HasAttribute("writeFilesOnly"))
                _writeFilesOnly.Checked = Convert.ToBoolean(rt.Attributes["writeFilesOnly"].Value);
            if (rt.HasAttribute("masterName")) _targetPrimary.Text = rt.Attributes["masterName"].Value;
            sub = (XmlElement)dom.SelectSingleNode("/root/subnetSpec");
            if (sub != null)
            {
                _subnetSpecs.LoadFrom(sub);
            }
        }

        /// <summary>
        /// The file is reloaded first so other content in it is kept; RemoveAll empties the
        /// subnetSpec element, attributes included, before the list writes itself into it.
        /// </summary>
        void saveState(string filepath)
        {
            XmlDocument dom = initDom(filepath);
            XmlElement rt = (XmlElement)dom.SelectSingleNode("/root");
            rt.SetAttribute("writeFilesOnly", _writeFilesOnly.Checked.ToString());
            rt.SetAttribute("masterName", _targetPrimary.Text);
            XmlElement sub = (XmlElement)dom.SelectSingleNode("/root/subnetSpec");
            sub.RemoveAll();
            _subnetSpecs.SubnetList.SaveTo(sub);
            dom.Save(filepath);
        }

        /// <summary>
        /// A new file yields a skeleton of a root element with an empty subnetSpec child, so both
        /// XPath lookups in the callers find their element.
        /// </summary>
        XmlDocument initDom(string filepath)
        {
            XmlDocument dom = new XmlDocument();
            if (File.Exists(filepath))
            {
                dom.Load(filepath);
            }
            else
            {
                XmlElement rt = dom.CreateElement("root");
                dom.AppendChild(rt);
                XmlElement sn = dom.CreateElement("subnetSpec");
                rt.AppendChild(sn);
            }
            return dom;
        }

        private void _startGeneration_Click(object sender, EventArgs e)
        {
            Control[] ctls = new Control[] { _targetPrimary, _writeFilesOnly, _subnetSpecs, _startGeneration, _writeFilesOnly };
            foreach(Control c1 in ctls) c1.Enabled = false;
            // Settings reach disk before generation starts, so they persist even if the run
            // throws.
            saveState(savePath);
            // Swaps the help panel for the progress panel in one layout pass.
            SuspendLayout();
            _cancelGen = false;
            _helpText.Dock = DockStyle.Bottom;
            _helpText.Visible = false;
            _genControls.Visible = true;
            _genControls.Dock = DockStyle.Fill;
            PerformLayout();

            BulkDiscoveryGenerator gen = new BulkDiscoveryGenerator();
            gen.SubnetList = _subnetSpecs.SubnetList;
            gen.MasterAgent = _targetPrimary.Text;
            gen.WriteFilesOnly = _writeFilesOnly.Checked;
            gen.Progress += new BulkDiscoveryGenerator.ProgressHandler(generatorProgress);

            // Generate blocks the UI thread; the finally re-enables the controls even when it
            // throws.
            try
            {
                gen.Generate();
            }
            finally
            {
                // ready for next run.
                foreach (Control c in ctls) c.Enabled = true;
                // The loop above enabled the agent box unconditionally, so the write-files-only
                // rule is applied again here.
                _targetPrimary.Enabled = !gen.WriteFilesOnly;
            }
        }

        /// <summary>
        /// A non-null msg wins; otherwise a session is shown as three lines, and only that branch
        /// pumps messages with DoEvents, which is what lets the Cancel click run.
        /// </summary>
        private void generatorProgress(Subnet sbn, LibDcAgent.Session ses, string msg, ref bool cancel)
        {
            if (msg != null)
            {
                _genProgress.Text = msg;
            }
            else if (ses != null)
            {
                _genProgress.Text = string.Format("Adding:\r\nIP: {0}\r\nMachine: {1}\r\nUser: {2}",
                    ses.IpAddress, ses.WorkstationName, ses.FullUser);
                Application.DoEvents();
            }
            cancel = _cancelGen;
        }

        /// <summary>
        /// The flag reaches the generator only at its next progress callback.
        /// </summary>
        private void click_Cancel(object sender, EventArgs e)
        {
            _cancelGen = true;
        }
    }
}
