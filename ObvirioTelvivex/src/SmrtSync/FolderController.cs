/*
 * Keeps one Outlook folder in step with a local model of ViewItems, DataItems from mapped sources,
 * and the DataItems_ViewItems link rows joining them. PreSync matches a scan of the folder against
 * the primary ViewItems, fetches data for items changed in Outlook and records those changes on
 * the linked DataItems. PostSync links new DataItems, marks ViewItems whose linked data changed,
 * and writes creates, updates and deletes back to Outlook. Model work runs in AtxP atomic
 * transactions, with the Outlook scans, fetches and updates between them. Init must run first,
 * because parentId, which scopes every query, is set only there.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using Outlook = Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Schema.SP;
using Choice = Obvirio.Telvivex.Schema.SP.ItemSchema.Choice;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.DA;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// One instance serves one Outlook folder. It holds that folder, the model Parent id assigned
    /// in Init, and the category list built from the mapped sources. It also subscribes to mapping
    /// and schema events, so it reacts to source changes between syncs as well as during PreSync
    /// and PostSync.
    /// </summary>
    class FolderController
    {
        // Constructor to initialize the controller
        public FolderController(Outlook.MAPIFolder _folder)
        {
            // The check runs before any event subscription. A null folder therefore throws without
            // leaving a handler attached to ControllerManager.
            if (_folder == null) throw new ArgumentNullException("folder");

            ods = new OutlookDataSupport();
            // The wrapped folder is kept for the controller's lifetime. Every scan, fetch, update
            // and state read or write in this class goes through this one field.
            folder = OutlookFX.Own((Outlook.Folder)_folder).DetachRCW();
            // The path and OutlookId are computed once here. Nothing in this class refreshes them
            // later, and FolderId is the key for every settings lookup below.
            _folderPath = OutlookFX.GetFolderPath(folder);
            _folderId = new OutlookId(folder);
            // The support object receives both the folder and this controller. It does the
            // Outlook-side work for FetchData and UpdateMaterializedItems, and PostSync also sets
            // its ReminderThreshold.
            fcs = new FolderControllerSupport(folder, this);

            // This subscription is shared by every folder controller. The handler only acts on
            // events whose FolderController is this instance.
            ControllerManager.MappingChanged += cm_MappingChanged;

            // Sources that are already mapped when the controller is built get their categories
            // created in Outlook at once. Each one is also watched for schema changes, the same
            // way cm_MappingChanged handles a source that is mapped later.
            foreach (SourceController sc in ControllerManager.SourceControllersFor(this))
            {
                EnsureCategoriesForSourceController(sc);
                sc.SchemaChanged += sc_SchemaChanged;
            }

            // Fills FolderSourceCategoryList from the sources mapped at construction time.
            BuildSourceCategoryList();
        }

        private readonly ILogger log = LogManager.Create(typeof(FolderController));

        private readonly ParseUtils parseUtils = new ParseUtils();
        private readonly ModelAccess modelAccess = new ModelAccess();
        private readonly OutlookDataSupport ods;
        private readonly SettingHelper settingHelper = new SettingHelper();

        private readonly Outlook.Folder folder;
        private readonly FolderControllerSupport fcs;

        private ILogger Log
        {
            get { return log; }
        }

        private ParseUtils ParseUtils
        {
            get { return parseUtils; }
        }

        private ModelAccess ModelAccess
        {
            get { return modelAccess; }
        }

        private SettingHelper SettingHelper
        {
            get { return settingHelper; }
        }

        /// <summary>
        /// Exposes the same folder object the controller holds, not a new lookup of the folder.
        /// </summary>
        public Outlook.Folder olFolder
        {
            get { return folder; }
        }

        /// <summary>
        /// Stays 0 until Init has run. Every query that filters on parentId depends on Init having
        /// been called.
        /// </summary>
        public long ParentId
        {
            get { return parentId; }
        }

        private long parentId;

        /// <summary>
        /// Session, SettingManager, OutlookContext and AtxP are read from AddinModule.Active on
        /// each access. Nothing is cached in this object.
        /// </summary>
        private Outlook.NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }

        private SharedSettingsManager SettingManager
        {
            get { return AddinModule.Active.SettingManager; }
        }

        private ISyncContext OutlookContext
        {
            get { return AddinModule.Active.OutlookContext; }
        }

        private IAtomicTxProvider AtxP
        {
            get { return AddinModule.Active.AtxP; }
        }

        private string _folderPath = null;
        public string FolderPath
        {
          get { return _folderPath; }
        }

        private OutlookId _folderId;
        public OutlookId FolderId
        {
          get { return _folderId;  }
        }

        /// <summary>
        /// Callers receive the list object held in the field. BuildSourceCategoryList empties and
        /// refills it, and at the end replaces it with a de-duplicated list.
        /// </summary>
        private List<string> _folderSourceCategoriesList = new List<string>();
        public List<string> FolderSourceCategoryList
        {
          get
          {
            return _folderSourceCategoriesList;
          }
        }

        /// <summary>
        /// Looks up or creates the model Parent for this folder inside the caller's transaction and
        /// keeps its OID as parentId. The transaction is marked with MustCommit before EnsureParent
        /// runs.
        /// </summary>
        public void Init(IAtomicTx atx)
        {
            atx.MustCommit();
            Parent parent = ModelAccess.EnsureParent(atx, folder);
            parentId = parent.OID;
        }

        /// <summary>
        /// Builds the per-field signature stored in manifests. Null stays null. A value of at most
        /// 20 characters whose UTF-8 form is also at most 20 bytes is stored as those raw bytes;
        /// anything else is passed to HashUtil.StringSHA1. For example, "abc" gives its 3 bytes,
        /// while 10 characters that each take 3 UTF-8 bytes give 30 bytes and are hashed even
        /// though Length is 10.
        /// </summary>
        public byte[] SigHash(string value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.Length <= 20)
            {
                byte[] orig = Encoding.UTF8.GetBytes(value);
                if (orig.Length <= 20)
                    return orig;
                else return HashUtil.StringSHA1(value);
            }
            else
            {
                return HashUtil.StringSHA1(value);
            }
        }

        class MaterializedId
        {
            public byte[] RecordKey;
            public byte[] AssocKey;
        }

        /// <summary>
        /// Primary ViewItems are the rows of this parent with exceptionDate 0. Recurrence
        /// exceptions carry a nonzero exceptionDate and are fetched separately.
        /// </summary>
        private IList<ViewItem> FetchPrimaryViewItems(IAtomicTx atx)
        {
            return atx.Oh.Find<ViewItem>(@"
SELECT VI.viewItemId AS ID
  FROM ViewItems VI
 WHERE VI.parentId = @parentId
    -- only select primary items
   AND VI.exceptionDate = 0
", new Dictionary<string, object>
{
    {"parentId", parentId},
});
        }

        /// <summary>
        /// Returns the exception ViewItems whose seriesItemId points at the given master. The
        /// nonzero exceptionDate filter leaves out the master row itself.
        /// </summary>
        private IList<ViewItem> FetchRecurrenceViewItems(IAtomicTx atx,
            ViewItem masterVi)
        {
            return atx.Oh.Find<ViewItem>(@"
SELECT VI.viewItemId AS ID
  FROM ViewItems VI
    -- select recurrence items 
 WHERE VI.seriesItemId = @masterId
    -- exclude master item
   AND VI.exceptionDate <> 0
", new Dictionary<string, object>
{
    {"masterId", masterVi.OID},
});
        }

        /// <summary>
        /// Reads the controller's state blob from folder storage under the
        /// "propersync:FolderController" key. Both a missing blob and any exception give a new
        /// FolderControllerState, so a failed read never stops PreSync.
        /// </summary>
        private FolderControllerState ReadState()
        {
            try
            {
                return folder.WithStorage("propersync:FolderController", true,
                    s =>
                    {
                        byte[] data = PropAccess.Get<byte[]>(s.PropertyAccessor,
                            Props.FolderControllerState, true);
                        if (data != null)
                        {
                            // The blob is decoded with DeserializeBlob, the counterpart of
                            // SerializeAsBlob in WriteState.
                            return data.DeserializeBlob<FolderControllerState>();
                        }
                        else
                        {
                            Log.Warning("Failed to load FolderController state (no data)");
                            return new FolderControllerState();
                        }
                    });
            }
            catch (Exception ex)
            {
                Log.Critical("Failed to load FolderController state", ex);
                return new FolderControllerState();
            }
        }

        /// <summary>
        /// Serializes the state and stores it under the same storage key and property that
        /// ReadState uses. Failures are logged as critical and not rethrown, so the caller
        /// continues even when the state was not saved.
        /// </summary>
        private void WriteState(FolderControllerState state)
        {
            try
            {
                // Serialization happens before WithStorage is opened, so only the property write
                // and Save run inside the storage callback.
                byte[] data = state.SerializeAsBlob(
                    XmlUtil.SerializeFlags.UseTextWriter);
                folder.WithStorage("propersync:FolderController", true,
                    s =>
                    {
                        PropAccess.Set<byte[]>(s.PropertyAccessor,
                            Props.FolderControllerState, data, true);
                        // Save is what persists the property set on the storage item.
                        s.Save();
                        return (object)null;
                    });
            }
            catch (Exception ex)
            {
                Log.Critical("Failed to write FolderController state", ex);
            }
        }

        /// <summary>
        /// First phase of a sync. It converts old state once, reconciles the scanned Outlook rows
        /// with the primary ViewItems in one transaction, fetches data for changed items outside
        /// any transaction, and then applies the fetch results in a second transaction. The view
        /// parameter is not read in this method.
        /// </summary>
        public void PreSync(IEnumerable<SourceController> scs,
            View view)
        {
            Log.Verbose("Scanning: folder='{0}'", FolderPath);

            // No point in continuing if we don't have  (no sources mapped)
            if (!scs.Any())
            {
                Log.Warning("No sources? Nothing to do");
                return;
            }

            // The state check and the one-time conversion to the evidence model run on
            // OutlookContext.
            OutlookContext.Send(() =>
            {
                var state = ReadState();
                // After ConvertToEvidenceModel, the flag is written back, so later PreSync runs
                // skip the conversion while the stored state can be read.
                if (!state.UsesEvidenceModel)
                {
                    var upgradeHelper = new UpgradeHelper();
                    upgradeHelper.ConvertToEvidenceModel(folder, scs);
                    state.UsesEvidenceModel = true;
                    WriteState(state);
                }
            });

            FolderSettings folderSettings = SettingManager.GetFolderSettings(FolderId);
            IList<FolderSourceSettings> fsSettings
                = SettingHelper.GetFolderSourceSettings(folderSettings);

            // Both flags must be set for a source to count. A source with only AllowAttach, for
            // example, fails the equality test and is left out.
            FolderSourceSettings.LocalCreateRules autoCreateFlags
                = FolderSourceSettings.LocalCreateRules.AllowAttach
                    | FolderSourceSettings.LocalCreateRules.AutoAttach;
            // Setting rows whose SourceGuid has no controller in scs map to null and are dropped
            // by the final Where.
            List<SourceController> autoAddSources = 
                    fsSettings.Where(fs => ((fs.LocalCreateRule
                        & autoCreateFlags) == autoCreateFlags))
                            .Select(fs => scs.FirstOrDefault(
                                sc => sc.SourceGuid == fs.SourceGuid))
                            .Where(sc => sc != null).ToList();

            IDictionary<Guid, SourceController> scMap = 
                ControllerManager.SourceControllerGuidMap(scs);

            // Sources with no folder-source settings are left out of this map.
            // ProcessMissingMaterializedItems then only logs a warning for DataItems from such
            // sources, instead of checking delete rules.
            var fsSettingMap = scs.Select(sc =>
                SettingManager.GetFolderSourceSettings(FolderId, sc.SourceGuid))
                .Where(fs => fs != null).ToDictionary(fs => fs.SourceGuid, fs => fs);

            // The folder scan runs before the transaction opens. Every later step in this method
            // works from this one snapshot of rows.
            ScanHelper ourScanner = new ScanHelper();
            ScanHelper.SyncRow[] materializedRows
                = ourScanner.MaterializedTableScan(folder);

            // Compares record and assoc keys by content, so two separate byte arrays holding the
            // same bytes match as dictionary keys.
            var byteArrayComparer = new ByteArrayComparer();

            IEnumerable<FolderControllerSupport.DataFetchRequest> fetchRequests = null;
            // Everything up to ComputeFetchRequests shares one transaction: reconnecting, creating
            // ViewItems, handling vanished rows and choosing which items to fetch.
            AtxP.AtomicTx(atx =>
            {
                IList<ViewItem> primaryViewItems = FetchPrimaryViewItems(atx);

                var materializedDict = materializedRows
                            .ToDictionary(
                                ma => ma.RecordKey, ma => ma, byteArrayComparer);

                // Correct models where we have a VI with valid assoc but we
                // failed to lookup record key.  This is necessary to avoid
                // creation of new items and loss of linked data.
                IEnumerable<ViewItem> visMissingRecordKey
                    = primaryViewItems.Where(vi => vi.RecordKey == null
                                                && vi.UpdateItem);

                // AttemptReconnect writes record keys onto existing ViewItems. The list is read
                // again so that the differences computed below see those keys.
                if (visMissingRecordKey.Any())
                {
                    AttemptReconnect(atx, primaryViewItems, materializedRows,
                                     visMissingRecordKey);
                    primaryViewItems = FetchPrimaryViewItems(atx);
                }

                // Identifiers built from the scanned rows' record keys only; the scan rows carry
                // no exception date here. Both Except calls below compare these against the
                // primary ViewItems.
                IEnumerable<OutlookRecId> materializedRecords =
                        materializedRows.Select(r => new OutlookRecId(r.RecordKey));
                IEnumerable<OutlookRecId> primaryViewItemRecords =
                        primaryViewItems
                            .Where(vi => vi.RecordKey != null)
                            .Select(vi => new OutlookRecId(vi.RecordKey));

                // Materialized items that are missing views are candidates for
                // the creation of new views.
                IEnumerable<OutlookRecId> missingViewItems =
                    materializedRecords.Except(primaryViewItemRecords);

                Log.Verbose("Stat #1: ma={0} vi={1} missing-vi={2}",
                    materializedRows.Count(),
                    primaryViewItems.Count(), missingViewItems.Count());

                // New ViewItems are created for the unmatched rows, and the list and its record
                // set are rebuilt. Without the rebuild, the missing-row check below would still
                // use the old ViewItems.
                if (missingViewItems.Any())
                {
                    ProcessNewMaterializedItems(
                        atx, missingViewItems, materializedRows, autoAddSources);
                    primaryViewItems = FetchPrimaryViewItems(atx);
                    primaryViewItemRecords =
                            primaryViewItems
                                .Where(vi => vi.RecordKey != null)
                                .Select(vi => new OutlookRecId(vi.RecordKey));
                }

                // Primary views must be matched with an item
                IEnumerable<OutlookRecId> missingMaRecords =
                    primaryViewItemRecords.Except(materializedRecords);

                Log.Verbose("Stat #2: ma={0} vi={1} missing-ma={2}",
                    materializedRows.Count(), primaryViewItems.Count(),
                    missingMaRecords.Count());

                // ViewItems whose record key is no longer in the scan are handed on for delete
                // marking and purgatory.
                ProcessMissingMaterializedItems(atx, missingMaRecords, fsSettingMap, FolderId);

                // The scanned rows are checked one by one against their ViewItems to decide which
                // items need their data fetched.
                fetchRequests = ComputeFetchRequests(atx, materializedRows);
            });


            // fetchRequests was assigned inside the first transaction. Fetching from Outlook then
            // happens with no transaction open, and the results are applied in the next one.
            IList<FolderControllerSupport.DataFetchResult> fetchResults
                = fcs.FetchData(fetchRequests);
            AtxP.AtomicTx(atx =>
            {
                ProcessFetchResults(atx, fetchResults, scMap);
            });
        }

        /// <summary>
        /// For each ViewItem whose Outlook item vanished, DataItems linked with linkState 1 are
        /// flagged DeleteRemoteItem when their folder-source delete rule allows it, and the
        /// ViewItem is put in purgatory with its links disconnected. Errors are caught per record,
        /// so one bad record does not stop the rest.
        /// </summary>
        private void ProcessMissingMaterializedItems(IAtomicTx atx,
            IEnumerable<OutlookRecId> missingMaRecords,
            IDictionary<Guid, FolderSourceSettings> fsSettingMap,
            OutlookId folderId)
        {
            foreach (OutlookRecId oriRec /* Outlook Record identifier */
                in missingMaRecords)
            {
                try
                {
                    // A record without a key cannot be matched to a ViewItem. The exception is
                    // caught below, logged, and the loop moves on.
                    if (oriRec.RecordKey == null)
                    {
                        throw new Exception(
                            "VI without MA cannot be held for deletion");
                    }

                    // The lookup uses parent, record key and exception date together, so a
                    // recurrence exception and its master resolve to different ViewItems.
                    var vi = atx.Oh.FindSingle<ViewItem>(
                            new ViewItem
                            {
                                ParentId = parentId,
                                RecordKey = oriRec.RecordKey,
                                ExceptionDate = oriRec.RecurrenceExceptionDate
                            });

                    var dis = atx.Oh.Find<DataItem>(@"
SELECT DA.dataItemId AS ID
  FROM DataItems DA
  JOIN DataItems_ViewItems DV
    ON DV.dataItemId = DA.dataItemId
 WHERE DV.viewItemId = @viewItemId
   AND DV.linkState = 1
", new Dictionary<string, object>
                    {
                        {"viewItemId", vi.OID},
                    });

                    foreach (DataItem da in dis)
                    {
                        FolderSourceSettings fsSettings;
                        if (fsSettingMap.TryGetValue(da.SourceGuid,
                                out fsSettings))
                        {
                            // Either delete rule is enough. The test is for any overlap with the
                            // two flags, not for both of them.
                            var checkFlags  =
                                      FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote
                                    | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote;
                            if ((fsSettings.LocalDeleteRule & checkFlags) != 0)
                            {
                                Log.Verbose("Marking DA for delete: rec={0} da={1}",
                                    oriRec, da.OID);
                                // Only the flag is set here; the remote delete itself is not done
                                // in this method. The DataItem is saved and the transaction is
                                // marked MustCommit.
                                da.Actions |= DataItem.ActionFlags.DeleteRemoteItem;
                                atx.Oh.Update(da);
                                atx.MustCommit();
                            }
                        }
                        else
                        {
                            Log.Warning("Missing source: id={0}", null,
                                        da.SourceGuid);
                        }
                    }

                    Log.General(
                        "Putting item in purgatory: rec={0}",
                        oriRec);

                    // DisconnectLink is the only option passed, for every vanished record.
                    ModelAccess.PurgatoryOptions options =
                                    ModelAccess.PurgatoryOptions.DisconnectLink;
                    ModelAccess.PutViewItemInPurgatory(atx, vi, options);
                }
                catch (Exception e)
                {
                    Log.Critical(
                        "Failed to process missing item: rec={0}",
                        e,
                        oriRec);
                }
            }
        }

        /// <summary>
        /// Attempts to reconnect unhandled primary view items to their
        /// renamed/copied/whatever materialized data sources via corroborating
        /// evidence stored in the associated group.
        /// </summary>
        private void AttemptReconnect(IAtomicTx atx,
                IEnumerable<ViewItem> primaryViewItems,
                IEnumerable<ScanHelper.SyncRow> materializedRows,
                IEnumerable<ViewItem> visMissingRecordKey)
        {
            // Rows are grouped by assoc key and turned into a dictionary, so each ViewItem finds
            // its candidate rows with one lookup.
            var byteArrayComparer = new ByteArrayComparer();
            var assocRecords =
                    // group all materialized rows by assoc key
                    materializedRows
                        .GroupBy(ma => ma.AssocKey, byteArrayComparer)
                        // for fast mapping by grouping key, pre-materialize
                        .ToDictionary(g => g.Key, g => g.AsEnumerable(),
                                        byteArrayComparer);

            foreach (ViewItem vi in visMissingRecordKey)
            {
                IEnumerable<ScanHelper.SyncRow> syncRows;
                // A ViewItem whose assoc key matches no scanned row is left without a record key
                // here. It is handled by the later missing-row steps.
                if (!assocRecords.TryGetValue(vi.AssocKey, out syncRows))
                {
                    // This association is gone, VI will be dealt with later.
                    Log.Warning("Could not reconnect primary VI by assoc");
                    continue;
                }
                // The filter is lazy and re-reads primaryViewItems each time it is counted.
                // Because vi is one of those objects, a row claimed by an earlier ViewItem is
                // excluded for later ones. For example, two ViewItems sharing an assoc key with
                // two new rows get one row each.
                syncRows =
                    syncRows.Where(
                        ma => !
                              primaryViewItems.Select(v => v.RecordKey)
                                              .Contains(ma.RecordKey,
                                                        byteArrayComparer)
                        );
                if (syncRows.Count() == 0)
                {
                    // no new materialized record with that assoc
                    Log.Warning("No potential row for assoc reconnect");
                    continue;
                }
                else if (syncRows.Count() > 1)
                {
                    // ambiguous
                    Log.Warning(
                        "Multiple records match by assoc key: picking first");
                }
                var parentRow = syncRows.First();
                // The reconnected ViewItem keeps its existing links and data and only gets the
                // record key of the row, which is why the item is not created again.
                vi.RecordKey = parentRow.RecordKey;
                atx.Oh.Update(vi);
                atx.MustCommit();
            }
        }

        /// <summary>
        /// Creates a primary ViewItem for each scanned row that has none. Any evidence stored on
        /// the row is decoded and passed along with the sources that allow auto-attach.
        /// </summary>
        private void ProcessNewMaterializedItems(
            IAtomicTx atx,
            IEnumerable<OutlookRecId> missingViewItems,
            IEnumerable<ScanHelper.SyncRow> primaryRows,
            IEnumerable<SourceController> autoAddSources)
        {
            // Keys are built from the record key alone, matching how PreSync built
            // missingViewItems, so the lookup below finds every identifier it receives.
            var rowDict
                = new Dictionary<OutlookRecId, ScanHelper.SyncRow>()
                    .AddRange(
                        primaryRows.Select(
                            row => new OutlookRecId(row.RecordKey).KVP(row)) // NOTE: we don't send EntryID here!
                    );
            foreach (OutlookRecId oriRec in missingViewItems)
            {
                ScanHelper.SyncRow row = rowDict[oriRec];
                ItemEvidence evidence = null;
                // A row without raw evidence, or with evidence that fails to decode, still gets a
                // ViewItem; it is created with null evidence.
                if (row.RawEvidence != null)
                {
                    try
                    {
                        evidence = SmrtSync.ItemEvidence.Decode(row.RawEvidence);
                    }
                    catch (Exception e)
                    {
                        Log.Critical(
                            "Failed to decode evidence, information loss possible",
                            e);
                    }
                }

                ModelAccess.EnsurePrimaryViewItem(
                    atx, parentId, row.RecordKey, null, evidence,
                    autoAddSources);
            }
        }

        /// <summary>
        /// Applies the fetch results. A successful master fetch updates its ViewItem and data
        /// first, then makes sure a ViewItem and data links exist for each successfully fetched
        /// recurrence before updating those as well. In-use and failed fetches are only logged.
        /// </summary>
        private void ProcessFetchResults(
            IAtomicTx atx,
            IEnumerable<FolderControllerSupport.DataFetchResult> results,
            IDictionary<Guid, SourceController> scMap)
        {
            foreach (FolderControllerSupport.DataFetchResult result in results)
            {
                switch (result.Status)
                {
                    case FolderControllerSupport.ResultStatus.Success:
                        ViewItem vi = result.Request.ViewItem;
                        UpdateViewItemAndData(atx, vi, scMap, result);
                        foreach (var rec
                            in result.Recurrences)
                        {
                            if (rec.Status == FolderControllerSupport.ResultStatus.Success)
                            {
                                // A recurrence ViewItem is keyed by the master's record key plus
                                // that recurrence's exception date, and is tied to the master
                                // ViewItem.
                                ViewItem recVi = ModelAccess.EnsureViewItem(
                                    atx, parentId, vi,
                                    new OutlookRecId(vi.RecordKey, rec.RecurrenceExceptionDate),
                                    rec.AssocKey, null, null);
                                // All mapped source GUIDs are passed, so the recurrence gets data
                                // links that follow the master's links for each source.
                                ModelAccess.EnsureRecurrenceDataLinks(
                                    atx, recVi, vi, scMap.Keys);
                                UpdateViewItemAndData(atx, recVi, scMap, rec);
                            }
                            else
                            {
                                Log.Warning("Exception success result");
                            }
                        }
                        break;
                    case FolderControllerSupport.ResultStatus.ItemInUse:
                        Log.Warning("Item is in use: item={0}", null, result.Request.ItemId);
                        break;
                    // Exception and any unlisted status share the same critical log.
                    case FolderControllerSupport.ResultStatus.Exception:
                    default:
                        Log.Critical("Failed to fetch item data: item={0}", null, result.Request.ItemId);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs in two passes. The first adds a link row with no ViewItem for each DataItem from a
        /// mapped source that has no issue flags and no link row in this parent yet. The second
        /// gives every PrimaryLinked row without a ViewItem a ViewItem: a recurrence ViewItem under
        /// its master's ViewItem, or a new primary one.
        /// </summary>
        private void CreateAndLinkViewItems(
                    IAtomicTx atx,
                    IDictionary<Guid, SourceController> scMap,
                    IEnumerable<FolderSourceSettings> fsSettings)
        {
            // We create naive links first, without attempting to use the
            // field mapping.  We will check if these links are correctly
            // created in the next step, and fix up as necessary.
            IEnumerable<Guid> keys = scMap.Keys;

            // The #sourceGuids entry supplies the list of mapped source GUIDs for the IN clause.
            // The NOT EXISTS part means a DataItem is linked at most once per parent. Once any row
            // exists for it, even an Unconnected one, this query no longer selects it.
            var newDAs = atx.Oh.Find<DataItem>(@"
SELECT DA.dataItemId AS ID
FROM DataItems DA
WHERE DA.sourceGuid IN (#sourceGuids)
  AND (DA.issues & @issueFlags) = 0
  AND NOT EXISTS (
    SELECT * FROM DataItems_ViewItems DV
     WHERE DV.parentId = @parentId
       AND DV.dataItemId = DA.dataItemId)
", new Dictionary<string, object>
{
    {"parentId", parentId},
    {"issueFlags", DataItem.IssueFlags.CannotAdd | DataItem.IssueFlags.CannotUpdate},
    {"#sourceGuids", keys},
});
            {
                Log.General("Linking DAs: count={0}", newDAs.Count());
                foreach (IGrouping<Guid, DataItem> daGroup in newDAs.GroupBy(
                        d => d.SourceGuid))
                {
                    // The query only returned DataItems from sources in scMap, so this indexer
                    // lookup finds each group's key.
                    SourceController sc = scMap[daGroup.Key];
                    var fsSetting = fsSettings.FirstOrDefault(
                        fs => fs.SourceGuid == sc.SourceGuid);
                    var autoFlags =
                         FolderSourceSettings.RemoteCreateRules.AutoCreateLocal;
                    // Only sources whose RemoteCreateRule includes AutoCreateLocal get
                    // PrimaryLinked rows. Those are the only rows the second pass turns into new
                    // Outlook items; other sources get Unconnected rows, which keep no ViewItem.
                    bool actuallyAutoCreateLocal =
                        ((fsSetting.RemoteCreateRule & autoFlags) == autoFlags);

                    foreach (DataItem da in daGroup)
                    {
                        atx.Oh.Add(new DataItemViewItem
                        {
                            ParentId = parentId,
                            DataItemId = da.OID,
                            ViewItemId = null,
                            LinkState = actuallyAutoCreateLocal ?
                                            DataItemViewItem.LinkStates.PrimaryLinked
                                            : DataItemViewItem.LinkStates.Unconnected
                        });
                        atx.PreferCommit();
                    }
                }

                // Picks up the PrimaryLinked rows still missing a ViewItem. That includes rows
                // added just above and rows from earlier runs that were not resolved then.
                var newDVs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId AS ID
FROM DataItems_ViewItems DV
WHERE DV.parentId = @parentId
  AND DV.linkState = @linkState
  AND DV.viewItemId IS NULL
", new Dictionary<string, object>
{
    {"parentId", parentId},
    {"linkState", DataItemViewItem.LinkStates.PrimaryLinked},
});

                Log.General("Linking DVs: count={0}", newDVs.Count());
                foreach (DataItemViewItem dv in newDVs)
                {
                    DataItem da = atx.Oh.FindById<DataItem>(dv.DataItemId);
                    // A DataItem counts as a recurrence when it names a master other than itself.
                    // For example, DataItem 7 with master 5 is a recurrence, while master 7 or no
                    // master at all leads to a primary ViewItem.
                    if (da.MasterDataItemId > 0
                        && da.MasterDataItemId != da.OID)
                    {
                        // This is a previously-unseen recurrence item.
                        DateTime exceptionDate = da.ExceptionDate.Value;
                        // The master's ViewItem is found through the master DataItem's link row in
                        // this parent. A recurrence whose master has no link here only logs "Lost
                        // VI link" and keeps a null ViewItem.
                        var existDV = atx.Oh.FindFirst<DataItemViewItem>(
                            new DataItemViewItem
                            {
                                ParentId = parentId,
                                DataItemId = da.MasterDataItemId.Value,
                            });
                        if (existDV != null)
                        {
                            // A link row with no ViewItem is looked up with id 0.
                            ViewItem masterVi = atx.Oh.FindById<ViewItem>(
                                existDV.ViewItemId ?? 0);
                            if (masterVi != null)
                            {
                                ViewItem recVi = ModelAccess
                                            .EnsureRecurrenceViewItem(
                                               atx,
                                               parentId, masterVi, exceptionDate,
                                               null);
                                dv.ViewItemId = recVi.OID;
                                atx.Oh.Update(dv);
                                atx.PreferCommit();
                            }
                            else
                            {
                                Log.Warning("Missing master VI (have master DV)");
                            }
                        }
                        else
                        {
                            Log.Warning("Lost VI link");
                        }
                    }
                    else
                    {
                        // Otherwise post a new primary VI
                        ViewItem vi =
                            ModelAccess.EnsurePrimaryViewItem(atx, parentId,
                                                              null, null, null,
                                                              null);
                        dv.ViewItemId = vi.OID;
                        atx.Oh.Update(dv);
                        atx.PreferCommit();
                    }
                }
            }
        }

        /// <summary>
        /// For each ParentSource that has ForceRewrite set, the flag is cleared and every ViewItem
        /// under that ParentSource's parent is marked UpdateItem. Those items are then rewritten in
        /// Outlook by PostSync.
        /// </summary>
        private void ApplyRefreshRules(IAtomicTx atx)
        {
            IList<ParentSource> parentSources
                                    = ModelAccess.FindParentSources(atx, this);
            foreach (ParentSource ps in parentSources)
            {
                const ParentSource.Action forceRewriteAction
                                    = ParentSource.Action.ForceRewrite;

                if ((ps.Actions & forceRewriteAction) == forceRewriteAction)
                {
                    Log.General("Forcing all items to refresh: sc={0}",
                                ps.SourceGuid);
                    // The flag is cleared in the same transaction that marks the items, so one
                    // request forces exactly one full rewrite.
                    ps.Actions &= ~forceRewriteAction;
                    atx.Oh.Update(ps);
                    IList<ViewItem> vis = atx.Oh.Find<ViewItem>(@"
SELECT VI.viewItemId AS ID
  FROM ViewItems VI
 WHERE VI.parentId = @parentId
", new Dictionary<string, object>
                            {
                                {"parentId", ps.ParentId},
                            });
                    foreach (ViewItem vi in vis)
                    {
                        vi.UpdateItem = true;
                        atx.Oh.Update(vi);
                    }
                    atx.MustCommit();
                }
            }
        }

        /// <summary>
        /// Logs counts of successful creates, updates and deletes, then handles each result.
        /// Successes are recorded on the model. A RecordKeyLookupFailed on a delete purges the
        /// ViewItem, since the Outlook item is already gone. Other failures are only logged,
        /// leaving UpdateItem set so a later PostSync retries them.
        /// </summary>
        private void ProcessUpdateResults(IAtomicTx atx,
            IEnumerable<FolderControllerSupport.UpdateResult>
                updateResults)
        {
            int createCount = updateResults.Where(
                r => r.Request.Action == FolderControllerSupport.UpdateAction.Create)
                    .Where(r => r.Status == FolderControllerSupport.ResultStatus.Success)
                    .Count();
            int updateCount = updateResults.Where(
                r => r.Request.Action == FolderControllerSupport.UpdateAction.Update)
                    .Where(r => r.Status == FolderControllerSupport.ResultStatus.Success)
                    .Count();
            int deleteCount = updateResults.Where(
                r => r.Request.Action == FolderControllerSupport.UpdateAction.Delete)
                    .Where(r => r.Status == FolderControllerSupport.ResultStatus.Success)
                    .Count();

            Log.General("Stat #3: created={0} updated={1} deleted={2}",
                    createCount, updateCount, deleteCount);

            foreach (FolderControllerSupport.UpdateResult result in updateResults)
            {
                ViewItem vi = result.Request.ViewItem;

                switch (result.Status)
                {
                    case FolderControllerSupport.ResultStatus.Success:
                        ProcessSuccessfulUpdateResult(atx, result, vi);
                        // Recurrence results are processed only for successful masters. A failed
                        // master leaves its recurrences untouched.
                        if (result.Recurrences != null)
                        {
                            ProcessRecurrenceUpdateResults(atx,
                                    result.Recurrences);
                        }
                        break;
                    case FolderControllerSupport.ResultStatus.RecordKeyLookupFailed:
                        if (result.Request.Action
                                == FolderControllerSupport.UpdateAction.Delete)
                        {
                            // delete will fail if we already deleted item and
                            // old manifest still exists
                            Log.Verbose(
                                "Deleted VI for missing materialized item: vi={0} rec={1}",
                                    vi.OID,
                                    result.RecordKey
                                          .AsHexString());
                            // The purge applies only to delete requests. For create or update, a
                            // failed lookup keeps the ViewItem for a later attempt.
                            ModelAccess.PurgeViewItem(atx, vi);
                        }
                        else
                        {
                            Log.Warning(
                                "Failed to resolve record key: rec={0}",
                                null,
                                result.RecordKey
                                      .AsHexString());
                        }
                        break;
                    case FolderControllerSupport.ResultStatus.ItemInUse:
                        Log.Warning("Item open or modified: rec={0}",
                            null,
                            result.RecordKey.AsHexString());
                        break;

                    default:
                        Log.Warning("Failed to apply action: action={0} rec={1}",
                            null,
                            result.Request.Action.ToString(),
                            result.RecordKey.AsHexString());
                        break;
                }
            }
        }

        /// <summary>
        /// For each successful recurrence write, clears the ViewItem's update mark, stores
        /// Outlook's modification time and a new manifest signature, and stamps each link row with
        /// the current UTC time. Failed recurrences are skipped and stay marked.
        /// </summary>
        private void ProcessRecurrenceUpdateResults(
                IAtomicTx atx,
                IEnumerable<FolderControllerSupport.UpdateResult.Recurrence>
                    recurrenceResults)
        {
            foreach (FolderControllerSupport.UpdateResult.Recurrence result in
                      recurrenceResults)
            {
                if (result.Status == FolderControllerSupport.ResultStatus.Success)
                {
                    Log.Verbose("successfully updated recurrence");
                }
                else
                {
                    Log.Verbose("Failed to update recurrence: {0}",
                                result.Status);
                    continue;
                }

                var vi = result.Request.ViewItem;
                var dvs =
                        atx.Oh.Find<DataItemViewItem>(
                                new DataItemViewItem
                                {
                                    ViewItemId = vi.OID
                                });
                byte[] manifestSignature;
                // A deleted recurrence has no Outlook data to sign, so its manifest signature is
                // cleared. Otherwise the signature is built from the data read back after the
                // write.
                if (result.IsDeletedRecurrence)
                {
                    manifestSignature = null;
                }
                else
                {
                    string exDateStr;
                    if (result.ReExtractedData.TryGetValue(
                                SpFieldNames.Calendar.RecurrenceExceptionDate,
                                out exDateStr))
                    {
                        ParseUtils.ReadAsUtc(exDateStr);
                    }

                    manifestSignature
                            = SmrtSync.SourceController.
                                SerializeManifestSig(atx,
                                    GenerateSigManifest(result.ReExtractedData));
                }

                // Clearing UpdateItem keeps ItemsNeedingUpdate from selecting this ViewItem again
                // until MarkItemUpdates or ApplyRefreshRules sets it.
                vi.UpdateItem = false;
                vi.OutlookLastModAt = result.ModifiedAt;
                vi.ManifestSignature = manifestSignature;

                atx.Oh.Update(vi);

                // Link rows of every link state for the ViewItem are stamped. Each linked DataItem
                // that still exists has its AttDownSyncData emptied.
                foreach (DataItemViewItem dv in dvs)
                {
                    DataItem da = atx.Oh.FindById<DataItem>(dv.DataItemId);
                    if (da != null)
                    {
                        da.AttDownSyncData = "";
                        atx.Oh.Update(da);
                        atx.MustCommit();
                    }
                    dv.DataItemSyncedAt = DateTime.UtcNow;
                    atx.Oh.Update(dv);
                }

                atx.MustCommit();
            }
        }

        /// <summary>
        /// For a create or update, stores the new record key (on create), modification time,
        /// manifest signature and assoc key on the ViewItem. It also empties the linked DataItems'
        /// AttDownSyncData and stamps their link rows. For a delete, the ViewItem is purged.
        /// </summary>
        private void ProcessSuccessfulUpdateResult(IAtomicTx atx,
            FolderControllerSupport.UpdateResult result,
            ViewItem vi)
        {
            if (result.Request.Action == FolderControllerSupport.UpdateAction.Create
                || result.Request.Action == FolderControllerSupport.UpdateAction.Update)
            {
                IList<DataItemViewItem> dvs = atx.Oh.Find<DataItemViewItem>(
                    new DataItemViewItem
                    {
                        ViewItemId = vi.OID,
                    });

                if (result.Request.Action ==
                    FolderControllerSupport.UpdateAction.Create)
                {
                    // Only a create gets its record key from the result. An update keeps the one
                    // the ViewItem already had, and a ViewItem that ends up without a key throws.
                    vi.RecordKey = result.RecordKey;
                }
                if (vi.RecordKey == null)
                {
                    throw new Exception(
                        "Item is missing record key");
                }
                vi.UpdateItem = false;
                vi.OutlookLastModAt = result.ModifiedAt;
                // The manifest is built from the data read back from Outlook. The next
                // UpdateViewItemAndData compares fresh fetches against it, so fields written here
                // do not show up as local changes.
                vi.ManifestSignature
                    = SourceController.SerializeManifestSig(atx,
                            GenerateSigManifest(result.ReExtractedData));
                vi.AssocKey = result.AssocKey;
                atx.Oh.Update(vi);

                foreach (DataItemViewItem dv in dvs)
                {
                    DataItem da = atx.Oh.FindById<DataItem>(dv.DataItemId);
                    if (da != null)
                    {
                        da.AttDownSyncData = "";
                        atx.Oh.Update(da);
                        atx.MustCommit();
                    }
                    dv.DataItemSyncedAt = DateTime.UtcNow;
                    atx.Oh.Update(dv);
                }
                atx.MustCommit();
            }
            else if (result.Request.Action ==
                FolderControllerSupport.UpdateAction.Delete)
            {
                Log.Verbose("Deleted materialized item (purging VI): rec={0}",
                    result.Request.RecordKey.AsHexString());
                /*
                 * Deal with deleted records as soon as we get the okay from
                 * Outlook, to ensure we don't wipe out the record key if
                 * something fails.
                 */
                ModelAccess.PurgeViewItem(atx, vi);
            }
        }

        /// <summary>
        /// Builds one Delete request per ViewItem in this parent that has a link with linkState 1
        /// to a DataItem flagged CannotAdd or CannotUpdate. ViewItems without a record key have no
        /// Outlook item to delete and are skipped.
        /// </summary>
        private IList<FolderControllerSupport.UpdateRequest> ComputeDeleteRequests(IAtomicTx atx)
        {
            var requests = new List<FolderControllerSupport.UpdateRequest>();

            var dvs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId as ID
FROM DataItems_ViewItems DV
JOIN DataItems DA
  ON DA.dataItemId = DV.dataItemId
JOIN ViewItems VI
  ON VI.viewItemId = DV.viewItemId
WHERE VI.parentId = @parentId
  AND (DA.issues & @issueFlags) <> 0
  -- only select linked items
  AND DV.linkState = 1
", new Dictionary<string, object>
            {
                {"parentId", parentId},
                {"issueFlags", DataItem.IssueFlags.CannotAdd | DataItem.IssueFlags.CannotUpdate},
            });

            Log.General("DVs connected to deleted DAs: count={0}", dvs.Count());

            // Rows are grouped by ViewItem id. A ViewItem linked to several flagged DataItems
            // therefore still gets a single delete. The inner join on ViewItems means each row has
            // a ViewItem id.
            var dvsBySource = dvs.GroupBy(di => di.ViewItemId.Value);

            foreach (var grp in dvsBySource)
            {
                long ourVIID = grp.Key;
                var ourVi = atx.Oh.FindById<ViewItem>(ourVIID);

                if (ourVi.RecordKey != null)
                {
                    requests.Add(new FolderControllerSupport.UpdateRequest
                    {
                        Action = FolderControllerSupport.UpdateAction.Delete,
                        RecordKey = ourVi.RecordKey,
                        ViewItem = ourVi
                    });
                }
                else
                {
                    Log.Warning("No record key for VI, ignoring delete request");
                    continue;
                }
            }

            return requests;
        }

        /// <summary>
        /// Second phase of a sync. Delete requests are computed first, then update requests after
        /// linking, refresh rules and marking. Both lists are sent to Outlook in one call outside
        /// any transaction, and the results are applied in a final transaction. The view parameter
        /// is not read in this method.
        /// </summary>
        public void PostSync(IEnumerable<SourceController> scs,
            View view)
        {
            // No point in continuing if we don't have  (no sources mapped)
            if (!scs.Any())
            {
                Log.Warning("No sources?");
                return;
            }

            string folderPath = null;
            OutlookContext.Send(() =>
            {
                folderPath = FolderPath;
            });

            // Maps source GUIDs to their controllers. The linking, merging and request steps below
            // use it to turn DataItems into the sources they came from.
            IDictionary<Guid, SourceController> scMap = ControllerManager.SourceControllerGuidMap(scs);

            var update_requests = new List<FolderControllerSupport.UpdateRequest>();

            AtxP.AtomicTx(atx =>
            {
                // Deletion takes precedence, as we must return specific result
                // codes even if updates are also queued for this item.
                IList<FolderControllerSupport.UpdateRequest> requests
                    = ComputeDeleteRequests(atx);
                update_requests.AddRange(requests);
            });
            // This transaction is marked MustCommit before any work. The linking, refresh marking
            // and update marking done here are meant to be saved even if no request comes of them.
            AtxP.AtomicTx(atx =>
            {
                atx.MustCommit();

                FolderSettings folderSettings
                    = SettingManager.GetFolderSettings(FolderId);
                IList<FolderSourceSettings> fsSettings = SettingHelper
                    .GetFolderSourceSettings(folderSettings);

                fcs.ReminderThreshold = folderSettings.ReminderThreshold;

                /*
                 * Caution: reorder only with care. This const method needs
                 * a clean select state.
                 */
                CreateAndLinkViewItems(atx, scMap, fsSettings);

                /*
                 * Caution: This is the one that can change item state.
                 */
                ApplyRefreshRules(atx);

                // Runs after ApplyRefreshRules, so both the forced marks and the marks for newer
                // downloads are in place before ItemsNeedingUpdate reads them.
                MarkItemUpdates(atx, parentId);

                var itemsToUpdate =
                        ItemsNeedingUpdate(atx, parentId);
                // ItemsNeedingUpdate returns every marked ViewItem in the parent, including ones
                // still marked from earlier runs whose writes failed.
                if (itemsToUpdate.Any())
                {
                    Log.General(
                        "Have VI that need to update MA: count={0}",
                        itemsToUpdate.Count());

                    update_requests.AddRange(
                            ComputeUpdateRequests(atx, itemsToUpdate,
                                                  scMap));
                }
            });

            OutlookFX.RecordKeyCache cache
                    = new OutlookFX.RecordKeyCache();

            // The record key cache is created here and handed to UpdateMaterializedItems.
            IList<FolderControllerSupport.UpdateResult> updateResults
                = fcs.UpdateMaterializedItems(update_requests, cache);

            AtxP.AtomicTx(atx =>
            {
                ProcessUpdateResults(atx, updateResults);
            });
        }

        /// <summary>
        /// Groups marked ViewItems by MasterViewItemId. Items without a master each get their own
        /// request. A recurrence group becomes one request on its master, carrying the group's
        /// exception ViewItems as recurrences. For example, marked items 42 (master), 43 and 44
        /// give one request for 42 with two recurrences. Errors are logged per group, so one
        /// group's failure does not stop the rest.
        /// </summary>
        private IList<FolderControllerSupport.UpdateRequest> ComputeUpdateRequests(
            IAtomicTx atx,
            IEnumerable<ViewItem> viewItems,
            IDictionary<Guid, SourceController> scMap)
        {
            var requests = new List<FolderControllerSupport.UpdateRequest>();

            foreach (var grp in viewItems.GroupBy(vi => vi.MasterViewItemId))
            {
                try
                {
                    if (grp.Key != null)
                    {
                        long masterViewItemId = grp.Key.Value;
                        bool updateMasterVi = true;

                        var updateRequestVi =
                                grp.FirstOrDefault(
                                        vi => vi.OID == masterViewItemId);
                        // When only exceptions were marked, the master is loaded from the model
                        // and flagged as not needing its own update. For example, a group holding
                        // only 43 under master 42 loads 42.
                        if (updateRequestVi == null)
                        {
                            updateRequestVi =
                                    atx.Oh.FindById<ViewItem>(masterViewItemId);
                            if (updateRequestVi == null)
                            {
                                throw new Exception(
                                    "Invalid model: master Item is missing");
                            }
                            updateMasterVi = false;
                        }
                        // Only members with an exception date become recurrences, which leaves the
                        // master out of its own recurrence list.
                        var recurrenceVis =
                            grp.Where(vi => vi.ExceptionDate != null);
                        requests.Add(ComputeUpdateRequest(atx, updateRequestVi,
                                recurrenceVis, updateMasterVi, scMap));
                    }
                    else
                    {
                        foreach (var vi in grp)
                        {
                            requests.Add(ComputeUpdateRequest(atx, vi,
                                new ViewItem[0], true, scMap));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Critical("Internal error", e);
                }
            }

            return requests;
        }

        /// <summary>
        /// Merges the linked remote data for each recurrence and for the primary item. The
        /// primary's record key decides the action: none means Create, otherwise Update. Evidence
        /// built from all the primary's links goes with the request.
        /// </summary>
        private FolderControllerSupport.UpdateRequest ComputeUpdateRequest(
            IAtomicTx atx,
            /* primary items and their recurrence items */
            ViewItem primaryVi,
            IEnumerable<ViewItem> recurrenceVis,
            bool updatePrimaryItem,
            IDictionary<Guid, SourceController> scMap)
        {
            var recurrences =
                        new List<FolderControllerSupport.UpdateRequest.Recurrence>();

            foreach (ViewItem recVi in recurrenceVis)
            {
                var mergedData = MergeData(atx, recVi, scMap);

                Log.Verbose("Queue recurrence item for create/update: date={0}",
                    recVi.ExceptionDate);

                bool isDeletedRecurrence;
                string eventType;
                // Each recurrence's merged data must carry an event type. Only the Deleted value
                // marks it as a deleted occurrence, and a missing type throws, which drops the
                // whole group's request.
                if (mergedData.Data.TryGetValue(SpFieldNames.Calendar.EventType,
                                                out eventType))
                {
                    isDeletedRecurrence = (eventType
                        == SpFieldNames.Calendar.EventTypes.Deleted);
                }
                else
                {
                    throw new Exception(
                        "Recurrence item missing event type");
                }

                recurrences.Add(
                        new FolderControllerSupport.UpdateRequest.Recurrence
                        {
                            ViewItem = recVi,
                            ExceptionDate = recVi.ExceptionDate.Value,
                            IsDeletedRecurrence = isDeletedRecurrence,
                            OlData = mergedData.Data,
                            Categories = mergedData.Categories,
                            MyTaskCategories = mergedData.MyTaskCategories,
                            AttPathNames = mergedData.AttPathNames
                        }
                );
            }

            var evidence = ExtractEvidence(atx, primaryVi);

            // A master that was loaded only to carry exceptions must already exist in Outlook.
            // Without a record key there is nothing to attach the exceptions to.
            if (!updatePrimaryItem && primaryVi.RecordKey == null)
            {
                throw new Exception(
                    "Primary Item must be updated: it does not exist");
            }

            var mergedPVIData = MergeData(atx, primaryVi, scMap);

            if (primaryVi.RecordKey == null)
            {
                Log.Verbose("Queuing item for create: links={0}",
                    String.Join(", ",
                        mergedPVIData.RemotePairs.Select(s => "" + s).ToArray()));

                return new FolderControllerSupport.UpdateRequest
                {
                    Action = FolderControllerSupport.UpdateAction.Create,
                    ViewItem = primaryVi,
                    RecordKey = null,
                    AssocKey = primaryVi.AssocKey,  // may be null
                    Recurrences = recurrences,
                    Evidence = evidence,
                    OlData = mergedPVIData.Data,
                    Categories = mergedPVIData.Categories,
                    MyTaskCategories = mergedPVIData.MyTaskCategories,
                    AttPathNames = mergedPVIData.AttPathNames
                };
            }
            else
            {
                OutlookRecId recId = new OutlookRecId(primaryVi.RecordKey);

                Log.Verbose("Queuing item for update: recId={0} links={1}",
                    recId,
                    String.Join(", ",
                        mergedPVIData.RemotePairs.Select(s => "" + s).ToArray()));
                return new FolderControllerSupport.UpdateRequest
                {
                    Action = FolderControllerSupport.UpdateAction.Update,
                    ViewItem = primaryVi,
                    RecordKey = primaryVi.RecordKey,
                    AssocKey = primaryVi.AssocKey,  // may be null
                    Recurrences = recurrences,
                    Evidence = evidence,
                    OlData = mergedPVIData.Data,
                    Categories = mergedPVIData.Categories,
                    MyTaskCategories = mergedPVIData.MyTaskCategories,
                    AttPathNames = mergedPVIData.AttPathNames
                };
            }
        }

        /// <summary>
        /// Pairs a source controller with a remote item id for log output. For example, RemoteId 17
        /// prints as "17@" followed by the source GUID in braces.
        /// </summary>
        private class RemoteItemPair
        {
            public SourceController SourceController;
            public int RemoteId;

            public override string ToString()
            {
                return String.Format("{0}@{1}", RemoteId,
                    SourceController.SourceGuid.ToString("B"));
            }
        }

        /// <summary>
        /// Holds what MergeData builds for one ViewItem: the remote pairs, the linked DataItems,
        /// the merged field data, the mapped and MyTask categories, and the attachment path string.
        /// </summary>
        private class MergedData
        {
            public IEnumerable<RemoteItemPair> RemotePairs;
            public IEnumerable<DataItem> ConnectedDataItems;
            public IDictionary<string,string> Data;
            public IEnumerable<string> Categories;
            public IEnumerable<string> MyTaskCategories;
            public string AttPathNames;
        }

        /// <summary>
        /// Collects the DataItems linked to the ViewItem with linkState 1 and merges their remote
        /// data into one dictionary. The Outlook category field is replaced by the categories of
        /// sources that sync down. DataItems from sources missing in scMap are skipped for pairs
        /// and categories but still merged.
        /// </summary>
        private MergedData MergeData(IAtomicTx atx, ViewItem vi,
            IDictionary<Guid, SourceController> scMap)
        {
            var dataItems = atx.Oh.Find<DataItem>(@"
SELECT DA.dataItemId as ID
  FROM DataItems DA
  JOIN DataItems_ViewItems DV
    ON DV.dataItemId = DA.dataItemId
  JOIN ViewItems VI
    ON VI.viewItemId = DV.viewItemId
 WHERE DV.linkState = 1
   AND VI.viewItemId = @viewItemId
", new Dictionary<string, object>
                    {
                        {"viewItemId", vi.OID},
                    });

            var remotePairs = new List<RemoteItemPair>();

            foreach (DataItem da in dataItems)
            {
                SourceController sc;
                if (scMap.TryGetValue(da.SourceGuid, out sc))
                {
                    remotePairs.Add(new RemoteItemPair
                    {
                        SourceController = sc,
                        RemoteId = (int)da.RemoteItemId
                    });
                }
                else
                {
                    Log.Warning("Failed to get source controller: id={0}",
                                null,
                                da.SourceGuid);
                }
            }

            // Uses each paired source's MappedCategory from its folder-source settings, dropping
            // empty ones. MyTaskCategories below does the same with MyTaskCategory.
            var Categories
                    = remotePairs
                        .Select(pair => pair.SourceController)
                        .Select(sc =>
                            {
                                SettingManager.GetSourceSettings(sc.SourceGuid);
                                FolderSourceSettings fsSettings
                                        = SettingManager.GetFolderSourceSettings(
                                                FolderId, sc.SourceGuid);
                                return fsSettings.MappedCategory;
                            })
                        .Where(cat => !String.IsNullOrEmpty(cat))
                        .ToList();

            var MyTaskCategories =
                        remotePairs
                        .Select(pair => pair.SourceController)
                        .Select(sc =>
                            {
                                SettingManager.GetSourceSettings(sc.SourceGuid);
                                FolderSourceSettings fsSettings
                                        = SettingManager.GetFolderSourceSettings(
                                                FolderId, sc.SourceGuid);
                                return fsSettings.MyTaskCategory;
                            })
                        .Where(cat => !String.IsNullOrEmpty(cat))
                        .ToList();

            // The remote data of every linked DataItem, in query order, is merged into one
            // dictionary by MergeLeft.
            var merged = dataItems
                        .Select(da =>
                                SourceController.DeserializeData(da.RemoteData))
                        .ToArray()
                        .MergeLeft();

            List<string> cats = new List<string>();
            foreach (DataItem da in dataItems)
            {
                SourceController sc;
                if (!scMap.TryGetValue(da.SourceGuid, out sc))
                {
                    continue;
                }
                FolderSourceSettings fsSettings
                        = SettingManager.GetFolderSourceSettings(
                                                FolderId, sc.SourceGuid);
                // Only sources with SyncDown in their category rule add their remote category
                // values. The values are split into single categories and gathered into one list.
                if ((fsSettings.CategorySyncRule
                    & FolderSourceSettings.CategorySyncRules.SyncDown) != 0)
                {
                    var data = SourceController.DeserializeData(da.RemoteData);
                    string category = null;
                    if (data.TryGetValue(SpFieldNames.Calendar.Category,
                                         out category))
                    {
                        cats.AddRange(OutlookFX.SplitCategories(category));
                    }
                }
            }
            // With at least one linked DataItem, the merged category is always overwritten, even
            // with an empty combination. With none, the merged data is left as MergeLeft returned
            // it.
            if (dataItems.Any())
                merged[SpFieldNames.Calendar.Category]
                        = OutlookFX.CombineCategories(cats);

            // Each DataItem adds ";#" and its AttDownSyncData. For example, two items holding "a"
            // and "b" give ";#a;#b", and no items give "".
            string attPathName = "";
            foreach (DataItem da in dataItems)
            {
                attPathName = attPathName + ";#" + da.AttDownSyncData;
            }

            return new MergedData
            {
                RemotePairs = remotePairs,
                ConnectedDataItems = dataItems,
                Data = merged,
                Categories = Categories,
                MyTaskCategories = MyTaskCategories,
                AttPathNames = attPathName
            };
        }

        /// <summary>
        /// Sets UpdateItem on each unmarked ViewItem in the parent that has a linkState 1 link to a
        /// DataItem with no issue flags and a lastDownsyncAt later than the link's daSyncedAt.
        /// DISTINCT makes a ViewItem with several such links appear once.
        /// </summary>
        private void MarkItemUpdates(IAtomicTx atx, long parentId)
        {
            IList<ViewItem> dvis = atx.Oh.Find<ViewItem>(@"
SELECT DISTINCT VI.viewItemId as ID
  FROM ViewItems VI
  JOIN DataItems_ViewItems DV
    ON DV.viewItemId = VI.viewItemId
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE VI.parentId = @parentId
   -- don't need to re-mark item
   AND VI.updateItem = 0
   -- otherwise mark is connected sync occured
   AND DV.daSyncedAt < DA.lastDownsyncAt
   AND DV.linkState = 1
   AND (DA.issues & @issueFlags) = 0
", new Dictionary<string, object>
                {
                    {"parentId", parentId},
                    {"issueFlags", DataItem.IssueFlags.CannotAdd
                                        | DataItem.IssueFlags.CannotUpdate}
                });

            foreach (ViewItem vi in dvis)
            {
                vi.UpdateItem = true;
                atx.Oh.Update(vi);
            }
        }

        /// <summary>
        /// Returns every ViewItem in the parent with UpdateItem set, primary and recurrence alike.
        /// The set includes items marked by ApplyRefreshRules, MarkItemUpdates or earlier failed
        /// writes.
        /// </summary>
        private IEnumerable<ViewItem> ItemsNeedingUpdate(IAtomicTx atx, long parentId)
        {
            // newly updated dvis
            return atx.Oh.Find<ViewItem>(@"
SELECT VI.viewItemId AS ID
  FROM ViewItems VI
 WHERE VI.parentId = @parentId
   AND VI.updateItem <> 0
", new Dictionary<string, object>
                {
                    {"parentId", parentId},
                });
        }

        /// <summary>
        /// Builds the evidence sent with an update request: the ViewItem's record key and
        /// created-locally flag, plus one remote link per link row of any state. Only PrimaryLinked
        /// rows are marked as connected.
        /// </summary>
        private ItemEvidence ExtractEvidence(IAtomicTx atx, ViewItem vi)
        {
            var dvs = atx.Oh.Find<DataItemViewItem>(
                        new DataItemViewItem {ViewItemId = vi.OID});

            // The #dataItemIds entry fills the IN clause with the DataItem ids of all the
            // ViewItem's link rows, so every linked DataItem is loaded with one query.
            var das = atx.Oh.Find<DataItem>(@"
SELECT DA.dataItemId as ID
  FROM DataItems DA
 WHERE DA.dataItemId IN (#dataItemIds)
",  new Dictionary<string, object>
                {
                    {"#dataItemIds", dvs.Select(dv => dv.DataItemId)},
                }
            );

            var localLink = new ItemEvidence.LocalLink
            {
                RecordKey = vi.RecordKey
            };
            if ((vi.SyncInfo & ViewItem.SyncInfoFlags.CreatedLocally) != 0)
            {
                localLink.ItemFlags
                        |= ItemEvidence.LocalLink.LocalLinkFlags.CreatedLocally;
            }

            var remoteLinks = new List<ItemEvidence.RemoteLink>();
            foreach (DataItemViewItem dv in dvs)
            {
                // Each link row's DataItem must appear exactly once among the loaded DataItems.
                // Single throws when it is missing.
                DataItem da = das.Single(_da => dv.DataItemId == _da.OID);

                remoteLinks.Add(
                        new ItemEvidence.RemoteLink
                        {
                            SourceGuid = da.SourceGuid,
                            RemoteId = (int)da.RemoteItemId,
                            IsConnected
                                = (dv.LinkState == DataItemViewItem.LinkStates.PrimaryLinked)
                        }
                    );
            }

            return new ItemEvidence(localLink, remoteLinks);
        }

        /// <summary>
        /// Decides which scanned rows need their Outlook data fetched. A row is skipped when it has
        /// no primary ViewItem, when its ViewItem is marked for update, or when Outlook's
        /// modification time is not newer than the stored one. Changed items with no PrimaryLinked
        /// row only get the new time stored.
        /// </summary>
        private IEnumerable<FolderControllerSupport.DataFetchRequest>
            ComputeFetchRequests(IAtomicTx atx, IEnumerable<ScanHelper.SyncRow> rows)
        {
            var matches = new List<FolderControllerSupport.DataFetchRequest>();

            foreach (ScanHelper.SyncRow row in rows)
            {
                var record = new OutlookRecId(row.RecordKey);

                // A null exception date selects the primary ViewItem for the row, not one of its
                // recurrences.
                ViewItem vi = atx.Oh.FindFirst<ViewItem>(new ViewItem
                {
                    ParentId = parentId,
                    RecordKey = row.RecordKey,
                    ExceptionDate = null,
                });

                if (vi == null)
                {
                    Log.Verbose(
                        "Failed to locate VI: rec={0}",
                        record);
                    continue;
                }
                if (vi.UpdateItem)
                {
                    // There are two reason why we really do not want to
                    // fetch additional data:
                    //
                    // 1. We are going to overwrite outlook while synchronizing
                    //    it, making any fetch data invalid even if the item was
                    //    modified since the last fetch.
                    // 2. We might wind up causing an endless loop where it
                    //    never occurs to us that Outlook needs updates because
                    //    the item never synchronizes.
                    Log.Verbose(
                        "Refusing to fetch item that needs an item update: rec={0}",
                        record);
                    continue;
                }
                // For example, a row modified at 10:05 against a stored 10:00 is fetched, while
                // equal times are skipped. A ViewItem with no stored time is always treated as
                // changed.
                if (vi.OutlookLastModAt != null
                        && row.LastModifiedAt <= vi.OutlookLastModAt)
                {
                    continue;
                }

                // The age is logged in seconds. With the example above it is 300; with no stored
                // time it is measured from DateTime.MinValue.
                Log.Verbose(
                    "Modification detected: rec={0} age={1}",
                    record,
                    (row.LastModifiedAt - (vi.OutlookLastModAt ?? DateTime.MinValue.ToUniversalTime())).TotalMilliseconds / 1000.0);

                var dvs = atx.Oh.Find<DataItemViewItem>(
                        new DataItemViewItem
                        {
                            ViewItemId = vi.OID,
                            LinkState= DataItemViewItem.LinkStates.PrimaryLinked
                        });

                // Only items with at least one PrimaryLinked row are fetched, because only their
                // data can be carried to a source.
                if (dvs.Any())
                {
                    string attPathName = "";
                    // The attachment info comes from the DataItem of the first link row.
                    foreach (var da in dvs)
                    {
                        DataItem dataItem = atx.Oh.FindById<DataItem>(
                                dvs.First().DataItemId);
                        if (dataItem != null)
                        {
                            attPathName = dataItem.AttachmentsInfo;
                        }
                    }

                    // only fetch item data if linked to remote item

                    /* If the item has an 'AssocKey', recurrence items may
                       exist. */
                    IList<ViewItem> recViVis =
                        FetchRecurrenceViewItems(atx, vi);

                    IEnumerable<FolderControllerSupport.DataFetchRequest.Recurrence>
                        recurrences =
                                recViVis.Select(recVi
                                                => new FolderControllerSupport.
                                                    DataFetchRequest.Recurrence
                                {
                                    ExceptionDate = recVi.ExceptionDate.Value,
                                    OutlookLastModAt = recVi.OutlookLastModAt,
                                });

                    matches.Add(new FolderControllerSupport
                                .DataFetchRequest
                    {
                        ItemId = new OutlookId(row.EntryId, folder.StoreID),
                        ViewItem = vi,
                        Recurrences = recurrences,
                        ExistingAttachmentItems = attPathName
                    });
                }
                else
                {
                    // The stored time is moved up to the row's time, so the same unchanged-link
                    // item is not picked up again on the next scan.
                    Log.Verbose("Not fetching data: no DVS");

                    vi.OutlookLastModAt = row.LastModifiedAt;
                    atx.Oh.Update(vi);
                    atx.MustCommit();
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns only the fields whose signature differs from the manifest, or that the manifest
        /// lacks. For example, data {Title:"A", Loc:"B"} against a manifest holding only Title's
        /// signature for "A" gives {Loc:"B"}. Fields in the manifest but gone from the data produce
        /// no entry.
        /// </summary>
        private Dictionary<string, string> ComputeDeltaFromManifest(
                IDictionary<string,string> data,
                IDictionary<string,byte[]> manifestSig)
        {
            return data
                .Where(p =>
                {
                    byte[] sig;
                    if (manifestSig.TryGetValue(p.Key, out sig))
                    {
                        byte[] dataSig = SigHash(p.Value);

                        if (ByteArrayHelper.CompareByteArray(dataSig, sig) == 0)
                        {
                            // no change
                            return false;
                        }
                        else
                        {
                            // changed
                            return true;
                        }
                    }
                    else
                    {
                        // new field
                        return true;
                    }
                })
                .ToDictionary(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Turns fetched Outlook data into DataItem changes. Fields that changed since the last
        /// manifest are compared with each PrimaryLinked DataItem's stored data. Where anything
        /// remains, or attachments are waiting to upload, the DataItem's local data is updated and
        /// it is flagged for a local create or a remote update. The ViewItem then gets the new
        /// time, manifest and assoc key.
        /// </summary>
        private void UpdateViewItemAndData(IAtomicTx atx, ViewItem vi,
            IDictionary<Guid, SourceController> scMap,
            FolderControllerSupport.IDataFetchGenericResult result)
        {
            if (vi == null) throw new ArgumentNullException("vi");

            var dvs = atx.Oh.Find<DataItemViewItem>(
                new DataItemViewItem
                {
                    ViewItemId = vi.OID,
                    LinkState = DataItemViewItem.LinkStates.PrimaryLinked
                });

            // Attempt to calculate the delta based on the item manifest
            var delta =
                ComputeDeltaFromManifest(result.ExtractedData,
                    SourceController.DeserializeManifestSig(vi.ManifestSignature));

            //Record Recurrence master id
            bool masterRecurrence = false;
            string eventTypeValue;
            // Master status is detected only when the event type is in the delta, so only when it
            // is new or changed since the last manifest.
            if (delta.TryGetValue(SpFieldNames.Calendar.EventType, out eventTypeValue)
                && eventTypeValue == SpFieldNames.Calendar.EventTypes.Master)
            {
                masterRecurrence = true;
            }
            foreach (DataItemViewItem dv in dvs)
            {
                DataItem da = atx.Oh.FindById<DataItem>(dv.DataItemId);

                var data = SourceController.DeserializeData(da.LocalData);

                // Category fields in the stored local data are reduced to what the source accepts,
                // or removed when the source does not sync categories up.
                SetSourceCategoryValue(atx, scMap,
                    da.SourceGuid, data);

                if (masterRecurrence)
                {
                    // A DataItem that already pointed at a different master gets only a warning
                    // before it is made its own master.
                    if ((da.MasterDataItemId ?? da.OID) != da.OID)
                    {
                        Log.Warning("Master item ID changed");
                    }
                    da.MasterDataItemId = da.OID;
                    atx.Oh.Update(da);
                    atx.PreferCommit();
                }

                var remoteData = SourceController.DeserializeData(da.RemoteData);
                var mergedData = DictionaryHelper.MergeLeft(
                    // remote data on local items is authoritative
                    new[] { remoteData, data });

                // Compare against item data (local)
                var localData = DictionaryHelper.Subtract(delta, mergedData);

                // Attachment upload details alone are enough to rewrite and flag the DataItem,
                // even when no field changed.
                if (localData.Count > 0 ||
                    !string.IsNullOrEmpty(result.UploadAttachmentDetails))
                {
                    if (localData.Count > 0)
                    {
                        SetSourceCategoryValue(atx, scMap,
                            da.SourceGuid, localData);

                        da.LocalData = SourceController.SerializeData(
                            atx, DictionaryHelper.MergeLeft(
                                new IDictionary<string, string>[] { mergedData, localData }));
                    }

                    da.AttUpsyncData = result.UploadAttachmentDetails;

                    // A DataItem with a remote id that has never been downloaded gets
                    // CreateLocalItem instead of UpdateRemoteItem. Any other DataItem is flagged
                    // UpdateRemoteItem.
                    if (da.LastDownsyncAt == null && da.RemoteItemId > 0)
                    {
                        // new item
                        Log.Verbose("Marking item for local update");
                        da.Actions &= ~DataItem.ActionFlags.UpdateRemoteItem;
                        da.Actions |= DataItem.ActionFlags.CreateLocalItem;
                    }
                    else
                    {
                        Log.Verbose("Marking item for remote update");
                        da.Actions |= DataItem.ActionFlags.UpdateRemoteItem;
                    }

                    atx.Oh.Update(da);
                    atx.MustCommit();
                }
                else
                {
                    Log.Verbose("No need to update this item");
                }
            }

            if (masterRecurrence)
            {
                vi.MasterViewItemId = vi.OID;
            }
            vi.OutlookLastModAt = result.LastModifiedTime;
            // The manifest is built from the full extracted data, not just the delta. The next
            // fetch is then compared against everything Outlook held at this point.
            vi.ManifestSignature =
                    SmrtSync.SourceController.SerializeManifestSig(atx,
                            GenerateSigManifest(result.ExtractedData));
            vi.AssocKey = result.AssocKey;
            atx.Oh.Update(vi);

            atx.MustCommit();
        }

        /// <summary>
        /// Filters the category fields in data for one source. They are removed when the source is
        /// unmapped, has no folder settings, or lacks SyncUp. Otherwise a non-empty Outlook
        /// category is narrowed to one value the source allows, and both keys are rewritten.
        /// </summary>
        private void SetSourceCategoryValue(IAtomicTx atx,
                IDictionary<Guid, SourceController> scMap,
                Guid sourceGuid,
                IDictionary<string,string> data)
        {
            if (!scMap.ContainsKey(sourceGuid))
            {
                Log.Warning("Missing source: id={0}", null, sourceGuid);
                data.Remove(DataFieldNames.Common.Categories);
                data.Remove(SpFieldNames.Calendar.Category);
                return;
            }
            FolderSourceSettings fsSettings =
                SettingManager
                    .GetFolderSourceSettings(FolderId,
                                             sourceGuid);
            if (fsSettings == null)
            {
                Log.Warning("Missing source settings: id={0}", null, sourceGuid);
                data.Remove(DataFieldNames.Common.Categories);
                data.Remove(SpFieldNames.Calendar.Category);
                return;
            }

            if ((fsSettings.CategorySyncRule
                & FolderSourceSettings.CategorySyncRules.SyncUp) == 0)
            {
                data.Remove(DataFieldNames.Common.Categories);
                data.Remove(SpFieldNames.Calendar.Category);
                return;
            }

            string category;
            if (data.TryGetValue(SpFieldNames.Calendar.Category, out category)
                && !string.IsNullOrEmpty(category))
            {
                List<string> srcCats = scMap[sourceGuid].GetCategoryFieldSchema(atx);
                // The data is left as it is while the source has no category schema.
                if (srcCats == null) // ignore uninitialized
                {
                    return;
                }

                IEnumerable<string> olCats =
                        OutlookFX.SplitCategories(category);
                // Intersect keeps the source's order. With choices ["Home","Work"] and Outlook
                // categories ["Work","Home"] the result is "Home". With no overlap, both fields
                // become "".
                string intersected = srcCats.Intersect(olCats).FirstOrDefault();

                data[DataFieldNames.Common.Categories]
                    = intersected ?? "";
                data[SpFieldNames.Calendar.Category]
                    = intersected ?? "";
            }
        }

        /// <summary>
        /// Maps every field to its SigHash. The result is what SerializeManifestSig stores on the
        /// ViewItem and ComputeDeltaFromManifest compares against.
        /// </summary>
        private IDictionary<string, byte[]> GenerateSigManifest(IDictionary<string, string> data)
        {
            return data.ToDictionary(p => p.Key, p => SigHash(p.Value));
        }

        /* Source controller stuff */
        private ControllerManager ControllerManager
        {
            get { return AddinModule.Active.ControllerManager; }
        }

        /// <summary>
        /// The mapping work is posted to OutlookContext and only acts when the event names this
        /// controller. A newly mapped source is watched and gets its categories created; an
        /// unmapped one is no longer watched. The category list is rebuilt for every mapping event,
        /// including events for other folders.
        /// </summary>
        void cm_MappingChanged(ControllerManager sender,
            ControllerManager.MappingChangedEventArgs args)
        {
            OutlookContext.Post(() =>
            {
                if (args.FolderController == this)
                {
                    SourceController sc = args.SourceController;

                    switch (args.ChangeType)
                    {
                        case ControllerManager.MappingChangedEventArgs.ChangeTypes.SourceMappedToFolder:
                            sc.SchemaChanged += sc_SchemaChanged;
                            EnsureCategoriesForSourceController(sc);
                            break;
                        case ControllerManager.MappingChangedEventArgs.ChangeTypes.SourceUnmappedFromFolder:
                            sc.SchemaChanged -= sc_SchemaChanged;
                            break;
                    }
                }
            });
            BuildSourceCategoryList();
        }

        /// <summary>
        /// Only sources whose old schema was an events list are handled. When both schemas define
        /// the category field as a Choice, Outlook categories dropped from the choices are deleted
        /// and every current choice is made sure to exist. Otherwise the categories are rebuilt
        /// from the source's stored schema.
        /// </summary>
        void sc_SchemaChanged(SourceController sender,
            SourceController.SchemaChangedEventArgs args)
        {
            if (args.OldSchema.BaseType != RemoteSchema.RemoteBaseType.EventsList)
            {
                return; // ignore the rest if we're not looking at Events
            }

            List<string> oldChoices = null;
            List<string> newChoices = null;

            Choice oldCategoryChoice
                = args.OldSchema.GetItemSchema(SpFieldNames.Calendar.Category)
                      as Choice;
            Choice newCategoryChoice
                = args.NewSchema.GetItemSchema(SpFieldNames.Calendar.Category)
                      as Choice;
            // For example, old choices [A,B,C] and new [B,C,D] delete A and make sure B, C and D
            // exist.
            if (oldCategoryChoice != null && newCategoryChoice != null)
            {
                oldChoices = oldCategoryChoice.Options;
                newChoices = newCategoryChoice.Options;
                var removedChoices = oldChoices.Except(newChoices);
                foreach (string removedChoice in removedChoices)
                {
                    DeleteOutlookCategory(removedChoice);
                }
                foreach (string choice in newChoices)
                {
                    EnsureOutlookCategory(choice);
                }
            }
            else
            {
                // make sure we have all our categories
                EnsureCategoriesForSourceController(sender);
            }
            BuildSourceCategoryList();
        }

        /// <summary>
        /// Posted to OutlookContext. The source's remote schema is read in its own atomic
        /// transaction, and when it is an events list, each category choice is made sure to exist
        /// in Outlook.
        /// </summary>
        private void EnsureCategoriesForSourceController(
            SourceController sc)
        {
            OutlookContext.Post(delegate()
            {
                RemoteSchema remoteSchema = AtxP.AtomicTx(atx =>
                                sc.GetRemoteSchema(atx));
                if (remoteSchema.BaseType !=
                    RemoteSchema.RemoteBaseType.EventsList)
                {
                    return; // ignore the rest if we're not looking at Events
                }

                List<string> choiceOptions = null;
                Choice categoryChoice
                    = remoteSchema.GetItemSchema(SpFieldNames.Calendar.Category)
                          as Choice;
                if (categoryChoice != null)
                {
                    choiceOptions = categoryChoice.Options;
                    foreach (string option in choiceOptions)
                    {
                        EnsureOutlookCategory(option);
                    }
                }
            });
        }

        /// <summary>
        /// Adds the category only when the lookup does not find it. Any exception is swallowed, so
        /// a failing category never interrupts sync or event handling.
        /// </summary>
        private void EnsureOutlookCategory(string categoryName)
        {
            try
            {
                var ourCats = Session.Categories;
                if (!OutlookCategoryExists(categoryName))
                {
                    ourCats.Add(categoryName);
                }
            }
            catch
            {
                // ignore silently
            }
        }

        /// <summary>
        /// Removes the category only when it is found. Errors are swallowed here as well.
        /// </summary>
        private void DeleteOutlookCategory(string categoryName)
        {
            try
            {
                var ourCats = Session.Categories;
                if (OutlookCategoryExists(categoryName))
                {
                    ourCats.Remove(categoryName);
                }
            }
            catch
            {
                // ignore silently
            }
        }

        /// <summary>
        /// Any failure of the lookup counts as the category not existing.
        /// </summary>
        private bool OutlookCategoryExists(string categoryName)
        {
            try
            {
                var x = Session.Categories[categoryName]; // throws exception if not found
                if (x != null)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the list of category choices offered by this folder's mapped events-list
        /// sources. The list is emptied at once and refilled in a callback posted to
        /// OutlookContext, reading each source's schema in its own transaction. It is then replaced
        /// by a copy without duplicates.
        /// </summary>
        private void BuildSourceCategoryList()
        {
            _folderSourceCategoriesList.Clear();
            OutlookContext.Post(() =>
            {
                foreach (SourceController sc in
                            ControllerManager.SourceControllersFor(this))
                {
                    RemoteSchema schema = AtxP.AtomicTx(atx
                        => sc.GetRemoteSchema(atx));
                    if (schema.BaseType != RemoteSchema.RemoteBaseType.EventsList)
                    {
                        continue; // only Events lists have category choices
                    }

                    Choice categoryChoice
                        = schema.GetItemSchema(SpFieldNames.Calendar.Category)
                              as Choice;
                    if (categoryChoice != null)
                    {
                        _folderSourceCategoriesList.AddRange(categoryChoice.Options);
                    }
                }
            });
            // Distinct removes choices shared by several sources, so each category appears once.
            _folderSourceCategoriesList
                    = _folderSourceCategoriesList.Distinct().ToList();
        }
    }
}
