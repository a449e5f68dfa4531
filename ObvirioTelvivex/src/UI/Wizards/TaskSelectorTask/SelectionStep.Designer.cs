using Obvirio.Telvivex.UI.Controls;

namespace Obvirio.Telvivex.UI.Wizards.TaskSelectorTask
{
    partial class SelectionStep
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
            this.uxFindMyTasks = new CommandLink();
            this.uxRegister = new CommandLink();
            this.uxAddSource = new CommandLink();
            this.uxShareSource = new CommandLink();
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
            this.uxContent.SuspendLayout();
            this.SuspendLayout();
            //
            // uxContent
            //
            this.uxContent.Controls.Add(this.uxShareSource);
            this.uxContent.Controls.Add(this.uxAddSource);
            this.uxContent.Controls.Add(this.uxRegister);
            this.uxContent.Controls.Add(this.uxFindMyTasks);
            // 
            // uxFindMyTasks
            // 
            this.uxFindMyTasks.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.uxFindMyTasks.Location = new System.Drawing.Point(24, 106);
            this.uxFindMyTasks.Margin = new System.Windows.Forms.Padding(0);
            this.uxFindMyTasks.Name = "uxFindMyTasks";
            this.uxFindMyTasks.Size = new System.Drawing.Size(387, 44);
            this.uxFindMyTasks.TabIndex = 8;
            this.uxFindMyTasks.Text = "Search for My Tasks";
            this.uxFindMyTasks.UseVisualStyleBackColor = true;
            this.uxFindMyTasks.Click += new System.EventHandler(this.uxFindMyTasks_Click);
            // 
            // uxRegister
            // 
            this.uxRegister.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.uxRegister.Location = new System.Drawing.Point(24, 150);
            this.uxRegister.Margin = new System.Windows.Forms.Padding(0);
            this.uxRegister.Name = "uxRegister";
            this.uxRegister.Size = new System.Drawing.Size(387, 44);
            this.uxRegister.TabIndex = 9;
            this.uxRegister.Text = "Register ProperSync";
            this.uxRegister.UseVisualStyleBackColor = true;
            this.uxRegister.Click += new System.EventHandler(this.uxRegister_Click);
            //
            // uxAddSource
            //
            this.uxAddSource.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.uxAddSource.Location = new System.Drawing.Point(24, 18);
            this.uxAddSource.Margin = new System.Windows.Forms.Padding(0);
            this.uxAddSource.Name = "uxAddSource";
            this.uxAddSource.Size = new System.Drawing.Size(387, 44);
            this.uxAddSource.TabIndex = 10;
            this.uxAddSource.Text = "Add a ProperSync Source";
            this.uxAddSource.UseVisualStyleBackColor = true;
            this.uxAddSource.Click += new System.EventHandler(this.uxAddSource_Click);
            // 
            // uxShareSource
            // 
            this.uxShareSource.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.uxShareSource.Location = new System.Drawing.Point(24, 62);
            this.uxShareSource.Margin = new System.Windows.Forms.Padding(0);
            this.uxShareSource.Name = "uxShareSource";
            this.uxShareSource.Size = new System.Drawing.Size(387, 44);
            this.uxShareSource.TabIndex = 11;
            this.uxShareSource.Text = "Share a ProperSync Source";
            this.uxShareSource.UseVisualStyleBackColor = true;
            this.uxShareSource.Click += new System.EventHandler(this.uxShareSource_Click);
            // 
            // SelectionStep
            // 
            this.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.Appearance.Options.UseBackColor = true;
            this.Name = "SelectionStep";
            this.PageTitle = "Choose a task";
            ((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
            this.uxContent.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private CommandLink uxFindMyTasks;
        private CommandLink uxRegister;
        private CommandLink uxAddSource;
        private CommandLink uxShareSource;

        #endregion
    }
}
