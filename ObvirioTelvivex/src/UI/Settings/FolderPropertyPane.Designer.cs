namespace Obvirio.Telvivex.UI.Settings
{
    partial class FolderPropertyPane
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.uxDeleteSource = new DevExpress.XtraEditors.SimpleButton();
            this.uxSettings = new DevExpress.XtraEditors.SimpleButton();
            this.uxAddConnection = new DevExpress.XtraEditors.SimpleButton();
            this.uxLaF = new DevExpress.LookAndFeel.DefaultLookAndFeel(this.components);
            this.uxViewSettings = new DevExpress.XtraEditors.SimpleButton();
            this.uxSourceList = new DevExpress.XtraEditors.ListBoxControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.uxSourceList)).BeginInit();
            this.SuspendLayout();
            // 
            // uxDeleteSource
            // 
            this.uxDeleteSource.Location = new System.Drawing.Point(12, 174);
            this.uxDeleteSource.Name = "uxDeleteSource";
            this.uxDeleteSource.Size = new System.Drawing.Size(75, 23);
            this.uxDeleteSource.TabIndex = 8;
            this.uxDeleteSource.Text = "Remove";
            this.uxDeleteSource.Click += new System.EventHandler(this.uxDeleteSource_Click);
            // 
            // uxSettings
            // 
            this.uxSettings.Location = new System.Drawing.Point(93, 174);
            this.uxSettings.Name = "uxSettings";
            this.uxSettings.Size = new System.Drawing.Size(75, 23);
            this.uxSettings.TabIndex = 9;
            this.uxSettings.Text = "Settings...";
            this.uxSettings.Click += new System.EventHandler(this.uxSettings_Click);
            // 
            // uxAddConnection
            // 
            this.uxAddConnection.Location = new System.Drawing.Point(265, 174);
            this.uxAddConnection.Name = "uxAddConnection";
            this.uxAddConnection.Size = new System.Drawing.Size(96, 23);
            this.uxAddConnection.TabIndex = 10;
            this.uxAddConnection.Text = "Add source...";
            this.uxAddConnection.Click += new System.EventHandler(this.uxAddConnection_Click);
            // 
            // uxLaF
            // 
            this.uxLaF.LookAndFeel.SkinName = "Office 2010 Silver";
            this.uxLaF.LookAndFeel.UseWindowsXPTheme = true;
            // 
            // uxViewSettings
            // 
            this.uxViewSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.uxViewSettings.Location = new System.Drawing.Point(12, 317);
            this.uxViewSettings.Name = "uxViewSettings";
            this.uxViewSettings.Size = new System.Drawing.Size(155, 23);
            this.uxViewSettings.TabIndex = 11;
            this.uxViewSettings.Text = "ProperSync Settings...";
            this.uxViewSettings.Click += new System.EventHandler(this.uxViewSettings_Click);
            // 
            // uxSourceList
            // 
            this.uxSourceList.Location = new System.Drawing.Point(12, 35);
            this.uxSourceList.Name = "uxSourceList";
            this.uxSourceList.Size = new System.Drawing.Size(349, 133);
            this.uxSourceList.SortOrder = System.Windows.Forms.SortOrder.Ascending;
            this.uxSourceList.TabIndex = 12;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(12, 15);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(88, 13);
            this.labelControl1.TabIndex = 13;
            this.labelControl1.Text = "Attached sources:";
            // 
            // FolderPropertyPane
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.labelControl1);
            this.Controls.Add(this.uxSourceList);
            this.Controls.Add(this.uxViewSettings);
            this.Controls.Add(this.uxAddConnection);
            this.Controls.Add(this.uxSettings);
            this.Controls.Add(this.uxDeleteSource);
            this.LookAndFeel.SkinName = "Seven Classic";
            this.MinimumSize = new System.Drawing.Size(378, 352);
            this.Name = "FolderPropertyPane";
            this.Size = new System.Drawing.Size(378, 352);
            this.Load += new System.EventHandler(this.this_Load);
            ((System.ComponentModel.ISupportInitialize)(this.uxSourceList)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private DevExpress.XtraEditors.SimpleButton uxDeleteSource;
        private DevExpress.XtraEditors.SimpleButton uxSettings;
        private DevExpress.XtraEditors.SimpleButton uxAddConnection;
        private DevExpress.LookAndFeel.DefaultLookAndFeel uxLaF;
        private DevExpress.XtraEditors.SimpleButton uxViewSettings;
        private DevExpress.XtraEditors.ListBoxControl uxSourceList;
        private DevExpress.XtraEditors.LabelControl labelControl1;
    }
}
