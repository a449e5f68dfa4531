namespace Obvirio.Telvivex.UI.Wizards.FindListsTask
{
    partial class AddListsStep
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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
            this.uxStatusText = new DevExpress.XtraEditors.LabelControl();
            this.uxProgressBar = new System.Windows.Forms.ProgressBar();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.uxTell = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxContent
            // 
            this.uxContent.Controls.Add(this.uxTell);
            this.uxContent.Controls.Add(this.labelControl1);
            this.uxContent.Controls.Add(this.uxStatusText);
            this.uxContent.Controls.Add(this.uxProgressBar);
            // 
            // uxStatusText
            // 
            this.uxStatusText.Location = new System.Drawing.Point(34, 57);
            this.uxStatusText.Name = "uxStatusText";
            this.uxStatusText.Size = new System.Drawing.Size(107, 13);
            this.uxStatusText.TabIndex = 9;
            this.uxStatusText.Text = "Processing task lists...";
            // 
            // uxProgressBar
            // 
            this.uxProgressBar.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.uxProgressBar.ForeColor = System.Drawing.Color.LimeGreen;
            this.uxProgressBar.Location = new System.Drawing.Point(34, 76);
            this.uxProgressBar.Name = "uxProgressBar";
            this.uxProgressBar.Size = new System.Drawing.Size(367, 23);
            this.uxProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.uxProgressBar.TabIndex = 8;
            // 
            // labelControl1
            // 
            this.labelControl1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.labelControl1.Location = new System.Drawing.Point(34, 135);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(367, 26);
            this.labelControl1.TabIndex = 10;
            this.labelControl1.Text = "Task management just got a lot easier now that you are syncing your SharePoint ta" +
                "sks to Outlook!";
            // 
            // uxTell
            // 
            this.uxTell.Location = new System.Drawing.Point(34, 167);
            this.uxTell.Name = "uxTell";
            this.uxTell.Size = new System.Drawing.Size(226, 23);
            this.uxTell.TabIndex = 12;
            this.uxTell.Text = "Help others get started with ProperSync";
            this.uxTell.Click += new System.EventHandler(this.uxTell_Click);
            // 
            // AddListsStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "AddListsStep";
            this.PageTitle = "Add task lists";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.uxContent.PerformLayout();
            this.ResumeLayout(false);

        }

        private DevExpress.XtraEditors.LabelControl uxStatusText;
        private System.Windows.Forms.ProgressBar uxProgressBar;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.SimpleButton uxTell;

        #endregion
    }
}
