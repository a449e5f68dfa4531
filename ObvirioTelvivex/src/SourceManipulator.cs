/*
 * Links an Outlook folder to a remote list source in three steps. FetchSettings first builds a
 * SettingGroup from stored settings, creating any that are missing. ShowFolderSourceSettings then
 * lets the user edit the group in a dialog and may replace it. FinalizeAddSource finally writes
 * the group and the general settings in one atomic transaction. The settings manager, transaction
 * provider, controller manager and context are read from AddinModule.Active on every access, so
 * this class holds no state of its own.
 */
using System;
using System.Linq;
using Obvirio.Telvivex.Config;
using OutlookSupport = Obvirio.Telvivex.OutlookSupport;
using OlFolder = Microsoft.Office.Interop.Outlook.Folder;
using OlItemType = Microsoft.Office.Interop.Outlook.OlItemType;
using Obvirio.Telvivex.RemoteAccess.SP;
using System.Windows.Forms;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex
{
    internal class SourceManipulator : ISourceManipulator
    {
        /// <summary>
        /// Each of these properties asks AddinModule.Active again rather than caching, so they
        /// follow whatever module instance is active at the time of the call.
        /// </summary>
        private SmrtSync.SharedSettingsManager SettingManager
        {
            get
            {
                return AddinModule.Active.SettingManager;
            }
        }

        private IAtomicTxProvider AtxP
        {
            get
            {
                return AddinModule.Active.AtxP;
            }
        }

        private SmrtSync.ControllerManager ControllerManager
        {
            get
            {
                return AddinModule.Active.ControllerManager;
            }
        }

        private ISyncContext OutlookContext
        {
            get
            {
                return AddinModule.Active.OutlookContext;
            }
        }

        #region ISourceManipulator Members

        /// <summary>
        /// Task folders match two template ids, while contact and appointment folders match one
        /// each; any other default item type, such as mail, is never compatible.
        /// </summary>
        public bool CompatibleFolder(Microsoft.Office.Interop.Outlook.Folder folder, int serverTemplateId)
        {
            switch (folder.DefaultItemType)
            {
                case OlItemType.olTaskItem:
                    return serverTemplateId ==  SpAccess.TemplateIds.Task ||
                           serverTemplateId == SpAccess.TemplateIds.ProjectTasks;
                case OlItemType.olContactItem:
                    return serverTemplateId == SpAccess.TemplateIds.Contact;
                case OlItemType.olAppointmentItem:
                    return serverTemplateId == SpAccess.TemplateIds.Event;
            }
            return false;
        }

        /// <summary>
        /// Fetch cascading source settings from folder and source.
        /// Settings that do not exist yet are created and flagged in the returned mask.
        /// </summary>
        public SettingMask FetchSettings(Microsoft.Office.Interop.Outlook.Folder folder, Uri webUrl, Guid listId, out SettingGroup settingGroup)
        {
            // The mask starts empty and gains one flag per missing level, so a folder with no
            // stored settings linked to a known source returns Folder | FolderSource.
            SettingMask settingsNeeded = 0;
            OutlookSupport::OutlookId folderId = new OutlookSupport::OutlookId(folder);
            // Source settings are keyed by a guid computed from the web url and list id rather
            // than by the list id alone.
            Guid sourceGuid = Obvirio.Telvivex.SmrtSync.SourceController.ComputeSourceGuid(webUrl, listId);
            var ffSettings = SettingManager.GetFolderSettings(folderId); //folder settings
            if (ffSettings == null)
            {
                ffSettings = new FolderSettings { FolderId = folderId };
                settingsNeeded |= SettingMask.Folder;
            }

            var fsSettings = SettingManager.GetSourceSettings(sourceGuid); //source settings
            if (fsSettings == null)
            {
                fsSettings = new SourceSettings { SourceGuid = sourceGuid, WebUrl = webUrl, ListGuid = listId };
                settingsNeeded |= SettingMask.Source;
            }

            var ffsSettings = SettingManager.GetFolderSourceSettings(folderId, sourceGuid);
            if (ffsSettings == null)
            {
                // A fresh folder-source object carries only the source guid; the folder id is
                // paired with it when FinalizeAddSource saves it.
                ffsSettings = new FolderSourceSettings { SourceGuid = sourceGuid };
                settingsNeeded |= SettingMask.FolderSource;
            }
            settingGroup = new SettingGroup(ffSettings, fsSettings, ffsSettings);
            return settingsNeeded;
        }

        /// <summary>
        /// Show Task folder source settings dialog box.
        /// Return true if OK/save, false otherwise
        /// </summary>
        public bool ShowFolderSourceSettings(Microsoft.Office.Interop.Outlook.Folder folder,
            ref SettingGroup settingGroup)
        {
            // All three parts of the group are read below without null checks, so an incomplete
            // group is rejected here.
            if (settingGroup == null) throw new ArgumentNullException("settingGroup");
            if (settingGroup.FolderSettings == null || settingGroup.SourceSettings == null ||
                settingGroup.FolderSourceSettings == null)
                throw new ArgumentException("Invalid settings", "settingGroup");
            var folderSettings = settingGroup.FolderSettings;
            var sourceSettings = settingGroup.SourceSettings;
            var folderSourceSettings = settingGroup.FolderSourceSettings;
            Uri webUrl = sourceSettings.WebUrl;
            Guid listGuid = sourceSettings.ListGuid;
            RemoteSchema remoteSchema;
            // The remote schema is read inside a transaction and is null when no controller exists
            // for this url and list; the dialog is initialised with it either way.
            remoteSchema = AtxP.AtomicTx(atx =>
                            {
                                var controller = ControllerManager.GetSourceController(webUrl, listGuid);
                                return controller == null ? null : controller.GetRemoteSchema(atx);
                            });
            var frm = new SettingsWindow(OutlookSupport::OutlookFX.Own(folder).DetachRCW());
            frm.Init(settingGroup, remoteSchema);
            DialogResult res = frm.ShowDialog();
            // On OK the folder-source settings are replaced by the dialog's object, the folder
            // settings are merged into the existing object, and the source settings are kept; on
            // cancel the caller's group is left unchanged.
            if (res == DialogResult.OK)
            {
                var outFolderSourceSettings = frm.GetFolderSourceSettings();
                frm.ApplyTaskFolderViewSettings(outFolderSourceSettings);
                new SettingHelper().Merge(folderSettings, frm.GetFolderSettings()); //merge folder settings from dialog into existing object
                settingGroup = new SettingGroup(folderSettings, sourceSettings, outFolderSourceSettings);
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// Write changes to SharedSettings for folder, folder-source, and source. Also update FolderLinks and KnownSources in general settings
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="settingGroup"></param>
        public void FinalizeAddSource(Microsoft.Office.Interop.Outlook.Folder folder, SettingGroup settingGroup)
        {
            var folderSettings = settingGroup.FolderSettings;
            var sourceSettings = settingGroup.SourceSettings;
            var folderSourceSettings = settingGroup.FolderSourceSettings;

            // The source guid keys the stored settings and the source link, so an empty guid is
            // refused before anything is written.
            if (sourceSettings.SourceGuid == Guid.Empty)
                throw new ArgumentException("invalid source settings");
            string folderPath = OutlookSupport::OutlookFX.GetFolderPath(folder);
            OutlookSupport::OutlookId folderId;
            folderId = new OutlookSupport::OutlookId(folder);
            AtxP.AtomicTx(
                atx =>
                {
                    // Every write goes into one batch that is applied only at the end, within the
                    // same transaction, so a failure before ApplyBatch leaves stored settings
                    // untouched.
                    SmrtSync.SharedSettingsManager.BatchUpdates batch = SettingManager.StartBatch();
                    batch.SetFolderSourceSettings(folderId, sourceSettings.SourceGuid, folderSourceSettings);
                    batch.SetSourceSettings(sourceSettings.SourceGuid, sourceSettings);
                    var generalSettings = SettingManager.GetGeneralSettings();
                    var sourceLink = new SourceLink(sourceSettings.SourceGuid);
                    // Concat followed by Distinct keeps re-adding an already known folder path or
                    // source from creating duplicate entries.
                    generalSettings.KnownFolderPaths = generalSettings.KnownFolderPaths.Concat(new[] { folderPath }).Distinct();
                    generalSettings.KnownSources = generalSettings.KnownSources.Concat(new[] { sourceLink }).Distinct();
                    batch.SetGeneralSettings(generalSettings);
                    // Folder settings are re-read inside the transaction and the group's folder
                    // settings are merged into them, rather than overwriting the stored object; a
                    // folder with none starts from an empty object.
                    FolderSettings folderSettings1 = SettingManager.GetFolderSettings(folderId) ?? new FolderSettings();
                    new SettingHelper().Merge(folderSettings1, folderSettings);
                    // The link is appended only when absent, so linking the same source twice
                    // leaves a single entry.
                    if (!folderSettings1.SourceLinks.Contains(sourceLink))
                        folderSettings1.SourceLinks = folderSettings1.SourceLinks.Concat(new[] { sourceLink });
                    batch.SetFolderSettings(folderId, folderSettings1);
                    SettingManager.ApplyBatch(atx, batch);
                    return;
                }
            );
            return;
        }

        #endregion
    }
}
