/*
 * Drives one wizard step for its task. StartStep hands the step this controller, tells it to start
 * and then validates it. Validate subscribers decide the step's state, and each real state change
 * is reported to the task. Error and Stopped are final: after either, state changes and
 * revalidation are ignored.
 */
using System;

namespace Obvirio.Telvivex.UI.Wizard
{
	public class WizardStepController : IWizardStepController
	{
		public delegate void ActionInitiatedHandler(object sender, ActionInitiatedEventArgs args);

		public delegate WizardStepStates ValidateHandler(object sender);

		public delegate void EndingHandler(object sender);


		public event ValidateHandler Validate;

		public event EndingHandler Ending;

		public event ActionInitiatedHandler ActionInitiated;


		public IWizardStep CurrentStep
		{
			get { return step; }
		}


		public WizardStepController(IWizardTask wizardTask, IWizardStep wizardStep)
		{
			this.task = wizardTask;
			this.step = wizardStep;
		}

		public void StartStep()
		{
			StartStep(null);
		}

		public void StartStep(object state) {
			try {
				// Set first, since a step may subscribe to Validate inside StepStarted.
				this.step.StepController = this;
				this.step.StepStarted(state);
				this.Revalidate();
			}
			catch {
				// Any failure while starting marks the step as Error, which freezes its state,
				// before the exception is rethrown.
				SetImmediateState(WizardStepStates.Error);
				throw;
			}
		}

		public void EndStep()
		{
			if (Ending != null)
				Ending(this);
		}

		public bool SetImmediateState(WizardStepStates state)
		{
			if (InTerminalState)
				return false;
			
			// the state changed...
			if (state != currentState) {
				this.currentState = state;
				task.OnStepStateChanged(this.step, state);
				return true;
			}
			// ...else no change
			else {
				return false;
			}
		}

		public void Revalidate()
		{
			if (InTerminalState)
				return;

			if (Validate != null) {
				// With several subscribers only the last one's returned state is used; with none
				// the step counts as Incomplete.
				WizardStepStates state = Validate(this);
				SetImmediateState(state);
			}
			else
				SetImmediateState(WizardStepStates.Incomplete);
		}

		/// <summary>
		/// Raises ActionInitiated; any subscriber may refuse the action by setting Cancel.
		/// </summary>
		public bool OnActionInitiated(WizardButtons actions)
		{
			var args = new ActionInitiatedEventArgs { Action = actions };
			if (ActionInitiated != null)
				ActionInitiated(this, args);
			// With no subscribers the action always goes ahead.
			return !args.Cancel;
		}

		public class ActionInitiatedEventArgs
		{
			public WizardButtons Action;
			public bool Cancel;
		}

		bool InTerminalState
		{
			get
			{
				return (currentState == WizardStepStates.Error ||
					currentState == WizardStepStates.Stopped);
			}
		}

		readonly IWizardTask task;
		readonly IWizardStep step;
		WizardStepStates currentState = WizardStepStates.Incomplete;
	}
}
