/*
 * Base class for a wizard made of steps. A subclass registers one helper per step type in its
 * constructor. OnTaskStarted stores the wizard context and starts DefaultStep. From then on, each
 * step state change or user action is routed to the callback on the current step's helper, or to
 * the default handler when that callback is absent or returns false. Only one step controller is
 * active at a time: starting a step ends the previous one first.
 */
using System;
using System.Collections.Generic;

namespace Obvirio.Telvivex.UI.Wizard
{
    abstract class WizardTask : IWizardTask
    {
        /// <summary>
        /// Calling StepStarted on this step always throws.
        /// </summary>
        public sealed class WildCardStep : IWizardStep
        {
            public IWizardStepController StepController { protected get;  set; }
            public void StepStarted(object state)
            {
                throw new NotImplementedException("WildCardStep");
            }
        }

        protected abstract Type DefaultStep { get; }
        IWizardContext wizard;
        WizardStepController stepController;

        protected IWizardContext Wizard
        {
            get { return wizard; }
        }

        protected WizardStepController ActiveStepController
        {
            get { return stepController; }
        }

        /// <summary>
        /// Keyed by step type, so each step type can have at most one helper.
        /// </summary>
        readonly IDictionary<Type, IWizardStepHelper> stepHelpers = new Dictionary<Type, IWizardStepHelper>();

        protected void EndCurrentStep()
        {
            if (ActiveStepController != null)
            {
                ActiveStepController.EndStep();
            }
        }

        protected void RegisterStep<T>(WizardStepHelper<T> helper)
            where T : IWizardStep, new()
        {
            // Dictionary.Add throws ArgumentException when the same step type is registered twice.
            stepHelpers.Add(typeof(T), helper);
        }


        protected void StartStep<T>()
        {
            StartStep(typeof(T));
        }
        
        /// <summary>
        /// A type with no registered helper is ignored silently, and the current step stays active.
        /// </summary>
        protected void StartStep(Type t)
        {
            IWizardStepHelper helper;
            if (stepHelpers.TryGetValue(t, out helper))
            {
                if (stepController != null)
                {
                    stepController.EndStep();
                }
                // Cleared before the new step is created, so that if CreateStep throws, no
                // already-ended controller is left as active.
                stepController = null;
                var step = helper.CreateStep();
                stepController = new WizardStepController(this, step);
                // Created runs before the controller starts the step, so a subclass can set the
                // step's inputs and show its page first.
                if (helper.Created != null)
                {
                    helper.Created(step);
                }

                stepController.StartStep();
            }
        }

        /// <summary>
        /// Shows the page and its buttons, then limits the valid actions to StopActions.
        /// DefaultStepStateChanged enables AllActions once the step reports Complete.
        /// </summary>
        protected void ActivateStepPage<T>(T step, WizardButtons actions, string nextVerb = null) where T : WizardPage
        {
            wizard.ShowPage(step);
            wizard.SetAvailableActions(actions, nextVerb);
            wizard.SetValidActions(WizardButtons.StopActions);
        }


        #region IWizardTask Members

        /// <summary>
        /// The context must be stored before StartStep, because the step's Created callback uses
        /// Wizard.
        /// </summary>
        public virtual void OnTaskStarted(IWizardContext context)
        {
            wizard = context;
            StartStep(DefaultStep);
        }

        /// <summary>
        /// When the step type is not registered, helper is null here and the default handler
        /// receives null.
        /// </summary>
        public virtual void OnStepStateChanged(IWizardStep step, WizardStepStates state)
        {
            Type t = step.GetType();
            IWizardStepHelper helper;
            if (stepHelpers.TryGetValue(t, out helper) && helper.StateChange != null)
            {
                helper.StateChange(step, state);
            }
            else
                DefaultStepStateChanged(helper, step, state);
        }

        /// <summary>
        /// Complete enables every action and, if the helper asks for it, advances on its own. Any
        /// other state limits the wizard to StopActions.
        /// </summary>
        public virtual void DefaultStepStateChanged(IWizardStepHelper helper, IWizardStep step, WizardStepStates state)
        {
            if (state == WizardStepStates.Complete)
            {
                wizard.SetValidActions(WizardButtons.AllActions);

                if (helper != null && helper.AutoInitiateAdvance)
                    wizard.InitiateAction(WizardActions.Advance);
            }
            else
            {
                wizard.SetValidActions(WizardButtons.StopActions);
            }

        }

        /// <summary>
        /// The step type is looked up again for each action, so the action goes to whichever step
        /// is current now.
        /// </summary>
        public virtual void OnActionInitiated(WizardActions action)
        {
            var step = stepController.CurrentStep;
            Type t = step.GetType();

            IWizardStepHelper helper;
            bool handled = false;
            if (stepHelpers.TryGetValue(t, out helper) && helper.Action != null)
                handled = helper.Action(step, action);

            if (!handled)
                DefaultActionHandler(helper, action);
        }

        /// <summary>
        /// Close and Cancel end the active step before ending the wizard. Back without a
        /// DefaultBackStep, and Advance that no helper handled, do nothing here.
        /// </summary>
        public virtual void DefaultActionHandler(IWizardStepHelper helper, WizardActions action)
        {
            if (action == WizardActions.Close || action == WizardActions.Cancel)
            {
                EndCurrentStep();
                this.Wizard.EndWizard();
                return;
            }

            if (action == WizardActions.Back && helper.DefaultBackStep != null)
            {
                StartStep(helper.DefaultBackStep);

            }
        }

        #endregion
    }
}
