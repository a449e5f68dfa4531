/*
 * Runs the Outlook COM add-in that links Outlook folders and items to remote list sources and
 * keeps them synchronized. Startup goes in stages from AddinInitialize. Registry settings can stop
 * it at the start, and activation may run in the background or behind a prompt. Only after that
 * are the local database, Redemption session, shadow data access and the setting, controller, sync
 * and schema managers built, and the module enabled. A stopped stage is kept in nextStartupPhase
 * so ResumeStartup can run it again. Shared-setting change events become controller and mapping
 * updates inside atomic transactions, while context menus, ribbon callbacks and inspector contexts
 * drive the wizards and link items to sources; sharing URLs wait under a lock until startup
 * completes.
 */
using System;
using Net_Data = System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Support_Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using AddinExpress.OL;
using AddinExpress.MSO;
using Net_Drawing = System.Drawing;
using Microsoft.Win32;
using Redemption;
using System.Runtime.InteropServices;

using System.Xml.Linq;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.UI;
using System.ComponentModel;
using DevExpress.LookAndFeel;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Config;
using System.Reflection;
using Obvirio.Telvivex.UI.Wizards;
using SourceSelector = Obvirio.Telvivex.UI.SourceSelector;
using System.Data;


namespace Obvirio.Telvivex {
	/// <summary>
	/// Guid and ProgId are the COM identity that registration writes and the host uses to create
	/// this class, so changing either changes which registration refers to it.
	/// </summary>
	[Guid("09A16E6E-007E-4C22-AFC4-B999996F5333"), ComVisible(true), 	ProgId("Obvirio.ProperSync")]
	public class AddinModule : ADXAddinModule, IAddinStateControl, IProtocolHandler {
		/// <summary>
		/// The hard cast throws when the context stored for the inspector is of another type. Use
		/// GetContextSafe where the inspector may have no remote context.
		/// </summary>
		internal T GetContext<T> (Outlook.Inspector inspector) where T : IInspectorContext {
			return (T)inspectorManager.GetContext(inspector);
		}

		/// <summary>
		/// The `as` conversion yields null whenever the stored context is not a T. This lets ribbon
		/// callbacks such as irShare_GetEnabled test for null instead of catching a cast exception.
		/// </summary>
		internal T GetContextSafe<T> (Outlook.Inspector inspector) where T : class, IInspectorContext {
			return inspectorManager.GetContextSafe(inspector) as T;
		}

        private Obvirio.Telvivex.Util.ILogger Log {
			get { return log; }
		}

        [Obsolete("Use exposed interfaces instead")]
        internal ShadowAccess Shadow {
            get { return shadow; }
        }

		/// <summary>
		/// Set as the first step of PreCoreInitializePhase, before any disable check, so it refers
		/// to this module even when startup is stopped by registry settings.
		/// </summary>
		public static AddinModule Active { get; private set; }

		internal ControllerManager ControllerManager {
			get { return controllerManager; }
		}

        /// <summary>
        /// Assigned only in CoreInitializePhase, so it stays null while startup is stopped by
        /// DisableModes.Always or AtStartup. The later stages dereference it without a check.
        /// </summary>
        internal LicenseManager LicenseManager { get; private set; }

		/// <summary>
		/// The message box comes first because logging may not be configured yet when an early
		/// stage fails. The threshold is then forced to All so the Critical entry is written
		/// regardless of the registry level. Any exception while reporting is swallowed so none
		/// reaches the host.
		/// </summary>
		private void AddinModule_AddinInitialize(object sender, EventArgs e) {
			try {
				PreCoreInitializePhase();
			} catch (Exception original) {
				// If initialization fails and we havent fully initialized so
				// that we can log the error use a message box
				try {
					string msg = string.Format("Initialization failed:\n    {0}",
						original.Message);
					MessageBox.Show(msg, "ProperSync",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
					LogManager.ThresholdLevel = System.Diagnostics.SourceLevels.All;
					Log.Critical("Initialization failed", original);
				} catch (Exception) {}
			}
		}

        /// <summary>
        /// Each call reads the registry into a new settings object, so a resumed stage sees values
        /// saved after the first attempt.
        /// </summary>
        private AppRegistrySettings GetAppSettings() {
            return RegistryAccess.Load(new AppRegistrySettings());
        }

        /// <summary>
        /// The pending stage is cleared before it is invoked, so a stage that stops again can store
        /// itself anew without being overwritten afterwards. AddinEnablePhase does this. A call
        /// with nothing pending does nothing.
        /// </summary>
        public void ResumeStartup() {
            Action<AppRegistrySettings> next = this.nextStartupPhase;
            if(next != null) {
                this.nextStartupPhase = null;
                next(GetAppSettings());
            }
        }

        #region Startup Managment

        /// <summary>
        /// Prefers the date returned by the shared settings storage. If that throws, it falls back
        /// to the creation time of the directory holding this assembly, and it returns null only
        /// when both lookups fail. Each failure is logged as a warning.
        /// </summary>
        private DateTime? GetCreatedOnDate() {
            try {
                using(var access = new SharedSettingsManager()) {
                    return access.EnsureCoreSettingStorage();
                }
            }
            catch(Exception ex) {
                Log.Warning("Could not determine creation time", ex);
                try {
                    var assemblyLocation = this.GetType().Assembly.Location;
                    var assemblyDir = Path.GetDirectoryName(assemblyLocation);
                    var creationTime = Directory.GetCreationTime(assemblyDir); 
                    return creationTime;
                } catch(Exception ex2) { Log.Warning("Could not determine creation time", ex2); }
            }
            return null;
        }

        /// <summary>
        /// Added to the creation date to form the expiry. For example, a creation date at noon on
        /// the first of a month gives an expiry at noon thirty days later.
        /// </summary>
        readonly static TimeSpan EvaluationDuration = TimeSpan.FromDays(30);
        /// <summary>
        /// When no creation date is available, the window starts at the current time. Each startup
        /// that cannot read the date therefore gets a full thirty days again.
        /// </summary>
        private DateTime GetExpirationDate() {
            DateTime? created = GetCreatedOnDate();
            if(created.HasValue)
                return created.Value + EvaluationDuration;
            else {
                Log.Warning("Failed to determine evaluation period");
                return DateTime.Now + EvaluationDuration;
            }
        }

        /// <summary>
        /// DisableWhen is a flag set, and Always is tested before AtStartup, so a value with both
        /// bits behaves as Always. Always leaves nothing pending, so ResumeStartup is a no-op.
        /// AtStartup stores CoreInitializePhase so that ResumeStartup can continue later. Otherwise
        /// the next stage runs at once with the settings already loaded.
        /// </summary>
        private void PreCoreInitializePhase() {
            AddinModule.Active = this;
            var regSettings = GetAppSettings();
            if((regSettings.DisableWhen & DisableModes.Always) != 0) {
                this.nextStartupPhase = null;
                this._disableReason = DisableModes.Always;
            }
            else if((regSettings.DisableWhen & DisableModes.AtStartup) != 0) {
                this.nextStartupPhase = CoreInitializePhase;
                this._disableReason = DisableModes.Always;
            }
            else {
                CoreInitializePhase(regSettings);
            }
        }

        /// <summary>
        /// Holds the mode recorded by the most recent stopped stage. Completing startup later does
        /// not change it.
        /// </summary>
        public DisableModes DisableReason {
            get { return _disableReason; }
        }

        /// <summary>
        /// Order matters here. The thread-exception hook and log level come first so later failures
        /// are logged. Session is captured before anything that reads it. The sync context is
        /// created on the thread running startup, which is the context BringOutlookToFront later
        /// requires to be current. The license manager must exist before StartupRegistrationPhase
        /// and AddinEnablePhase query it.
        /// </summary>
        private void CoreInitializePhase(AppRegistrySettings regSettings) {
            // Each run of this stage adds the handler. The handler only logs WinForms thread
            // exceptions at Critical level and does not rethrow.
            Application.ThreadException += Application_ThreadException;

            LogManager.ThresholdLevel = regSettings.LogLevel;
            Log.Verbose("Startup: Initialize");

            this.Session = this.OutlookApp.Session;
            Application.EnableVisualStyles();

            this.outlookSyncContext = new OutlookSyncContext();

            var expirationDate = this.GetExpirationDate();
            this.LicenseManager = new LicenseManager(
                expirationDate, regSettings.ActivationUrl, regSettings.ActivationKey);

            StartupRegistrationPhase(regSettings);
        }

        void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
            var ex = e.Exception;
            Log.Critical("Unhandled exception", ex);
        }

        /// <summary>
        /// The effective modes are the configured modes with the suppressed bits removed. For
        /// example, configured Auto|Prompt with Auto suppressed leaves Prompt, so the license form
        /// is shown. Activation is skipped when the add-in is already registered or no key is
        /// stored. Auto wins over Prompt when both remain, and with neither the next stage runs
        /// directly.
        /// </summary>
        private void StartupRegistrationPhase(AppRegistrySettings regSettings) {
            var key = regSettings.ActivationKey;
            var disabled = regSettings.SuppressedActivationModes;
            var modes =  regSettings.ActivationModes & ~disabled;

            Log.Verbose("Startup: Auto Activation");
            if(this.LicenseManager.IsRegistered || string.IsNullOrEmpty(key)) {
                AddinEnablePhase(regSettings);
            } else if((modes & ActivationModes.Auto) != 0) {
                // The callback always continues to AddinEnablePhase, whether activation succeeded
                // or not. The dialog only decides whether Auto is added to the suppressed modes
                // and saved, which makes later startups skip background activation. A failed save
                // is logged and startup still continues.
                this.LicenseManager.BackgroundActivate(key, (bool success) => {
                    // Tests bit 0x10000 of the effective modes; when set, a failed activation goes
                    // on without the dialog. Because modes already has the suppressed bits
                    // removed, a suppressed 0x10000 bit does not count here.
                    bool ignoreFailure = ((int)modes & 0x10000) != 0;
                    if(!success && !ignoreFailure) {
                        var dlgReply = MessageBox.Show(Resources.AutoRegistrationFailMessage,
                            Resources.AutoRegistrationFailTitle,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if(dlgReply == DialogResult.No) {
                            regSettings.SuppressedActivationModes |= ActivationModes.Auto;
                            try {
                                RegistryAccess.Save(regSettings);
                            } catch(Exception ex) {
                                Log.Warning("Saving settings", ex);
                            }
                        }
                    }
                    AddinEnablePhase(regSettings);
                }, () => null);
            } else if((modes & ActivationModes.Prompt) != 0) {
                // Same flow as the Auto path, with the license form instead of background
                // activation. Answering No stores Prompt as suppressed, so the form is not shown
                // on later startups. Startup then continues to AddinEnablePhase.
                this.LicenseManager.DisplayLicenseForm((bool success) => {
                    if(!success) {
                        var dlgReply = MessageBox.Show(Resources.PromptRegistrationFailMessage,
                            Resources.PromptRegistrationFailTitle,
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if(dlgReply == DialogResult.No) {
                            regSettings.SuppressedActivationModes |= ActivationModes.Prompt;
                            RegistryAccess.Save(regSettings);
                        }
                    }
                    AddinEnablePhase(regSettings);
                });
            } else
                AddinEnablePhase(regSettings);
        }

        /// <summary>
        /// There are three gates: not registered, evaluation expired and database check. Each gate
        /// that stops startup stores this method as the pending stage, so ResumeStartup re-enters
        /// here and checks again with fresh registry settings. The license gates apply only when
        /// the matching DisableWhen bit is set.
        /// </summary>
        private void AddinEnablePhase(AppRegistrySettings regSettings) {
            Log.Verbose("Startup: Enable Access");
            if(!this.LicenseManager.IsRegistered && (regSettings.DisableWhen & DisableModes.NotRegistered) != 0) {
                Log.General("ProperSync disabled: Not Registered");
                this.nextStartupPhase = AddinEnablePhase;
                this._disableReason = DisableModes.NotRegistered;
                return;
            }

            // When EvalutaionExpired is not in DisableWhen, an expired license passes this gate.
            // The add-in is then enabled, but the sync managers below are not started.
            if(this.LicenseManager.Expired && (regSettings.DisableWhen & DisableModes.EvalutaionExpired) != 0) {
                Log.General("ProperSync disabled: Expired on {0}", this.LicenseManager.ExpiresOn);
                this.nextStartupPhase = AddinEnablePhase;
                this._disableReason = DisableModes.EvalutaionExpired;
                return;
            }

            // A failed database check stops startup with reason None. The stage stays pending, so
            // ResumeStartup retries the check.
            var databaseOk = EnsureDatabaseBaseVersion();
            if(!databaseOk) {
                Log.General("ProperSync disabled: Failed to ensure database");
                this.nextStartupPhase = AddinEnablePhase;
                this._disableReason = DisableModes.None;
                return;
            }           

            // The Redemption factory must be initialized before it can create the RDO session that
            // wraps the Outlook session captured in CoreInitializePhase.
            this.redemptionFactory = new Obvirio.Telvivex.OutlookSupport.RedemptionFactory();
            this.redemptionFactory.Initialize();

            this.RDOSession = redemptionFactory.RDOSession(this.Session);

            // Opens the database, applies schema updates and registers the table accessors.
            // ShadowAccess then wraps that access and serves as the transaction provider (AtxP)
            // that every later AtomicTx call uses.
            var db = this.CreateObjectHelperAccess();
            shadow = new ShadowAccess(db);            
            // Built inside a transaction because its constructor takes the transaction it reads
            // with.
            shadow.AtomicTx(atx => {
                serializationManager = new SerializationManager(atx);                
            });
            SubSystems.HR.Hrn.HrsSetLicenseInfo("LICENSE-KEY", "LICENSE-ID", "ProperSync");

            // The setting manager's change events drive controller and mapping updates through
            // settingManager_SettingModified. The handler is attached before SyncFromOutlook runs
            // below.
            settingManager = new SharedSettingsManager();
            settingManager.SettingModified += settingManager_SettingModified;

            // MappingChanged is forwarded to schema sync; see controllerManager_MappingChanged.
            controllerManager = new ControllerManager();
            controllerManager.MappingChanged += controllerManager_MappingChanged;

            syncManager = new SyncManager();
            schemaSync = new SchemaSync();
            // Background synchronization and schema sync start only while the license is not
            // expired. Both objects are created either way, so handlers that queue work on
            // schemaSync still find an instance.
            if(!this.LicenseManager.Expired) {
                syncManager.Start();
                schemaSync.Start();
            }            
            // Enable subscribes to new-inspector events. Inspectors opened before this point get
            // no context.
            this.Enable();
            this.SettingManager.SyncFromOutlook();

            // This synchronized block guaranties that our OutlookContext won't change during the lock
            // and that the function called through OutlookContext will have exclusive access
            lock(this) {
                // The following are dependent on having an OutlookSyncContext,
                // so we delay their setup until after the OutlookSyncContext has been created
                this.startupComplete = true;
                // HandleProtocolUrl stores at most one URL while startupComplete is false. It is
                // replayed here inside the same lock that sets the flag, so no URL arrives between
                // setting the flag and the replay.
                if(startupSharingUri != null) {
                    ProcessSharingUri(startupSharingUri);
                    startupSharingUri = null;
                }
            }
            Log.Verbose("Startup Complete");
            Log.General("Outlook version: {0}", RDOSession.OutlookVersion);
            Log.General("Exchange connetion mode: {0}", RDOSession.ExchangeConnectionMode);
        }

        /// <summary>
        /// Only SourceMappedToFolder queues a schema sync. Every other change type is ignored.
        /// </summary>
        void controllerManager_MappingChanged(ControllerManager sender, ControllerManager.MappingChangedEventArgs args) {
            switch(args.ChangeType) {
            case ControllerManager.MappingChangedEventArgs.ChangeTypes.SourceMappedToFolder:
                schemaSync.QueueSync(); 
                break;
            }
        }

        #endregion

        #region Protocol Handling

        /// <summary>
        /// Locking on this, as the startup block does, makes the check of startupComplete and the
        /// storing of the URL one step. Before startup completes, only the first URL is kept and
        /// later ones are dropped. If startup is stopped, the stored URL waits until a resumed
        /// AddinEnablePhase completes.
        /// </summary>
        public void HandleProtocolUrl(Uri protocol) {
            lock(this) {
                if(!startupComplete) {
                    if(startupSharingUri == null) {
                        startupSharingUri = protocol;
                    }
                } else {
                    ProcessSharingUri(protocol);
                }
            }
        }

        /// <summary>
        /// Throws unless called on the Outlook sync context. ProcessSharingUri meets this by
        /// posting its work there.
        /// </summary>
        private void BringOutlookToFront() {
            if(!outlookSyncContext.IsCurrent) {
                throw new InvalidOperationException(Common.CrossThread);
            }
            var win32Window = new OutlookWin32Window(this.OutlookApp.ActiveWindow());
            new WindowUtil().BringWindowToFront(win32Window.Handle);
        }

        /// <summary>
        /// The work is posted to the Outlook context so the window and wizard calls run on that
        /// context whatever thread delivered the URL. A failure to raise the window is only logged,
        /// and the import is still attempted. A failed import is logged and shown to the user with
        /// the URL.
        /// </summary>
        private void ProcessSharingUri(Uri sharingUrl) {
            OutlookContext.Post(() => {
                try {
                    BringOutlookToFront();
                } catch(Exception ex) {
                    Log.Warning("Failed to bring Outlook to the foreground", ex);
                }
                try {
                    this.wizardLauncher.LaunchSharingUrlImport(sharingUrl);
                } catch(Exception ex) {                    
                    Log.Critical(ex);
                    Obvirio.Telvivex.Util.Dialog.ShowError("Could not add source", "Could not add source from Sharing Url: {0}", sharingUrl);
                }
            });
        }
        #endregion

        /// <summary>
        /// The same ShadowAccess instance as Shadow; it is null until AddinEnablePhase has built
        /// it.
        /// </summary>
        internal IAtomicTxProvider AtxP {
            get { return shadow; }
        }

        internal ISyncContext OutlookContext {
            get {
                return outlookSyncContext;
            }
        }

        internal RemoteAccess.ConnAgent ConnectionAgent {
            get { return shadow.ConnectionAgent; }
        }

        /// <summary>
        /// Returns a new accessor on every read, so it holds no state between calls.
        /// </summary>
        internal IRegistryAccess RegistryAccess {
            get { return new RegistryAccess(); }
        }

        /// <summary>
        /// Static, so one instance is shared by every method and transaction in this class.
        /// </summary>
        private readonly static ModelAccess ModelAccess = new ModelAccess();

        #region Property Pages and Owner Forms

        // We use this to indicate the source of an upcoming folder property page
        // when our page collection events are fired
        private string propertyPageFolderEid;

        

        #region Task Setup 

        /// <summary>
        /// Adds the field only when Find returns null, so repeated calls leave an existing field
        /// unchanged. Every COM object is wrapped with ComUtil.Transient so it is released when its
        /// using block ends. The wrapper of the added property is disposed at once because only the
        /// side effect is needed.
        /// </summary>
        void AddUserDefinedField(Outlook.Folder folder, string propName, Outlook.OlUserPropertyType propType) {
            using(var w_udp = ComUtil.Transient(folder.UserDefinedProperties)) {
                var udp = w_udp.RCW;
                using(var w_prop = ComUtil.Transient(udp.Find(propName))) {
                    var udprop = w_prop.RCW;
                    if(udprop == null)
                        using(ComUtil.Transient(udp.Add(propName, propType))) {
                        }
                }
            }
        }

        /// <summary>
        /// Skipped when a view with the same name already exists, so the filter of an existing view
        /// is never updated. A new view copies the XML of the folder's current view, keeping its
        /// layout, before the filter is set and the view saved.
        /// </summary>
        void CreateView(Outlook.Folder folder, string viewName, Outlook.OlViewType viewType, string filter) {
            if(!ViewExists(folder, viewName)) {
                using(var w_views = ComUtil.Transient(folder.Views))
                using(var w_nview = ComUtil.Transient(w_views.RCW.Add(viewName, viewType, Outlook.OlViewSaveOption.olViewSaveOptionThisFolderEveryone))) {
                    var nview = w_nview.RCW;
                    nview.XML = folder.CurrentView.XML;
                    nview.Filter = filter;
                    nview.Save();
                }
            }
        }

        /// <summary>
        /// Outlook collections are 1-based, so the loop runs from 1 to Count. Returning from inside
        /// the using blocks still disposes both wrappers. Null entries are skipped.
        /// </summary>
        bool ViewExists(Outlook.Folder folder, string viewName) {
            using(var w_views = ComUtil.Transient(folder.Views)) {
                var views = w_views.RCW;
                for(int i = 1; i <= views.Count; i++) {
                    using(var w_view = ComUtil.Transient(views[i])) {
                        var view = w_view.RCW;
                        if(view != null && view.Name == viewName)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires a non-null folder whose default item type is task and throws otherwise. It adds
        /// the assigned-to title field to this folder and to the store's all-tasks special folder,
        /// then creates a table view named "My Tasks" filtered on the assigned-to property matching
        /// the current user's name.
        /// </summary>
        void DoRandomStuffForTaskFolder(Outlook.Folder folder) {
            if(folder == null) throw new ArgumentNullException("folder");
            if(folder.DefaultItemType != Outlook.OlItemType.olTaskItem) throw new ArgumentException("not task folder");

            AddUserDefinedField(folder, Props.PS_Assinged_To_Title, Outlook.OlUserPropertyType.olText);
            using(var w_store = ComUtil.Transient(folder.Store))
            using(var w_tfolder = ComUtil.Transient(w_store.RCW.GetSpecialFolder(Outlook.OlSpecialFolders.olSpecialFolderAllTasks))) {
                var tasksFolder = w_tfolder.RCW as Outlook.Folder;
                AddUserDefinedField(tasksFolder, Props.PS_Assinged_To_Title, Outlook.OlUserPropertyType.olText);
            }
            // Spaces in the property's DASL name are written as %20 for use in the view filter.
            string stat = Props.PS_Assigned_To.UntypedDasl.Replace(" ", "%20");
            // Single quotes in the name are doubled for the filter literal, and a null name
            // becomes an empty string. For example, the user O'Neil gives the value 'O''Neil'.
            string filter = string.Format("{0} = '{1}'", stat, (this.CurrentUserName ?? "").Replace("'", "''"));
            CreateView(folder, "My Tasks", Outlook.OlViewType.olTableView, filter);
        }

        /// <summary>
        /// Reads Session.CurrentUser on every call; the recipient wrapper is released before the
        /// name is returned.
        /// </summary>
        [Obsolete("There are issues with using CurrentUserName. Usage needs to be looked at.")]
        public string CurrentUserName {
            get {
                using(var w_recip = ComUtil.Transient(Session.CurrentUser)) {
                    var recip = w_recip.RCW;
                    return recip.Name;
                }
            }
        }
        #endregion

        #region Setting Modified Events

        /// <summary>
        /// When the folder is present, this ensures its controller and, for task folders, sets up
        /// the field and view, with errors there logged. It then compares the previously applied
        /// settings with the new ones in a transaction. On the first change no applied settings
        /// exist, so the new settings stand in for them and nothing is removed. New links are
        /// recorded as applied here, but no controller or mapping is created for them.
        /// </summary>
        void FolderSettingModified(Outlook.Folder folder, FolderSettings fSetting, SharedSettingsManager.SettingKey key) {
            string folderName = "(unknown)";
            if(folder != null) {
                folderName = folder.Name;
                AtxP.AtomicTx(atx => {
                    ControllerManager.EnsureFolderController(atx, folder);
                });
                if(folder.DefaultItemType == Outlook.OlItemType.olTaskItem) {
                    try {
                        DoRandomStuffForTaskFolder(folder);
                    } catch(Exception ex) {
                        Log.Critical(ex);
                    }
                }
            } else {
                Log.Warning("Failed to find targetFolder");
            }

            AtxP.AtomicTx(atx => {
                var currentSettings = SettingManager.FetchAppliedSettings<FolderSettings>(atx, key);
                if(currentSettings == null) {
                    Log.Verbose("Assuming current settings as applied settings: targetFolder={0}", folderName);
                    currentSettings = fSetting;
                }

                // Links present before but absent now are removed. For example, applied {A, B} and
                // new {B} remove A. Except compares links by their type's equality and also drops
                // duplicates.
                var delinks = currentSettings.SourceLinks.Except(fSetting.SourceLinks);
                foreach(var delink in delinks) {
                    Log.Verbose("Removing source from targetFolder: targetFolder={0} source={1}", folderName, delink);
                    var sourceController = ControllerManager.GetSourceController(delink.SourceGuid);
                    // The controller is removed only when one exists, but the connections for that
                    // source guid are disabled either way.
                    if(sourceController != null)
                        ControllerManager.RemoveSourceController(sourceController);
                    ModelAccess.DisableAllConnections(atx, delink.SourceGuid);
                }
                currentSettings.SourceLinks= fSetting.SourceLinks;
                SettingManager.UpdateAppliedSettings(atx, key, currentSettings);
            });
        }

        void SourceSettingModified(SourceSettings sSetting, SharedSettingsManager.SettingKey key) {
            // Ensures a controller exists for the source's web URL and list guid, inside its own
            // transaction.
            AtxP.AtomicTx(atx => {
                ControllerManager.EnsureSourceController(atx, sSetting.WebUrl, sSetting.ListGuid);
            });
        }

        /// <summary>
        /// The folder controller is ensured in one transaction and captured in fc. The source
        /// controller is ensured in a second transaction even when the folder is missing. Only with
        /// both present are the parent-source record and the folder-to-source mapping added.
        /// </summary>
        void FolderSourceSettingModified(Outlook.Folder folder, SourceSettings sSetting, FolderSourceSettings fsSetting, SharedSettingsManager.SettingKey key) {
            Obvirio.Telvivex.SmrtSync.FolderController fc = null;
            if(folder != null) {
                AtxP.AtomicTx(atx => {
                    fc = ControllerManager.EnsureFolderController(atx, folder);
                });                
            } else {
                Log.Warning("Failed to find targetFolder");
            }
            AtxP.AtomicTx(atx => {
                var sc = ControllerManager.EnsureSourceController(atx, sSetting.WebUrl, sSetting.ListGuid);
                if(fc != null) {
                    ModelAccess.EnsureParentSource(atx, sc, fc);
                    ControllerManager.AddMapping(fc, sc);
                } else {
                    Log.Warning("Failed to update mapping");
                    return;
                }
            });
        }

        /// <summary>
        /// Catches everything so an exception from handling a change is logged and never propagates
        /// back into the setting manager's event.
        /// </summary>
        void settingManager_SettingModified(SharedSettingsManager sm, SharedSettingsManager.SettingModifiedEventArgs args) {
            try {
                SettingModified(args);
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Dispatches on the key's shape. A folder id alone is a folder setting, a source guid
        /// alone is a source setting, both together are a folder-source setting, and neither is a
        /// general setting that is only logged. For example, a key with FolderId and SourceGuid
        /// takes the third branch. The folder wrappers are disposed after handling, and the callees
        /// accept a null folder.
        /// </summary>
        void SettingModified(SharedSettingsManager.SettingModifiedEventArgs args) {
            var folderId = args.Key.FolderId;
            var sourceGuid = args.Key.SourceGuid;
            if(folderId.HasValue && !sourceGuid.HasValue) {
                Log.Verbose("Folder settings updated");
                var fid = folderId.Value;
                var fSetting = SettingManager.GetFolderSettings(fid);
                using(var w_folder = Obvirio.Telvivex.OutlookSupport.OutlookFX.GetFolder(this.Session, fid)) {
                    var folder = w_folder.RCW;
                    FolderSettingModified(folder, fSetting, args.Key);
                }
            } else if(!folderId.HasValue && sourceGuid.HasValue) {
                Log.Verbose("Source settings updated");
                var sGuid = sourceGuid.Value;
                var sSetting = SettingManager.GetSourceSettings(sGuid);
                if(sSetting != null) {
                    SourceSettingModified(sSetting, args.Key);
                } else {
                    Log.Warning("Failed to load source settings");
                }
            } else if(folderId.HasValue && sourceGuid.HasValue) {
                var fid = folderId.Value;
                var sGuid = sourceGuid.Value;
                Log.Verbose("Folder-Source settings updated");
                var sSetting = SettingManager.GetSourceSettings(sGuid);
                var fsSetting = SettingManager.GetFolderSourceSettings(fid, sGuid);
                using(var w_folder = Obvirio.Telvivex.OutlookSupport.OutlookFX.GetFolder(this.Session, fid)) {
                    var folder = w_folder.RCW;
                    FolderSourceSettingModified(folder, sSetting, fsSetting, args.Key);
                }
            } else
                Log.Verbose("General settings updated");
        }
        #endregion

        internal SchemaSync SchemaSync {
            get { return schemaSync; }
        }

        /// <summary>
        /// Rejects a null transaction or URL before delegating, so the controller manager never
        /// sees either as null.
        /// </summary>
        internal SourceController EnsureSourceController(IAtomicTx atx, Uri webUrl, Guid listGuid) {
            if(atx == null) throw new ArgumentNullException("atx");
            if(webUrl == null) throw new ArgumentNullException("webUrl"); ;
            return this.controllerManager.EnsureSourceController(atx, webUrl, listGuid);
        }
       
        /// <summary>
        /// Reopens the folder from the stored EntryID on each call. The caller owns the returned
        /// wrapper and must dispose it. Any failure is logged and rethrown as
        /// InvalidOperationException with the original exception as its inner exception.
        /// </summary>
        public ComUtil.Wrapper<Outlook.Folder> GetLastPropertyPageFolder() {
            try {
                var folder = (Outlook.Folder)Session.GetFolderFromID(this.propertyPageFolderEid, Missing.Value);
                if(folder == null) throw new Exception("Could not get folder");
                return ComUtil.Transient(folder);
            } catch(Exception ex) {
                Log.Critical("Failed to get property page folder", ex);
                throw new InvalidOperationException("Failed to get property page folder", ex);
            }
        }

        /// <summary>
        /// Cancels the folder property page for null folders and for folders
        /// IsAcceptableProperSyncFolder rejects. If the cast throws, the exception is logged and
        /// Cancel keeps the value it already had.
        /// </summary>
        private void adxOutlookEvents_NamespaceBeforeOptionPageAdd(object sender, object folderObj, ADXOptionPageAddEventArgs e) {
            try {
                var folder = (Outlook.Folder)folderObj;
                e.Cancel = folder == null || !IsAcceptableProperSyncFolder(folder);
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Stores the folder's EntryID for GetLastPropertyPageFolder, or null when no folder is
        /// given.
        /// </summary>
        private void adxOutlookEvents_NamespaceOptionPagesAdd(object sender, object optionPages, object folderObj) {
            try {
                var folder = (Outlook.Folder)folderObj;
                this.propertyPageFolderEid = folder?.EntryID;
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        #endregion

        #region Database Access
        /// <summary>
        /// CreateDirectory does nothing when the directory already exists. A failure is logged and
        /// rethrown with the path in its message, which makes AddinEnablePhase or
        /// CreateObjectHelperAccess fail.
        /// </summary>
        private string EnsureAppDataDirectory() {
            string mp = GetAppDataPath();
            try {                                
                Directory.CreateDirectory(mp);
            } catch(Exception ex) {
                Log.Critical("Could not create directory: {0}", ex, mp);
                throw new Exception(string.Format("Could not create directory: {0}", mp), ex);
            }
            return mp;
        }

        /// <summary>
        /// Uses local application data, falling back to the personal folder when that path is
        /// empty, and appends two fixed subfolder names.
        /// </summary>
        private string GetAppDataPath() {
            var mp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if(string.IsNullOrEmpty(mp))
                mp = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(Path.Combine(mp, "Obvirio"), "ProperSync");
        }

        /// <summary>
        /// The test is equality, so any stored version other than minimumDatabaseVersion, lower or
        /// higher, deletes the database and creates a fresh one stamped with that version. Schema
        /// updates in CreateObjectHelperAccess later run on it. The temporary connection is closed
        /// in finally even if stamping throws. It returns false only when an exception occurs,
        /// which stops AddinEnablePhase.
        /// </summary>
        private bool EnsureDatabaseBaseVersion() {
            const long minimumDatabaseVersion = 1311;
            var dir = EnsureAppDataDirectory();
            var dbVersion = DA.DAO.TestDatabase(dir);
            if(dbVersion != minimumDatabaseVersion) {
                try {
                    DA.DAO.DeleteDatabase(dir);
                    IDbConnection tmp = null;
                    try {
                        tmp = DA.DAO.OpenDatabase(dir);
                        DA.DAO.SetUserVersion(tmp, minimumDatabaseVersion);
                    } finally {
                        if(tmp != null)
                            tmp.Close();
                    }
                    return true;
                } catch(Exception ex) {
                    Log.Critical(ex);
                    return false;
                }
            } else
                return true;
        }

        /// <summary>
        /// Schema updates are applied before any accessor is registered, so the accessors work
        /// against the updated schema. Each call opens a new connection. The deadlock handler is
        /// attached to the returned instance.
        /// </summary>
        private LiteOh CreateObjectHelperAccess() {
            var dataFolder = EnsureAppDataDirectory();            
            var db = DA.DAO.OpenDatabase(dataFolder);

            var oh = new LiteOh(db);
   
            var updater = new SchemaUpdater();
            updater.ApplyUpdates(oh, SchemaUpdaters.GetSchemaUpdates(), UpdateHooks.GetUpdateHooks());

            oh.AddAccess(new CoreStateAccess());
            oh.AddAccess(new SpGroupAccess());
            oh.AddAccess(new SpUserAccess());
            oh.AddAccess(new SpGroupUserAccess());
            oh.AddAccess(new SourceSchemaAccess());
            oh.AddAccess(new LookValuesAccess());
            oh.AddAccess(new StoreAccess());
            oh.AddAccess(new ParentAccess());
			oh.AddAccess (new ManagedSettingAccess ());
			oh.AddAccess (new SourceAccess ());
            oh.AddAccess(new ParentSourceAccess());
			oh.AddAccess (new ViewItemAccess ());
			oh.AddAccess (new DataItemAccess ());
			oh.AddAccess (new DataItemViewItemAccess ());
			oh.AddAccess (new SyncStateAccess ());
            oh.TargetDeadlock += oh_TargetDeadlock;
            return oh;
        }

        /// <summary>
        /// When this transaction blocked another, the deadlock is only logged. When a new
        /// transaction could not be created, a DeadlockException is thrown back into the code that
        /// requested it.
        /// </summary>
        void oh_TargetDeadlock(LiteOh sender, bool isBlockingTx) {
            if(isBlockingTx) {
                Log.Critical("Deadlock: This transaction deadlocked another");
            } else {
                Log.Critical("Deadlock: Could not create transaction");
                throw new LiteOh.DeadlockException();
            }
        }
        #endregion

        [Obsolete("This should not be exposed here?")]
        internal SerializationManager SerializationManager {
            get { return serializationManager; }
        }

        internal SharedSettingsManager SettingManager {
            get { return settingManager; }
        }         
        
        /// <summary>
        /// Uses the hard-cast GetContext, so it throws when the active inspector has no
        /// RemoteItemContext.
        /// </summary>
        private void ApplyFormForActiveInspector() {
            using(var w_inspector = ComUtil.Transient(this.OutlookApp.ActiveInspector())) {
                var remoteContext = this.GetContext<RemoteItemContext>(w_inspector.RCW);
                remoteContext.FormItem.ApplyTo(w_inspector.RCW);
            }
        }

        #region Context Menu

        /// <summary>
        /// Each field holds the wrapper built for the most recently shown menu of its kind. The
        /// previous wrapper is cleared and disposed before a new one is made.
        /// </summary>
        AddinExpress.MSO.ADXCommandBar folderContextMenu = null;
        AddinExpress.MSO.ADXCommandBar itemContextMenu = null;


        /// <summary>
        /// Finds only button controls carrying the given tag. Missing.Value fills the optional COM
        /// arguments that are not used.
        /// </summary>
        private Support_Office.CommandBarControl FindControlByTag(Support_Office.CommandBar bar, string controlTag) {
            object missing = Missing.Value;
            return bar.FindControl(Support_Office.MsoControlType.msoControlButton, missing, controlTag, missing, missing);
        }

        /// <summary>
        /// Buttons are added only when the folder is accepted, the first control's Id equals
        /// OpenContextItem, and no add-source button is already on the bar. The last check keeps a
        /// redisplay of the same bar from adding a second set. Bar protection is lifted while
        /// adding and then restored.
        /// </summary>
        private void InitFolderContextMenu(Outlook.Folder folder, Support_Office.CommandBar cmdBar) {
            if(IsAcceptableProperSyncFolder(folder)) {
                using(var w_first = ComUtil.Transient(cmdBar.Controls[1]))
                using(var w_existing = ComUtil.Transient(FindControlByTag(cmdBar, AddinModule.AddSourceTag))) {
                    if(w_first.RCW != null && w_first.RCW.Id == OpenContextItem && w_existing.RCW == null) {
                        var tmp = cmdBar.Protection;
                        cmdBar.Protection = Support_Office.MsoBarProtection.msoBarNoProtection;

                        if(this.folderContextMenu != null) {
                            this.folderContextMenu.Controls.Clear();
                            this.folderContextMenu.Dispose();
                        }

                        this.folderContextMenu = new AddinExpress.MSO.ADXCommandBar {
                            CommandBarObj = cmdBar,
                        };

                        CreateAddSourceButton(cmdBar, this.folderContextMenu, folder.EntryID);
                        CreateProperSyncTaskButton(cmdBar, this.folderContextMenu, folder.EntryID);

                        cmdBar.Protection = tmp;
                    }
                }
            }
        }

        /// <summary>
        /// The tags let FindControlByTag recognize buttons already placed on a bar.
        /// </summary>
        private const string AddSourceTag = "propersync:AddSource";
        private const string AssistantTag = "propersync:Assistant";
        private const string AttachItemTag = "propersync:AttachItem";

        /// <summary>
        /// Before is Count - 2, which inserts the button ahead of the last two existing controls;
        /// with 10 controls it goes in front of position 8. The button is temporary and has a
        /// one-image list at index 0. The native control is created only when the wrapper accepts
        /// the button. The click handler captures the folder's EntryID rather than the COM object
        /// and looks it up again at click time, returning quietly if the folder cannot be found.
        /// </summary>
        private void CreateAddSourceButton(Support_Office.CommandBar bar, ADXCommandBar wrapperBar, string contextFolderId) {
            var simple = new AddinExpress.MSO.ADXCommandBarButton {
                Caption = Resources.ContextMenu_AddSource,
                ControlTag = AddinModule.AddSourceTag,
                Style = ADXMsoButtonStyle.msoButtonIconAndCaption,
                Before = bar.Controls.Count - 2,
                Temporary = true,
                BeginGroup = true,
            };

            simple.ImageList = new ImageList();
            simple.ImageList.Images.Add(Resources.connectButton);
            simple.Image = 0;

            if(wrapperBar.Controls.Add(simple) != null) {
                using(var w_cbars = ComUtil.Transient(bar.Controls)) {
                    var cbars = w_cbars.RCW;
                    object missing = System.Type.Missing;
                    simple.ControlObj = cbars.Add(Support_Office.MsoControlType.msoControlButton, missing, missing, missing, missing);
                    simple.UpdateControlObj(this);
                }
            }

            simple.Click += (object sender) => {
                try {
                    using(var w_folder = ComUtil.Transient(Session.GetFolderFromID(contextFolderId, Missing.Value) as Outlook.MAPIFolder)) {
                        var folder = w_folder.RCW as Outlook.Folder;
                        if(folder == null)
                            return;
                        var fid = new OutlookId(folder);
                        this.wizardLauncher.LaunchAddSource(fid);
                    }
                } catch(Exception ex) {
                    Log.Critical(ex);
                }
            };
        }

        /// <summary>
        /// Same construction as the add-source button with BeginGroup false, so it joins the group
        /// the add-source button starts. A click opens the assistant for the folder, which is
        /// looked up again at click time.
        /// </summary>
        private void CreateProperSyncTaskButton(Support_Office.CommandBar bar, ADXCommandBar wrapperBar, string contextFolderId) {
            var assistant = new AddinExpress.MSO.ADXCommandBarButton {
                Caption = Resources.ContextMenu_Assistant,
                ControlTag = AddinModule.AssistantTag,
                Style = ADXMsoButtonStyle.msoButtonIconAndCaption,
                Before = bar.Controls.Count - 2,
                Temporary = true,
                BeginGroup = false
            };

            assistant.ImageList = new ImageList();
            assistant.ImageList.Images.Add(Resources.setupButton);
            assistant.Image = 0;

            if(wrapperBar.Controls.Add(assistant) != null) {
                using(var w_cbars = ComUtil.Transient(bar.Controls)) {
                    var cbars = w_cbars.RCW;
                    object missing = System.Type.Missing;
                    assistant.ControlObj = cbars.Add(Support_Office.MsoControlType.msoControlButton, missing, missing, missing, missing);
                    assistant.UpdateControlObj(this);
                }
            }

            assistant.Click += (object sender) => {
                try {
                    using(var w_folder = ComUtil.Transient(Session.GetFolderFromID(contextFolderId, Missing.Value) as Outlook.MAPIFolder)) {
                        var folder = w_folder.RCW as Outlook.Folder;
                        if(folder == null)
                            return;
                        LaunchProperSyncAssistant(folder);
                    }
                } catch(Exception ex) {
                    Log.Critical(ex);
                }
            };
        }

        const int OpenContextItem = 1661;
        /// <summary>
        /// Invalid casts or other failures while building the menu are logged, and the menu is
        /// shown without the added buttons.
        /// </summary>
        private void adxOutlookEvents_FolderContextMenuDisplay(object sender, object commandBar, object target) {
            try {
                var cmdBar = (Support_Office.CommandBar)commandBar;
                var folder = (Outlook.Folder)target;
                this.InitFolderContextMenu(folder, cmdBar);
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Before is Count - 6, so the button sits six positions from the end of the item menu. The
        /// selected item ids are captured when the menu is shown, so a click acts on that selection
        /// even if the selection changes before the click.
        /// </summary>
        private void AddItemAttachToButton(Support_Office.CommandBar commandBar, ADXCommandBar wrapper, Outlook.Selection selection) {
            const string ctrlTag = AttachItemTag;
            var simple = new AddinExpress.MSO.ADXCommandBarButton {
                Caption = Resources.ContextMenu_AttachItem,
                ControlTag = ctrlTag,
                Style = ADXMsoButtonStyle.msoButtonIconAndCaption,
                Before = commandBar.Controls.Count - 6,
                Temporary = true,
                BeginGroup = false
            };

            simple.ImageList = new ImageList();
            simple.ImageList.Images.Add(Resources.connectButton);
            simple.Image = 0;

            if(wrapper.Controls.Add(simple) != null) {
                using(var w_cbars = ComUtil.Transient(commandBar.Controls)) {
                    var cbars = w_cbars.RCW;
                    object missing = System.Type.Missing;
                    simple.ControlObj = cbars.Add(Support_Office.MsoControlType.msoControlButton, missing, missing, missing, missing);
                    simple.UpdateControlObj(this);
                }
            }

            var selectedItemIds = this.OutlookIdsFromSelection(selection);
            simple.Click += (object sender) => {
                try {
                    this.ShowLinkSelectionPopup(selectedItemIds);
                } catch(Exception ex) {
                    Log.Critical(ex);
                }
            };
        }

        /// <summary>
        /// Shows the union of current and available sources. CanAttach is true only for available
        /// ones and IsAttached only for current ones. For example, current {A} and available {B}
        /// list A as attached but not attachable and B as attachable. OK returns the sources left
        /// attached, and any other result returns the current set unchanged.
        /// </summary>
        private IEnumerable<SourceController> ShowLinkSelectionDialog2(IEnumerable<SourceController> currentSources, IEnumerable<SourceController> availableSources) {
            var dlg = new SourceSelectorDialog();

            var all = currentSources.Union(availableSources).Distinct();
            dlg.SetAttachSources(all.Select(sc => new SourceSelectorWindow.AttachItem {
                Source = sc,
                CanAttach = availableSources.Contains(sc),
                IsAttached = currentSources.Contains(sc),
            }).ToList());

            if(dlg.ShowDialog() == DialogResult.OK) {
                return dlg.GetAttachSources().Where(at => at.IsAttached).Select(at => at.Source).ToList();
            }

            return currentSources;
        }

        /// <summary>
        /// Items are looked up, their attached sources determined, and all of them disposed in
        /// finally before the popup opens; only ids travel to the close handler. Each row starts
        /// with current and target action equal: Attach when already selected, Detach otherwise.
        /// Detach is always possible, and Attach is possible only for a selectable source. The
        /// links are applied when the popup closes.
        /// </summary>
        private void ShowLinkSelectionPopup(IEnumerable<OutlookId> itemIds) {
            var items = new List<IOutlookItem>();
            IEnumerable<SourceController> selectableSources;
            HashSet<SourceController> selectedSources;
            try {
                foreach(var id in itemIds) {
                    var item = OutlookItem.Find(this.Session, id);
                    items.Add(item);
                }

                var currentData = this.DetermineAttachedSources(items);
                var currentSources = new HashSet<Guid>();
                foreach(var c in currentData) {
                    foreach(var sg in c.SourceGuids)
                        currentSources.Add(sg);
                }
                
                selectableSources = this.GetSelectableSources(items.Select(sample => sample.FolderEntryID));
                // A guid whose controller no longer exists maps to null, and that null is left
                // out of the set.
                selectedSources = new HashSet<SourceController>(currentSources.Select(id => this.ControllerManager.GetSourceController(id)).Where(sc => sc != null));
            } finally {
                foreach(var item in items) {
                    item.Dispose();
                }
            }

            var popup = new SourceSelectorWindow();
            popup.CreateControl();
            popup.FormClosed += (sender, e) => {
                try {
                    UpdateAllItemLinks(itemIds, popup.GetSourceLinks());
                } catch(Exception ex) {
                    Log.Critical(ex);
                }
            };
            var possibleSources = selectableSources.Union(selectedSources).Distinct();
            popup.SetSourceLinks(possibleSources.Select(sc => {
                var settingManager = this.SettingManager;
                var setting = settingManager.GetSourceSettings(sc.SourceGuid);
                var selectable = selectableSources.Contains(sc);
                var selected = selectedSources.Contains(sc);
                var action = selected ? SourceSelector.SourceLink.LinkActions.Attach : SourceSelector.SourceLink.LinkActions.Detach;
                return new SourceSelector.SourceLink {
                    SourceName = setting.SourceName,
                    Source = sc,
                    Links = new[] {
                        new SourceSelector.SourceLink.ItemLink {
                            CurrentAction = action,
                            TargetAction = action,
                            PossibleActions = (selectable ? SourceSelector.SourceLink.LinkActions.Attach : 0) | SourceSelector.SourceLink.LinkActions.Detach,
                        }
                    }
                };
            }).ToList());

            // Offsets the popup by 30 pixels left and 40 pixels up from the cursor so it opens
            // under the pointer.
            var mp = System.Windows.Forms.Control.MousePosition;
            popup.Left = mp.X - 30;
            popup.Top = mp.Y - 40;
            popup.Show();
        }

        /// <summary>
        /// All items are updated in a single transaction. Items are looked up again by id because
        /// the instances used to build the popup were disposed. Ids that no longer resolve are
        /// logged and skipped.
        /// </summary>
        private void UpdateAllItemLinks(IEnumerable<OutlookId> itemIds, IEnumerable<SourceSelector.SourceLink> sourceLinks) {
            this.AtxP.AtomicTx(atx => {
                foreach(var id in itemIds) {
                    using(var item = OutlookItem.Find(this.Session, id)) {
                        if(item != null)
                            UpdateItemLinks(atx, item, sourceLinks);
                        else
                            Log.Warning("Item lookup failed");
                    }
                }
            });
        }

        /// <summary>
        /// Only the first ItemLink of each source link is considered. A link whose target action
        /// equals its current action is left alone. Attach ensures connected data for the source
        /// and writes the values extracted from the item, and Detach disconnects it. For example,
        /// current Detach with target Attach connects the item.
        /// </summary>
        private void UpdateItemLinks(IAtomicTx atx, IOutlookItem item, IEnumerable<SourceSelector.SourceLink> sourceLinks) {
            using(var w_folder = item.ParentFolder) {
                var folder = w_folder.RCW;
                var viewItem = ModelAccess.EnsureViewItem(atx, folder, item);

                foreach(var link in sourceLinks) {
                    var source = link.Source;
                    var sourceSettings = this.SettingManager.GetSourceSettings(source.SourceGuid);

                    var itemLink = link.Links.First();
                    if(itemLink.TargetAction != itemLink.CurrentAction) {
                        if(itemLink.TargetAction == SourceSelector.SourceLink.LinkActions.Attach) {
                            Log.Verbose("Ensuring connection of {0} to {1}", item.Title, sourceSettings.SourceName);
                            var data = ModelAccess.EnsureConnectedData(atx, source.SourceGuid, viewItem);
                            var dataExtractor = new SmrtSync.OutlookDataSupport();
                            var values = dataExtractor.ExtractData(item);
                            ModelAccess.UpdateData(atx, source, viewItem, data, values);
                        } else if(itemLink.TargetAction == SourceSelector.SourceLink.LinkActions.Detach) {
                            Log.Verbose("Disconnecting {0} from {1}", item.Title, sourceSettings.SourceName);
                            ModelAccess.DisconnectData(atx, source, viewItem);
                        }
                    } else {
                        Log.Verbose("No need to update this item");
                    }
                }
            }
        }

        /// <summary>
        /// Outlook selections are 1-based. Each id pairs the item's EntryID with its StoreID.
        /// </summary>
        private IEnumerable<OutlookId> OutlookIdsFromSelection(Outlook.Selection selection) {
            var selectedItemIds = new List<OutlookId>(selection.Count);
            for(int i = 1; i <= selection.Count; i++) {
                // We don't need to lookup the item here since we're not doing anything with it
                // We treat this more as a Disposable (quick)
                var item = OutlookItem.Borrow(selection[i]);
                selectedItemIds.Add(new OutlookId(item.EntryID, item.StoreID));
            }
            return selectedItemIds;
        }

        #region Previous Source Auto Attach
        /// <summary>
        /// A source qualifies only when its rule has both AllowAttach and AutoAttach. A rule with
        /// AllowAttach alone is excluded. Source guids without a controller are skipped, and
        /// missing folder settings give an empty list.
        /// </summary>
        private IEnumerable<SourceController> AutoAttachSources(SmrtSync.FolderController fc) {
            var helper = new SettingHelper();
            var returns = new List<SourceController>();
            var folderSettings = this.SettingManager.GetFolderSettings(fc.FolderId);
            if(folderSettings != null) {
                var folderSourceSettings = helper.GetFolderSourceSettings(folderSettings);
                foreach(var fs in folderSourceSettings) {
                    const FolderSourceSettings.LocalCreateRules autoAttachRule = FolderSourceSettings.LocalCreateRules.AllowAttach | FolderSourceSettings.LocalCreateRules.AutoAttach;
                    if((fs.LocalCreateRule & autoAttachRule) == autoAttachRule) {
                        var sc = this.ControllerManager.GetSourceController(fs.SourceGuid);
                        if(sc != null)
                            returns.Add(sc);
                    }
                }
            }
            return returns;
        }

        /// <summary>
        /// Pairs an item with the source guids connected to its view item.
        /// </summary>
        private class SourceAttachment
        {
            public IOutlookItem Sample;
            public IEnumerable<Guid> SourceGuids;
        }

        /// <summary>
        /// An item that already has a primary view item reports its connected sources as they are.
        /// Otherwise a view item is created with the folder's auto-attach sources, so the first
        /// query for a new item also writes its initial connections inside the caller's
        /// transaction.
        /// </summary>
        private SourceAttachment DetermineAttachedSources(IAtomicTx atx, IOutlookItem item, Outlook.Folder folder, SmrtSync.FolderController fc) {
            var viewItem = ModelAccess.FindPrimaryViewItem(atx, folder, item.RecordKey);
            if(viewItem != null) {
                var guids = ModelAccess.ConnectedSources(atx, viewItem);
                return new SourceAttachment {
                    Sample = item,
                    SourceGuids = guids,
                };
            } else {
                var autoSources = AutoAttachSources(fc);
                viewItem = ModelAccess.EnsureViewItem(atx, folder, item, autoSources);
                var guids = ModelAccess.ConnectedSources(atx, viewItem);
                return new SourceAttachment {
                    Sample = item,
                    SourceGuids = guids,
                };
            }
        }

        /// <summary>
        /// Items are grouped by folder so each folder is opened once, and the whole query runs in
        /// one transaction. Folders without a controller are skipped, so their items are missing
        /// from the result. A failure on a single item is logged and the others still go on.
        /// </summary>
        private IEnumerable<SourceAttachment> DetermineAttachedSources(IEnumerable<IOutlookItem> items) {
            var res = new List<SourceAttachment>();
            var itemByFolders = items.GroupBy(item => item.FolderEntryID);
            this.AtxP.AtomicTx(atx => {
                foreach(var ibf in itemByFolders) {
                    var fid = ibf.Key;
                    using(var w_folder = OutlookFX.GetFolder(this.Session, fid, null)) {
                        var folder = w_folder.RCW;
                        // The controller is looked up by the opened folder's EntryID rather than
                        // by the group key.
                        var fc = ControllerManager.GetFolderController(folder.EntryID);
                        if(fc != null) {
                            foreach(var item in ibf) {
                                try {
                                    res.Add(DetermineAttachedSources(atx, item, folder, fc));
                                } catch(Exception ex) {
                                    Log.Critical("Failed to determine sources", ex);
                                }
                            }
                        }
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Folder ids are scanned in order after removing duplicates. The sources of the first
        /// folder that has a controller are returned, restricted to rules with AllowAttach and to
        /// guids that still have a controller. An empty array is returned when no folder has a
        /// controller.
        /// </summary>
        private IEnumerable<SourceController> GetSelectableSources(IEnumerable<string> folderIds) {
            var helper = new SettingHelper();
            foreach(var fid in folderIds.Distinct()) {
                var folder = this.controllerManager.GetFolderController(fid);
                if(folder != null) {
                    var folderSettings = this.SettingManager.GetFolderSettings(folder.FolderId);
                    return (from fs in helper.GetFolderSourceSettings(folderSettings)
                            where (fs.LocalCreateRule & FolderSourceSettings.LocalCreateRules.AllowAttach) != 0
                            select this.controllerManager.GetSourceController(fs.SourceGuid)).Where(sc => sc != null).ToList();
                }
            }
            return new SourceController[0];
        }
        #endregion       

        /// <summary>
        /// The previous item-menu wrapper is disposed on every display. The attach button is added
        /// only for a non-empty selection whose folders yield at least one selectable source. Each
        /// selection entry's wrapper is disposed right after its folder id is read.
        /// </summary>
        private void InitItemContextMenu(Support_Office.CommandBar commandBar, Outlook.Selection selection) {
            var tmp = commandBar.Protection;
            commandBar.Protection = Support_Office.MsoBarProtection.msoBarNoProtection;

            if(this.itemContextMenu != null) {
                this.itemContextMenu.Controls.Clear();
                this.itemContextMenu.Dispose();
            }
          
            if(selection.Count > 0) {
                var selectedIds = new List<string>();
                for(int i = 1; i <= selection.Count; i++) {
                    using(var w_item = OutlookItem.Take(selection[i])) {
                        selectedIds.Add(w_item.FolderEntryID);
                    }
                }

                if(this.GetSelectableSources(selectedIds).Any()) {
                    this.itemContextMenu = new AddinExpress.MSO.ADXCommandBar {
                        CommandBarObj = commandBar,
                    };
                    AddItemAttachToButton(commandBar, this.itemContextMenu, selection);

                    commandBar.Protection = tmp;
                }

                
            }
        }

        private void adxOutlookEvents_ItemContextMenuDisplay(object sender, object commandBarObj, object selectionObj) {
            try {
                var commandBar = (Support_Office.CommandBar)commandBarObj;
                var selection = (Outlook.Selection)selectionObj;
                InitItemContextMenu(commandBar, selection);
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }
        #endregion ContextMenu

        #region Ribbon Support

        Support_Office.IRibbonUI erRibbon;
        Support_Office.IRibbonUI irRibbon;

        /// <summary>
        /// Explorer ribbons get the explorer markup, and appointment, task and contact inspectors
        /// share the inspector markup. Any other id yields null, which the before-load handler
        /// turns into an empty string.
        /// </summary>
        private string RibbonMarkupForRibbonId(string id) {
            switch(id) {
            case ExplorerRibbonId: return Resources.ExplorerRibbon;
            case AppointmentRibbonId: case TaskRibbonId: case ContactRibbonId: return Resources.InspectorRibbon;
            default: return null;
            }
        }

        void AddinModule_OnRibbonLoaded(object sender, IRibbonUI ribbon) { }

        void AddinModule_OnRibbonBeforeLoad(object sender, ADXRibbonBeforeLoadEventArgs e) {
            e.Xml = RibbonMarkupForRibbonId(e.RibbonId) ?? "";
        }

        const string ExplorerRibbonId = "Microsoft.Outlook.Explorer";

        const string AppointmentRibbonId = "Microsoft.Outlook.Appointment";
        const string TaskRibbonId = "Microsoft.Outlook.Task";
        const string ContactRibbonId = "Microsoft.Outlook.Contact";

        /// <summary>
        /// Kept so InvalidateExpRibbon and the folder-switch handler can make Office query the
        /// explorer callbacks again.
        /// </summary>
        public void erRibbon_OnLoad(Support_Office.IRibbonUI ribbon) {
            Log.General("Explorer Ribbon loaded");
            erRibbon = ribbon;
        }

        /// <summary>
        /// The tab is visible only for appointment, contact and task folders. Unlike
        /// IsAcceptableProperSyncFolder, this does not exclude SharePoint folders.
        /// </summary>
        public bool erFolderTab_GetVisible(Support_Office.IRibbonControl control) {
            using(var w_rcw = ComUtil.Transient((Outlook.Explorer)control.Context)) {
                var rcw = w_rcw.RCW;
                using(var w_cf = ComUtil.Transient(rcw.CurrentFolder)) {
                    var cf = w_cf.RCW;
                    switch (cf.DefaultItemType) {
                    case Outlook.OlItemType.olAppointmentItem:
                    case Outlook.OlItemType.olContactItem:
                    case Outlook.OlItemType.olTaskItem:
                        return true;
                    }
                    return false;
                }
            }
        }

        public stdole.IPictureDisp erConnect_GetImage(Support_Office.IRibbonControl control) {
            return Obvirio.Telvivex.Util.ImageConverter.Convert(Resources.connectButton);
        }

        public stdole.IPictureDisp erShare_GetImage(Support_Office.IRibbonControl control) {
            return Obvirio.Telvivex.Util.ImageConverter.Convert(Resources.connectButton);
            
        }

        public stdole.IPictureDisp erAssistant_GetImage(Support_Office.IRibbonControl control) {
            return Obvirio.Telvivex.Util.ImageConverter.Convert(Resources.setupButton);
        }



        /// <summary>
        /// The `as` cast yields null for a non-explorer context, and the resulting exception is
        /// caught and logged like any other failure. The current folder is passed to the add-source
        /// wizard by id.
        /// </summary>
        public void erConnect_OnAction(Support_Office.IRibbonControl control) {
            try {
                using(var w_rcw = ComUtil.Transient(control.Context as Outlook.Explorer))
                using(var w_folder = ComUtil.Transient(w_rcw.RCW.CurrentFolder)) {
                    var folder = (Outlook.Folder)(w_folder.RCW);
                    var fid = new OutlookId(folder);
                    this.wizardLauncher.LaunchAddSource(fid);
                }
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Same lookup as erConnect_OnAction, opening the share wizard for the current folder.
        /// </summary>
        public void erShare_OnAction(Support_Office.IRibbonControl control) {
            try {
                using(var w_rcw = ComUtil.Transient(control.Context as Outlook.Explorer))
                using(var w_folder = ComUtil.Transient(w_rcw.RCW.CurrentFolder)) {
                    var folder = (Outlook.Folder)(w_folder.RCW);
                    var fid = new OutlookId(folder);
                    this.wizardLauncher.LaunchShareSource(fid);
                }
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        public void erAssistant_OnAction(Support_Office.IRibbonControl control) {
            try {
                using(var w_rcw = ComUtil.Transient(control.Context as Outlook.Explorer))
                using(var w_folder = ComUtil.Transient(w_rcw.RCW.CurrentFolder)) {
                    var folder = (Outlook.Folder)(w_folder.RCW);
                    LaunchProperSyncAssistant(folder);
                }
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        internal WizardLauncher WizardLauncher {
            get { return this.wizardLauncher; }
        }

        /// <summary>
        /// Throws on a null folder. The assistant receives only the folder's id.
        /// </summary>
        void LaunchProperSyncAssistant(Outlook.Folder folder) {
            if(folder == null) throw new ArgumentNullException("folder");
            var folderId = new OutlookId(folder);
            this.wizardLauncher.LaunchAssistant(folderId);
        }

        public void irRibbon_OnLoad(Support_Office.IRibbonUI ribbon) {
            Log.General("irRibbon loaded");
            irRibbon = ribbon;
        }
        /// <summary>
        /// Visible for any inspector context; a non-inspector context or an error hides the
        /// controls.
        /// </summary>
        public bool irRibbon_GetVisible(Support_Office.IRibbonControl control) {
            try {
                using(var w_context = ComUtil.Transient(control.Context)) {
                    var inspector = w_context.RCW as Outlook.Inspector;
                    return inspector != null;
                }
            } catch(Exception ex) {
                Log.Critical(Common.InternalError, ex);
                return false;
            }
        }
        /// <summary>
        /// Enabled only when the inspector has a RemoteItemContext, the item is not a recurrence,
        /// and at least one manual source is available. Errors disable the button.
        /// </summary>
        public bool irShare_GetEnabled(Support_Office.IRibbonControl control) {
            try {
                using(var w_context = ComUtil.Transient(control.Context)) {
                    var inspector = (Outlook.Inspector)w_context.RCW;
                    var context = this.GetContextSafe<RemoteItemContext>(inspector);
                    return context != null && !context.IsRecurrenceItem() && context.AvailableManualSources().Any();
                }

            } catch(Exception ex) {
                Log.Critical(ex);
                return false;
            }
        }
        /// <summary>
        /// Shows attached over available counts, for example "(1/3)" for one attached of three
        /// manual sources. Without a context, or on error, the label has no counts.
        /// </summary>
        public string irShare_GetLabel(Support_Office.IRibbonControl control) {
            const string half = "Notify Team";
            try {
                using(var w_context = ComUtil.Transient(control.Context)) {
                    var inspector = (Outlook.Inspector)w_context.RCW;
                    var context = this.GetContextSafe<RemoteItemContext>(inspector);
                    if(context != null) {
                        var attachedSources = context.TargetSources.Count();
                        var availableSources = context.AvailableManualSources().Count();
                        return string.Format("Notify Team ({0}/{1})", attachedSources, availableSources);
                    }
                    return half;
                }
            } catch(Exception ex) {
                Log.Critical(ex);
                return half;
            }
        }
        public stdole.IPictureDisp irShare_GetImage(Support_Office.IRibbonControl control) {
            return Obvirio.Telvivex.Util.ImageConverter.Convert(Resources.connectButton);
        }

        /// <summary>
        /// Available manual sources are mapped to controllers, dropping those without one, and the
        /// dialog's result is compared with the current sources. New ones are linked and removed
        /// ones unlinked. When anything changed, the visible remote form is closed, and if any
        /// sources remain the form is applied to the inspector again. The ribbon is invalidated
        /// either way so the label and enabled state refresh.
        /// </summary>
        public void irShare_OnAction(Support_Office.IRibbonControl control) {
            try {
                using(var w_context = ComUtil.Transient(control.Context)) {
                    var inspector = (Outlook.Inspector)w_context.RCW;
                    var context = this.GetContext<RemoteItemContext>(inspector);

                    var availableSourceControllers = context.AvailableManualSources().Select(fs => this.ControllerManager.GetSourceController(fs.SourceGuid)).Where(sc => sc != null);
                    var currentSourceControllers = context.TargetSources;
                    var attachedSourceControllers = ShowLinkSelectionDialog2(currentSourceControllers, availableSourceControllers);

                    var scsToAttach = attachedSourceControllers.Except(currentSourceControllers);
                    var scsToDetach = currentSourceControllers.Except(attachedSourceControllers);

                    foreach(var sc in scsToAttach) {
                        context.LinkSource(sc);
                    }

                    foreach(var sc in scsToDetach) {
                        context.UnlinkSource(sc);
                    }

                    if(scsToAttach.Any() || scsToDetach.Any()) {
                        if(!context.TargetSources.Any()) {
                            var form = this.RemoteForm.GetCurrentForm(AddinExpress.OL.EmbeddedFormStates.Visible);
                            if(form != null) {
                                form.Close();
                            }
                        } else {
                            var form = this.RemoteForm.GetCurrentForm(AddinExpress.OL.EmbeddedFormStates.Visible);
                            if(form != null) {
                                form.Close();
                            }
                            context.FormItem.ApplyTo(inspector);
                        }
                    }

                    this.InvalidateItemRibbon();
                }                
            } catch(Exception ex) {
                Log.Critical(Common.InternalError, ex);
            }
        }
        #endregion

        /// <summary>
        /// Invalidate makes Office call the inspector ribbon's callbacks again; before that ribbon
        /// has loaded there is nothing to refresh.
        /// </summary>
        public void InvalidateItemRibbon() {
            if(irRibbon != null) {
                Log.Verbose("irRibbon invalidated");
                irRibbon.Invalidate();
            }
        }
        public void InvalidateExpRibbon() {
            if(this.erRibbon != null) {
                this.erRibbon.Invalidate();
            }
        }

        /// <summary>
        /// Invalidating on each folder switch makes Office evaluate erFolderTab_GetVisible again
        /// for the new folder.
        /// </summary>
        private void adxOutlookEvents_ExplorerFolderSwitch(object sender, object explorerObj) {
            try {
                var explorer = (Outlook.Explorer)explorerObj;
                if(erRibbon != null)
                    erRibbon.Invalidate();
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Throws on null. SharePoint folders are always rejected, and otherwise only appointment,
        /// contact and task folders are accepted.
        /// </summary>
        bool IsAcceptableProperSyncFolder(Outlook.Folder folder) {
            if(folder == null) throw new ArgumentNullException("folder");
            if(folder.IsSharePointFolder)
                return false;
            switch (folder.DefaultItemType) {
            case Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem:
            case Microsoft.Office.Interop.Outlook.OlItemType.olContactItem:
            case Microsoft.Office.Interop.Outlook.OlItemType.olTaskItem:
                return true;
            }
            return false;
        }

        /// <summary>
        /// Add-in Express add-in module constructor
        /// </summary>
        public AddinModule() {
            InitializeComponent();
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the logger, inspector manager and
        /// wizard launcher exist before InitializeComponent wires events.
        /// </summary>
        private readonly Obvirio.Telvivex.Util.ILogger log = LogManager.Create(typeof(AddinModule));
        private readonly InspectorContextManager inspectorManager = new InspectorContextManager();
        private readonly WizardLauncher wizardLauncher = new WizardLauncher();

        /// <summary>
        /// Deletes a fixed add-in subkey under the current user's Outlook add-ins key. Every error,
        /// including a missing key, is ignored so registration still succeeds.
        /// </summary>
        static void RemoveObsoleteAddinRegistration(Type t) {
            try {
                var lmk = Microsoft.Win32.Registry.CurrentUser;
                using(var h_rkOffice = new Obvirio.Telvivex.Util.RegistryHelper().OpenPath(lmk, @"Software\Microsoft\Office\Outlook\Addins", true)) {
                    h_rkOffice.DeleteSubKey("TelviVex.AddinModule");
                }
            } catch { }
        }

        /// <summary>
        /// Required method for Add-in Express module registration
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.formsManager = new AddinExpress.OL.ADXOlFormsManager(this.components);
            this.RemoteForm = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.GridView = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.GridViewAppt = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.adxFolderPage = new AddinExpress.MSO.ADXOlFolderPage(this.components);
            this.adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
            this.adxExplorerTab = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxContextMenu1 = new AddinExpress.MSO.ADXContextMenu(this.components);
            this.adxCommandBarControl1 = new AddinExpress.MSO.ADXCommandBarControl(this.components);
            this.uxDefaultLaF = new DevExpress.LookAndFeel.DefaultLookAndFeel(this.components);
            // 
            // formsManager
            // 
            this.formsManager.Items.Add(this.RemoteForm);
            this.formsManager.Items.Add(this.GridView);
            this.formsManager.Items.Add(this.GridViewAppt);
            this.formsManager.ADXBeforeFormInstanceCreate += new AddinExpress.OL.ADXOlFormsManager.BeforeFormInstanceCreate_EventHandler(this.formsManager_ADXBeforeFormInstanceCreate);
            this.formsManager.SetOwner(this);
            // 
            // RemoteForm
            // 
            this.RemoteForm.AlwaysShowHeader = true;
            this.RemoteForm.Cached = AddinExpress.OL.ADXOlCachingStrategy.NewInstanceForEachFolder;
            this.RemoteForm.FormClassName = "Obvirio.Telvivex.UI.RemoteItemForm";
            this.RemoteForm.InspectorItemTypes = (AddinExpress.OL.ADXOlInspectorItemTypes)3202;
            this.RemoteForm.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.BottomSubpane;
            this.RemoteForm.UseOfficeThemeForBackground = true;
            // 
            // GridView
            // 
            this.GridView.AlwaysShowHeader = true;
            this.GridView.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.olContactItem | AddinExpress.OL.ADXOlExplorerItemTypes.olTaskItem;
            this.GridView.ExplorerLayout = (AddinExpress.OL.ADXOlExplorerLayout)102;
            this.GridView.FormClassName = "Obvirio.Telvivex.UI.GridEdit";
            this.GridView.UseOfficeThemeForBackground = true;
            // 
            // GridViewAppt
            // 
            this.GridViewAppt.ExplorerLayout = (AddinExpress.OL.ADXOlExplorerLayout)102;
            this.GridViewAppt.FormClassName = "Obvirio.Telvivex.UI.GridEdit";
            this.GridViewAppt.UseOfficeThemeForBackground = true;
            // 
            // adxFolderPage
            // 
            this.adxFolderPage.ItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olAppointmentItem | AddinExpress.MSO.ADXOlExplorerItemTypes.olContactItem | AddinExpress.MSO.ADXOlExplorerItemTypes.olTaskItem;
            this.adxFolderPage.PageControl = null;
            this.adxFolderPage.PageTitle = "ProperSync";
            this.adxFolderPage.PageType = "Obvirio.Telvivex.UI.Settings.FolderPropertyPage";
            // 
            // adxOutlookEvents
            // 
            this.adxOutlookEvents.ExplorerFolderSwitch += new AddinExpress.MSO.ADXOlExplorer_EventHandler(this.adxOutlookEvents_ExplorerFolderSwitch);
            this.adxOutlookEvents.NamespaceOptionPagesAdd += new AddinExpress.MSO.ADXOlNamespaceOptionPages_EventHandler(this.adxOutlookEvents_NamespaceOptionPagesAdd);
            this.adxOutlookEvents.NamespaceBeforeOptionPageAdd += new AddinExpress.MSO.ADXOlNamespaceBeforeOptionPageAdd_EventHandler(this.adxOutlookEvents_NamespaceBeforeOptionPageAdd);
            this.adxOutlookEvents.FolderContextMenuDisplay += new AddinExpress.MSO.ADXOlContextMenu_EventHandler(this.adxOutlookEvents_FolderContextMenuDisplay);
            this.adxOutlookEvents.ItemContextMenuDisplay += new AddinExpress.MSO.ADXOlContextMenu_EventHandler(this.adxOutlookEvents_ItemContextMenuDisplay);
            // 
            // adxExplorerTab
            // 
            this.adxExplorerTab.Caption = "ProperSync";
            this.adxExplorerTab.Controls.Add(this.adxRibbonGroup1);
            this.adxExplorerTab.Id = "adxRibbonTab_ec5454629c88421fa39c4d90db15eab9";
            this.adxExplorerTab.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup1
            // 
            this.adxRibbonGroup1.Caption = "adxRibbonGroup1";
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton1);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_061a1650cb014833824a14ea26c02639";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton1
            // 
            this.adxRibbonButton1.Caption = "Add Item";
            this.adxRibbonButton1.Id = "adxRibbonButton_fb34504822c040ec89c5fc63ac252ddf";
            this.adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxContextMenu1
            // 
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).CommandBarName = "Context Menu";
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).CommandBarTag = "fcd37456-8271-4339-aada-f2edf8afdde8";
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).Controls.Add(this.adxCommandBarControl1);
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaNone;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).Temporary = true;
            ((AddinExpress.MSO.ADXCommandBar)(this.adxContextMenu1)).UpdateCounter = 3;
            // 
            // adxCommandBarControl1
            // 
            this.adxCommandBarControl1.ControlTag = "c027acd8-d907-4639-ac62-4bfc92345cd5";
            this.adxCommandBarControl1.Temporary = true;
            // 
            // uxDefaultLaF
            // 
            this.uxDefaultLaF.LookAndFeel.SkinName = "Office 2010 Silver";
            // 
            // AddinModule
            // 
            this.AddinName = "ProperSync";
            this.FolderPages.Add(this.adxFolderPage);
            this.PageTitle = "ProperSync";
            this.PageType = "Obvirio.Telvivex.UI.Settings.AddinPropertyPage";
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.OnRibbonBeforeLoad += new AddinExpress.MSO.ADXRibbonBeforeLoad_EventHandler(this.AddinModule_OnRibbonBeforeLoad);
            this.OnRibbonLoaded += new AddinExpress.MSO.ADXRibbonLoaded_EventHandler(this.AddinModule_OnRibbonLoaded);

        }

        /// <summary>
        /// Creates the container on first request if InitializeComponent has not yet done so.
        /// </summary>
        public override System.ComponentModel.IContainer GetContainer() {
            if(this.components == null)
                this.components = new System.ComponentModel.Container();
            return this.components;
        }

        /// <summary>
        /// Required method for Add-in Express module registration
        /// Do not modify its content in the code editor
        /// </summary>
        [ComRegisterFunction()]
        public static void AddinRegister(Type t) {
            // Standard registration runs first, and the extra subkey is removed afterwards.
            ADXRegister(t);
            RemoveObsoleteAddinRegistration(t);
        }

        /// <summary>
        /// Required method for Add-in Express module unregistration
        /// Do not modify its content in the code editor
        /// </summary>
        [ComUnregisterFunction()]
        public static void AddinUnregister(Type t) {
            // Only the standard unregistration runs; the subkey removed at registration is not
            // touched.
            ADXUnregister(t);
        }

        /// <summary>
        /// Set to true by Enable; no code in this class sets it back to false.
        /// </summary>
        public bool Enabled { get; private set; }

    /// <summary>
    /// Called once from AddinEnablePhase. Every call attaches the new-inspector handler again.
    /// </summary>
    public void Enable()
    {
            this.formsManager.ADXNewInspector += formsManager_ADXNewInspector;
			this.Enabled = true;
			Log.Verbose("Enabled");
        }
        
        public Outlook.Application OutlookApp
        {
            // The `as` cast gives null when the host is not an Outlook application.
            get { return this.HostApplication as Outlook.Application; }
        }

        /// <summary>
        /// Captured in CoreInitializePhase and used for all folder and item lookups afterwards.
        /// </summary>
        public Outlook.NameSpace Session { get; private set; }
        public Redemption.RDOSession RDOSession { get; private set; }

        /// <summary>
        /// Each read wraps the collection anew, and the caller must dispose the wrapper.
        /// </summary>
        public Util.ComUtil.Wrapper<Outlook.Inspectors> Inspectors {
            get { return Util.ComUtil.Transient(this.OutlookApp.Inspectors); }
        }

        #region Form Association

        /// <summary>
        /// The item is taken from the inspector and disposed afterwards. A context is registered
        /// only when the item resolves and ChooseContext returns one for the item's real folder.
        /// </summary>
        private void CreateInspectorContext(Outlook.Inspector inspector) {
            using(var item = OutlookItem.Take(inspector.CurrentItem)) {
                if(item != null) {
                    using(var w_folder = OutlookFX.GetRealFolder(item)) {
                        var folder = w_folder.RCW;
                        var ctx = this.ChooseContext(folder, inspector);
                        if(ctx != null) {
                            inspectorManager.AddContext(inspector, ctx);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A folder with at least one source link gets a RemoteItemContext. Otherwise null is
        /// returned, so the inspector gets no context and the remote ribbon commands stay disabled.
        /// </summary>
        private IInspectorContext ChooseContext(Outlook.Folder folder, Outlook.Inspector inspector) {
            if(folder == null) throw new ArgumentNullException("folder");
            if(inspector == null) throw new ArgumentNullException("inspector");
            var sm = SettingManager;
            var fid = new OutlookId(folder);
            var folderSettings = sm.GetFolderSettings(fid);
            if(folderSettings != null && folderSettings.SourceLinks.Any())
                return new RemoteItemContext(this, RemoteForm);
            else
                return null;
        }

        /// <summary>
        /// Only contexts implementing ILinkItemContext take part in form creation; other contexts
        /// are left unchanged.
        /// </summary>
        private void InitiateInspectorContext(Outlook.Inspector inspector, BeforeFormInstanceCreateEventArgs args) {
            var ctx = inspectorManager.GetContext(inspector) as ILinkItemContext;
            if(ctx != null) {
                ctx.BeforeFormInstanceCreate(args);
            }
        }
        #endregion

        #region Event Handling

        /// <summary>
        /// ADXNewInspector event
        /// Occurs when a new Outlook inspector has been created
        /// Use this event to subscribe to Outlook inspector events
        /// </summary>
        /// <param name="inspectorObj">Outlook.Inspector</param>
        void formsManager_ADXNewInspector(object inspectorObj) {
            // Failures while creating the context are logged so opening the inspector still
            // continues.
            try {
                var inspector = (Outlook.Inspector)inspectorObj;
                CreateInspectorContext(inspector);
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// ADXBeforeFormInstanceCreate event
        /// Occurs before the form is created
        /// </summary>
        void formsManager_ADXBeforeFormInstanceCreate(object sender, BeforeFormInstanceCreateEventArgs args) {
            // The inspector is null for forms not hosted in an inspector, and only inspector forms
            // reach the context. The explorer ribbon is invalidated on every form creation.
            try {
                var inspector = (Outlook.Inspector)args.InspectorObj;
                if(inspector != null) {
                    InitiateInspectorContext(inspector, args);
                }
                InvalidateExpRibbon();
            } catch(Exception ex) {
                Log.Critical(ex);
            }
        }
        #endregion

        private AddinExpress.OL.ADXOlFormsManager formsManager;
        /// <summary>
        /// The remote item form region, which also serves as the form handle for RemoteItemContext
        /// and for closing the form in irShare_OnAction.
        /// </summary>
        private AddinExpress.OL.ADXOlFormsCollectionItem RemoteForm;
        private AddinExpress.OL.ADXOlFormsCollectionItem GridView;
        private AddinExpress.OL.ADXOlFormsCollectionItem GridViewAppt;
        private AddinExpress.MSO.ADXOlFolderPage adxFolderPage;
        private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
        private AddinExpress.MSO.ADXRibbonTab adxExplorerTab;
        private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup1;
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButton1;
        private AddinExpress.MSO.ADXContextMenu adxContextMenu1;
        private AddinExpress.MSO.ADXCommandBarControl adxCommandBarControl1;
        private DefaultLookAndFeel uxDefaultLaF;
        private System.ComponentModel.IContainer components;

        private Obvirio.Telvivex.OutlookSupport.RedemptionFactory redemptionFactory;
    ShadowAccess shadow;
    /// <summary>
    /// Read and written only under lock(this), in HandleProtocolUrl and at the end of
    /// AddinEnablePhase.
    /// </summary>
    private bool startupComplete;
    private Uri startupSharingUri;
        /// <summary>
        /// The stage ResumeStartup will run next, or null when nothing is pending.
        /// </summary>
        private Action<AppRegistrySettings> nextStartupPhase;
        private DisableModes _disableReason;
        ISyncContext outlookSyncContext;
        private ControllerManager controllerManager;
        private SyncManager syncManager;
        private SchemaSync schemaSync;
        private SmrtSync.SerializationManager serializationManager;
        private SmrtSync.SharedSettingsManager settingManager;
    }
}
