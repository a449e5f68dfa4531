/*
 * Keeps folder, source and folder-source settings in memory dictionaries while a source is being
 * set up. FetchSettings looks up each part first in these dictionaries, then in SettingManager,
 * and otherwise builds a new object, marking each newly built part in the returned mask.
 * ShowFolderSourceSettings loads the remote schema inside an atomic transaction and runs the
 * settings dialog. On OK, it replaces the group with the edited values. FinalizeAddSource stores a
 * group in the dictionaries, so later fetches for the same folder and source return those stored
 * objects.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.SmrtSync;
using Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.UI.Settings {
    class DelayedSourceManipulator : ISourceManipulator {
        /// <summary>
        /// These resolve through AddinModule.Active on every access, so they follow whichever
        /// add-in instance is active at the time of the call.
        /// </summary>
        private SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager; } }
        private IAtomicTxProvider AtxP { get { return AddinModule.Active.AtxP; } }
        private ControllerManager ControllerManager { get { return AddinModule.Active.ControllerManager; } }
        private ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }

        /// <summary>
        /// Only the folder compatibility check is delegated to this object; all settings handling
        /// below is done here.
        /// </summary>
        readonly SourceManipulator baseManipulator = new SourceManipulator();

        IDictionary<OutlookId, FolderSettings> folderSettings = new Dictionary<OutlookId, FolderSettings>();
        IDictionary<Guid, SourceSettings> sourceSettings = new Dictionary<Guid, SourceSettings>();
        IDictionary<KeyValuePair<OutlookId, Guid>, FolderSourceSettings> folderSourceSettings = new Dictionary<KeyValuePair<OutlookId, Guid>, FolderSourceSettings>();
        
        public bool CompatibleFolder(Folder folder, int serverTemplateId) {
            return baseManipulator.CompatibleFolder(folder, serverTemplateId);
        }

        #region ISourceManipulator Members

        public IDictionary<OutlookId, FolderSettings> FolderSettings { get { return folderSettings; } }

        public IDictionary<Guid, SourceSettings> SourceSettings { get { return sourceSettings; } }

        public IDictionary<KeyValuePair<OutlookId, Guid>, FolderSourceSettings> FolderSourceSettings { get { return folderSourceSettings; } }


        /// <summary>
        /// Each of the three parts is looked up in order: the in-memory dictionary, then
        /// SettingManager, then a fresh default. Only the fresh case sets a bit, so a mask of
        /// Folder | Source means those two had to be created and the folder-source pair was found.
        /// Nothing is added to the dictionaries here.
        /// </summary>
        public SettingMask FetchSettings(Folder folder, Uri webUrl, Guid listId, out SettingGroup settingGroup) {

            SettingMask mask = SettingMask.Unknown;

            OutlookId folderId = new OutlookId(folder);

            // The same computed guid keys both the source entry and the folder-source pair below.
            Guid sourceHash = SourceController.ComputeSourceGuid(webUrl, listId);

            FolderSettings folderSetting;
            if (!FolderSettings.TryGetValue(folderId, out folderSetting)) {
                folderSetting = SettingManager.GetFolderSettings(folderId);
                if (folderSetting == null) {
                    // A new folder entry gets only its id; its other fields keep their defaults.
                    folderSetting = new FolderSettings { FolderId = folderId };
                    mask |= SettingMask.Folder;
                }
            }

            SourceSettings sourceSetting;
            if (!SourceSettings.TryGetValue(sourceHash, out sourceSetting)) {

                sourceSetting = SettingManager.GetSourceSettings(sourceHash);
                if (sourceSetting == null) {
                    sourceSetting = new SourceSettings {
                        SourceGuid = sourceHash,
                        WebUrl = webUrl,
                        ListGuid = listId
                    };
                    mask |= SettingMask.Source;
                }
            }

            FolderSourceSettings folderSourceSetting;
            var key = new KeyValuePair<OutlookId, Guid>(folderId, sourceHash);
            if (!FolderSourceSettings.TryGetValue(key, out folderSourceSetting)) {

                folderSourceSetting = SettingManager.GetFolderSourceSettings(folderId, sourceHash);
                if (folderSourceSetting == null) {
                    // A new folder-source entry carries only the source guid; the folder id lives
                    // in the dictionary key instead.
                    folderSourceSetting = new FolderSourceSettings {
                        SourceGuid = sourceHash
                    };
                    mask |= SettingMask.FolderSource;
                }
            }
            settingGroup = new SettingGroup(folderSetting, sourceSetting, folderSourceSetting);
            return mask;
        }

        /// <summary>
        /// Throws before any dialog is shown unless all three parts are non-null. If no controller
        /// is found for the source, the dialog still opens with a null remote schema.
        /// </summary>
        public bool ShowFolderSourceSettings(Folder folder, ref SettingGroup settingGroup) {
            if (settingGroup == null) { throw new ArgumentNullException("settingGroup"); }
            if (settingGroup.FolderSettings == null || settingGroup.SourceSettings == null || settingGroup.FolderSourceSettings == null) {
                throw new ArgumentException("Invalid settings", "settingGroup");
            }
            FolderSettings folderSetting = settingGroup.FolderSettings;
            SourceSettings sourceSetting = settingGroup.SourceSettings;
            FolderSourceSettings folderSourceSetting = settingGroup.FolderSourceSettings;

            Uri webUrl = sourceSetting.WebUrl;
            Guid listGuid = sourceSetting.ListGuid;
            // The controller lookup and the schema read run inside one atomic transaction.
            RemoteSchema remoteSchema = AtxP.AtomicTx(atx => {
                                                          var controller = ControllerManager.GetSourceController(webUrl, listGuid);
                                                          if (controller == null) {
                                                              return null;
                                                          }
                                                          return controller.GetRemoteSchema(atx);
                                                      });

            var ui = new SettingsWindow(OutlookFX.Own(folder).DetachRCW());
            ui.Init(settingGroup, remoteSchema);

            // On any result other than OK, settingGroup is left unchanged and false is returned.
            var res = ui.ShowDialog();

            if (res == DialogResult.OK) {
                var newFolderSource = ui.GetFolderSourceSettings();
                // Task folder view settings are applied from the new folder-source object before
                // the group is rebuilt.
                ui.ApplyTaskFolderViewSettings(newFolderSource);
                // The existing folder settings object is passed to Merge together with the
                // dialog's values, and that same object goes into the new group. The source
                // settings are reused as given.
                new SettingHelper().Merge(folderSetting, ui.GetFolderSettings());
                settingGroup = new SettingGroup(folderSetting, sourceSetting, newFolderSource);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the group into the dictionaries by indexer assignment, so an existing entry for
        /// the same folder, source or pair is replaced. A source guid of Guid.Empty is rejected
        /// before anything is stored.
        /// </summary>
        public void FinalizeAddSource(Folder folder, SettingGroup settingGroup) {
            if (folder == null) { throw new ArgumentNullException("folder"); }
            if (settingGroup == null) { throw new ArgumentNullException("settingGroup"); }
            FolderSettings folderSetting = settingGroup.FolderSettings;
            SourceSettings sourceSetting = settingGroup.SourceSettings;
            FolderSourceSettings folderSourceSetting = settingGroup.FolderSourceSettings;
            if (sourceSetting.SourceGuid == Guid.Empty) {
                throw new ArgumentException("invalid source settings");
            }
            var folderId = new OutlookId(folder);
            // The source key is taken from the stored SourceGuid, not recomputed from URL and list
            // id as FetchSettings does.
            var sourceHash = settingGroup.SourceSettings.SourceGuid;

            FolderSettings[folderId] = folderSetting;
            SourceSettings[sourceHash] = sourceSetting;
            FolderSourceSettings[new KeyValuePair<OutlookId, Guid>(folderId, sourceHash)] = folderSourceSetting;
        }
        #endregion
    }
}
