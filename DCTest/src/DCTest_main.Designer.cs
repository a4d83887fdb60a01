namespace DCTest
{
    partial class DCTest_main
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
            this._menu = new System.Windows.Forms.MenuStrip();
            this._menuLoginSim = new System.Windows.Forms.ToolStripMenuItem();
            this._tabs = new System.Windows.Forms.TabControl();
            this._tabBulk = new System.Windows.Forms.TabPage();
            this._bulkDiscovery = new DCTest.BulkDiscovery();
            this._tabHive = new System.Windows.Forms.TabPage();
            this._hiveMaster = new System.Windows.Forms.TextBox();
            this._hiveDuration = new System.Windows.Forms.NumericUpDown();
            this._hiveChangeRate = new System.Windows.Forms.NumericUpDown();
            this._hiveRefreshRate = new System.Windows.Forms.NumericUpDown();
            this._hiveStart = new System.Windows.Forms.Button();
            this._hiveStop = new System.Windows.Forms.Button();
            this._hiveStatus = new System.Windows.Forms.Label();
            System.Windows.Forms.Label labelMaster = new System.Windows.Forms.Label();
            System.Windows.Forms.Label labelDuration = new System.Windows.Forms.Label();
            System.Windows.Forms.Label labelChangeRate = new System.Windows.Forms.Label();
            System.Windows.Forms.Label labelRefreshRate = new System.Windows.Forms.Label();
            this._menu.SuspendLayout();
            this._tabs.SuspendLayout();
            this._tabBulk.SuspendLayout();
            this._tabHive.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._hiveDuration)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._hiveChangeRate)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._hiveRefreshRate)).BeginInit();
            this.SuspendLayout();
            // 
            // _menu
            // 
            this._menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuLoginSim});
            this._menu.Location = new System.Drawing.Point(0, 0);
            this._menu.Name = "_menu";
            this._menu.Size = new System.Drawing.Size(880, 24);
            this._menu.TabIndex = 0;
            // 
            // _menuLoginSim
            // 
            this._menuLoginSim.Name = "_menuLoginSim";
            this._menuLoginSim.Size = new System.Drawing.Size(120, 20);
            this._menuLoginSim.Text = "&Login simulation...";
            this._menuLoginSim.Click += new System.EventHandler(this._menuLoginSim_Click);
            // 
            // _tabs
            // 
            this._tabs.Controls.Add(this._tabBulk);
            this._tabs.Controls.Add(this._tabHive);
            this._tabs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tabs.Location = new System.Drawing.Point(0, 24);
            this._tabs.Name = "_tabs";
            this._tabs.SelectedIndex = 0;
            this._tabs.Size = new System.Drawing.Size(880, 637);
            this._tabs.TabIndex = 1;
            // 
            // _tabBulk
            // 
            this._tabBulk.Controls.Add(this._bulkDiscovery);
            this._tabBulk.Location = new System.Drawing.Point(4, 22);
            this._tabBulk.Name = "_tabBulk";
            this._tabBulk.Size = new System.Drawing.Size(872, 611);
            this._tabBulk.TabIndex = 0;
            this._tabBulk.Text = "Bulk discovery";
            // 
            // _bulkDiscovery
            // 
            this._bulkDiscovery.Dock = System.Windows.Forms.DockStyle.Fill;
            this._bulkDiscovery.Location = new System.Drawing.Point(0, 0);
            this._bulkDiscovery.Name = "_bulkDiscovery";
            this._bulkDiscovery.Size = new System.Drawing.Size(872, 611);
            this._bulkDiscovery.TabIndex = 0;
            // 
            // _tabHive
            // 
            this._tabHive.Controls.Add(labelMaster);
            this._tabHive.Controls.Add(this._hiveMaster);
            this._tabHive.Controls.Add(labelDuration);
            this._tabHive.Controls.Add(this._hiveDuration);
            this._tabHive.Controls.Add(labelChangeRate);
            this._tabHive.Controls.Add(this._hiveChangeRate);
            this._tabHive.Controls.Add(labelRefreshRate);
            this._tabHive.Controls.Add(this._hiveRefreshRate);
            this._tabHive.Controls.Add(this._hiveStart);
            this._tabHive.Controls.Add(this._hiveStop);
            this._tabHive.Controls.Add(this._hiveStatus);
            this._tabHive.Location = new System.Drawing.Point(4, 22);
            this._tabHive.Name = "_tabHive";
            this._tabHive.Size = new System.Drawing.Size(872, 611);
            this._tabHive.TabIndex = 1;
            this._tabHive.Text = "Hive simulator";
            // 
            // labelMaster
            // 
            labelMaster.AutoSize = true;
            labelMaster.Location = new System.Drawing.Point(20, 23);
            labelMaster.Text = "Master server:";
            // 
            // _hiveMaster
            // 
            this._hiveMaster.Location = new System.Drawing.Point(200, 20);
            this._hiveMaster.Name = "_hiveMaster";
            this._hiveMaster.Size = new System.Drawing.Size(150, 20);
            this._hiveMaster.TabIndex = 0;
            // 
            // labelDuration
            // 
            labelDuration.AutoSize = true;
            labelDuration.Location = new System.Drawing.Point(20, 53);
            labelDuration.Text = "Duration (minutes):";
            // 
            // _hiveDuration
            // 
            this._hiveDuration.Location = new System.Drawing.Point(200, 50);
            this._hiveDuration.Maximum = new decimal(new int[] {
            100000, 0, 0, 0});
            this._hiveDuration.Name = "_hiveDuration";
            this._hiveDuration.Size = new System.Drawing.Size(80, 20);
            this._hiveDuration.TabIndex = 1;
            this._hiveDuration.Value = new decimal(new int[] {
            10, 0, 0, 0});
            // 
            // labelChangeRate
            // 
            labelChangeRate.AutoSize = true;
            labelChangeRate.Location = new System.Drawing.Point(20, 83);
            labelChangeRate.Text = "Session changes per minute:";
            // 
            // _hiveChangeRate
            // 
            this._hiveChangeRate.Location = new System.Drawing.Point(200, 80);
            this._hiveChangeRate.Maximum = new decimal(new int[] {
            1000000, 0, 0, 0});
            this._hiveChangeRate.Name = "_hiveChangeRate";
            this._hiveChangeRate.Size = new System.Drawing.Size(80, 20);
            this._hiveChangeRate.TabIndex = 2;
            this._hiveChangeRate.Value = new decimal(new int[] {
            60, 0, 0, 0});
            // 
            // labelRefreshRate
            // 
            labelRefreshRate.AutoSize = true;
            labelRefreshRate.Location = new System.Drawing.Point(20, 113);
            labelRefreshRate.Text = "Refresh rate (minutes):";
            // 
            // _hiveRefreshRate
            // 
            this._hiveRefreshRate.Location = new System.Drawing.Point(200, 110);
            this._hiveRefreshRate.Maximum = new decimal(new int[] {
            10000, 0, 0, 0});
            this._hiveRefreshRate.Name = "_hiveRefreshRate";
            this._hiveRefreshRate.Size = new System.Drawing.Size(80, 20);
            this._hiveRefreshRate.TabIndex = 3;
            this._hiveRefreshRate.Value = new decimal(new int[] {
            5, 0, 0, 0});
            // 
            // _hiveStart
            // 
            this._hiveStart.Location = new System.Drawing.Point(200, 145);
            this._hiveStart.Name = "_hiveStart";
            this._hiveStart.Size = new System.Drawing.Size(75, 23);
            this._hiveStart.TabIndex = 4;
            this._hiveStart.Text = "&Start";
            this._hiveStart.UseVisualStyleBackColor = true;
            this._hiveStart.Click += new System.EventHandler(this._hiveStart_Click);
            // 
            // _hiveStop
            // 
            this._hiveStop.Location = new System.Drawing.Point(285, 145);
            this._hiveStop.Name = "_hiveStop";
            this._hiveStop.Size = new System.Drawing.Size(75, 23);
            this._hiveStop.TabIndex = 5;
            this._hiveStop.Text = "S&top";
            this._hiveStop.UseVisualStyleBackColor = true;
            this._hiveStop.Click += new System.EventHandler(this._hiveStop_Click);
            // 
            // _hiveStatus
            // 
            this._hiveStatus.Location = new System.Drawing.Point(20, 185);
            this._hiveStatus.Name = "_hiveStatus";
            this._hiveStatus.Size = new System.Drawing.Size(600, 40);
            this._hiveStatus.TabIndex = 6;
            // 
            // DCTest_main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(880, 661);
            this.Controls.Add(this._tabs);
            this.Controls.Add(this._menu);
            this.MainMenuStrip = this._menu;
            this.Name = "DCTest_main";
            this.Text = "DCTest";
            this.Load += new System.EventHandler(this.DCTest_main_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DCTest_main_FormClosing);
            this._menu.ResumeLayout(false);
            this._menu.PerformLayout();
            this._tabs.ResumeLayout(false);
            this._tabBulk.ResumeLayout(false);
            this._tabHive.ResumeLayout(false);
            this._tabHive.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._hiveDuration)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._hiveChangeRate)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._hiveRefreshRate)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.MenuStrip _menu;
        private System.Windows.Forms.ToolStripMenuItem _menuLoginSim;
        private System.Windows.Forms.TabControl _tabs;
        private System.Windows.Forms.TabPage _tabBulk;
        private BulkDiscovery _bulkDiscovery;
        private System.Windows.Forms.TabPage _tabHive;
        private System.Windows.Forms.TextBox _hiveMaster;
        private System.Windows.Forms.NumericUpDown _hiveDuration;
        private System.Windows.Forms.NumericUpDown _hiveChangeRate;
        private System.Windows.Forms.NumericUpDown _hiveRefreshRate;
        private System.Windows.Forms.Button _hiveStart;
        private System.Windows.Forms.Button _hiveStop;
        private System.Windows.Forms.Label _hiveStatus;
    }
}
