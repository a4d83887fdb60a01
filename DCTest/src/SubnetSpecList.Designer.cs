namespace DCTest
{
    partial class SubnetSpecList
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._gridSpecs = new System.Windows.Forms.DataGridView();
            this._contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addSubnetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteSubnetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._specBinding = new System.Windows.Forms.BindingSource(this.components);
            ((System.ComponentModel.ISupportInitialize)(this._gridSpecs)).BeginInit();
            this._contextMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._specBinding)).BeginInit();
            this.SuspendLayout();
            // 
            // _gridSpecs
            // 
            this._gridSpecs.AllowUserToAddRows = false;
            this._gridSpecs.AllowUserToOrderColumns = true;
            this._gridSpecs.CausesValidation = false;
            this._gridSpecs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._gridSpecs.ContextMenuStrip = this._contextMenu;
            this._gridSpecs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._gridSpecs.Location = new System.Drawing.Point(0, 0);
            this._gridSpecs.Name = "_gridSpecs";
            this._gridSpecs.Size = new System.Drawing.Size(613, 318);
            this._gridSpecs.TabIndex = 0;
            // 
            // _contextMenu
            // 
            this._contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addSubnetToolStripMenuItem,
            this.deleteSubnetToolStripMenuItem});
            this._contextMenu.Name = "_contextMenu";
            this._contextMenu.Size = new System.Drawing.Size(144, 48);
            // 
            // addSubnetToolStripMenuItem
            // 
            this.addSubnetToolStripMenuItem.Name = "addSubnetToolStripMenuItem";
            this.addSubnetToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.addSubnetToolStripMenuItem.Text = "&Add subnet";
            this.addSubnetToolStripMenuItem.Click += new System.EventHandler(this.menuAddSubnet);
            // 
            // deleteSubnetToolStripMenuItem
            // 
            this.deleteSubnetToolStripMenuItem.Name = "deleteSubnetToolStripMenuItem";
            this.deleteSubnetToolStripMenuItem.Size = new System.Drawing.Size(143, 22);
            this.deleteSubnetToolStripMenuItem.Text = "Delete subnet";
            this.deleteSubnetToolStripMenuItem.Click += new System.EventHandler(this.menuDeleteSubnet);
            // 
            // SubnetSpecList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ContextMenuStrip = this._contextMenu;
            this.Controls.Add(this._gridSpecs);
            this.Name = "SubnetSpecList";
            this.Size = new System.Drawing.Size(613, 318);
            this.Load += new System.EventHandler(this.SubnetSpecList_Load);
            ((System.ComponentModel.ISupportInitialize)(this._gridSpecs)).EndInit();
            this._contextMenu.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._specBinding)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView _gridSpecs;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        private System.Windows.Forms.ToolStripMenuItem addSubnetToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteSubnetToolStripMenuItem;
        private System.Windows.Forms.BindingSource _specBinding;
    }
}
