using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// Settings page for the team's domains: each domain with its domain controllers, ticked when
	/// the domain is monitored for logons (DomainCfg.Enabled).
	/// </summary>
	public class Ctrl_cfg_DCs : System.Windows.Forms.UserControl, IConfigGroup
	{
		bool _loading = false;
		bool _changed = false;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListView _domains;
		private System.Windows.Forms.ColumnHeader colDomain;
		private System.Windows.Forms.ColumnHeader colDns;
		private System.Windows.Forms.ColumnHeader colParent;
		private System.Windows.Forms.ColumnHeader colDCs;
		private System.ComponentModel.IContainer components = null;

		public event EventHandler Dirty;
		public event ConfigEdit.EditorSig Editor;

		public Ctrl_cfg_DCs()
		{
			// This call is required by the Windows Forms Designer.
			InitializeComponent();

			RevertChanges();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this._domains = new System.Windows.Forms.ListView();
			this.colDomain = new System.Windows.Forms.ColumnHeader();
			this.colDns = new System.Windows.Forms.ColumnHeader();
			this.colParent = new System.Windows.Forms.ColumnHeader();
			this.colDCs = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(20, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(510, 30);
			this.label1.TabIndex = 0;
			this.label1.Text = "Logons are monitored in the ticked domains, on the domain controllers listed for each.";
			// 
			// _domains
			// 
			this._domains.CheckBoxes = true;
			this._domains.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.colDomain,
				this.colDns,
				this.colParent,
				this.colDCs});
			this._domains.FullRowSelect = true;
			this._domains.Location = new System.Drawing.Point(20, 55);
			this._domains.Name = "_domains";
			this._domains.Size = new System.Drawing.Size(510, 360);
			this._domains.TabIndex = 1;
			this._domains.View = System.Windows.Forms.View.Details;
			this._domains.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this._domains_ItemChecked);
			// 
			// colDomain
			// 
			this.colDomain.Text = "Domain";
			this.colDomain.Width = 100;
			// 
			// colDns
			// 
			this.colDns.Text = "DNS name";
			this.colDns.Width = 140;
			// 
			// colParent
			// 
			this.colParent.Text = "Parent";
			this.colParent.Width = 100;
			// 
			// colDCs
			// 
			this.colDCs.Text = "Domain controllers";
			this.colDCs.Width = 160;
			// 
			// Ctrl_cfg_DCs
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.label1);
			this.Controls.Add(this._domains);
			this.Name = "Ctrl_cfg_DCs";
			this.Size = new System.Drawing.Size(550, 440);
			this.Text = "Domains";
			this.ResumeLayout(false);
		}
		#endregion

		private void _domains_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			if (_loading)
				return;
			_changed = true;
			if (Dirty != null)
				Dirty(this, null);
		}

		public bool ValidateData(out string errors)
		{
			errors = null;
			return true;
		}

		public bool SaveChanges()
		{
			if (_changed)
			{
				foreach (ListViewItem item in _domains.Items)
					((DomainCfg)item.Tag).Enabled = item.Checked;
			}
			_changed = false;
			return true;
		}

		public void RevertChanges()
		{
			_loading = true;
			_domains.Items.Clear();
			foreach (DomainCfg domain in DCAgentApp.Current.Config.Domains)
			{
				string[] dcs = new string[domain.DCs.Count];
				for (int i = 0; i < dcs.Length; i++)
					dcs[i] = domain.DCs[i].MachineName;
				ListViewItem item = new ListViewItem(new string[] { domain.NetbiosName, domain.DnsName, domain.ParentName, String.Join(", ", dcs) });
				item.Tag = domain;
				item.Checked = domain.Enabled;
				_domains.Items.Add(item);
			}
			_loading = false;
			_changed = false;
		}

		public bool RequiresServiceRestart
		{
			get { return _changed; }
		}
	}
}
