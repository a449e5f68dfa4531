/*
 * A wizard step that takes a source link as text and exposes it as OutTargetSource once it parses
 * as an absolute Uri. The step reports Complete or Incomplete through the controller's Validate
 * event.
 */
using System;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Wizard.Standard
{
	/// <summary>
	/// Asks for a SharePoint list or view URL, an stssync:// link or a sharing link. Complete once
	/// the text parses as an absolute Uri.
	/// </summary>
	public class InputStep : InteriorWizardPage, IWizardStep
	{
		private Label label1;
		private TextBox uxSource;
		private Label label2;

		public IWizardStepController StepController { protected get; set; }
		public string InTargetSource { private get; set; }
		public string OutTargetSource { get; private set; }

		public InputStep()
		{
			InitializeComponent();
		}

		public void StepStarted(object state)
		{
			StepController.Validate += StepController_Validate;
			// Setting Text raises TextChanged, which fills OutTargetSource, only when the text
			// actually changes. A null or empty input leaves it null, so the step stays
			// Incomplete.
			uxSource.Text = InTargetSource ?? "";
		}

		WizardStepStates StepController_Validate(object sender)
		{
			return OutTargetSource != null ? WizardStepStates.Complete : WizardStepStates.Incomplete;
		}

		private void uxSource_TextChanged(object sender, EventArgs e)
		{
			Uri uri;
			OutTargetSource = Uri.TryCreate(uxSource.Text.Trim(), UriKind.Absolute, out uri) ? uxSource.Text.Trim() : null;
			// The check guards against text changes that arrive before StepStarted has run.
			if (StepController != null)
				StepController.Revalidate();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.uxSource = new TextBox();
			this.label2 = new Label();
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
			this.uxContent.SuspendLayout();
			this.SuspendLayout();
			this.uxContent.Controls.Add(this.label1);
			this.uxContent.Controls.Add(this.uxSource);
			this.uxContent.Controls.Add(this.label2);
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(48, 19);
			this.label1.Text = "Please enter the URL of a SharePoint list, or a sharing link";
			this.uxSource.Location = new System.Drawing.Point(51, 46);
			this.uxSource.Size = new System.Drawing.Size(353, 21);
			this.uxSource.TabIndex = 0;
			this.uxSource.TextChanged += new EventHandler(this.uxSource_TextChanged);
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(48, 70);
			this.label2.Text = "Example: http://sharepoint/Lists/Tasks/AllItems.aspx";
			this.Name = "InputStep";
			this.PageTitle = "Connect a SharePoint list";
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
			this.uxContent.ResumeLayout(false);
			this.uxContent.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
