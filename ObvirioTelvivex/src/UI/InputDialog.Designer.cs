namespace Obvirio.Telvivex.UI {
    partial class InputDialog {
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.uxInputPanel = new Telerik.WinControls.UI.RadPanel();
            this.uxDropdownInput = new Telerik.WinControls.UI.RadDropDownList();
            this.uxTextInput = new Telerik.WinControls.UI.RadTextBox();
            this.uxLabel = new Telerik.WinControls.UI.RadLabel();
            this.uxOK = new Telerik.WinControls.UI.RadButton();
            this.uxCancel = new Telerik.WinControls.UI.RadButton();
            ((System.ComponentModel.ISupportInitialize)(this.uxInputPanel)).BeginInit();
            this.uxInputPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.uxDropdownInput)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxTextInput)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxLabel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxOK)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxCancel)).BeginInit();
            this.SuspendLayout();
            // 
            // uxInputPanel
            // 
            this.uxInputPanel.BackColor = System.Drawing.SystemColors.Window;
            this.uxInputPanel.Controls.Add(this.uxLabel);
            this.uxInputPanel.Location = new System.Drawing.Point(12, 12);
            this.uxInputPanel.Name = "uxInputPanel";
            this.uxInputPanel.Size = new System.Drawing.Size(358, 105);
            this.uxInputPanel.TabIndex = 0;
            // 
            // uxDropdownInput
            // 
            this.uxDropdownInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxDropdownInput.Location = new System.Drawing.Point(12, 123);
            this.uxDropdownInput.MinimumSize = new System.Drawing.Size(342, 25);
            this.uxDropdownInput.Name = "uxDropdownInput";
            // 
            // 
            // 
            this.uxDropdownInput.RootElement.MinSize = new System.Drawing.Size(342, 25);
            this.uxDropdownInput.ShowImageInEditorArea = true;
            this.uxDropdownInput.Size = new System.Drawing.Size(358, 25);
            this.uxDropdownInput.TabIndex = 2;
            // 
            // uxTextInput
            // 
            this.uxTextInput.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxTextInput.Location = new System.Drawing.Point(12, 123);
            this.uxTextInput.MinimumSize = new System.Drawing.Size(342, 24);
            this.uxTextInput.Name = "uxTextInput";
            // 
            // 
            // 
            this.uxTextInput.RootElement.MinSize = new System.Drawing.Size(342, 24);
            this.uxTextInput.Size = new System.Drawing.Size(358, 24);
            this.uxTextInput.TabIndex = 1;
            this.uxTextInput.TabStop = false;
            // 
            // uxLabel
            // 
            this.uxLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxLabel.AutoSize = false;
            this.uxLabel.Location = new System.Drawing.Point(12, 3);
            this.uxLabel.MaximumSize = new System.Drawing.Size(342, 120);
            this.uxLabel.Name = "uxLabel";
            // 
            // 
            // 
            this.uxLabel.RootElement.MaxSize = new System.Drawing.Size(342, 120);
            this.uxLabel.Size = new System.Drawing.Size(332, 99);
            this.uxLabel.TabIndex = 0;
            this.uxLabel.Text = "Enter value";
            // 
            // uxOK
            // 
            this.uxOK.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.uxOK.Location = new System.Drawing.Point(144, 154);
            this.uxOK.Name = "uxOK";
            this.uxOK.Size = new System.Drawing.Size(110, 24);
            this.uxOK.TabIndex = 1;
            this.uxOK.Text = "OK";
            // 
            // uxCancel
            // 
            this.uxCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.uxCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.uxCancel.Location = new System.Drawing.Point(260, 154);
            this.uxCancel.Name = "uxCancel";
            this.uxCancel.Size = new System.Drawing.Size(110, 24);
            this.uxCancel.TabIndex = 2;
            this.uxCancel.Text = "Cancel";
            // 
            // InputDialog
            // 
            this.AcceptButton = this.uxOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.uxCancel;
            this.ClientSize = new System.Drawing.Size(382, 183);
            this.Controls.Add(this.uxDropdownInput);
            this.Controls.Add(this.uxTextInput);
            this.Controls.Add(this.uxCancel);
            this.Controls.Add(this.uxOK);
            this.Controls.Add(this.uxInputPanel);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(400, 228);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 228);
            this.Name = "InputDialog";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "InputDialog";
            ((System.ComponentModel.ISupportInitialize)(this.uxInputPanel)).EndInit();
            this.uxInputPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.uxDropdownInput)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxTextInput)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxLabel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxOK)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.uxCancel)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Telerik.WinControls.UI.RadPanel uxInputPanel;
        private Telerik.WinControls.UI.RadDropDownList uxDropdownInput;
        private Telerik.WinControls.UI.RadTextBox uxTextInput;
        private Telerik.WinControls.UI.RadLabel uxLabel;
        private Telerik.WinControls.UI.RadButton uxOK;
        private Telerik.WinControls.UI.RadButton uxCancel;
    }
}
