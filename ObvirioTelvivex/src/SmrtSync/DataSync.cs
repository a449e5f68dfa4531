/*
 * Synchronizes the locally stored DataItem records of one source with a remote list, in both
 * directions. Each item keeps the last server values in RemoteData and unsent local edits in
 * LocalData, and most decisions work on the merge of the two. Upsync computes create, update and
 * delete actions inside one atomic transaction and sends them outside it. A second transaction
 * then records the results and pushes pending attachment changes. Downsync reads its change token
 * in one transaction, fetches changes over the network, and applies items, deletions and schema in
 * a second; between steps, item state travels through ActionFlags and IssueFlags, and attachment
 * state through delimited strings built and parsed by the attachment helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Obvirio.Telvivex.Util;
using ODT = Obvirio.Telvivex.DA;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using SAPT = Obvirio.Telvivex.RemoteAccess.SP.ItemAccess;
using Obvirio.Telvivex.Schema.SP;
using Obvirio.Telvivex.Config;

using ProtoBuf;
using ProtoBuf.Meta;
using System.IO;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Holds no sync state of its own beyond the source guid and helper objects; everything
    /// persistent lives in the DataItem rows read and written through each transaction's Oh.
    /// </summary>
    class DataSync
    {
        /// <summary>
        /// Downsync creates and looks up items under this guid, while the SQL queries in Upsync and
        /// Downsync filter on sc.SourceGuid, so both address the same rows only when the two are
        /// equal.
        /// </summary>
        private readonly Guid sourceGuid;

        readonly ILogger log = LogManager.Create(typeof(DataSync));
        readonly ModelAccess modelAccess = new ModelAccess();
        readonly AttachmentSupport attachmentSupport = new AttachmentSupport();

        private ILogger Log { get { return log; } }
        private Util.ParseUtils ParseUtils { get { return parseUtils; } }
        readonly Util.ParseUtils parseUtils = new Util.ParseUtils();
        private ModelAccess ModelAccess { get { return modelAccess; } }
        private AttachmentSupport AttachmentSupport { get { return attachmentSupport; } }

        /// <summary>
        /// These properties read AddinModule.Active on every access, so they use whatever module is
        /// active at the moment of the call rather than one captured at construction.
        /// </summary>
        private ConnAgent ConnectionAgent { get { return AddinModule.Active.ConnectionAgent; } }
        private IAtomicTxProvider AtxP { get { return AddinModule.Active.AtxP; }}
        private SharedSettingsManager SettingManager { get { return AddinModule.Active.SettingManager;} }
        private ControllerManager ControllerManager { get { return AddinModule.Active.ControllerManager;} }

        public DataSync(Guid sourceGuid)
        {
            this.sourceGuid = sourceGuid;
        }

        /// <summary>
        /// Completes a calendar item before upload and saves it, choosing one of three cases from
        /// MasterDataItemId: a plain event (null), a series master (pointing at itself), or an
        /// occurrence (pointing at another item). Each case tests the merged view of RemoteData and
        /// LocalData but writes only into the local dictionary, so a filled-in value becomes a
        /// local change that GetUploadData will send. Items in none of the cases, such as a
        /// non-null id of zero or less that is not the item's own, come back unchanged. Each
        /// handled case updates and commits the item even when nothing was filled.
        /// </summary>
        private ODT.DataItem FixEventData(IAtomicTx atx, ODT.DataItem da)
        {
            if (!da.MasterDataItemId.HasValue)
            {
                var localServerA = SourceController.DeserializeData(da.LocalData);
                var remoteA = SourceController.DeserializeData(da.RemoteData);
                var mergedA = Util.DictionaryHelper.MergeLeft(remoteA, localServerA);
                var localServerW = new CalendarWrapper(localServerA);
                var mergedW = new CalendarWrapper(mergedA);
                if (mergedW.UID == null)
                {
                    localServerW.UID = Guid.NewGuid().ToString();
                }
                if (mergedW.EventType == null)
                {
                    // A plain event missing its type is given the Normal type; a plain event that
                    // already has a type keeps it, whatever it is.
                    localServerW.EventType = SpFieldNames.Calendar.EventTypes.Normal;
                }
                // localServerW wraps localServerA itself, so the values set above are already in
                // the dictionary serialized here.
                da.LocalData = SourceController.SerializeData(atx, localServerW.Data);
                atx.Oh.Update(da);
                atx.MustCommit();
            }
            else if (da.MasterDataItemId == da.OID && da.MasterDataItemId != null)
            {
                var localServerA = SourceController.DeserializeData(da.LocalData);
                var remoteA = SourceController.DeserializeData(da.RemoteData);
                var mergedA = Util.DictionaryHelper.MergeLeft(remoteA, localServerA);
                var localServerW = new CalendarWrapper(localServerA);
                var mergedW = new CalendarWrapper(mergedA);
                // A self-referencing item must already carry the Master event type in its merged
                // data; anything else aborts the fix with an exception.
                if (mergedW.EventType != SpFieldNames.Calendar.EventTypes.Master)
                {
                    throw new Exception("Invalid event type");
                }
                if (mergedW.UID == null)
                {
                    localServerW.UID = Guid.NewGuid().ToString();
                }
                // Only a missing time-zone field is filled, with the fixed rule text shown; an
                // existing value is left as it is.
                if (mergedW.XMLTZone == null)
                {
                    localServerW.XMLTZone = "<timeZoneRule><standardBias>0</standardBias><additionalDaylightBias>0</additionalDaylightBias></timeZoneRule>";
                }
                da.LocalData = SourceController.SerializeData(atx, localServerW.Data);
                atx.Oh.Update(da);
                atx.MustCommit();
            }
            else if (da.MasterDataItemId > 0)
            {
                // The master is loaded and completed first, within the same transaction, so that
                // the UID read from it below includes one generated just now.
                var masterDa = atx.Oh.FindById<ODT.DataItem>((long)da.MasterDataItemId);
                if (masterDa == null)
                {
                    throw new ModelAccess.ModelException("Missing master data");
                }
                // A master whose MasterDataItemId is null or its own OID lands in the first or
                // second case of this same method.
                FixEventData(atx, masterDa);
                var aM = SourceController.DeserializeData(masterDa.LocalData);
                var rM = SourceController.DeserializeData(masterDa.RemoteData);
                var mergedM = Util.DictionaryHelper.MergeLeft(rM, aM);
                var mergedMW = new CalendarWrapper(mergedM);
                var localServerA = SourceController.DeserializeData(da.LocalData);
                var remoteA = SourceController.DeserializeData(da.RemoteData);
                var mergedA = Util.DictionaryHelper.MergeLeft(remoteA, localServerA);
                var localServerWA = new CalendarWrapper(localServerA);
                var mergedWA = new CalendarWrapper(mergedA);
                // Occurrences must be of the Modified or Deleted type; these are the same two
                // types Downsync uses to recognise an occurrence coming from the server.
                if (mergedWA.EventType != SpFieldNames.Calendar.EventTypes.Modified && mergedWA.EventType != SpFieldNames.Calendar.EventTypes.Deleted)
                {
                    throw new ModelAccess.ModelException("Invalid EventType");
                }
                // Missing recurrence data is filled with the literal text shown; existing
                // recurrence data is kept.
                if (mergedWA.RecurrenceData == null)
                {
                    localServerWA.RecurrenceData = "Recurs";
                }
                // An occurrence inherits the master's UID when it has none, and a different UID is
                // rejected, so after this step the occurrence and its master carry the same UID.
                if (mergedWA.UID == null)
                {
                    localServerWA.UID = mergedMW.UID;
                }
                else if (mergedWA.UID != mergedMW.UID)
                {
                    throw new ModelAccess.ModelException("Item has different UID than master");
                }
                // The occurrence must point at the master's remote id written as decimal text: a
                // master with RemoteItemId 42 gives "42", an existing value of "41" throws, and a
                // master not yet created remotely (id 0) blocks the occurrence until a later run.
                if (mergedWA.MasterSeriesItemId == null)
                {
                    if (masterDa.RemoteItemId == 0)
                    {
                        throw new ModelAccess.ModelException("No remote master ID yet");
                    }
                    localServerWA.MasterSeriesItemId = "" + masterDa.RemoteItemId;
                }
                else if (mergedWA.MasterSeriesItemId != "" + masterDa.RemoteItemId)
                {
                    throw new ModelAccess.ModelException("Item does not have correct master series ID");
                }
                // Title and Location fall back to the master's values only when the occurrence has
                // none of its own.
                if (mergedWA.Title == null)
                {
                    localServerWA.Title = mergedMW.Title;
                }
                if (mergedWA.Location == null)
                {
                    localServerWA.Location = mergedMW.Location;
                }
                da.LocalData = SourceController.SerializeData(atx, localServerWA.Data);
                atx.Oh.Update(da);
                atx.MustCommit();
            }
            return da;
        }

        /// <summary>
        /// Builds the field map for a create or update. Only fields of the base or default-view
        /// field lists whose local value differs from RemoteData count as changes, and with none
        /// the result is empty. Otherwise the whole local dictionary is normalized, and a pair is
        /// kept when its field is allowed and either changed or marked BypassFilter. For example,
        /// local {Title:"A", Body:"x"} against remote {Title:"A", Body:"y"} yields Body plus any
        /// allowed bypass fields.
        /// </summary>
        private IDictionary<string, string> GetUploadData(IAtomicTx atx, SourceController sc, ODT.DataItem da)
        {
            var schema = sc.GetRemoteSchema(atx);
            var allowedKeys = new HashSet<string>(schema.BaseFieldNames.Union(schema.DefaultViewFieldNames));
            if (schema.BaseType == RemoteSchema.RemoteBaseType.EventsList)
            {
                // Event lists are fixed first so that filled UID, type and master values show up
                // as local changes below; FixEventData also saves the item.
                da = FixEventData(atx, da);
            }
            var local = SourceController.DeserializeData(da.LocalData);
            var remote = SourceController.DeserializeData(da.RemoteData);
            // Comparison is per key against RemoteData, so a local value equal to the server's is
            // not a change even if it was edited and then edited back.
            var changedFields = from kv in local
                        where allowedKeys.Contains(kv.Key)
                        where kv.Value != remote.GetOrDefault(kv.Key)
                        select kv;
            // With no changed field the empty map tells ComputeUpsyncAction there is nothing to
            // update, even when bypass fields exist.
            if(!changedFields.Any()) return new Dictionary<string,string>();
            var normalizer = new DataNormalizer();
            var deltaKeys = new HashSet<string>(from d in changedFields select d.Key);
            var normalizedPairs = normalizer.NormalizeForUpload(schema, local);
            var filteredPairs = normalizedPairs.Where(tv=>{
                if(!allowedKeys.Contains(tv.FieldName))
                    return false;
                if(tv.BypassFilter)
                    return true;
                if(deltaKeys.Contains(tv.FieldName))
                    return true;
                return false;
            });
            // ToDictionary throws on a repeated FieldName, so the normalizer must yield each field
            // at most once; values are the normalized remote forms.
            return filteredPairs.ToDictionary(f=>f.FieldName, f=>f.Remote);
        }

        /// <summary>
        /// Picks at most one remote action for an item, or null. Items without a remote id (0) are
        /// created only when flagged both Create and Update; items with an id are deleted when
        /// flagged Delete, otherwise updated when flagged Update. Delete is checked before Update,
        /// so an item flagged for both is only deleted, and a Delete flag on an item with no remote
        /// id produces no action. Tag carries the DataItem OID so ProcessUpsyncResult can find the
        /// item again.
        /// </summary>
        private SAPT.UpdateAction<long> ComputeUpsyncAction(IAtomicTx atx, SourceController sc, ODT.DataItem da, ODT.DataItem masterDa)
        {
            var ret = default(SAPT.UpdateAction<long>);
            if (da.RemoteItemId == 0)
            {
                const ODT.DataItem.ActionFlags needed = ODT.DataItem.ActionFlags.Create | ODT.DataItem.ActionFlags.Update;
                if ((da.Actions & needed) == needed)
                {
                    if (masterDa != null)
                    {
                        // An occurrence waits while its master has a remote id but has never been
                        // downloaded; a master that has no remote id yet does not block at this
                        // point.
                        if (!masterDa.LastDownsyncAt.HasValue && masterDa.RemoteItemId > 0)
                        {
                            Log.General("Not uploading recurrence data until master downloaded");
                            return null;
                        }
                    }
                    var uploadData = GetUploadData(atx, sc, da);
                    ret = new SAPT.UpdateAction<long>
                    {
                        Task = SAPT.UpdateTask.Create,
                        Fields = uploadData,
                        Tag = da.OID
                    };
                }
                else
                {
                    Log.Verbose("Have new item not flagged for Create+Update");
                }
            }
            else if ((da.Actions & ODT.DataItem.ActionFlags.Delete) != 0)
            {
                Log.Verbose("Action was to delete");
                ret = new SAPT.UpdateAction<long>
                {
                    Task = SAPT.UpdateTask.Delete,
                    ItemId = (int)da.RemoteItemId,
                    Tag = da.OID
                };
            }
            else if ((da.Actions & ODT.DataItem.ActionFlags.Update) != 0)
            {
                var uploadData = GetUploadData(atx, sc, da);
                // An attachment change alone still needs the update: its attachments go up after
                // the update result (UpdateAttachments).
                if (uploadData.Count > 0 || !String.IsNullOrEmpty(da.AttUpsyncData))
                {
                    Log.Verbose("Uploading: {0}/{1}", da.RemoteItemId, da.RemoteVersion);
                    // Version is the RemoteVersion stored at the last downsync or update; a
                    // DataConflict answer to this update is handled in ProcessUpsyncResult.
                    ret = new SAPT.UpdateAction<long>
                    {
                        Task = SAPT.UpdateTask.Update,
                        ItemId = (int)da.RemoteItemId,
                        Version = (int)da.RemoteVersion,
                        Fields = uploadData,
                        Tag = da.OID
                    };
                }
                else
                {
                    Log.Verbose("Not uploading: {0}: have no data", da.RemoteItemId);
                    // With nothing to send, the Update flag is cleared and committed at once, so
                    // the item is not reconsidered until something sets the flag again.
                    da.Actions &= ~ODT.DataItem.ActionFlags.Update;
                    atx.Oh.Update(da);
                    atx.MustCommit();
                }
            }
            return ret;
        }

        /// <summary>
        /// Collects actions for every item of the source except those marked MissingItem or
        /// Deleted. Each item is handled in its own try, so a failure such as a missing master, an
        /// invalid event type or a rejected UID is logged and only that item is skipped.
        /// Occurrences load their master here; a series master points at itself and gets none.
        /// </summary>
        private List<SAPT.UpdateAction<long>> ComputeUpsyncActions(IAtomicTx atx, SourceController sc)
        {
            var actions = new List<SAPT.UpdateAction<long>>();
            var remoteSchema = sc.GetRemoteSchema(atx);
            var sql = @"
SELECT DA.dataItemId as ID
FROM DataItems DA
WHERE DA.sourceGuid = @sourceGuid
AND (DA.issues & @issueFlags) = 0";
            var dataParms = new Dictionary<string, object> {
                { "sourceGuid", sc.SourceGuid },
                { "issueFlags", ODT.DataItem.IssueFlags.MissingItem | ODT.DataItem.IssueFlags.Deleted }
            };
            var datas = atx.Oh.Find<ODT.DataItem>(sql, dataParms);
            foreach (var da in datas)
            {
                try
                {
                    var masterDa = default(ODT.DataItem);
                    if (da.MasterDataItemId != null)
                    {
                        if (da.MasterDataItemId != da.OID)
                        {
                            masterDa = atx.Oh.FindById<ODT.DataItem>((long)da.MasterDataItemId);
                            if (masterDa == null)
                            {
                                throw new ModelAccess.ModelException("Missing master DataItem");
                            }
                        }
                    }
                    var action = ComputeUpsyncAction(atx, sc, da, masterDa);
                    if (action != null)
                    {
                        actions.Add(action);
                    }
                }
                catch (Exception e)
                {
                    Log.Critical("Failed to determine/add action", e);
                }
            }
            return actions;
        }

        /// <summary>
        /// Results are processed one by one; an exception for one result is logged and does not
        /// stop the others.
        /// </summary>
        private void ProcessUpsyncResults(IAtomicTx atx, SourceController sc, DateTime syncTime, IEnumerable<SAPT.UpdateResult<long>> results)
        {
            foreach (var res in results)
            {
                try
                {
                    ProcessUpsyncResult(atx, sc, syncTime, res);
                }
                catch (Exception e)
                {
                    Log.Critical("Failed to process sync result", e);
                }
            }
        }

        /// <summary>
        /// Finds the item through the OID stored in the action's Tag and applies the server's
        /// answer to its flags and data; each branch that changes the item commits.
        /// </summary>
        private void ProcessUpsyncResult(IAtomicTx atx, SourceController sc, DateTime syncTime, SAPT.UpdateResult<long> result)
        {
            var task = result.Action.Task;
            var dataId = result.Action.Tag;
            if (task == SAPT.UpdateTask.Create)
            {
                // The uploaded LocalData becomes the new RemoteData baseline and LocalData is
                // emptied; Download is set so the next downsync replaces the baseline with the
                // server's own copy.
                if (!result.Status.HasError)
                {
                    var remoteItemId = result.Status.ItemId;
                    var da = atx.Oh.FindById<ODT.DataItem>(dataId);
                    da.RemoteItemId = remoteItemId;
                    da.RemoteData = da.LocalData;
                    da.LocalData = null;
                    da.LastUpsyncAt = syncTime;
                    da.Actions &= ~(ODT.DataItem.ActionFlags.Create | ODT.DataItem.ActionFlags.Update);
                    da.Actions |= ODT.DataItem.ActionFlags.Download;
                    atx.Oh.Update(da);
                    atx.MustCommit();
                    Log.General("Created ({0})", remoteItemId);
                }
                else
                {
                    // A failed create keeps its Create and Update flags, so it is tried again on
                    // the next upsync.
                    Log.Warning("Failed to create item: {0}", null, result.Status.ErrorCode);
                }
            }
            else if (task == SAPT.UpdateTask.Delete)
            {
                var missingRemote = (result.Status.ErrorCode == SAPT.UpdateStatus.ErrorCodes.MissingItem);
                // A delete answered with MissingItem counts as done, since the item is gone either
                // way; the Deleted issue then keeps the item out of the upsync query, and
                // MissingItem records that the server no longer had it.
                if (!result.Status.HasError || missingRemote)
                {
                    if (!missingRemote)
                        Log.General("Deleted ({0}/{1})", result.Action.ItemId, result.Action.Version);
                    else
                        Log.General("Deleted (missing remote) ({0}/{1})", result.Action.ItemId, result.Action.Version);
                    var da = atx.Oh.FindById<ODT.DataItem>(dataId);
                    da.Actions &= ~ODT.DataItem.ActionFlags.Delete;
                    da.Issues |= ODT.DataItem.IssueFlags.Deleted;
                    if (missingRemote)
                        da.Issues |= ODT.DataItem.IssueFlags.MissingItem;
                    atx.Oh.Update(da);
                    atx.MustCommit();
                }
                else
                {
                    Log.Warning("Delete failed ({0}/{1}): {2}", null, result.Action.ItemId, result.Action.Version, result.Status.ErrorCode);
                }
            }
            else if (task == SAPT.UpdateTask.Update)
            {
                // On success, the uploaded local values are merged into the baseline, any earlier conflict
                // marks are cleared, and the version the server returned is stored.
                if (!result.Status.HasError)
                {
                    Log.General("Updated ({0}/{1})", result.Action.ItemId, result.Status.Version);
                    var da = atx.Oh.FindById<ODT.DataItem>(dataId);
                    da.Actions &= ~ODT.DataItem.ActionFlags.Update;
                    da.Issues &= ~ODT.DataItem.IssueFlags.Conflicts;
                    da.RemoteVersion = result.Version;
                    da.RemoteData = SourceController.SerializeData(atx, Util.DictionaryHelper.MergeLeft(
                        SourceController.DeserializeData(da.RemoteData), SourceController.DeserializeData(da.LocalData)));
                    da.LocalData = null;
                    da.LastUpsyncAt = syncTime;
                    atx.Oh.Update(da);
                    atx.MustCommit();
                }
                else
                {
                    Log.General("Update failed ({0}/{1}): {2}: {3}",
                        result.Action.ItemId, result.Action.Version, result.Status.ErrorCode, result.Status.ErrorText);
                    // After a failed update the Update flag stays set, so the item is retried.
                    // MissingItem excludes it from later upsync queries; DataConflict sets
                    // Download and VersionConflict so the next downsync fetches the server copy,
                    // where UpdateDataItem clears VersionConflict and keeps unsent local edits.
                    // Other error codes change nothing beyond the log.
                    switch (result.Status.ErrorCode)
                    {
                        case SAPT.UpdateStatus.ErrorCodes.MissingItem:
                            {
                                var da = atx.Oh.FindById<ODT.DataItem>(dataId);
                                da.Issues |= ODT.DataItem.IssueFlags.MissingItem;
                                atx.Oh.Update(da);
                                atx.MustCommit();
                                break;
                            }
                        case SAPT.UpdateStatus.ErrorCodes.DataConflict:
                            {
                                var da = atx.Oh.FindById<ODT.DataItem>(dataId);
                                da.Actions |= ODT.DataItem.ActionFlags.Download;
                                da.Issues |= ODT.DataItem.IssueFlags.VersionConflict;
                                atx.Oh.Update(da);
                                atx.MustCommit();
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one upload pass. The first transaction only reads and computes; if the schema needs
        /// updating it stops, and the caller gets SchemaStale without any network traffic. The
        /// network call runs outside any transaction, then a second transaction applies every
        /// result.
        /// </summary>
        public SyncStatus Upsync(SourceController sc)
        {
            var actions = new List<SAPT.UpdateAction<long>>();
            bool staleSchema = false;

            AtxP.AtomicTx(atx =>
            {
                if (staleSchema || sc.IsSchemaUpdateRequired(atx))
                {
                    staleSchema = true;
                    return;
                }
                actions = ComputeUpsyncActions(atx, sc);
            });

            if (staleSchema)
            {
                return new SyncStatus { SchemaStale = true };
            }
            var listInfo = ConnectionInfo.ListInfoWithoutSite(sc.WebUrl, sc.ListId);
            var itemAccess = new SAPT(ConnectionAgent);
            var results = itemAccess.UpdateItems(listInfo, actions);
            // The time stamp is taken after the server answered, in UTC, and becomes LastUpsyncAt
            // for each item this pass creates or updates.
            var syncTime = DateTime.UtcNow;
            AtxP.AtomicTx(atx =>
            {
                // Results go first because attachment uploads use RemoteItemId, which for a newly
                // created item is set only by ProcessUpsyncResult.
                ProcessUpsyncResults(atx, sc, syncTime, results);
                UpdateAttachments(atx, sc, results); 
            });
            return new SyncStatus();
        }

        /// <summary>
        /// Pushes pending attachment changes for every successful create or update; failed results
        /// and deletes are skipped. Each item is reloaded by the OID in Tag and saved, and one
        /// commit at the end covers all of them together with the results processed just before in
        /// the same transaction.
        /// </summary>
        private void UpdateAttachments(IAtomicTx atx, SourceController sc, IEnumerable<SAPT.UpdateResult<long>> results)
        {
            foreach (var res in results)
            {
                if (res.Status!=null && (res.Action.Task == SAPT.UpdateTask.Create || res.Action.Task == SAPT.UpdateTask.Update))
                {
                    if (!res.Status.HasError)
                    {
                        var remoteItemId = res.Status.ItemId;
                        var dataId = res.Action.Tag;
                        ODT.DataItem da = atx.Oh.FindById<ODT.DataItem>(dataId);
                        if (da != null)
                        {
                            UpdateAttachmentsForRemoteItem(sc, da);
                            atx.Oh.Update(da);
                        }
                    }
                }
            }            
            atx.MustCommit();
        }

        /// <summary>
        /// Sends the item's pending attachment changes, then rewrites AttachmentsInfo and clears
        /// AttUpsyncData; returns false when nothing is pending, true otherwise.
        /// </summary>
        private bool UpdateAttachmentsForRemoteItem(SourceController sc, ODT.DataItem da)
		{

            if (String.IsNullOrEmpty(da.AttUpsyncData))
            {
                return false;
            }
			// AttUpsyncData holds path;#action pairs: "dir\a.txt;#add;#b.doc;#delete;#" splits
			// into (dir\a.txt, add) and (b.doc, delete). Empty entries are dropped, so entries
			// must come in pairs or attDescs[i + 1] runs past the end.
			string[] attDescs = da.AttUpsyncData.Split(new String[]{";#"}, StringSplitOptions.RemoveEmptyEntries);
            if (attDescs.Length == 0)
            {
                return false;
            }
            List<AttachmentInfo> attachmentInfo = ParseStoredAttachmentData(da.AttachmentsInfo);
            var itemAccess = new SAPT(ConnectionAgent);
            var listInfo = ConnectionInfo.ListInfoWithoutSite(sc.WebUrl, sc.ListId);

            //attDescs[i] is the file to be deleted or added
            //attDescs[i+1] is the action to take

            for (int i = 0; i < attDescs.Length; i += 2)
            {
                if (!String.IsNullOrEmpty(attDescs[i]))
                {
                    // Only the file name is used remotely; the full path stays in attDescs[i] for
                    // reading the file on add.
                    string attDescText = Path.GetFileName(attDescs[i]);
                    if (attDescs[i + 1] == "delete")
                    {
                        // Source settings are read for each delete because the delete call takes
                        // the source name.
                        var sourceSettings = SettingManager.GetSourceSettings(sc.SourceGuid);

                        if (itemAccess.DeleteAttachmentByName(listInfo, sourceSettings.SourceName, da.RemoteItemId.ToString(), attDescText))
                        {
                            // On a successful remote delete, only the first stored entry with the
                            // same name is removed from the list.
                            for(int j= 0; j < attachmentInfo.Count; j++)
                            {
                                if(attachmentInfo[j].Name== attDescText)
                                {
                                    attachmentInfo.RemoveAt(j);
                                    break;
                                }
                            }
                        }
                    
                    }
                    if (attDescs[i + 1] == "add")
                    {
                        // A new attachment is uploaded from the local file and recorded with its
                        // checksum but no Id or Version; UpdateAttachmentFieldsInDataItem later
                        // gives an entry without Id the server's Id when a remote attachment has
                        // the same name.
                        if (itemAccess.AddAttachment(listInfo, da.RemoteItemId.ToString(), attDescText, attDescs[i]))
                        {
                            var attInfo = new AttachmentInfo();
                            attInfo.Name = attDescText;
                            attInfo.Checksum = AttachmentSupport.GetFileChecksum(attDescs[i]);
                            attachmentInfo.Add(attInfo);
                        }
                    }
                }
            }
            // The pending list is emptied whether or not each remote call succeeded; a failed call
            // only leaves that file's entry in AttachmentsInfo as it was.
            da.AttachmentsInfo = SerializeAttachmentInfo(attachmentInfo);
          
			da.AttUpsyncData = "";

            return true;
        }

        //At this point nothing needs to be cleaned up after a sync
        public void Cleanup(SourceController sc){
	
		}

        /// <summary>
        /// Stores a fresh server copy of an item: the normalized server values become RemoteData,
        /// LocalData keeps only the local edits the server copy did not take, and the flags a full
        /// download settles are reset. Example: local {Title:"B"}, old RemoteData {Title:"A"},
        /// server now {Title:"C"}; the edit survives both subtractions, stays in LocalData, and
        /// DataConflict is set. Had the server sent "B", nothing would remain and LocalData would
        /// be null. The Oh.Update at the end stores everything, and the Downsync transaction
        /// commits it.
        /// </summary>
        private void UpdateDataItem(SourceController sc, IAtomicTx atx, ODT.DataItem da, RemoteSchema schema, OwsItem remoteItem, DateTime syncAt)
        {
            var allowed = schema.BaseFieldNames.Union(schema.DefaultViewFieldNames);
            var normalizer = new DataNormalizer();
            var normalizedData = normalizer.NormalizeFromServer(schema, remoteItem.Values);
            var local = SourceController.DeserializeData(da.LocalData);
            // Local values that differ from the old server values are edits that were never
            // uploaded (LocalData may hold the whole merged item); those that still differ from the
            // fresh server values stay in LocalData, and DataConflict is raised below. If nothing
            // is left, LocalData becomes null and RemoteData alone is the item.
            var diff = Util.DictionaryHelper.Subtract(Util.DictionaryHelper.Subtract(local, SourceController.DeserializeData(da.RemoteData)), normalizedData);
            if (diff.Count > 0)
            {
                da.LocalData = SourceController.SerializeData(atx, diff);
            }
            else
            {
                da.LocalData = null;
            }
            da.RemoteData = SourceController.SerializeData(atx, normalizedData);
            var isRecurrence = false;
            var hasMasterSeriesItemId = false;
            var masterSeriesItemId = default(int);
            var hasRecurrenceExceptionDate = false;
            var recurrenceExceptionDate = DateTime.MinValue;
            var isMasterSeries = false;

            string isRecurrenceText;
            if (normalizedData.TryGetValue(SpFieldNames.Calendar.IsRecurrence, out isRecurrenceText))
            {
                isRecurrence = ParseUtils.AsBool(isRecurrenceText) ?? false;
            }
            if (isRecurrence)
            {
                string masterSeriesItemIdText;
                if (normalizedData.TryGetValue(SpFieldNames.Calendar.MasterSeriesItemID, out masterSeriesItemIdText))
                {
                    var tmp = ParseUtils.AsInt(masterSeriesItemIdText);
                    if (tmp != null)
                    {
                        hasMasterSeriesItemId = true;
                        masterSeriesItemId = (int)tmp;
                    }
                }
                string recurrenceExceptionDateText;
                if (normalizedData.TryGetValue(SpFieldNames.Calendar.RecurrenceExceptionDate, out recurrenceExceptionDateText))
                {
                    if (!string.IsNullOrEmpty(recurrenceExceptionDateText))
                    {
                        var tmp = ParseUtils.ReadAsUtc(recurrenceExceptionDateText);
                        hasRecurrenceExceptionDate = true;
                        recurrenceExceptionDate = tmp;
                    }
                }
                string eventType;
                normalizedData.TryGetValue(SpFieldNames.Calendar.EventType, out eventType);
                isMasterSeries = (eventType == SpFieldNames.Calendar.EventTypes.Master);
            }
            da.RemoteVersion = remoteItem.Version;
            da.LastDownsyncAt = syncAt;
            // A full server copy settles Download and clears Deleted, MissingItem and
            // VersionConflict, so an item that reappears on the server is active again;
            // DataConflict is only ever added here, not cleared.
            da.Actions &= ~ODT.DataItem.ActionFlags.Download;
            da.Issues &= ~ODT.DataItem.IssueFlags.Deleted;
            da.Issues &= ~ODT.DataItem.IssueFlags.MissingItem;
            da.Issues &= ~ODT.DataItem.IssueFlags.VersionConflict;
            if (diff.Count > 0)
            {
                Log.Verbose("HAVE UNSEEN CONFLICT");
                da.Issues |= ODT.DataItem.IssueFlags.DataConflict;
            }

            // Attachment fields are filled before the single Oh.Update below, so one save covers
            // both.
            UpdateAttachmentFieldsInDataItem(da, remoteItem);

            atx.Oh.Update(da);
        }

        /// <summary>
        /// Compares the server's attachments with the stored ones and records what must change
        /// locally. Entries are matched by name and Id. A stored entry without Id takes the
        /// server's Id; a remote entry with a new name or a changed Id is downloaded; a stored
        /// entry whose Id the server no longer lists is queued for deletion. Example: stored a.txt
        /// with Id 1 and server a.txt with Id 2 give "a.txt;#delete;#" followed by the downloaded
        /// temp path and ";#add;#".
        /// </summary>
        private void UpdateAttachmentFieldsInDataItem(ODT.DataItem da, OwsItem remoteItem)
        {  
            string remoteAttString;
            // A missing Attachments value is treated like an empty one, meaning no attachments.
            if (remoteItem.Values.ContainsKey("Attachments"))
                remoteAttString = remoteItem.Values["Attachments"];
            else 
                remoteAttString = String.Empty;

            List<AttachmentInfo> remoteAttachments = ParseRemoteAttachmentData(remoteAttString);
            List<AttachmentInfo> storedAttachments = ParseStoredAttachmentData(da.AttachmentsInfo);
            List<AttachmentInfo> removedAttachments = new List<AttachmentInfo>();
            List<AttachmentInfo> addedAttachments = new List<AttachmentInfo>();
            var updatedAttachments = new List<AttachmentInfo>();

            //To be considered and added
            foreach (var ai in remoteAttachments)
            {
                var found = false;
                foreach (var stored in storedAttachments)
                {
                    if (ai.Name == stored.Name)
                    {
                        found = true;
                        // A stored entry without Id comes from an upload in
                        // UpdateAttachmentsForRemoteItem; it keeps its checksum and adopts the
                        // server's Id.
                        if (String.IsNullOrEmpty(stored.Id))
                        {
                            var up = new AttachmentInfo(stored);
                            up.Id = ai.Id;
                            updatedAttachments.Add(up);
                            break;
                        }
                        if (ai.Id != stored.Id)
                        { 
                            addedAttachments.Add(ai);
                            break;
                        }
                        break;
                    }
                }
                if (!found)
                    addedAttachments.Add(ai);
            }

            //To be considered and be removed
            foreach (var ai in storedAttachments)
            {
                // Stored entries without Id are skipped here; if the server no longer lists them,
                // they fall out of AttachmentsInfo without a delete entry, since only the first
                // loop could have kept them.
                if (!String.IsNullOrEmpty(ai.Id))
                {
                    var found = false;
                    foreach (var remote in remoteAttachments) {
                        if (remote.Id == ai.Id) {
                            found = true;
                            updatedAttachments.Add(ai);
                            break;
                        }
                    }
                    if (!found)
                    {
                        removedAttachments.Add(ai);
                    }
                }
                
            }
            // AttDownSyncData uses the same name;#action;# pattern as AttUpsyncData; deletes are
            // written first and carry only the file name, while adds carry the full path of the
            // downloaded copy.
            StringBuilder attachmentsActions = new StringBuilder();
            foreach (var ai in removedAttachments)
            {
                attachmentsActions.Append(ai.Name);
                attachmentsActions.Append(";#delete;#");
            }

            // The controller is looked up from the item's own SourceGuid to build the download's
            // authentication realm.
            var sc = ControllerManager.GetSourceController(da.SourceGuid);
			
            foreach (var ai in addedAttachments)
            {
                // Each added attachment is downloaded right away, inside the open Downsync
                // transaction, and its checksum is taken from the downloaded file.
                var file = DownloadAttachment(ai, sc);
                attachmentsActions.Append(file);
                attachmentsActions.Append(";#add;#");
                var updatedAttachment = new AttachmentInfo(ai);
                updatedAttachment.Checksum = AttachmentSupport.GetFileChecksum(file);
                updatedAttachments.Add(updatedAttachment);
            }
            
            da.AttDownSyncData = attachmentsActions.ToString();
            // Entries not collected in updatedAttachments, such as removed ones, are dropped from
            // the stored state.
            da.AttachmentsInfo = SerializeAttachmentInfo(updatedAttachments);
        }

        /// <summary>
        /// Writes entries as Name;#Id;#Version;#Checksum, each followed by "$#". An empty list
        /// gives "$#", which ParseStoredAttachmentData reads back as an empty list. Url is not
        /// stored.
        /// </summary>
        private String SerializeAttachmentInfo(List<AttachmentInfo> attachments)
        {
            return String.Join("$#", attachments.Select(info => info.ToString()).ToArray()) + "$#";
        }
		
		/// <summary>
		/// Fetches an attachment's bytes from its Url, using an auth realm built from the list's
		/// web URL and its list id in braced "B" format. It writes them under the attachment's name
		/// in a new temp directory and returns the file's full path. A separate directory per file
		/// lets two attachments of the same name coexist.
		/// </summary>
		private string DownloadAttachment(AttachmentInfo attInfo, SourceController sc)
		{
            Uri uri = new Uri(attInfo.Url);
            string installationURL = uri.GetLeftPart(UriPartial.Path);

            ConnAgent.Resource resource = new ConnAgent.Resource { Uri = uri, AuthRealm = new AuthRealm(null, sc.WebUrl, sc.ListId.ToString("B")) };
			byte[] buffer = this.ConnectionAgent.GetResource2(resource);
    			
		    String tempdir = GetTempDirectory();
            String fullPathname = Path.Combine(tempdir, attInfo.Name);
			
			FileStream fs = File.Create(fullPathname);
            fs.Write(buffer, 0, buffer.Length);
            fs.Close();
            return fs.Name;
		}

        /// <summary>
        /// Retries random names under the system temp path until one does not exist, then creates
        /// it; nothing here removes the directory afterwards.
        /// </summary>
        public static string GetTempDirectory()
        {
            string tempFolder;
            do
            {
                tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            } while (Directory.Exists(tempFolder));

            Directory.CreateDirectory(tempFolder);
            return tempFolder;
        }

        /// <summary>
        /// One attachment as known to the sync: Url comes only from the server's attachment list,
        /// Id and Version are the server's, and Checksum is computed from a local file.
        /// </summary>
        internal class AttachmentInfo
        {
            public string Url;
            public string Name;
            public string Id;
			public string Version;
      
            public string Checksum;
			private AttachmentInfo Local;

            public AttachmentInfo()
            {   
            }

			/// <summary>
			/// Copies the five public fields.
			/// </summary>
			public AttachmentInfo(AttachmentInfo copy)
            {   
                Url = copy.Url;
                Name = copy.Name;
				Id = copy.Id;
				Version = copy.Version;
                Checksum = copy.Checksum;
            }

			/// <summary>
			/// This is the stored form read back by ParseStoredAttachmentData; a name containing
			/// ";#" or "$#" would not split back into the same entry.
			/// </summary>
			public override string ToString()
            {
                return this.Name + ";#" + this.Id + ";#" + this.Version + ";#" + this.Checksum;
            }
        }

        /// <summary>
        /// Reverses SerializeAttachmentInfo: entries are split on "$#", and each must have exactly
        /// four ";#" parts and a non-empty name or it is skipped. For "a.txt;#3;#2;#c1$#" this
        /// gives one entry with Name "a.txt", Id "3", Version "2" and Checksum "c1". Null or empty
        /// input yields an empty list, and names go through Path.GetFileName, so any directory part
        /// is dropped.
        /// </summary>
        public static List<AttachmentInfo> ParseStoredAttachmentData(string attData)
        {
            List<AttachmentInfo> attachments = new List<AttachmentInfo>();
            if (String.IsNullOrEmpty(attData))
            {
                return attachments;
            }
			string[] attDescs = attData.Split(new String[]{"$#"}, StringSplitOptions.RemoveEmptyEntries);
            foreach (var att in attDescs)
            {
                if (!String.IsNullOrEmpty(att))
                {
                    var attParts = att.Split(new String[] { ";#" }, StringSplitOptions.None);
                    if (attParts.Length == 4 && !String.IsNullOrEmpty(attParts[0]))
                    {
                        var attInfo = new AttachmentInfo();
                        attInfo.Name = Path.GetFileName(attParts[0]);
                        attInfo.Id = attParts[1];
                        attInfo.Version = attParts[2];
                        attInfo.Checksum = attParts[3];
                        attachments.Add(attInfo);
                    }

                }
            }

            return attachments;
        }

		/// <summary>
		/// Parses the server's Attachments value, where empty or "0" means none. Otherwise it holds
		/// url;#id,version pairs: even entries give Url and file name, and odd entries split on
		/// commas into Id and Version, so "5,2" yields Id "5" and Version "2". Each pair must be
		/// complete and carry both parts, or indexing past the end throws.
		/// </summary>
		private List<AttachmentInfo> ParseRemoteAttachmentData(string attData)
        {
            List<AttachmentInfo> attachments = new List<AttachmentInfo>();
            if (String.IsNullOrEmpty(attData) || attData == "0")
            {
                return attachments;
            }
            var attDescs = attData.Split(new String[]{";#"}, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < attDescs.Length; i += 2)
            {
                var attInfo = new AttachmentInfo();
                var attUrl = attDescs[i+1].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                attInfo.Url = attDescs[i];
                attInfo.Name = Path.GetFileName(attDescs[i]);
                attInfo.Id = attUrl[0];
                attInfo.Version = attUrl[1];
                attachments.Add(attInfo);
            }

            return attachments;
        }

        /// <summary>
        /// Runs one download pass. The first transaction reads the stored change token and the
        /// field names to request, and the changes since that token are fetched outside any
        /// transaction. A second transaction then stores the schema and new token, writes each
        /// returned item, marks deleted ones, and resolves items still waiting for a download.
        /// </summary>
        public SyncStatus Downsync(SourceController sc, bool acceptNewItems)
        {
            var listInfo = ConnectionInfo.ListInfoWithoutSite(sc.WebUrl, sc.ListId);
            var storedAtx = AtxP.AtomicTx(atx =>
            {
                var remoteSchema = sc.GetRemoteSchema(atx);
                return new
                {
                    ChangeToken = sc.GetLastChangeToken(atx),
                    ViewFields = remoteSchema.BaseFieldNames.Union(remoteSchema.DefaultViewFieldNames)
                };
            });

            var ssm = AddinModule.Active.SettingManager;
            // DownloadMyTasksOnly is requested when any folder bound to this source has the
            // DownloadOnlyMyTasks rule; folders without settings are ignored.
            var hasTasksList = ControllerManager.FolderControllersFor(sc)
                .Select(fc=>ssm.GetFolderSourceSettings(fc.FolderId, sc.SourceGuid))
                .Where(fs=>fs!=null)
                .Any(fs => 0 != (fs.TaskSyncRule & FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks));
            Log.Verbose("Looking for updates: token={0}", storedAtx.ChangeToken);
            var itemAccess = new SAPT(ConnectionAgent);
            SAPT.ChangeResults changeResults;
            if (!hasTasksList)
                changeResults = itemAccess.GetChangesSinceToken(listInfo,
                    storedAtx.ChangeToken,
                    storedAtx.ViewFields,
                    new SAPT.GetChangesSinceTokenOptions { DownloadMyTasksOnly = false });
            else
                changeResults = itemAccess.GetChangesSinceToken(listInfo,
                     storedAtx.ChangeToken,
                     storedAtx.ViewFields,
                     new SAPT.GetChangesSinceTokenOptions{ DownloadMyTasksOnly = true });
            if (changeResults.InvalidTokenSupplied)
            {
                Log.Warning("Invalid change token supplied: token={0}", null, storedAtx.ChangeToken);
            }
            Log.Verbose("Downloaded items: count={0}", changeResults.Items.Count());
            var syncAt = DateTime.Now;
            var updatedDataIds = new List<long>();
            var syncStatus = AtxP.AtomicTx<SyncStatus>(atx =>
            {
                atx.PreferCommit();

                // The stored schema is cloned, so a schema arriving with the changes replaces the
                // item schemas only on the copy before it is saved and marked for update; items
                // below are normalized with this copy either way.
                var schema = RemoteSchema.Clone(sc.GetRemoteSchema(atx));
                if (changeResults.Schema != null)
                {
                    Log.Verbose("Detected new schema in downsync");
                    schema.ItemSchemas = SchemaParser.ParseListSchema(changeResults.Schema, sc.WebUrl).ToList();
                    sc.SetRemoteSchema(atx, schema);
                    sc.MarkSchemaForUpdate(atx, true);
                }

                Log.Verbose("New change-token: token={0}", changeResults.NextChangeToken);
                // The new token is saved in the same transaction as the items it covers.
                sc.SetLastChangeToken(atx, changeResults.NextChangeToken);

                // After an invalid token, the answer is handled as the full item set. Every item
                // of the source is flagged Download here, each returned item clears its flag in
                // UpdateDataItem, and items still flagged at the end are marked Deleted below.
                if (changeResults.InvalidTokenSupplied)
                {
                    var sql = @"
SELECT DA.dataItemId as ID
FROM DataItems DA
WHERE DA.sourceGuid = @sourceGuid
AND (DA.actions & @actionFlags) = 0";
                    var parms = new Dictionary<string, object>
                    {
                        { "sourceGuid", sc.SourceGuid },
                        { "actionFlags", ODT.DataItem.ActionFlags.Download }
                    };
                    var dataItems = atx.Oh.Find<ODT.DataItem>(sql, parms);
                    foreach (var da in dataItems)
                    {
                        da.Actions |= ODT.DataItem.ActionFlags.Download;
                        atx.Oh.Update(da);
                    }
                }
                foreach (var remoteItem in changeResults.Items)
                {   
                    var da = default(ODT.DataItem);
                    try
                    {
                        var data = remoteItem.Values;
                        // Modified and Deleted event types mark a calendar occurrence, which is
                        // stored under its master; all other items are primary items keyed by
                        // their remote id.
                        var possibleRecurrance = false;
                        {
                            string eventType;
                            if (data.TryGetValue(SpFieldNames.Calendar.EventType, out eventType))
                            {
                                possibleRecurrance = (eventType == SpFieldNames.Calendar.EventTypes.Modified || eventType == SpFieldNames.Calendar.EventTypes.Deleted);
                            }
                        }
                        if (possibleRecurrance)
                        {
                            int masterItemId;
                            {
                                string masterIdText;
                                if (data.TryGetValue(SpFieldNames.Calendar.MasterSeriesItemID, out masterIdText))
                                {
                                    // An unparsable master id becomes -1, while a missing master
                                    // id or exception date throws and the item is skipped.
                                    masterItemId = ParseUtils.AsInt(masterIdText) ?? -1;
                                }
                                else
                                {
                                    throw new ModelAccess.ModelException("Recurrence item has invalid master ID");
                                }
                            }
                            var occurrenceItemId = remoteItem.Id;
                            DateTime occurrenceDateTime;
                            {
                                string dateText;
                                if (data.TryGetValue(SpFieldNames.Calendar.RecurrenceExceptionDate, out dateText) &&
                                    !string.IsNullOrEmpty(dateText))
                                {
                                    occurrenceDateTime = ParseUtils.ReadAsUtc(dateText);
                                }
                                else
                                {
                                    throw new ModelAccess.ModelException("Recurrence item has invalid exception date");
                                }
                            }
                            // The master's primary item is ensured first so the occurrence can be
                            // attached to it, keyed by its own remote id and exception date.
                            var paDa = ModelAccess.EnsurePrimaryDataItem(atx, sourceGuid, masterItemId);
                            da = ModelAccess.EnsureRecurrenceDataItem(atx, paDa, occurrenceItemId, occurrenceDateTime);
                        }
                        else
                        {
                            da = ModelAccess.EnsurePrimaryDataItem(atx, sourceGuid, remoteItem.Id);
                        }
                        UpdateDataItem(sc, atx, da, schema, remoteItem, syncAt);
                        updatedDataIds.Add(da.OID);
                    }
                    catch (Exception e)
                    {
                        // An item already found or created before the failure is flagged
                        // DownsyncFailure; a failure before that point leaves only the log entry.
                        if (da != null)
                        {
                            da.Issues |= ODT.DataItem.IssueFlags.DownsyncFailure;
                            atx.Oh.Update(da);
                        }
                        Log.Critical("Failed to process downsync item", e);
                    }
                }
                // Deleted ids are matched by source guid and remote id; an id with no local item
                // is ignored.
                foreach (var deleteId in changeResults.DeletedItems)
                {
                    ODT.DataItem da = atx.Oh.FindFirst<ODT.DataItem>(new ODT.DataItem
                    {
                        SourceGuid = sourceGuid,
                        RemoteItemId = deleteId
                    });
                    if (da != null)
                    {
                        da.Issues |= ODT.DataItem.IssueFlags.Deleted;
                        atx.Oh.Update(da);
                    }
                }


                // This runs on every downsync, not only after an invalid token: any item of the
                // source still carrying Download at this point is marked Deleted and its Download
                // flag cleared.
                var deficientSql = @"
SELECT DA.dataItemId as ID
FROM DataItems DA
WHERE DA.sourceGuid = @sourceGuid
AND (DA.actions & @actionFlags) <> 0";
                var deficientParms = new Dictionary<string, object>
                    {
                        { "sourceGuid", sc.SourceGuid },
                        { "actionFlags", ODT.DataItem.ActionFlags.Download }
                    };
                var deficientDataItems = atx.Oh.Find<ODT.DataItem>(deficientSql, deficientParms);
                foreach (var da in deficientDataItems)
                {
                    da.LastDownsyncAt = DateTime.Now;
                    da.Actions &= ~ODT.DataItem.ActionFlags.Download;
                    da.Issues |= ODT.DataItem.IssueFlags.Deleted;
                    atx.Oh.Update(da);
                }
                return new SyncStatus();
            });
            return syncStatus;
        }

        /// <summary>
        /// Result of a sync pass; SchemaStale is set only by Upsync when the schema must be updated
        /// before uploading.
        /// </summary>
        public class SyncStatus
        {
            public bool SchemaStale;
        }

        /// <summary>
        /// A typed view over a field dictionary: getters use GetOrDefault and setters write
        /// straight into the wrapped dictionary, so changes made through the wrapper appear in the
        /// dictionary passed in and in Data.
        /// </summary>
        private class CalendarWrapper
        {
            IDictionary<string, string> data;
            public CalendarWrapper(IDictionary<string,string> data){
                this.data = data;
            }
            public IDictionary<string, string> Data
            {
                get { return data; }
            }
            public string EventType
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.EventType); }
                set { data[SpFieldNames.Calendar.EventType] = value; }
            }
            public string UID
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.UID); }
                set { data[SpFieldNames.Calendar.UID] = value; }
            }
            public string MasterSeriesItemId
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.MasterSeriesItemID); }
                set { data[SpFieldNames.Calendar.MasterSeriesItemID] = value; }
            }
            public string RecurrenceData
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.RecurrenceData); }
                set { data[SpFieldNames.Calendar.RecurrenceData] = value; }
            }
            public string Title
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.Title); }
                set { data[SpFieldNames.Calendar.Title] = value; }
            }
            public string Location
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.Location); }
                set { data[SpFieldNames.Calendar.Location] = value; }
            }
            public string XMLTZone
            {
                get { return data.GetOrDefault(SpFieldNames.Calendar.XMLTZone); }
                set { data[SpFieldNames.Calendar.XMLTZone] = value; }
            }
        }
    }
}
