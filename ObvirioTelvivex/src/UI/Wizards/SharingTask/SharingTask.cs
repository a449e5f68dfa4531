/*
 * Defines a two-step wizard. SelectionStep picks a connected source, and ShareStep turns it into a
 * sharing link sent by e-mail. The Selection chosen on advancing from the first step is stored in
 * the task. It is then handed to the second step when that step is created, so the order of these
 * steps matters. Finishing the second step builds the link and shows an e-mail; the wizard ends
 * only if that succeeds.
 */
using System;
using System.Collections.Generic;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.ProtocolUrl;
using Obvirio.Telvivex.UI.Wizard;

namespace Obvirio.Telvivex.UI.Wizards.SharingTask
{
    /// <summary>
    /// A connected source chosen for sharing: the folder and the source linked to it.
    /// </summary>
    internal class Selection
    {
        public OutlookId FolderId;
        public Guid SourceGuid;
    }

    /// <summary>
    /// Share a source: pick a connected source, then copy its sharing link or finish, which
    /// creates the sharing e-mail. Nothing is persisted.
    /// </summary>
    internal class SharingTask : WizardTask
    {
        private readonly OutlookId contextFolderId;
        /// <summary>
        /// Set when advancing from SelectionStep and read when ShareStep is created. It stays null
        /// until then.
        /// </summary>
        private Selection selection;

        /// <summary>
        /// The wizard opens on SelectionStep.
        /// </summary>
        protected override Type DefaultStep { get { return typeof(SelectionStep); } }

        public SharingTask(OutlookId folderId)
        {
            contextFolderId = folderId;
            RegisterStep<SelectionStep>(new WizardStepHelper<SelectionStep>
            {
                Created = StepCreated,
                Action = StepAction,
            });
            RegisterStep<ShareStep>(new WizardStepHelper<ShareStep>
            {
                Created = StepCreated,
                Action = StepAction,
                DefaultBackStep = typeof(SelectionStep),
            });
        }

        private void StepCreated(SelectionStep step)
        {
            step.InFolderContextId = contextFolderId;
            ActivateStepPage(step, WizardButtons.NextCancel);
        }

        private bool StepAction(SelectionStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                // The selection must be stored before StartStep, because StepCreated(ShareStep)
                // reads it.
                selection = step.OutSelection;
                StartStep<ShareStep>();
                // The method returns true only for Advance.
                return true;
            }
            return false;
        }

        private void StepCreated(ShareStep step)
        {
            step.InShareTarget = selection;
            ActivateStepPage(step, WizardButtons.BackFinishCancel);
        }

        private bool StepAction(ShareStep step, WizardActions action)
        {
            if (action == WizardActions.Advance)
            {
                try
                {
                    // The sharing data comes from the step's own outputs, the share target and the
                    // suggested folder.
                    var data = step.GetSharingData(step.OutShareTarget, step.OutSuggestedFolder);
                    var link = new SharingDataSerializer().Serialize(data);
                    var template = new EmailHelper.EmailTemplate
                    {
                        Header = Resources.SharingEmailSubject,
                        HtmlBody = Resources.SharingEmailTemplate,
                        Replacements = new Dictionary<string, object> { { "link", link }, { "SubstituteMessage", step.OutSuggestedFolder } }
                    };
                    using (var mail = new EmailHelper().CreateEmail(template))
                    {
                        // Display(false) opens the e-mail without waiting for it to be closed; the
                        // mail object is disposed right after.
                        mail.RCW.Display(false);
                    }
                    // The wizard ends only when the e-mail was created. On an exception the error
                    // is shown and the wizard stays on ShareStep.
                    Wizard.EndWizard();
                }
                catch (Exception ex)
                {
                    Util.Dialog.ShowError("Could not share source", "Could not create the sharing e-mail: {0}", ex.Message);
                }
                // Advance counts as handled even when it failed.
                return true;
            }
            return false;
        }
    }
}
