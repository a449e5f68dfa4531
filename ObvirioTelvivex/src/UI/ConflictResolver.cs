/*
 * Builds a window that holds one Telerik scrollable panel, laid out by InitializeComponent, which
 * the constructor calls. Dispose releases the designer's component container before the base form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telerik.WinControls.UI;

namespace Obvirio.Telvivex.UI
{
    public class ConflictResolver : System.Windows.Forms.Form
    {
        private RadScrollablePanel radScrollablePanel1;
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended, and the panel's BeginInit/EndInit pair brackets its settings, so it
        /// applies them once.
        /// </summary>
        private void InitializeComponent()
        {
            this.radScrollablePanel1 = new Telerik.WinControls.UI.RadScrollablePanel();
            ((System.ComponentModel.ISupportInitialize)(this.radScrollablePanel1)).BeginInit();
            this.radScrollablePanel1.SuspendLayout();
            this.SuspendLayout();
            // radScrollablePanel1
            this.radScrollablePanel1.AutoScrollMargin = new System.Drawing.Size(0, 0);
            this.radScrollablePanel1.AutoScrollMinSize = new System.Drawing.Size(0, 0);
            this.radScrollablePanel1.Location = new System.Drawing.Point(28, 22);
            this.radScrollablePanel1.Name = "radScrollablePanel1";
            this.radScrollablePanel1.Padding = new System.Windows.Forms.Padding(1);
            this.radScrollablePanel1.PanelContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.radScrollablePanel1.PanelContainer.Location = new System.Drawing.Point(1, 1);
            this.radScrollablePanel1.PanelContainer.Name = "PanelContainer";
            this.radScrollablePanel1.PanelContainer.Size = new System.Drawing.Size(533, 369);
            this.radScrollablePanel1.PanelContainer.TabIndex = 0;
            this.radScrollablePanel1.RootElement.Padding = new System.Windows.Forms.Padding(1);
            this.radScrollablePanel1.Size = new System.Drawing.Size(535, 371);
            this.radScrollablePanel1.TabIndex = 0;
            this.radScrollablePanel1.Text = "radScrollablePanel1";
            // ConflictResolver
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(631, 431);
            this.Controls.Add(this.radScrollablePanel1);
            this.Name = "ConflictResolver";
            this.Text = "ConflictResolver";
            this.Load += new System.EventHandler(this.ConflictResolver_Load);
            ((System.ComponentModel.ISupportInitialize)(this.radScrollablePanel1)).EndInit();
            this.radScrollablePanel1.ResumeLayout(false);
            this.radScrollablePanel1.PerformLayout();
            this.ResumeLayout(false);

        }
        public ConflictResolver()
        {
            InitializeComponent();
        }

        private void ConflictResolver_Load(object sender, EventArgs e)
        {

        }

    }
}
