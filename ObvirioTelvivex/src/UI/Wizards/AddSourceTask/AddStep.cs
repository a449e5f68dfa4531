/*
 * Final page of the add-source wizard, where the user picks the Outlook folder that receives the
 * SharePoint list. The wizard task sets the In properties before StepStarted. StepStarted fills
 * the page, may preselect the incoming folder, and sets the first values of the Out properties.
 * The page counts as complete only while OutTargetFolder has a value. The folder button and the
 * auto-import checkbox update the outputs as the user works. OutListInformation and
 * OutSharingSection hand the inputs back unchanged.
 */
using System;
using System.Windows.Forms;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.RemoteAccess.SP;
using static Obvirio.Telvivex.RemoteAccess.SP.ItemAccess;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizard.Standard;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Obvirio.Telvivex.ProtocolUrl;


namespace Obvirio.Telvivex.UI.Wizards.AddSourceTask
{
    internal partial class AddStep : InteriorWizardPage, IWizardStep
    {
        private NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }

        public AddStep()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Has to be set before StepStarted, which hooks its Validate event.
        /// </summary>
        public IWizardStepController StepController { protected get; set; }

        #region Inputs
        ///<summary>Source list information</summary>
        public AddSourceTask.TargetList InListInformation { private get; set; }
        /// <summary>
        /// When null, the suggested folder is hidden and auto-import is unchecked and disabled.
        /// </summary>
        public NativeSection InSharingSection { private get; set; }
        /// <summary>The folder we're coming from, or null if we don't know</summary>
        public OutlookId? InTargetFolder { private get; set; }

        /// <summary>Target folder is non-negotiable</summary>
        public bool InTargetFolderLocked { private get; set; }

        /// <summary>
        /// Used only when InSharingSection is not null; otherwise auto-import is forced off.
        /// </summary>
        public bool InAutoImportSettings { private get; set; }

        #endregion

        #region Outputs

        public AddSourceTask.TargetList OutListInformation
        {
            get { return InListInformation; }
        }

        public NativeSection OutSharingSection
        {
            get { return InSharingSection; }
        }

        /// <summary>
        /// Null until a folder is accepted; it alone decides whether the page is complete.
        /// </summary>
        public OutlookId? OutTargetFolder { get; private set; }

        public bool OutAutoImportSettings { get; private set; }

        #endregion

        public void StepStarted(object state)
        {
            StepController.Validate += StepController_Validate;
            // The page cannot show anything without list information, so it fails at once.
            if (InListInformation == null)
                throw new InvalidOperationException("InListInformation");
            if (InTargetFolder != null)
            {
                using (var f = OutlookFX.GetFolder(Session, InTargetFolder.Value))
                {
                    var folder = f.RCW;
                    // A locked folder is taken even if it looks incompatible. An unlocked incoming
                    // folder is preselected only when compatible, otherwise the user has to pick
                    // one.
                    if (folder != null && (InTargetFolderLocked || IsCompatibleFolder(folder)))
                    {
                        OutTargetFolder = new OutlookId(folder);
                        uxSelectedFolder.Text = folder.Name;
                    }

                    // When locked, the picker is hidden so the user cannot choose another folder.
                    if (InTargetFolderLocked)
                    {
                        uxFolderPicker.Visible = false;
                    }
                }
            }

            if( InSharingSection != null )
            {
                uxAutoImport.Checked = InAutoImportSettings;
                uxAutoImport.Enabled = true;
                uxSuggestedFolder.Text = InSharingSection.ResourceName;
                uxSuggestedFolder.Visible = true;
                uxSuggestedFolderLabel.Visible = true;
            }
            else
            {
                uxAutoImport.Checked = false;
                uxAutoImport.Enabled = false;
                uxSuggestedFolder.Text = "";
                uxSuggestedFolder.Visible = false;
                uxSuggestedFolderLabel.Visible = false;
            }
            // Seeds the output from the checkbox, so it has a value even if the user never toggles
            // it.
            OutAutoImportSettings = uxAutoImport.Checked;


            uxResourceUrl.Text = InListInformation.ConnectionInfo.WebUrl.ToString();
            uxListName.Text = InListInformation.ListInformation.Title;
        }

        private WizardStepStates StepController_Validate( object sender )
        {
            // Complete exactly when a target folder is set.
            if ( OutTargetFolder != null )
                return WizardStepStates.Complete;
            return WizardStepStates.Incomplete;
        }

        private void uxFolderPicker_Click(object sender, EventArgs e)
        {
            // PickFolder returns null when the user cancels the dialog.
            using( var mapiFolder = Session.PickFolder().Transient() )
            {
                var folder = (Folder)mapiFolder.RCW;
                if (folder != null)
                {
                    // When the user declines an incompatible folder, the previous selection and
                    // text stay as they were.
                    if( IsCompatibleFolder(folder) || AskIfIncompatibleFolderIsOkay(folder) )
                    {
                        uxSelectedFolder.Text = folder.Name;
                        OutTargetFolder = new OutlookId(folder);
                    }
                }
                else
                {
                    // Cancelling the dialog clears the target, so the page becomes incomplete. The
                    // folder text box keeps its old text.
                    OutTargetFolder = null;
                }
                // Validation is rechecked after every use of the picker, so the wizard buttons
                // follow OutTargetFolder.
                StepController.Revalidate();
            }
        }

        private bool IsCompatibleFolder( Folder folder )
        {
            // Compatibility is judged from the list's ServerTemplate value.
            SourceManipulator s = new SourceManipulator();
            int serverTemplate = InListInformation.ListInformation.ServerTemplate;
            return s.CompatibleFolder(folder,serverTemplate); 
        }

        /// <summary>
        /// Ask the user if it's okay to use a folder which is not thought to be 
        /// compatible with the SP list.
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        private bool AskIfIncompatibleFolderIsOkay(Folder folder)
        {
            string message = String.Format( "The folder may not be compatible with the list '{0}'. Do you wish to use it anyway?", folder.Name );
            DialogResult result = MessageBox.Show( message, "Possible folder incompatibility", MessageBoxButtons.YesNo, MessageBoxIcon.Warning );
            return result== DialogResult.Yes;
        }

        private void uxAutoImport_CheckedChanged( object sender, EventArgs e )
        {
            OutAutoImportSettings = uxAutoImport.Checked;
        }
    }
}
