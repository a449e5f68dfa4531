/*
 * Wizard page with four links, each naming a follow-up task. A click stores the choice in
 * OutChosenTask and asks the step controller to revalidate, and the Validate handler reports the
 * page complete once a choice exists.
 */
using System;
using Obvirio.Telvivex.UI.Wizard;

namespace Obvirio.Telvivex.UI.Wizards.TaskSelectorTask
{
    public partial class SelectionStep : InteriorWizardPage, IWizardStep
    {
        public SelectionStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null until a link is clicked; a later click replaces the earlier choice.
        /// </summary>
        public ChosenTask? OutChosenTask { get; set; }

        public void StepStarted(object state)
        {
            // Only hooks validation; the page needs no other setup when it starts.
            StepController.Validate += StepController_Validate;
        }

        private WizardStepStates StepController_Validate(object sender)
        {
            if (OutChosenTask.HasValue)
                return WizardStepStates.Complete;
            return WizardStepStates.Incomplete;
        }

        private void ChooseTask(ChosenTask task)
        {
            OutChosenTask = task;
            // Validation is rerun at once so the wizard can react to the new choice.
            StepController.Revalidate();
        }

        public IWizardStepController StepController { protected get; set; }

        public enum ChosenTask
        {
            /// <summary>
            /// Numbering starts at 1, so no member has the value 0.
            /// </summary>
            FindMyTasks = 1,
            Register,
            AddSource,
            ShareSource,
        }

        private void uxFindMyTasks_Click(object sender, EventArgs e)
        {
            ChooseTask(ChosenTask.FindMyTasks);
        }

        private void uxRegister_Click(object sender, EventArgs e)
        {
            ChooseTask(ChosenTask.Register);
        }

        private void uxAddSource_Click(object sender, EventArgs e)
        {
            ChooseTask(ChosenTask.AddSource);
        }

        private void uxShareSource_Click(object sender, EventArgs e)
        {
            ChooseTask(ChosenTask.ShareSource);
        }
    }
}
