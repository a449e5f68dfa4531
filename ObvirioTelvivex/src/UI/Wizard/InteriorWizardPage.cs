/*
 * A wizard page with a title label in a top panel and a protected content panel below it, which
 * derived steps fill with their own controls; PageTitle reads and writes the label text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.Utils;

namespace Obvirio.Telvivex.UI.Wizard
{
	public class InteriorWizardPage : WizardPage
	{

		#region UI Components

		private DevExpress.XtraEditors.LabelControl uxTitle;
		protected DevExpress.XtraEditors.PanelControl uxContent;
		private DevExpress.XtraEditors.PanelControl uxTitleGuard;
		private DevExpress.XtraEditors.PanelControl uxContentGuard;

		private void InitializeComponent()
		{
			this.uxContentGuard = new DevExpress.XtraEditors.PanelControl();
			this.uxContent = new DevExpress.XtraEditors.PanelControl();
			this.uxTitle = new DevExpress.XtraEditors.LabelControl();
			this.uxTitleGuard = new DevExpress.XtraEditors.PanelControl();
			((System.ComponentModel.ISupportInitialize)(this.uxContentGuard)).BeginInit();
			this.uxContentGuard.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.uxTitleGuard)).BeginInit();
			this.uxTitleGuard.SuspendLayout();
			this.SuspendLayout();
			// 
			// uxContentGuard
			// 
			this.uxContentGuard.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.uxContentGuard.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			this.uxContentGuard.Controls.Add(this.uxContent);
			this.uxContentGuard.Location = new System.Drawing.Point(12, 49);
			this.uxContentGuard.Name = "uxContentGuard";
			this.uxContentGuard.Size = new System.Drawing.Size(435, 221);
			this.uxContentGuard.TabIndex = 5;
			// 
			// uxContent
			// 
			this.uxContent.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			this.uxContent.Dock = System.Windows.Forms.DockStyle.Fill;
			this.uxContent.Location = new System.Drawing.Point(0, 0);
			this.uxContent.Name = "uxContent";
			this.uxContent.Size = new System.Drawing.Size(435, 221);
			this.uxContent.TabIndex = 0;
			// 
			// uxTitle
			// 
			this.uxTitle.Appearance.Font = new System.Drawing.Font("Tahoma", 12F);
			this.uxTitle.Location = new System.Drawing.Point(3, 3);
			this.uxTitle.Name = "uxTitle";
			this.uxTitle.Size = new System.Drawing.Size(31, 19);
			this.uxTitle.TabIndex = 2;
			this.uxTitle.Text = "Title";
			// 
			// uxTitleGuard
			// 
			this.uxTitleGuard.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.uxTitleGuard.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			this.uxTitleGuard.Controls.Add(this.uxTitle);
			this.uxTitleGuard.Location = new System.Drawing.Point(12, 13);
			this.uxTitleGuard.Name = "uxTitleGuard";
			this.uxTitleGuard.Size = new System.Drawing.Size(435, 34);
			this.uxTitleGuard.TabIndex = 6;
			// 
			// InteriorWizardPage
			// 
			this.Appearance.BackColor = System.Drawing.SystemColors.Control;
			this.Appearance.Options.UseBackColor = true;
			this.Controls.Add(this.uxTitleGuard);
			this.Controls.Add(this.uxContentGuard);
			this.Name = "InteriorWizardPage";
			this.Size = new System.Drawing.Size(460, 285);
			((System.ComponentModel.ISupportInitialize)(this.uxContentGuard)).EndInit();
			this.uxContentGuard.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.uxTitleGuard)).EndInit();
			this.uxTitleGuard.ResumeLayout(false);
			this.uxTitleGuard.PerformLayout();
			this.ResumeLayout(false);
		}

		#endregion

		public InteriorWizardPage()
		{
			InitializeComponent();
		}

		[DefaultValue("")]
		[Category("Wizard Page")]
		[Description("Get or sets the Page [interior] Title")]
		public String PageTitle
		{
			get
			{
				return uxTitle.Text;
			}
			set
			{
				uxTitle.Text = value;
			}
		}

	}
}
