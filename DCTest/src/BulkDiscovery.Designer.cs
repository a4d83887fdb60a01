namespace DCTest
{
    partial class BulkDiscovery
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
            this._startGeneration = new System.Windows.Forms.Button();
            this._targetPrimary = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panelX = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this._writeFilesOnly = new System.Windows.Forms.CheckBox();
            this._genProgress = new System.Windows.Forms.Label();
            this._genControls = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this._helpText = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this._subnetSpecs = new DCTest.SubnetSpecList();
            System.Windows.Forms.Button _cancel = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.panelX.SuspendLayout();
            this._genControls.SuspendLayout();
            this.panel2.SuspendLayout();
            this._helpText.SuspendLayout();
            this.SuspendLayout();
            // 
            // _cancel
            // 
            _cancel.Location = new System.Drawing.Point(137, 124);
            _cancel.Name = "_cancel";
            _cancel.Size = new System.Drawing.Size(75, 23);
            _cancel.TabIndex = 6;
            _cancel.Text = "&Cancel";
            _cancel.UseVisualStyleBackColor = true;
            _cancel.Click += new System.EventHandler(this.click_Cancel);
            // 
            // _startGeneration
            // 
            this._startGeneration.Location = new System.Drawing.Point(92, 83);
            this._startGeneration.Name = "_startGeneration";
            this._startGeneration.Size = new System.Drawing.Size(148, 23);
            this._startGeneration.TabIndex = 0;
            this._startGeneration.Text = "&Start data generation";
            this._startGeneration.UseVisualStyleBackColor = true;
            this._startGeneration.Click += new System.EventHandler(this._startGeneration_Click);
            // 
            // _targetPrimary
            // 
            this._targetPrimary.Location = new System.Drawing.Point(140, 14);
            this._targetPrimary.Name = "_targetPrimary";
            this._targetPrimary.Size = new System.Drawing.Size(100, 20);
            this._targetPrimary.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(32, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(93, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Primary AD Agent:";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this._subnetSpecs);
            this.panel1.Controls.Add(this.panelX);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point(398, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(467, 605);
            this.panel1.TabIndex = 3;
            // 
            // panelX
            // 
            this.panelX.Controls.Add(this.label2);
            this.panelX.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelX.Location = new System.Drawing.Point(0, 0);
            this.panelX.Name = "panelX";
            this.panelX.Size = new System.Drawing.Size(467, 18);
            this.panelX.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(178, 3);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(89, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Subnets Defined:";
            // 
            // _writeFilesOnly
            // 
            this._writeFilesOnly.AutoSize = true;
            this._writeFilesOnly.Location = new System.Drawing.Point(140, 40);
            this._writeFilesOnly.Name = "_writeFilesOnly";
            this._writeFilesOnly.Size = new System.Drawing.Size(94, 17);
            this._writeFilesOnly.TabIndex = 4;
            this._writeFilesOnly.Text = "&Write files only";
            this._writeFilesOnly.UseVisualStyleBackColor = true;
            // 
            // _genProgress
            // 
            this._genProgress.Location = new System.Drawing.Point(5, 9);
            this._genProgress.Name = "_genProgress";
            this._genProgress.Size = new System.Drawing.Size(277, 88);
            this._genProgress.TabIndex = 5;
            // 
            // _genControls
            // 
            this._genControls.Controls.Add(_cancel);
            this._genControls.Controls.Add(this._genProgress);
            this._genControls.Location = new System.Drawing.Point(3, 315);
            this._genControls.Name = "_genControls";
            this._genControls.Size = new System.Drawing.Size(301, 159);
            this._genControls.TabIndex = 6;
            this._genControls.Visible = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this._startGeneration);
            this.panel2.Controls.Add(this._writeFilesOnly);
            this.panel2.Controls.Add(this._targetPrimary);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(398, 145);
            this.panel2.TabIndex = 7;
            // 
            // _helpText
            // 
            this._helpText.Controls.Add(this.label3);
            this._helpText.Location = new System.Drawing.Point(3, 160);
            this._helpText.Name = "_helpText";
            this._helpText.Size = new System.Drawing.Size(356, 118);
            this._helpText.TabIndex = 8;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(14, 13);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(287, 44);
            this.label3.TabIndex = 0;
            this.label3.Text = "This page is used to generate bulk \"discovery\" records, as if they had been found in a domain controller's event log.";
            // 
            // _subnetSpecs
            // 
            this._subnetSpecs.Dock = System.Windows.Forms.DockStyle.Fill;
            this._subnetSpecs.Location = new System.Drawing.Point(0, 18);
            this._subnetSpecs.Name = "_subnetSpecs";
            this._subnetSpecs.Size = new System.Drawing.Size(467, 587);
            this._subnetSpecs.TabIndex = 0;
            // 
            // BulkDiscovery
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._helpText);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this._genControls);
            this.Controls.Add(this.panel1);
            this.Name = "BulkDiscovery";
            this.Size = new System.Drawing.Size(865, 605);
            this.Load += new System.EventHandler(this.BulkDiscovery_Load);
            this.panel1.ResumeLayout(false);
            this.panelX.ResumeLayout(false);
            this.panelX.PerformLayout();
            this._genControls.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this._helpText.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button _startGeneration;
        private System.Windows.Forms.TextBox _targetPrimary;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
        private SubnetSpecList _subnetSpecs;
        private System.Windows.Forms.Panel panelX;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.CheckBox _writeFilesOnly;
        private System.Windows.Forms.Label _genProgress;
        private System.Windows.Forms.Panel _genControls;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Panel _helpText;
        private System.Windows.Forms.Label label3;
    }
}
