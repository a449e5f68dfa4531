namespace Obvirio.Telvivex.UI.Wizards.SharingTask {
    partial class ShareStep {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.uxSuggestedFolder = new DevExpress.XtraEditors.TextEdit();
            this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
            this.uxListGuid = new DevExpress.XtraEditors.TextEdit();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.uxResourceUrl = new DevExpress.XtraEditors.TextEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.uxCopyLink = new DevExpress.XtraEditors.SimpleButton();
            this.uxListName = new DevExpress.XtraEditors.TextEdit();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxSuggestedFolder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListGuid.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxResourceUrl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListName.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // uxContent
            // 
            this.uxContent.Controls.Add(this.uxListName);
            this.uxContent.Controls.Add(this.labelControl3);
            this.uxContent.Controls.Add(this.uxSuggestedFolder);
            this.uxContent.Controls.Add(this.labelControl4);
            this.uxContent.Controls.Add(this.uxListGuid);
            this.uxContent.Controls.Add(this.labelControl2);
            this.uxContent.Controls.Add(this.uxResourceUrl);
            this.uxContent.Controls.Add(this.labelControl1);
            this.uxContent.Controls.Add(this.uxCopyLink);
            // 
            // uxSuggestedFolder
            // 
            this.uxSuggestedFolder.Location = new System.Drawing.Point(117, 116);
            this.uxSuggestedFolder.Name = "uxSuggestedFolder";
            this.uxSuggestedFolder.Size = new System.Drawing.Size(278, 20);
            this.uxSuggestedFolder.TabIndex = 17;
            // 
            // labelControl4
            // 
            this.labelControl4.Location = new System.Drawing.Point(22, 119);
            this.labelControl4.Name = "labelControl4";
            this.labelControl4.Size = new System.Drawing.Size(86, 13);
            this.labelControl4.TabIndex = 16;
            this.labelControl4.Text = "Suggested folder:";
            // 
            // uxListGuid
            // 
            this.uxListGuid.Location = new System.Drawing.Point(117, 62);
            this.uxListGuid.Name = "uxListGuid";
            this.uxListGuid.Properties.ReadOnly = true;
            this.uxListGuid.Size = new System.Drawing.Size(278, 20);
            this.uxListGuid.TabIndex = 15;
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point(64, 65);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(44, 13);
            this.labelControl2.TabIndex = 14;
            this.labelControl2.Text = "List Guid:";
            // 
            // uxResourceUrl
            // 
            this.uxResourceUrl.Location = new System.Drawing.Point(117, 36);
            this.uxResourceUrl.Name = "uxResourceUrl";
            this.uxResourceUrl.Properties.ReadOnly = true;
            this.uxResourceUrl.Size = new System.Drawing.Size(278, 20);
            this.uxResourceUrl.TabIndex = 13;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(67, 39);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(41, 13);
            this.labelControl1.TabIndex = 12;
            this.labelControl1.Text = "Web url:";
            // 
            // uxCopyLink
            // 
            this.uxCopyLink.Location = new System.Drawing.Point(33, 180);
            this.uxCopyLink.Name = "uxCopyLink";
            this.uxCopyLink.Size = new System.Drawing.Size(139, 23);
            this.uxCopyLink.TabIndex = 11;
            this.uxCopyLink.Text = "Copy Sharing Url";
            this.uxCopyLink.Click += new System.EventHandler(this.uxCopyLink_Click);
            // 
            // uxListName
            // 
            this.uxListName.Location = new System.Drawing.Point(117, 88);
            this.uxListName.Name = "uxListName";
            this.uxListName.Properties.ReadOnly = true;
            this.uxListName.Size = new System.Drawing.Size(278, 20);
            this.uxListName.TabIndex = 19;
            // 
            // labelControl3
            // 
            this.labelControl3.Location = new System.Drawing.Point(59, 91);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size(49, 13);
            this.labelControl3.TabIndex = 18;
            this.labelControl3.Text = "List name:";
            // 
            // ShareStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "ShareStep";
            this.PageTitle = "Complete sharing source";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.uxContent.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxSuggestedFolder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListGuid.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxResourceUrl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListName.Properties)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraEditors.TextEdit uxSuggestedFolder;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.TextEdit uxListGuid;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.TextEdit uxResourceUrl;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.SimpleButton uxCopyLink;
        private DevExpress.XtraEditors.TextEdit uxListName;
        private DevExpress.XtraEditors.LabelControl labelControl3;
    }
}
