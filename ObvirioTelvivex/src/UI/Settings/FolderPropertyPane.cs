/*
 * Edits which remote sources are attached to the Outlook folder last opened on a property page,
 * and stages the edits in a DelayedSourceManipulator. LoadSettings must run first: inside an
 * atomic transaction it reads the folder's settings and each linked source's settings, fills the
 * manipulator and keeps the folder settings in fSetting. The Remove and Settings buttons change
 * only the staged entries. The Add button passes the manipulator to a wizard. All three rebind the
 * list from the manipulator and raise PropertyChanged. SaveSettings reads the staged entries back
 * and writes general, source, folder-source and folder settings as one batch applied inside a
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.Util;
using static Obvirio.Telvivex.Util.ComUtil;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.UI.Wizards;
using Obvirio.Telvivex.SmrtSync;

using Olist = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.UI.Settings
{
    public partial class FolderPropertyPane : DevExpress.XtraEditors.XtraUserControl, IPropertyPane
    {
        readonly ILogger log = LogManager.Create(typeof(AddinPropertyPane));
        ILogger Log { get { return log; } }

        readonly ModelAccess modelAccess = new ModelAccess();
        ModelAccess ModelAccess { get { return modelAccess; } }

        readonly SettingHelper settingHelper = new SettingHelper();
        SettingHelper SettingHelper { get { return settingHelper; } }

        /// <summary>
        /// These properties read AddinModule.Active on every access instead of caching, so each
        /// call uses whichever add-in instance is active at that moment.
        /// </summary>
        IAtomicTxProvider AtxP { get { return AddinModule.Active.AtxP; } }
        ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }
        ControllerManager ControllerManager { get { return AddinModule.Active.ControllerManager; } }
        SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager; } }
        WizardLauncher WizardLauncher { get { return AddinModule.Active.WizardLauncher; } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Folder settings held between LoadSettings and SaveSettings; null until LoadSettings
        /// runs, and ShowSettings and SaveSettings use it without a null check, so LoadSettings
        /// must come first.
        /// </summary>
        FolderSettings fSetting;

        /// <summary>
        /// Staged edits: source settings keyed by source Guid, folder-source settings keyed by
        /// (folder id, source Guid) pairs, and folder settings keyed by folder id.
        /// </summary>
        readonly DelayedSourceManipulator sourceManipulator = new DelayedSourceManipulator();

        public FolderPropertyPane()
        {
            InitializeComponent();
        }

        private void this_Load(object sender, EventArgs e)
        {
        }

        private void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local before the null check so a handler removed between
            // the check and the call cannot cause a null invocation.
            var th = this.PropertyChanged;
            if (th != null) {
                th(this, new PropertyChangedEventArgs(name));
            }
        }

        private Wrapper<Olist::Folder> CurrentFolder()
        {
            return AddinModule.Active.GetLastPropertyPageFolder();
        }

        /// <summary>
        /// Keeps only the staged folder-source pairs whose folder part equals the current folder,
        /// and looks up each match's Guid in SourceSettings for its display name.
        /// </summary>
        private List<SourceItem> GetSourceItems()
        {
            var folderId = GetFolderId();
            var items = new List<SourceItem>();
            foreach(var kvp in sourceManipulator.FolderSourceSettings) {
                var settingFolderId = kvp.Key.Key;
                var settingSourceGuid = kvp.Key.Value;
                if (settingFolderId == folderId) {
                    var sSetting = sourceManipulator.SourceSettings[settingSourceGuid];
                    items.Add(new SourceItem {
                        DisplayName = sSetting.SourceName,
                        SourceUid = settingSourceGuid,
                    });
                }
            }
            return items;
        }

        private string GetFolderPath()
        {
            // The folder wrapper is disposed when the using block ends, so only the computed path
            // leaves this method.
            using(var wr = CurrentFolder()) {
                var folder = wr.RCW;
                var path = OutlookFX.GetFolderPath(folder);
                return path;
            }
        }

        private OutlookId GetFolderId()
        {
            // A fresh wrapper is fetched on every call, so callers that need the id more than once
            // take it once and reuse it.
            using(var wr = CurrentFolder()) {
                var folder = wr.RCW;
                var id = new OutlookId(folder);
                return id;
            }
        }

        /// <summary>
        /// load settings
        /// </summary>
        public void LoadSettings()
        {            
            var folderId = GetFolderId();

            var sourceItems = GetSourceItems();

            // A missing folder record yields a new FolderSettings that is staged here but not
            // stored until SaveSettings.
            AtxP.AtomicTx(atx => {
                // folder settings
                fSetting = SettingManager.GetFolderSettings(folderId);
                if (fSetting == null) {
                    // 新規作成
                    Log.Verbose("Created new folder settings: eid={0}", folderId);
                    fSetting = new FolderSettings();
                }
                // Staged before the loop, so later edits and saving work from the manipulator
                // instead of rereading the setting manager.
                sourceManipulator.FolderSettings[folderId] = fSetting;

                foreach(var sourceLink in fSetting.SourceLinks) {
                    var sSettings = SettingManager.GetSourceSettings(sourceLink.SourceGuid);
                    var fsSettings = SettingManager.GetFolderSourceSettings(folderId, sourceLink.SourceGuid);
                    sourceManipulator.SourceSettings[sourceLink.SourceGuid] = sSettings;
                    // The composite key pairs the folder id with the source Guid, which is the
                    // same key shape GetSourceItems and the button handlers use.
                    sourceManipulator.FolderSourceSettings[new KeyValuePair<OutlookId,Guid>(folderId, sourceLink.SourceGuid)] = fsSettings;

                    sourceItems.Add(new SourceItem {
                        DisplayName = sSettings.SourceName,
                        SourceUid = sSettings.SourceGuid,
                    });
                }

                // Rebinds from the entries just staged, so the list shows each source linked to
                // this folder.
                RebindSourceList();                
            });
        }

        /// <summary>
        /// save settings
        /// </summary>
        public void SaveSettings()
        {
            // Id and path are read before the transaction; the path is added to the known folder
            // paths below.
            var folderId = GetFolderId();
            var folderPath = GetFolderPath();

            AtxP.AtomicTx(atx => {
                // Every write is queued in this batch, and ApplyBatch applies them together at the
                // end with the transaction handle.
                var transaction = SettingManager.StartBatch();

                // スレッド上書きに注意。既存のそれを取り込んでおく
                var links = new List<SourceLink>();
                // Existing general settings are read and extended, not replaced; Distinct stops a
                // path from being listed twice when the same folder is saved again, e.g. known
                // paths {A, B} plus B stay {A, B}.
                var generalSettings = SettingManager.GetGeneralSettings();
                generalSettings.KnownFolderPaths = generalSettings.KnownFolderPaths.Concat(new[] { folderPath }).Distinct();
                transaction.SetGeneralSettings(generalSettings);

                // Links are rebuilt from exactly the sources now staged for this folder, so a
                // source removed in the pane drops out of fSetting.SourceLinks.
                var sourceItems = GetSourceItems();
                foreach(var item in sourceItems) {
                    var sourceUid = item.SourceUid;
                    var sSetting = sourceManipulator.SourceSettings[sourceUid];
                    var fsSetting = sourceManipulator.FolderSourceSettings[new KeyValuePair<OutlookId, Guid>(folderId, sourceUid)];
                    transaction.SetSourceSettings(sourceUid, sSetting);
                    transaction.SetFolderSourceSettings(folderId, sourceUid, fsSetting);
                    links.Add(new SourceLink(sourceUid));
                }

                // フォルダ設定更新
                fSetting.SourceLinks = links;                
                transaction.SetFolderSettings(folderId, fSetting);

                SettingManager.ApplyBatch(atx, transaction);
            });
        }

        private void uxViewSettings_Click(object sender, EventArgs e)
        {
            var window = new AddinPropertyWindow();
            window.ShowDialog();
        }

        private RemoteSchema.RemoteBaseType SupportedBaseType(Olist.Folder folder)
        {
            switch(folder.DefaultItemType) {
                case Olist.OlItemType.olContactItem:
                    return RemoteSchema.RemoteBaseType.ContactsList;
                case Olist.OlItemType.olAppointmentItem:
                    return RemoteSchema.RemoteBaseType.EventsList;
                case Olist.OlItemType.olTaskItem:
                    return RemoteSchema.RemoteBaseType.TasksList;
                default:
                    return RemoteSchema.RemoteBaseType.Unknown;
            }
        }

        /// <summary>
        /// If a controller already exists for the same web URL and list Guid, the settings take
        /// that controller's Guid, so the source is not recorded twice under different Guids.
        /// </summary>
        internal void SoureAdded(SourceSettings sSettings, Telvivex.Schema.SP.RemoteSchema schema)
        {
            var url = sSettings.WebUrl;
            var listGuid = sSettings.ListGuid;
            var serverTemplate = schema.ServerTemplate;
            AtxP.AtomicTx(atx => {
                atx.MustCommit();
                var sCtrl = ControllerManager.GetSourceController(url, listGuid);
                if (sCtrl != null) {
                    // 既存なので、sGuidを更新しておく
                    // （すでに作成したsGuidで、一瞬複製してしまっている）
                    sSettings.SourceGuid = sCtrl.SourceGuid;
                }

                var fsSetting = new FolderSourceSettings();

                ModelAccess.EnsureSpSource(atx, sSettings.SourceGuid, sSettings.WebUrl, sSettings.ListGuid);

                // create controller with updated sGuid
                sCtrl = ControllerManager.EnsureSourceController(atx, url, listGuid);
                sCtrl.SetRemoteSchema(atx, schema);                
            });

            // リストを更新しておく
            RebindSourceList();
            OnPropertyChanged("sources");
            uxAddConnection.Enabled = true;
        }

        private void uxAddConnection_Click(object sender, EventArgs e)
        {
            var folderId = GetFolderId();
            // The wizard gets the folder id and the manipulator, and the callback rebinds the list
            // from the manipulator and raises PropertyChanged.
            WizardLauncher.LaunchAddSource(folderId, sourceManipulator, ()=>{
                RebindSourceList();
                OnPropertyChanged("sources");
            });
        }

        private void RebindSourceList()
        {
            uxSourceList.DataSource = null;
            // DisplayMember names the SourceItem property to show, and the list is rebuilt from
            // the manipulator on each call.
            uxSourceList.DisplayMember = "DisplayName";
            uxSourceList.DataSource = GetSourceItems();
        }

        private void uxDeleteSource_Click(object sender, EventArgs e)
        {
            // Removal changes only staged entries, so nothing is stored until SaveSettings, which
            // then leaves the link out. Any exception is logged instead of shown.
            try {
                var sourceItem = (SourceItem)uxSourceList.SelectedItem;
                if (sourceItem != null) {
                    var folderId = GetFolderId();
                    var sourceUid = sourceItem.SourceUid;
                    // The source's own settings are removed as well as its pairing with this
                    // folder.
                    sourceManipulator.SourceSettings.Remove(sourceUid);
                    sourceManipulator.FolderSourceSettings.Remove(new KeyValuePair<OutlookId,Guid>(folderId, sourceUid));
                    RebindSourceList();
                    OnPropertyChanged("remove");
                }
            }
            catch(Exception exc) {
                Log.Critical(exc);
            }
        }

        private void uxSettings_Click(object sender, EventArgs e)
        {
            try { 
                var item = (SourceItem)uxSourceList.SelectedItem;
                if (item != null) {
                    ShowSettings(item);
                }
            }
            catch(Exception exc) {
                Log.Critical(exc);
            }
        }

        /// <summary>
        /// Reads the staged settings and the remote schema, opens SettingsWindow, and on OK stages
        /// the edited settings; on any other result nothing changes.
        /// </summary>
        private void ShowSettings(SourceItem item)
        {            
            SourceSettings sSetting = null;
            FolderSourceSettings fsSetting = null;

            var folderId = GetFolderId();
            var sourceUid = item.SourceUid;

            var rSchema = AtxP.AtomicTx(atx => {
                sSetting = sourceManipulator.SourceSettings[sourceUid];
                // A null folder-source entry is replaced by a default FolderSourceSettings, so the
                // window always gets one.
                fsSetting = sourceManipulator.FolderSourceSettings[new KeyValuePair<OutlookId, Guid>(folderId, sourceUid)] ?? new FolderSourceSettings();


                // The controller for the source's URL and list is ensured so that its remote
                // schema can be read; the schema becomes the transaction's return value.
                var sCtrl = AddinModule.Active.EnsureSourceController(atx, sSetting.WebUrl, sSetting.ListGuid);
                var schema = sCtrl.GetRemoteSchema(atx);

                return schema;
            });

            var settingGroup = new SettingGroup(fSetting, sSetting, fsSetting);

            var window = new SettingsWindow(CurrentFolder().DetachRCW());
            window.Init(settingGroup, rSchema);
            var result = window.ShowDialog();
            if (result == DialogResult.OK) {
                // update settings
                sourceManipulator.SourceSettings[sourceUid] = window.GetSourceSettings();
                sourceManipulator.FolderSourceSettings[new KeyValuePair<OutlookId,Guid>(folderId, sourceUid)] = window.GetFolderSourceSettings();
                // Edited folder settings are merged into the existing fSetting instead of
                // replacing it, and then restaged under the folder id.
                SettingHelper.Merge(fSetting, window.GetFolderSettings());
                sourceManipulator.FolderSettings[folderId] = fSetting;
                RebindSourceList();
                OnPropertyChanged("settings");
            }
        }

        /// <summary>
        /// List entry that binds a display name to the source Guid used as the key in the
        /// manipulator's dictionaries.
        /// </summary>
        class SourceItem
        {
            public string DisplayName { get; set; }
            public Guid SourceUid { get; set; }
        }
    }
}
