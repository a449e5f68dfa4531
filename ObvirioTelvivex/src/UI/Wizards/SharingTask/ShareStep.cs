/*
 * Final page of the sharing wizard. It shows the web URL, list GUID and name of the source chosen
 * for sharing, and takes a suggested folder name. InShareTarget must be set before StepStarted
 * runs. The page reports Error when no settings exist for that source. The copy button builds a
 * sharing record with one section from the source and folder settings and the remote schema,
 * serialises it to a URL, and places the URL on the clipboard.
 */
using System;
using System.Windows.Forms;
using Obvirio.Telvivex.UI.Wizard;

using DevExpress.XtraEditors;

namespace Obvirio.Telvivex.UI.Wizards.SharingTask {
    partial class ShareStep : InteriorWizardPage, IWizardStep {
        public Selection InShareTarget { private get; set; }
        /// <summary>
        /// Passes the input selection through unchanged.
        /// </summary>
        public Selection OutShareTarget { get { return InShareTarget; } }

        /// <summary>
        /// Read live from the text box, so it reflects whatever the user has typed at the time of
        /// reading.
        /// </summary>
        public string OutSuggestedFolder { get { return uxSuggestedFolder.Text; } }


        SmrtSync.SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager; } }
        IAtomicTxProvider AtxP { get { return AddinModule.Active.AtxP; } }
        SmrtSync.ControllerManager ControllerManager { get { return AddinModule.Active.ControllerManager; } }

        public IWizardStepController StepController { protected get; set; }

        public ShareStep() {
            InitializeComponent();
        }

        #region IWizardStep Members

        /// <summary>
        /// Validate is subscribed before the null check, so it is attached even when the method
        /// then throws.
        /// </summary>
        public void StepStarted(object state) {
            StepController.Validate += StepController_Validate;

            if (InShareTarget == null) {
                throw new System.InvalidOperationException("InShareTarget"); 
            }

            var shareTargetSettings = SettingManager.GetSourceSettings(InShareTarget.SourceGuid);
            if (shareTargetSettings != null) {

                // Appending "" turns a null value into an empty string and a Guid into its text
                // form.
                uxResourceUrl.Text = shareTargetSettings.WebUrl + "";
                uxListGuid.Text = shareTargetSettings.ListGuid + "";
                uxListName.Text = shareTargetSettings.SourceName;
            }
            else {
                StepController.SetImmediateState(WizardStepStates.Error); 
            }
        }

        /// <summary>
        /// The step always validates as Complete, so the wizard's actions are enabled with no
        /// further input.
        /// </summary>
        private WizardStepStates StepController_Validate(object sender) {
            return WizardStepStates.Complete;
        }

        #endregion

        /// <summary>
        /// Throws InvalidOperationException when either the source settings or the folder settings
        /// for the selection are missing. The resource name falls back to SourceName when the
        /// schema has no Title.
        /// </summary>
        public ProtocolUrl.SharingData GetSharingData(Selection selection, string suggestedFolder) {
            var result = new ProtocolUrl.SharingData();

            var sourceSettings = SettingManager.GetSourceSettings(selection.SourceGuid);
            var folderSettings = SettingManager.GetFolderSourceSettings(selection.FolderId, selection.SourceGuid);
            if (sourceSettings == null || folderSettings == null) {
                throw new InvalidOperationException("Could not find selected source");
            }
            ProtocolUrl.ImportExport ie = new ProtocolUrl.ImportExport();
            var options = ie.ExportSectionOptions(folderSettings);
            var remotSchema = GetSchame(sourceSettings.SourceGuid);
            var section = new ProtocolUrl.NativeSection { ResourceProvider = sourceSettings.WebUrl.ToString(), ResourceIdentifier = sourceSettings.ListGuid.ToByteArray(), 
                ResourceName = remotSchema.Title ?? sourceSettings.SourceName, ResourcePath= remotSchema.DefaultViewUrl + "", SuggestedFolder = suggestedFolder, SectionOptions = options };
            result.Sections = new[] { section };

            return result;
        }

        /// <summary>
        /// Fetches the schema through the source controller inside one atomic transaction from
        /// AtxP.
        /// </summary>
        Schema.SP.RemoteSchema GetSchame(Guid sourceUid ) {
            return AtxP.AtomicTx<Schema.SP.RemoteSchema>(atx => {
                Obvirio.Telvivex.SmrtSync.SourceController sc = ControllerManager.GetSourceController(sourceUid);
                return sc.GetRemoteSchema(atx);
            });
        }
         


        /// <summary>
        /// Any exception while building, serialising or copying is caught and discarded, and the
        /// clipboard is not updated.
        /// </summary>
        private void uxCopyLink_Click(object sender, EventArgs e) {
            try {
                ProtocolUrl.SharingData sharingData = GetSharingData(InShareTarget, this.uxSuggestedFolder.Text);
                ProtocolUrl.SharingDataSerializer ser = new ProtocolUrl.SharingDataSerializer();
                var url = ser.Serialize(sharingData);

                Clipboard.SetText(url.ToString());
            }
            catch (Exception) {
            }
        }
    }
}
