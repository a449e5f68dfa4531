/*
 * Wizard contracts: a context runs a task, shows pages, sets valid and available buttons and
 * starts actions, while the task gets step-state, start and action callbacks. WizardButtons is a
 * flag set built from five bits, whereas WizardActions is a plain enum.
 */
using System;


namespace Obvirio.Telvivex.UI.Wizard
{
    public interface IWizardTask
    {
        void OnStepStateChanged(IWizardStep step, WizardStepStates state);
        void OnTaskStarted(IWizardContext context);
        void OnActionInitiated(WizardActions action);
    }

    public interface IWizardContext
    {
        void RunTask(IWizardTask task);

        void ShowPage(WizardPage page);
        WizardPage VisibleWizardPage { get; }
        void SetValidActions(WizardButtons actions);
        void SetAvailableActions(WizardButtons actions, string nextVerb);
        void InitiateAction(WizardActions action);
        void EndWizard();
    }

    [Flags]
    public enum WizardButtons
    {
        Back = 0x01,
        Next = 0x02,
        /// <summary>
        /// Finish includes the Next bit, so Finish is 0x06 and a test for Next also matches any set
        /// holding Finish.
        /// </summary>
        Finish = 0x04 | Next,
        Close = 0x08,
        Cancel = 0x10,
        CloseOrCancel = Cancel | Close,
        NextCancel = Cancel | Next,
        FinishCancel = Cancel | Finish,
        FinishClose = Close | Finish,
        BackNextCancel = Back | Next | Cancel,
        BackFinishCancel = Back | Finish | Cancel,
        /// <summary>
        /// StopActions is 0x19: Back, Close and Cancel without Next.
        /// </summary>
        StopActions = Back | Close | Cancel,
        /// <summary>
        /// AllActions is 0x1B; it leaves out the 0x04 bit, so it does not contain Finish.
        /// </summary>
        AllActions = Back | Next | Cancel | Close
    }

    /// <summary>
    /// Values are powers of two but the enum has no Flags attribute, and they differ from the
    /// button bits: Close is 4 here but 0x08 in WizardButtons.
    /// </summary>
    public enum WizardActions { Back = 1, Advance = 2, Close = 4, Cancel = 8 }

    public enum WizardStepStates { Incomplete, Error, Complete, Stopped }
    public enum WizardStepStopStatus { Stopped, AsyncStop }
}
