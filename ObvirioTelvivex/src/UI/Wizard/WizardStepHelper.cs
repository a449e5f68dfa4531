using System;

namespace Obvirio.Telvivex.UI.Wizard
{
    /// <summary>
    /// Wraps a simple implementation of <see cref="IWizardStep"/> and allows
    /// a typed implementation to be used with the <see cref="WizardControl"/> class.
    /// </summary>
    /// <typeparam name="T">Step implementation.</typeparam>
    internal class WizardStepHelper<T> : IWizardStepHelper
        where T : IWizardStep, new()
    {
        #region Private fields
        private Type defaultBackStep;
        #endregion

        #region IWizardStepHelper members
        /// <summary>
        /// Creates an instance of the typed wizard step.
        /// </summary>
        /// <returns>the new typed instance.</returns>
        public T CreateStep()
        {
            // For a value-type T, the default instance is returned instead of constructing a new
            // one.
            if (default(T) != null) return default(T);
            // Reference types get a fresh instance each call, through the new() constraint.
            return new T();
        }

        /// <summary>
        /// Action to invoke when a step is created.
        /// </summary>
        public Action<T> Created { get; set; }

        /// <summary>
        /// Action to invoke when a step's state is changing.
        /// </summary>
        public Action<T, WizardStepStates> StateChange { get; set; }

        /// <summary>
        /// Action to invoke when a wizard action is taken.
        /// </summary>
        public Func<T, WizardActions, bool> Action { get; set; }

        /// <summary>
        /// Type of the "default" back step for this wizard, which can be
        /// specified on the last step. If, from any other given step, you press "Back"
        /// and cannot return to a non-default step, then this step will be used.
        /// </summary>
        /// <example>
        /// Lets say that we have a wizard with steps that ask whether you're choosing
        /// a new email address, an existing email address, or not choosing an email address
        /// at all. If you're choosing an existing or new email address, when you finish
        /// you're left with the "are you done? wizard step" and no previous steps to return
        /// to. Hitting back with no previous steps would normally close the wizard by default,
        /// but you'd prefer to return the user to the last step in the wizard - the "done?" step,
        /// which is then used to take him back to a non-default step. 
        /// </example>
        public Type DefaultBackStep
        {
            // Write-only on the typed helper. The wizard reads the value through the explicit
            // IWizardStepHelper.DefaultBackStep getter.
            set { defaultBackStep = value; }
        }

        /// <summary>
        /// Whether this step should automatically call itself rather than waiting
        /// for user input first.
        /// </summary>
        public bool AutoInitiateAdvance { get; set; }

        /// <summary>
        /// Explicit implementation so that the public CreateStep can return T while the wizard
        /// still sees IWizardStep.
        /// </summary>
        IWizardStep IWizardStepHelper.CreateStep()
        {
            return CreateStep();
        }

        Action<IWizardStep> IWizardStepHelper.Created
        {
            get
            {
                // Adapts the typed callback to the untyped interface. The cast assumes the wizard
                // passes back only steps this helper created. A null callback stays null, so the
                // wizard can tell that none was set.
                return Created == null ? null : new Action<IWizardStep>(step => Created((T)step));
            }
        }
        
        Action<IWizardStep, WizardStepStates> IWizardStepHelper.StateChange
        {
            get
            {
                // Same adaptation as Created: the untyped step is cast to T, and a null callback
                // stays null.
                return StateChange == null ? null : new Action<IWizardStep, WizardStepStates>((step, state) => StateChange((T)step, state));
            }
        }

        Func<IWizardStep, WizardActions, bool> IWizardStepHelper.Action
        {
            get
            {
                // The bool result of the typed callback is passed through unchanged to the wizard.
                return Action == null ? null : new Func<IWizardStep, WizardActions, bool>((step, action) => Action((T)step, action));
            }
        }

        Type IWizardStepHelper.DefaultBackStep
        {
            // Null unless DefaultBackStep was set.
            get { return defaultBackStep; }
        }
        #endregion
    }
}
