/*
 * A wizard step that turns a sharing section or a link into a TargetList (connection info plus
 * list information). It resolves the web URL and list Guid first, then reads site and list details
 * through the connection agent. One FluentTask runs this per start. activeTask marks the run whose
 * results still count, and Ending cancels it.
 */
using System;
using System.Windows.Forms;
using Obvirio.Telvivex.ProtocolUrl;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.Util;
using TargetList = Obvirio.Telvivex.UI.Wizards.AddSourceTask.AddSourceTask.TargetList;

namespace Obvirio.Telvivex.UI.Wizard.Standard
{
	/// <summary>
	/// Resolves the web, list and list information of the given link off the UI thread, then
	/// completes (the task advances by itself). A failure is shown and puts the step in Error.
	/// </summary>
	internal class ResolveListStep : InteriorWizardPage, IWizardStep
	{
		private ProgressBar uxProgressBar;
		private Label uxOperationText;

		/// <summary>
		/// Both are read from the active add-in module on each use.
		/// </summary>
		private ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }
		private ConnAgent ConnectionAgent { get { return AddinModule.Active.ConnectionAgent; } }

		public IWizardStepController StepController { protected get; set; }
		public string InTargetSource { private get; set; }
		public NativeSection InSharingSection { private get; set; }
		public TargetList OutListInformation { get; private set; }

		/// <summary>
		/// Holds the current run. Callbacks from any other task are ignored, and null means no
		/// result is awaited.
		/// </summary>
		FluentTask<TargetList, string> activeTask;

		public ResolveListStep()
		{
			InitializeComponent();
		}

		public void StepStarted(object state)
		{
			StepController.Validate += StepController_Validate;
			StepController.Ending += StepController_Ending;
			// The inputs are copied into locals before starting, so the task works on the values
			// present at start.
			var source = InTargetSource;
			var section = InSharingSection;
			activeTask = new FluentTask<TargetList, string>()
				.Do(task => Resolve(source, section))
				.Bind(OutlookContext)
				.Success(ResolveSucceeded)
				.Failure(ResolveFailed)
				.Cancel(task => LogManager.Create(typeof(ResolveListStep)).General("List resolution cancelled"))
				.StartTask();
		}

		WizardStepStates StepController_Validate(object sender)
		{
			return OutListInformation == null ? WizardStepStates.Incomplete : WizardStepStates.Complete;
		}

		void StepController_Ending(object sender)
		{
			if (activeTask != null) {
				// Clearing activeTask also makes the success and failure handlers drop a result
				// that arrives after cancelling.
				activeTask.CancelTask();
				activeTask = null;
			}
		}

		/// <summary>
		/// The web and list come from the sharing section, an stssync link, or the list's own page.
		/// </summary>
		TargetList Resolve(string source, NativeSection section)
		{
			Uri webUrl;
			Guid listGuid;
			// A sharing section takes precedence over the source text. Malformed values make the
			// Uri or Guid constructors throw.
			if (section != null) {
				webUrl = new Uri(section.ResourceProvider);
				listGuid = new Guid(section.ResourceIdentifier);
			} else {
				var uri = new Uri(source);
				if (uri.Scheme.Equals("stssync", StringComparison.OrdinalIgnoreCase)) {
					var sts = StssyncUrl.Extract(uri);
					webUrl = sts.SiteUrl;
					listGuid = sts.ListGuid;
				} else {
					// Any other scheme is treated as a page of the list itself, resolved through
					// ListResolver.
					var conn = new ListResolver().GetListConnectionInfo(uri, ConnectionAgent);
					webUrl = conn.WebUrl;
					listGuid = conn.ListGuid;
				}
			}
			var site = new SiteAccess(ConnectionAgent).GetSiteInfo(webUrl);
			// The list connection combines the site URL found by GetSiteInfo with the web URL and
			// list Guid from above.
			var listConn = ConnectionInfo.ListInfo(site.SiteUrl, webUrl, listGuid);
			var info = new ItemAccess(ConnectionAgent).GetListInfo(listConn);
			return new TargetList { ConnectionInfo = listConn, ListInformation = info };
		}

		void ResolveSucceeded(IFluentTask task, TargetList result)
		{
			// A result from a cancelled or replaced task is discarded.
			if (task != activeTask)
				return;
			activeTask = null;
			OutListInformation = result;
			uxProgressBar.Style = ProgressBarStyle.Continuous;
			uxProgressBar.Value = 100;
			uxOperationText.Text = "Found list: " + result.ListInformation.Title;
			// Revalidate makes Validate report Complete now that OutListInformation is set.
			StepController.Revalidate();
		}

		void ResolveFailed(IFluentTask task, Exception ex)
		{
			if (task != activeTask)
				return;
			activeTask = null;
			LogManager.Create(typeof(ResolveListStep)).Warning("Could not resolve list", ex);
			uxProgressBar.Style = ProgressBarStyle.Continuous;
			uxProgressBar.Value = 0;
			uxOperationText.Text = string.Format("Could not find the list: {0}", ex.Message);
			// Error is set directly rather than through Validate, since OutListInformation stays
			// null.
			StepController.SetImmediateState(WizardStepStates.Error);
		}

		private void InitializeComponent()
		{
			this.uxProgressBar = new ProgressBar();
			this.uxOperationText = new Label();
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).BeginInit();
			this.uxContent.SuspendLayout();
			this.SuspendLayout();
			this.uxContent.Controls.Add(this.uxOperationText);
			this.uxContent.Controls.Add(this.uxProgressBar);
			this.uxOperationText.Location = new System.Drawing.Point(44, 60);
			this.uxOperationText.Size = new System.Drawing.Size(352, 20);
			this.uxOperationText.Text = "Looking up the list...";
			this.uxProgressBar.Location = new System.Drawing.Point(44, 86);
			this.uxProgressBar.Size = new System.Drawing.Size(352, 23);
			this.uxProgressBar.Style = ProgressBarStyle.Marquee;
			this.Name = "ResolveListStep";
			this.PageTitle = "Resolving list";
			((System.ComponentModel.ISupportInitialize)(this.uxContent)).EndInit();
			this.uxContent.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
