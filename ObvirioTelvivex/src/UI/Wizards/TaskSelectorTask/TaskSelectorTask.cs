/*
 * Runs a wizard task that shows SelectionStep first and, when the user advances, acts on the
 * stored choice. Register opens the license form and ends the wizard; the other three choices
 * start another wizard task, passing the context folder to the source and sharing tasks. A null or
 * unknown choice shows an error dialog.
 */
using System;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizards.FindListsTask;
using Obvirio.Telvivex.UI.Wizards.AddSourceTask;
using Obvirio.Telvivex.UI.Wizards.SharingTask;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.UI.Wizards.TaskSelectorTask
{

    internal class TaskSelectorTask : WizardTask
    {
        /// <summary>
        /// Folder the wizard was opened for; passed on to the add-source and sharing tasks.
        /// </summary>
        private readonly OutlookId contextFolderId;
        private Outlook.NameSpace Session { get { return AddinModule.Active.Session; } }
        private LicenseManager LicenseManager { get { return AddinModule.Active.LicenseManager; } }
        private IAddinStateControl AddinStateControl { get { return AddinModule.Active; } }

        protected override Type DefaultStep { get { return typeof(SelectionStep); } }

        public TaskSelectorTask(OutlookId folderId)
        {
            contextFolderId = folderId;
            RegisterStep<SelectionStep>(new WizardStepHelper<SelectionStep>
            {
                Created = StepCreated,
                Action = StepAction,
                AutoInitiateAdvance = true,
            });
        }

        private void StepCreated(SelectionStep step)
        {
            // Only Cancel is offered, because the user moves on by clicking one of the page's
            // links.
            ActivateStepPage(step, WizardButtons.Cancel, null);
        }

        private bool StepAction(SelectionStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                // A null choice matches none of the branches and falls through to the error
                // dialog.
                if (step.OutChosenTask == SelectionStep.ChosenTask.Register && step.OutChosenTask != null)
                {
                    LaunchLicenseWizard();
                    // The wizard ends right after the license form opens, without waiting for its
                    // result.
                    Wizard.EndWizard();
                }
                else if (step.OutChosenTask == SelectionStep.ChosenTask.FindMyTasks && step.OutChosenTask != null)
                {
                    var task = new FindMyTasksTask();
                    // The chosen task takes over inside the same wizard.
                    Wizard.RunTask(task);
                }
                else if (step.OutChosenTask == SelectionStep.ChosenTask.AddSource && step.OutChosenTask != null)
                {
                    var task = new AddSourceTask.AddSourceTask(contextFolderId);
                    Wizard.RunTask(task);
                }
                else if (step.OutChosenTask == SelectionStep.ChosenTask.ShareSource && step.OutChosenTask != null)
                {
                    var task = new SharingTask.SharingTask(contextFolderId);
                    Wizard.RunTask(task);
                }
                else
                {
                    Dialog.ShowError("Could not start task", "Task not implemented: {0}", step.OutChosenTask);
                }
                // Every Advance counts as handled, the error case included; any other action
                // returns false.
                return true;
            }
            return false;
        }

        private void LaunchLicenseWizard()
        {
            LicenseManager.DisplayLicenseForm(
                success =>
                {
                    // Add-in startup resumes only when licensing succeeded; on failure the
                    // callback does nothing.
                    if (success)
                        AddinStateControl.ResumeStartup();
                });
        }
    }
}
