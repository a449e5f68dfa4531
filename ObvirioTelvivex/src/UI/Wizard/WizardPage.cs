/*
 * Base control for wizard pages; the obsolete Wizard property walks up the parent chain and
 * returns the first WizardForm found, or null when there is none.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Wizard
{
	public class WizardPage : DevExpress.XtraEditors.XtraUserControl
	{
		private void InitializeComponent() {
			this.SuspendLayout();
			// 
			// WizardPage
			// 
			this.Name = "WizardPage";
			this.Size = new System.Drawing.Size(497, 313);
			this.ResumeLayout(false);

		}

		public WizardPage()
		{
			InitializeComponent();
		}

		[Obsolete("Do not user this: it leaks abstraction. Use the WizardStepController instead.")]
		protected WizardForm Wizard
		{
			get
			{
				Control p = Parent;
				while (p != null && !(p is WizardForm))
					p = p.Parent;

				return (WizardForm)p;
			}
		}

	}
}
