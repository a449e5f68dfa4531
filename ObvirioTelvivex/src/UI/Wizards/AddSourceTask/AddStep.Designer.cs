namespace Obvirio.Telvivex.UI.Wizards.AddSourceTask
{
    partial class AddStep
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {

            this.uxFolderPicker = new DevExpress.XtraEditors.SimpleButton();
            this.uxSelectedFolder = new DevExpress.XtraEditors.TextEdit();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            this.uxListName = new DevExpress.XtraEditors.TextEdit();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.uxResourceUrl = new DevExpress.XtraEditors.TextEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.uxAutoImport = new DevExpress.XtraEditors.CheckEdit();
            this.uxSuggestedFolder = new DevExpress.XtraEditors.TextEdit();
            this.uxSuggestedFolderLabel = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxSelectedFolder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListName.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxResourceUrl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAutoImport.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSuggestedFolder.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // uxContent
            // 
            this.uxContent.Controls.Add( this.uxSuggestedFolder );
            this.uxContent.Controls.Add( this.uxSuggestedFolderLabel );
            this.uxContent.Controls.Add( this.uxAutoImport );
            this.uxContent.Controls.Add( this.uxFolderPicker );
            this.uxContent.Controls.Add( this.uxSelectedFolder );
            this.uxContent.Controls.Add( this.labelControl3 );
            this.uxContent.Controls.Add( this.uxListName );
            this.uxContent.Controls.Add( this.labelControl2 );
            this.uxContent.Controls.Add( this.uxResourceUrl );
            this.uxContent.Controls.Add( this.labelControl1 );
            // 
            // uxFolderPicker
            // 
            this.uxFolderPicker.Location = new System.Drawing.Point( 322, 141 );
            this.uxFolderPicker.Margin = new System.Windows.Forms.Padding( 2 );
            this.uxFolderPicker.Name = "uxFolderPicker";
            this.uxFolderPicker.Padding = new System.Windows.Forms.Padding( 3 );
            this.uxFolderPicker.Size = new System.Drawing.Size( 88, 23 );
            this.uxFolderPicker.TabIndex = 36;
            this.uxFolderPicker.Text = "Choose folder";
            this.uxFolderPicker.Click += new System.EventHandler( this.uxFolderPicker_Click );
            // 
            // uxSelectedFolder
            // 
            this.uxSelectedFolder.Location = new System.Drawing.Point( 112, 144 );
            this.uxSelectedFolder.Name = "uxSelectedFolder";
            this.uxSelectedFolder.Properties.ReadOnly = true;
            this.uxSelectedFolder.Size = new System.Drawing.Size( 205, 20 );
            this.uxSelectedFolder.TabIndex = 35;
            // 
            // labelControl3
            // 
            this.labelControl3.Location = new System.Drawing.Point( 38, 147 );
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size( 67, 13 );
            this.labelControl3.TabIndex = 34;
            this.labelControl3.Text = "Add to folder:";
            // 
            // uxListName
            // 
            this.uxListName.Location = new System.Drawing.Point( 114, 50 );
            this.uxListName.Name = "uxListName";
            this.uxListName.Properties.ReadOnly = true;
            this.uxListName.Size = new System.Drawing.Size( 232, 20 );
            this.uxListName.TabIndex = 31;
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point( 56, 53 );
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size( 49, 13 );
            this.labelControl2.TabIndex = 30;
            this.labelControl2.Text = "List name:";
            // 
            // uxResourceUrl
            // 
            this.uxResourceUrl.Location = new System.Drawing.Point( 114, 24 );
            this.uxResourceUrl.Name = "uxResourceUrl";
            this.uxResourceUrl.Properties.ReadOnly = true;
            this.uxResourceUrl.Size = new System.Drawing.Size( 232, 20 );
            this.uxResourceUrl.TabIndex = 29;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point( 64, 26 );
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size( 42, 13 );
            this.labelControl1.TabIndex = 28;
            this.labelControl1.Text = "Web Url:";
            // 
            // uxAutoImport
            // 
            this.uxAutoImport.Location = new System.Drawing.Point( 110, 170 );
            this.uxAutoImport.Name = "uxAutoImport";
            this.uxAutoImport.Properties.Caption = "Automatically import properties";
            this.uxAutoImport.Size = new System.Drawing.Size( 179, 19 );
            this.uxAutoImport.TabIndex = 37;
            this.uxAutoImport.CheckedChanged += new System.EventHandler( this.uxAutoImport_CheckedChanged );
            // 
            // uxSuggestedFolder
            // 
            this.uxSuggestedFolder.Location = new System.Drawing.Point( 114, 76 );
            this.uxSuggestedFolder.Name = "uxSuggestedFolder";
            this.uxSuggestedFolder.Properties.ReadOnly = true;
            this.uxSuggestedFolder.Size = new System.Drawing.Size( 203, 20 );
            this.uxSuggestedFolder.TabIndex = 39;
            // 
            // uxSuggestedFolderLabel
            // 
            this.uxSuggestedFolderLabel.Location = new System.Drawing.Point( 19, 79 );
            this.uxSuggestedFolderLabel.Name = "uxSuggestedFolderLabel";
            this.uxSuggestedFolderLabel.Size = new System.Drawing.Size( 86, 13 );
            this.uxSuggestedFolderLabel.TabIndex = 38;
            this.uxSuggestedFolderLabel.Text = "Suggested folder:";
            // 
            // AddStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Name = "AddStep";
            this.PageTitle = "Add source";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.uxContent.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxSelectedFolder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxListName.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxResourceUrl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxAutoImport.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxSuggestedFolder.Properties)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraEditors.SimpleButton uxFolderPicker;
        private DevExpress.XtraEditors.TextEdit uxSelectedFolder;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.TextEdit uxListName;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.TextEdit uxResourceUrl;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.CheckEdit uxAutoImport;
        private DevExpress.XtraEditors.TextEdit uxSuggestedFolder;
        private DevExpress.XtraEditors.LabelControl uxSuggestedFolderLabel;
    }
}
