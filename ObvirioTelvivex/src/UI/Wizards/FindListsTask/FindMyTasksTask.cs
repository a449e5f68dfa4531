/*
 * Runs a four-step wizard that asks for a site, searches it for task lists, lets the user choose
 * lists, and adds the chosen ones. The steps share data only through this class's fields. Each
 * StepCreated copies the previous result into the new step's input and shows its page. Each
 * StepAction, on Advance, reads the step's output into a field and starts the next step. Back from
 * the search or choose steps returns to AskSiteStep, and the stored searchUri fills it in again.
 */
using System;
using System.Collections.Generic;
using Obvirio.Telvivex.UI.Wizard;
using System.Windows.Forms;
using static Obvirio.Telvivex.RemoteAccess.SP.SiteAccess;

namespace Obvirio.Telvivex.UI.Wizards.FindListsTask
{
    class FindMyTasksTask : WizardTask 
    {
        /// <summary>
        /// Set by AskSiteStep and read by both AskSiteStep and FindListsStep when they are created.
        /// </summary>
        Uri searchUri;
        IEnumerable<ListInfo> foundTaskLists;
        IEnumerable<ListInfo> taskListsToAdd;

        protected override Type DefaultStep
        {
            get { return typeof(AskSiteStep); } 
        }

        public FindMyTasksTask()
            : base()
        {
            
            // The overloaded StepCreated and StepAction methods are chosen by the helper's type
            // argument, so each registration binds the pair for its own step type.
            RegisterStep(new WizardStepHelper<AskSiteStep>
            {
                Created = StepCreated,
                Action = StepAction 
            });
            
            // No StateChange callback is set, so the base default handler sees Complete and,
            // through AutoInitiateAdvance, moves on to ChooseListsStep without a click.
            RegisterStep(new WizardStepHelper<FindListsStep>
            {
                Created = StepCreated,
                Action = StepAction, 
                AutoInitiateAdvance = true,
                DefaultBackStep = typeof(AskSiteStep)
            });

            RegisterStep(new WizardStepHelper<ChooseListsStep>
            {
                Created = StepCreated,
                Action = StepAction,
                DefaultBackStep = typeof(AskSiteStep)
            });

            // No DefaultBackStep is given, so Back does nothing on the final step.
            RegisterStep(new WizardStepHelper<AddListsStep>
            {
                Created = StepCreated,
                Action = StepAction,
            });

        }

        private void StepCreated(AskSiteStep step)
        {
            step.InSearchUri = searchUri;
            ActivateStepPage(step, WizardButtons.NextCancel, null);
        }

        /// <summary>
        /// Any action other than Advance returns false and falls through to the base handler, which
        /// handles Cancel, Close and Back.
        /// </summary>
        private bool StepAction(AskSiteStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                searchUri = step.OutSearchUri;
                StartStep<FindListsStep>();
                return true;
            }

            return false;
        }

        private void StepCreated(FindListsStep step)
        {
            step.InSearchUri = searchUri;
            ActivateStepPage(step, WizardButtons.BackNextCancel, null);
        }

        private bool StepAction(FindListsStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                foundTaskLists = step.OutListsSearchResult;
                StartStep<ChooseListsStep>();
                return true;
            }

            return false;
        }



        private void StepCreated(ChooseListsStep step)
        {
            step.InFoundTaskLists = foundTaskLists;
            // The ampersand in "&Add lists" marks the keyboard access key in Windows Forms text.
            ActivateStepPage(step, WizardButtons.BackFinishCancel, "&Add lists");
        }

        private bool StepAction(ChooseListsStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                taskListsToAdd = step.OutSelectedTaskLists;
                StartStep<AddListsStep>();
                return true;
            }

            return false;
        }

        private void StepCreated(AddListsStep step)
        {

            step.InTaskListsToAdd = taskListsToAdd;
            ActivateStepPage(step, WizardButtons.FinishClose, null);
        }

        /// <summary>
        /// Advance on the last step ends the wizard directly instead of starting another step.
        /// </summary>
        private bool StepAction(AddListsStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                Wizard.EndWizard();
                return true;
            }

            return false;
        }








    }
}
