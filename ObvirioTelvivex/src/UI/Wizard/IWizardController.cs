/*
 * Step contracts: a step receives its controller and a start call, the controller starts and ends
 * steps, validates and reacts to actions, and a helper creates steps with callbacks for creation,
 * state change and action.
 */
using System;

namespace Obvirio.Telvivex.UI.Wizard
{
    public interface IWizardStep
    {
        IWizardStepController StepController { set; }
        void StepStarted(object state);
    }

    public interface IWizardStepController
    {
        event WizardStepController.ValidateHandler Validate;
        event WizardStepController.EndingHandler Ending;

        IWizardStep CurrentStep { get; }
        void StartStep();
        void StartStep(object state);
        void EndStep();

        /// <summary>
        /// Takes WizardButtons and returns a bool, whereas IWizardStepHelper.Action takes
        /// WizardActions.
        /// </summary>
        bool OnActionInitiated(WizardButtons actions);
        bool SetImmediateState(WizardStepStates state);

        void Revalidate();
    }

    interface IWizardStepHelper
    {
        IWizardStep CreateStep();
        Action<IWizardStep> Created { get; }
        Action<IWizardStep, WizardStepStates> StateChange { get; }
        Func<IWizardStep, WizardActions, bool> Action { get; }

        Type DefaultBackStep { get; }
        bool AutoInitiateAdvance { get; }
    }
}
