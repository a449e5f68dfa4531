/*
 * A wizard step asking for a SharePoint site URL. It prefills the box from InSearchUri and parses
 * each edit into OutSearchUri. It reports itself Complete only while the text parses as an
 * absolute URI.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Obvirio.Telvivex.UI.Wizard;

namespace Obvirio.Telvivex.UI.Wizards.FindListsTask
{
	public class AskSiteStep : InteriorWizardPage, IWizardStep
	{

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox uxWebUrl;
		private System.Windows.Forms.Label label3;
		private System.ComponentModel.IContainer components;

		public Uri InSearchUri { get; set; }
		public Uri OutSearchUri { get; private set; }

		public IWizardStepController StepController { protected get; set; }

		public AskSiteStep()
		{
			InitializeComponent();
		}

		public void StepStarted(object state)
		{
			StepController.Validate += new WizardStepController.ValidateHandler(StepController_Validate);

			// Setting the text raises TextChanged, so the URL is parsed and the step revalidated
			// right away.
			if (InSearchUri != null)
				uxWebUrl.Text = InSearchUri.ToString();
			else
				uxWebUrl.Text = "";
		}

		WizardStepStates StepController_Validate(object sender)
		{
			if (OutSearchUri != null)
				return WizardStepStates.Complete;
			else
				return WizardStepStates.Incomplete;
		}

		private void uxWebUrl_TextChanged(object sender, EventArgs e)
		{
			try {
				OutSearchUri = new Uri(uxWebUrl.Text);
			}
			catch (FormatException) {
				OutSearchUri = null;
			}
			StepController.Revalidate();
		}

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
			this.label2 = new System.Windows.Forms.Label();
			this.uxWebUrl = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
			this.uxContent.SuspendLayout();
			this.SuspendLayout();
			// 
			// uxContent
			// 
			this.uxContent.Controls.Add(this.label2);
			this.uxContent.Controls.Add(this.label3);
			this.uxContent.Controls.Add(this.uxWebUrl);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(48, 19);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(221, 13);
			this.label2.TabIndex = 6;
			this.label2.Text = "Please enter the URL of your SharePoint site";
			// 
			// uxWebUrl
			// 
			this.uxWebUrl.Location = new System.Drawing.Point(51, 46);
			this.uxWebUrl.Name = "uxWebUrl";
			this.uxWebUrl.Size = new System.Drawing.Size(353, 21);
			this.uxWebUrl.TabIndex = 7;
			this.uxWebUrl.TextChanged += new System.EventHandler(this.uxWebUrl_TextChanged);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(48, 70);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(141, 13);
			this.label3.TabIndex = 8;
			this.label3.Text = "Example: http://sharepoint/";
			// 
			// AskSiteStep
			// 
			this.Appearance.BackColor = System.Drawing.SystemColors.Control;
			this.Appearance.Options.UseBackColor = true;
			this.Name = "AskSiteStep";
			this.PageTitle = "Choose site to search";
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
			this.uxContent.ResumeLayout(false);
			this.uxContent.PerformLayout();
			this.ResumeLayout(false);
		}

	}
}
