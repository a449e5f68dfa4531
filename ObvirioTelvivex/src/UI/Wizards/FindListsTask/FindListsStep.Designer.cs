namespace Obvirio.Telvivex.UI.Wizards.FindListsTask {
    partial class FindListsStep {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing ) {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.uxProgressBar = new System.Windows.Forms.ProgressBar();
            this.uxOperationText = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // uxContent
            // 
            this.uxContent.Controls.Add(this.uxOperationText);
            this.uxContent.Controls.Add(this.uxProgressBar);
            this.uxContent.Controls.Add(this.label1);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(-3, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(206, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Please wait while we locate your task lists";
            // 
            // uxProgressBar
            // 
            this.uxProgressBar.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.uxProgressBar.ForeColor = System.Drawing.Color.Lime;
            this.uxProgressBar.Location = new System.Drawing.Point(44, 86);
            this.uxProgressBar.Name = "uxProgressBar";
            this.uxProgressBar.Size = new System.Drawing.Size(352, 23);
            this.uxProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.uxProgressBar.TabIndex = 6;
            // 
            // uxOperationText
            // 
            this.uxOperationText.Location = new System.Drawing.Point(44, 67);
            this.uxOperationText.Name = "uxOperationText";
            this.uxOperationText.Size = new System.Drawing.Size(89, 13);
            this.uxOperationText.TabIndex = 7;
            this.uxOperationText.Text = "Initiating search...";
            // 
            // FindListsStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "FindListsStep";
            this.PageTitle = "Find My Task lists";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.uxContent.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar uxProgressBar;
        private DevExpress.XtraEditors.LabelControl uxOperationText;
    }
}
