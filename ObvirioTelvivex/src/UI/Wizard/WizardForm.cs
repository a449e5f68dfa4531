using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obvirio.Telvivex.UI.Wizard
{
	/// <summary>
	/// Window hosting the pages of a wizard task with Back / Next-Finish / Cancel / Close buttons.
	/// Buttons and the window's close box are handed to the running task as actions.
	/// </summary>
	public class WizardForm : Form, IWizardContext
	{
		readonly Panel uxPageHost = new Panel { Dock = DockStyle.Fill };
		readonly Button uxBack = new Button { Text = "< &Back" };
		readonly Button uxNext = new Button { Text = "&Next >" };
		readonly Button uxCancel = new Button { Text = "Cancel" };
		readonly Button uxClose = new Button { Text = "&Close" };
		IWizardTask task;
		WizardPage page;
		WizardButtons available, valid;
		bool ended;

		public WizardForm()
		{
			Text = "ProperSync";
			ClientSize = new Size(500, 340);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
			buttons.Controls.AddRange(new Control[] { uxClose, uxCancel, uxNext, uxBack });
			Controls.Add(uxPageHost);
			Controls.Add(buttons);
			uxBack.Click += (s, e) => InitiateAction(WizardActions.Back);
			uxNext.Click += (s, e) => InitiateAction(WizardActions.Advance);
			uxCancel.Click += (s, e) => InitiateAction(WizardActions.Cancel);
			uxClose.Click += (s, e) => InitiateAction(WizardActions.Close);
			AcceptButton = uxNext;
			UpdateButtons();
			// The handle exists from the start, so actions can be posted before the window shows.
			CreateHandle();
		}

		public void RunTask(IWizardTask wizardTask)
		{
			task = wizardTask;
			task.OnTaskStarted(this);
		}

		public WizardPage VisibleWizardPage { get { return page; } }

		/// <summary>
		/// The old page is disposed later, since this may run inside one of its own handlers.
		/// </summary>
		public void ShowPage(WizardPage newPage)
		{
			var old = page;
			page = newPage;
			newPage.Dock = DockStyle.Fill;
			uxPageHost.Controls.Add(newPage);
			if (old != null && old != newPage) {
				uxPageHost.Controls.Remove(old);
				BeginInvoke(new Action(old.Dispose));
			}
		}

		public void SetValidActions(WizardButtons actions)
		{
			valid = actions;
			UpdateButtons();
		}

		public void SetAvailableActions(WizardButtons actions, string nextVerb)
		{
			available = actions;
			uxNext.Text = nextVerb ?? ((actions & WizardButtons.Finish) == WizardButtons.Finish ? "&Finish" : "&Next >");
			UpdateButtons();
		}

		/// <summary>
		/// Posted, because an automatic advance arrives while a step is still validating. Back and
		/// Advance run only while their button is valid when the post is handled.
		/// </summary>
		public void InitiateAction(WizardActions action)
		{
			BeginInvoke(new Action(() => {
				if (ended || task == null)
					return;
				if ((action == WizardActions.Advance && (valid & WizardButtons.Next) == 0) ||
					(action == WizardActions.Back && (valid & WizardButtons.Back) == 0))
					return;
				try {
					task.OnActionInitiated(action);
				} catch (Exception ex) {
					LogManager.Create(typeof(WizardForm)).Critical("Wizard action failed", ex);
					Util.Dialog.ShowError("ProperSync", "The wizard could not continue: {0}", ex.Message);
				}
			}));
		}

		public void EndWizard()
		{
			if (ended)
				return;
			ended = true;
			Close();
		}

		/// <summary>
		/// Closing the window any other way than through EndWizard cancels the task.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			base.OnFormClosing(e);
			if (!ended) {
				ended = true;
				if (task != null)
					task.OnActionInitiated(WizardActions.Cancel);
			}
		}

		void UpdateButtons()
		{
			Show(uxBack, WizardButtons.Back);
			Show(uxNext, WizardButtons.Next);
			Show(uxCancel, WizardButtons.Cancel);
			Show(uxClose, WizardButtons.Close);
		}

		void Show(Button b, WizardButtons flag)
		{
			b.Visible = (available & flag) != 0;
			b.Enabled = (valid & flag) != 0;
		}
	}
}
