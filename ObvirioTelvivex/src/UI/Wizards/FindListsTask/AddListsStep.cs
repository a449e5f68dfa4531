/*
 * Adds each given remote list as a sync source under the default Outlook tasks folder as soon as
 * the step starts, then reports how many were added. StepStarted hooks the wizard's validation and
 * runs Init at once. Init opens the tasks folder and passes it to AddRemoteSources, which calls
 * AddRemoteSource once per list. The step counts as complete only after OutSourcesAdded has been
 * set. A button on the page also opens a prepared email for the user to send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using static Obvirio.Telvivex.RemoteAccess.SP.SiteAccess;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.UI.Wizards.FindListsTask
{
    internal partial class AddListsStep : InteriorWizardPage, IWizardStep
    {
        /// <summary>
        /// Read from the active add-in on each access; nothing is cached by this page.
        /// </summary>
        private SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager; } }
        private Outlook.NameSpace Session { get { return AddinModule.Active.Session; } }

        public AddListsStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Input set before the step starts; null is treated the same as an empty sequence.
        /// </summary>
        public IEnumerable<ListInfo> InTaskListsToAdd { get; set; }
        /// <summary>
        /// Stays null until Init has handled a non-empty list. It is 0 when adding threw, because
        /// the count returned from the try block is never assigned.
        /// </summary>
        public int? OutSourcesAdded { get; set; }

        public IWizardStepController StepController { protected get; set; }

        public void StepStarted(object state)
        {
            // Each call to StepStarted adds one more handler to Validate.
            StepController.Validate += StepController_Validate;
            Init();
        }

        private WizardStepStates StepController_Validate(object sender)
        {
            // A count of zero still counts as complete; only a missing count keeps the step
            // incomplete.
            if (OutSourcesAdded.HasValue)
                return WizardStepStates.Complete;
            return WizardStepStates.Incomplete;
        }

        private void Init()
        {
            var taskListsToAdd = InTaskListsToAdd ?? Enumerable.Empty<ListInfo>();
            if (taskListsToAdd.Any())
            {
                int sourcesAdded = 0;
                // The using block disposes the folder wrapper; RCW is the Outlook folder object it
                // wraps.
                using (var defaultTaskFolder = OutlookFX.GetDefaultTasksFolder(Session))
                {
                    var rootFolder = defaultTaskFolder.RCW;
                    try
                    {
                        // If any list throws, lists added before it stay added, but the count
                        // reported is 0.
                        sourcesAdded = AddRemoteSources(rootFolder, taskListsToAdd);
                    }
                    catch (System.Exception ex)
                    {
                        // The error is shown and Init carries on, so the page still ends in its
                        // finished state.
                        Dialog.ShowError("Failed to add list", "Failed to add list: {0}", ex.Message);
                    }
                }
                // Stops the marquee animation and fills the bar; with two lists the text reads
                // "Added 2 task lists".
                uxProgressBar.Style = ProgressBarStyle.Continuous;
                uxProgressBar.Value = 100;
                uxStatusText.Text = String.Format("Added {0} task lists", sourcesAdded);
                OutSourcesAdded = sourcesAdded;
            }
            else
            {
                uxProgressBar.Style = ProgressBarStyle.Continuous;
                uxStatusText.Text = "Could not add lists: none selected";
                // OutSourcesAdded stays null here, so Validate also answers Incomplete.
                StepController.SetImmediateState(WizardStepStates.Error);
            }
        }

        private int AddRemoteSources(Outlook.Folder folder, IEnumerable<ListInfo> listsToAdd)
        {
            int sourcesAdded = 0;
            // Lists are handled in order; the first exception stops the loop and reaches Init's
            // catch.
            foreach (var list in listsToAdd)
            {
                AddRemoteSource(folder, list);
                sourcesAdded++;
            }
            return sourcesAdded;
        }

        private void AddRemoteSource(Outlook.Folder folder, ListInfo listInfo)
        {
            var sourceManipulator = new SourceManipulator();
            var webUrl = listInfo.WebUrl;
            // Throws FormatException when ListId is not a GUID string, which Init then shows as an
            // error.
            var listGuid = new Guid(listInfo.ListId);
            SettingGroup settingGroup;
            // The returned mask says which setting groups exist; only those groups are changed
            // below.
            var settingMask = sourceManipulator.FetchSettings(folder, webUrl, listGuid, out settingGroup);
            if ((settingMask & SettingMask.Source) != 0)
                settingGroup.SourceSettings.SourceName = listInfo.ListName;
            if ((settingMask & SettingMask.FolderSource) != 0)
                settingGroup.FolderSourceSettings.TaskSyncRule |= FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks;
            sourceManipulator.FinalizeAddSource(folder, settingGroup);
        }

        private void uxTell_Click(object sender, EventArgs e)
        {
            var emailCreator = new EmailCreator();
            // The mail item wrapper is disposed once Display has shown the message window.
            using (var mailItem = emailCreator.CreateEvangelicalEmail())
            {
                mailItem.RCW.Display();
            }
        }
    }
}
