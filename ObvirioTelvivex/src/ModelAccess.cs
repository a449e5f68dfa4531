/*
 * Maps Outlook stores, folders and items onto rows of a local sync model, and keeps per-source
 * data records and their links in step with those rows. Stores and Parents are keyed by MAPI
 * record keys. ViewItems stand for Outlook items; a recurrence exception points to its master
 * through MasterViewItemId and carries an ExceptionDate. DataItems stand for one source's copy of
 * an item, and DataItemViewItem rows join the two with a LinkState. Every method works inside a
 * caller-supplied IAtomicTx whose Oh object does the finds and writes. Most Ensure methods look a
 * row up before adding one, and for exceptions they first ensure the master and then the exception
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mime;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using Action = System.Action;
using Exception = System.Exception;
using Store = Obvirio.Telvivex.DA.Store;
// ReSharper disable PossibleNullReferenceException

namespace Obvirio.Telvivex
{
    /// <summary>
    /// Holds no state besides its logger, so one instance can serve any transaction; the caller
    /// decides when the work commits through the IAtomicTx it passes in.
    /// </summary>
    class ModelAccess
    {
        private readonly ILogger log = LogManager.Create(typeof (ModelAccess));

        /// <summary>
        /// Raised when the stored model is inconsistent or a lookup finds no row, as opposed to the
        /// argument exceptions raised for bad input.
        /// </summary>
        public class ModelException : Exception
        {
            public ModelException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Only ConnectedSources throws this subtype; other methods report a missing master with a
        /// plain ModelException that has the same message, so catching this type does not catch
        /// those.
        /// </summary>
        public class MissingMasterViException : ModelException
        {
            public MissingMasterViException() : base("Missing master ViewItem")
            {
            }
        }

        /// <summary>
        /// Thrown by EnsurePrimaryConnectedData when another view item in the same folder already
        /// links to the DataItem; EnsurePrimaryViewItem catches it while applying evidence.
        /// </summary>
        public class DuplicateLinkException : ModelException
        {
            public DuplicateLinkException() : base("Duplicate link for folder/source")
            {
            }
        }

        /// <summary>
        /// ConnectOnCreate decides whether a newly added link starts Enabled or NotLinked.
        /// ConnectWhenDisabled lets an existing Disabled link be switched back to Enabled. The
        /// public EnsureConnectedData overload passes both; ApplyEvidence passes ConnectOnCreate
        /// only for remote links marked connected.
        /// </summary>
        [Flags]
        public enum EnsureConnectedDataOptions
        {
            None = 0,
            ConnectOnCreate = 1 << 0,
            ConnectWhenDisabled = 1 << 1,
        }

        /// <summary>
        /// Has no zero member; passing no flags makes PutViewItemInPurgatory detach the links and
        /// leave their state and the DataItem actions alone.
        /// </summary>
        [Flags]
        public enum PurgatoryOptions
        {
            ClearDataItemActions = 1 << 0,
            DisconnectLink = 1 << 1
        }


        ILogger Log
        {
            get { return log; }
        }

        /// <summary>
        /// Read from AddinModule.Active on every access rather than cached.
        /// </summary>
        ISyncContext OutlookContext
        {
            get { return AddinModule.Active.OutlookContext; }
        }

        #region IGA Methods

        /// <summary>
        /// Both arguments to Ensure carry the same SourceGuid, ParentId and IsActive values, so the
        /// lookup and any newly added row agree. PreferCommit is requested before the write rather
        /// than after it.
        /// </summary>
        public ParentSource EnsureParentSource(IAtomicTx atx, SourceController sc, FolderController fc)
        {
            atx.PreferCommit();
            return atx.Oh.Ensure(
                new ParentSource { SourceGuid = sc.SourceGuid, ParentId = fc.ParentId, IsActive = true },
                new ParentSource { SourceGuid = sc.SourceGuid, ParentId = fc.ParentId, IsActive = true });
        }

        /// <summary>
        /// A ParentId of 0 is rejected before querying. Only rows with IsActive set are returned.
        /// </summary>
        public IList<ParentSource> FindParentSources(IAtomicTx atx, FolderController fc)
        {
            if (fc == null)
                throw new ArgumentNullException("fc");
            if (fc.ParentId == 0)
                throw new ArgumentException("Invalid parent ID");
            return atx.Oh.Find(new ParentSource { ParentId = fc.ParentId, IsActive = true }).ToList();
        }

        /// <summary>
        /// Deletes the item's link rows, then the item, then recurses into every ViewItem whose
        /// MasterViewItemId equals this item's OID. A master row can carry its own OID in
        /// MasterViewItemId (see EnsureRecurrenceViewItem), so deleting the item before the child
        /// lookup matters for the recursion to end. The DataItems themselves are not deleted.
        /// </summary>
        public void PurgeViewItem(IAtomicTx atx, ViewItem vi)
        {
            IList<DataItemViewItem> dvs = atx.Oh.Find(new DataItemViewItem { ViewItemId = vi.OID });
            foreach (var dv in dvs) {
                atx.Oh.Delete(dv);
            }
            atx.Oh.Delete(vi);
            atx.PreferCommit();

            // The OID is read after Delete so the child lookup uses the deleted item's identity.
            long viid = vi.OID;
            {
                IList<ViewItem> childVis = atx.Oh.Find(new ViewItem { MasterViewItemId = viid });
                foreach (var childVi in childVis) {
                    PurgeViewItem(atx, childVi);
                }
            }
        }

        /// <summary>
        /// Unlike PurgeViewItem, keeps each link row and only nulls its ViewItemId, so the DataItem
        /// and the link survive the view item's deletion. Exceptions of this item are sent to
        /// purgatory with the same options.
        /// </summary>
        public void PutViewItemInPurgatory(IAtomicTx atx, ViewItem vi, PurgatoryOptions options)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            IList<DataItemViewItem> dvs = atx.Oh.Find(new DataItemViewItem { ViewItemId = vi.OID });
            foreach (var dv in dvs) {
                dv.ViewItemId = null;
                if ((options & PurgatoryOptions.DisconnectLink) != 0)
                    dv.LinkState = DataItemViewItem.LinkStates.NotLinked;
                atx.Oh.Update(dv);

                if ((options & PurgatoryOptions.ClearDataItemActions) != 0) {
                    // Only the three pending sync actions are cleared, and other flags stay. For
                    // example, Actions of Insert|Create becomes Create, and Actions of Create
                    // alone is not written back.
                    var actionMask = DataItem.ActionFlags.Insert | DataItem.ActionFlags.Update | DataItem.ActionFlags.Delete;
                    var primaryDa = atx.Oh.FindById<DataItem>(dv.DataItemId);
                    if (primaryDa != null && (primaryDa.Actions & actionMask) != 0) {
                        primaryDa.Actions &= ~actionMask;
                        atx.Oh.Update(primaryDa);
                    }
                }
            }
            atx.Oh.Delete(vi);
            atx.PreferCommit();

            long viid = vi.OID;
            {
                IList<ViewItem> childVis = atx.Oh.Find(new ViewItem { MasterViewItemId = viid });
                foreach (var childVi in childVis) {
                    PutViewItemInPurgatory(atx, childVi, options);
                }
            }
        }

        /// <summary>
        /// Replays evidence stored on an Outlook item. For each remote link it ensures a DataItem
        /// with that remote ID for the source; connected links start Enabled when created.
        /// ConnectWhenDisabled is never passed, so an existing Disabled link stays disabled. The
        /// Created sync flag is then set or cleared to match the evidence's CreatedLocally flag.
        /// </summary>
        void ApplyEvidence(IAtomicTx atx, ViewItem vi, ItemEvidence evidence)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            if (evidence == null)
                throw new ArgumentNullException("evidence");
            ItemEvidence.LocalLink localLink = evidence.LocalItem;
            IEnumerable<ItemEvidence.RemoteLink> remoteLinks = evidence.RemoteItems;
            foreach (var remoteLink in remoteLinks) {
                bool connected = remoteLink.IsConnected;
                var options = (connected ? EnsureConnectedDataOptions.ConnectOnCreate : EnsureConnectedDataOptions.None);
                EnsureConnectedData(atx, vi, remoteLink.SourceGuid, remoteLink.RemoteId, options);
            }

            if ((localLink.ItemFlags & ItemEvidence.LocalLink.LocalLinkFlags.CreatedLocally) != 0) {
                vi.SyncInfo |= (ViewItem.SyncInfoFlags.Created);
            }else {
                vi.SyncInfo &= ~ViewItem.SyncInfoFlags.Created;
            }

            atx.PreferCommit();
        }

        /// <summary>
        /// Kept as a thin forwarder to the Guid overload.
        /// </summary>
        [Obsolete("Use form that take sourceGuid directly")]
        public DataItem EnsureConnectedData(IAtomicTx atx,
            SourceController sc, ViewItem vi)
        {
            return EnsureConnectedData(atx, sc.SourceGuid, vi);
        }

        /// <summary>
        /// Passes no remote ID, so for a primary item with no link yet a new DataItem is added with
        /// the Create action. Both options are set, so the link ends up Enabled even if it was
        /// NotLinked or Disabled before.
        /// </summary>
        public DataItem EnsureConnectedData(IAtomicTx atx,
            Guid sourceGuid, ViewItem vi)
        {
            var options = EnsureConnectedDataOptions.ConnectOnCreate | EnsureConnectedDataOptions.ConnectWhenDisabled;
            return EnsureConnectedData(atx, vi, sourceGuid, null, options);
        }

        /// <summary>
        /// Joins links to DataItems so the source is matched on the DataItem's SourceGuid; the
        /// query returns link IDs only. With several matches the first is returned, and the SQL
        /// sets no order; with none, null is returned.
        /// </summary>
        DataItemViewItem DvForSource(IAtomicTx atx, ViewItem vi, Guid sourceGuid)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            IList<DataItemViewItem> dvs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId AS ID
  FROM DataItems_ViewItems DV
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE DV.viewItemId = @viewId
   AND DA.sourceGuid = @sourceGuid",
                new Dictionary<string, object> {
                    {"viewId", vi.OID},
                    {"sourceGuid", sourceGuid},
                });
            return dvs.FirstOrDefault();
        }

        /// <summary>
        /// Handles items that are not recurrence exceptions. If a link for the source already
        /// exists, its state may be raised to Enabled and its DataItem is returned. Otherwise a
        /// DataItem is found or added, then a new link is added after checking that no other link
        /// in the folder uses it.
        /// </summary>
        DataItem EnsurePrimaryConnectedData(IAtomicTx atx,
            ViewItem vi, Guid sourceGuid, int? remoteItemId,
            EnsureConnectedDataOptions options)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");

            DataItemViewItem dv = DvForSource(atx, vi, sourceGuid);
            if (dv != null) {
                bool connect = ((options & EnsureConnectedDataOptions.ConnectWhenDisabled) != 0);
                // && binds tighter than ||, so this reads NotLinked || (Disabled && connect). A
                // NotLinked link is always enabled, a Disabled one only with ConnectWhenDisabled,
                // and an Enabled one is left untouched.
                if (dv.LinkState == DataItemViewItem.LinkStates.NotLinked ||
                    dv.LinkState == DataItemViewItem.LinkStates.Disabled && connect != false) {
                    dv.LinkState = DataItemViewItem.LinkStates.Enabled;
                    atx.Oh.Update(dv);
                    atx.PreferCommit();
                }
                var dai = atx.Oh.FindById<DataItem>(dv.DataItemId);
                if (dai == null)
                    throw new ModelException("Missing primary DataItem");
                return dai;
            }
            else {
                var dai = EnsurePrimaryDataItem(atx, sourceGuid, remoteItemId);
                
                // DvForSource has already found no link for this view item, so any link with the
                // same ParentId and DataItem belongs to a different item in the folder. For
                // example, a remote ID reused by EnsurePrimaryDataItem that already backs another
                // item in the folder raises DuplicateLinkException here.
                var dv2 = atx.Oh.FindFirst(new DataItemViewItem {
                    ParentId = vi.ParentId,
                    DataItemId = dai.OID
                });
                if (dv2 != null) {
                    throw new DuplicateLinkException();
                }

                // Only ConnectOnCreate matters on this path; ConnectWhenDisabled has no effect on
                // a new link.
                bool connect = ((options & EnsureConnectedDataOptions.ConnectOnCreate) != 0);
                atx.Oh.Add(new DataItemViewItem {
                    ParentId = vi.ParentId,
                    DataItemId = dai.OID,
                    ViewItemId = vi.OID,
                    LinkState = (connect ? DataItemViewItem.LinkStates.Enabled : DataItemViewItem.LinkStates.NotLinked),
                });
                atx.PreferCommit();
                return dai;
            }
        }

        /// <summary>
        /// Requires vi.MasterViewItemId and vi.ExceptionDate to have values; reading .Value on
        /// either when empty throws InvalidOperationException. The options only steer the master's
        /// link. The exception's link copies the master link's state, so the two stay in step.
        /// </summary>
        DataItem EnsureRecurrenceConnectedData(IAtomicTx atx,
            ViewItem vi, Guid sourceGuid, int? remoteItemId,
            EnsureConnectedDataOptions options)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");

            long viid = vi.MasterViewItemId.Value;
            DateTime exdt = vi.ExceptionDate.Value;

            var masterVi = atx.Oh.FindById<ViewItem>(viid);
            if (masterVi == null)
                throw new ModelException("Missing master ViewItem");
            // No remote ID is passed for the master, so if the master has no link for the source,
            // a fresh DataItem with the Create action is added for it.
            var masterDa = EnsurePrimaryConnectedData(atx, masterVi, sourceGuid, null, options);
            var masterLink = atx.Oh.FindFirst(new DataItemViewItem {
                ViewItemId = masterVi.OID,
                DataItemId = masterDa.OID
            });
            if (masterLink == null) {
                throw new ModelException("Master item is not connected");
            }

            DataItemViewItem dv = DvForSource(atx, vi, sourceGuid);
            if (dv != null) {
                // A link that already exists is brought into line with the master. For example, if
                // the master link is Disabled and the exception link is Enabled, the exception
                // link becomes Disabled.
                if (dv.LinkState != masterLink.LinkState) {
                    dv.LinkState = masterLink.LinkState;
                    atx.Oh.Update(dv);
                    atx.PreferCommit();
                }
                var da = atx.Oh.FindById<DataItem>(dv.DataItemId);
                if (da == null)
                    throw new ModelException("Missing recurrence DataItem");
                return da;
            }
            else {
                // The remote ID given by the caller applies to the exception's own DataItem, which
                // hangs off the master DataItem found above.
                var da = EnsureRecurrenceDataItem(atx, masterDa, remoteItemId, exdt);
                atx.Oh.Add(new DataItemViewItem {
                    ParentId = vi.ParentId,
                    DataItemId = da.OID,
                    ViewItemId = vi.OID,
                    LinkState = masterLink.LinkState,
                });
                atx.PreferCommit();
                return da;
            }
        }

        /// <summary>
        /// Routes by ExceptionDate: with a date the item is treated as a recurrence exception,
        /// without one as a primary item. An empty source Guid is rejected first.
        /// </summary>
        DataItem EnsureConnectedData(IAtomicTx atx,
            ViewItem vi, Guid sourceGuid, int? remoteItemId,
            EnsureConnectedDataOptions options)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            if (sourceGuid == Guid.Empty)
                throw new ArgumentException("Invalid UID");
            if (vi.ExceptionDate.HasValue)
                return EnsureRecurrenceConnectedData(atx, vi, sourceGuid, 
                    remoteItemId, options);
            else
                return EnsurePrimaryConnectedData(atx, vi, sourceGuid, 
                    remoteItemId, options);
        }

        private int _DvsCount(IAtomicTx atx, ViewItem vi, Guid sourceGuid)
        {
            var dvs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId AS ID
  FROM DataItems_ViewItems DV
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE DV.viewItemId = @viewId
   AND DA.sourceGuid = @sourceGuid",
                                                    new Dictionary<string, object> {
                                                        {"viewId", vi.OID},
                                                        {"sourceGuid", sourceGuid},
                                                    });
            return dvs.Count();
        }

        /// <summary>
        /// For each source linked to the master and listed in targetScs, ensures the exception has
        /// a link with the master link's state, adding a DataItem with no remote ID when needed.
        /// For example, if the master is linked to A as Enabled and to B as Disabled and targetScs
        /// holds only B, only a Disabled link to B is ensured.
        /// </summary>
        public void EnsureRecurrenceDataLinks(IAtomicTx atx, ViewItem vi, ViewItem masterVi, IEnumerable<Guid> targetScs)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            if (masterVi == null)
                throw new ArgumentNullException("masterVi");
            if (targetScs == null)
                throw new ArgumentException("targetScs");
            if (vi.ExceptionDate == null)
                throw new ArgumentException("No exception date");
            IList<DataItemViewItem> masterDvs = atx.Oh.Find(new DataItemViewItem { ViewItemId = masterVi.OID });
            foreach (var masterDv in masterDvs) {
                var masterDa = atx.Oh.FindById<DataItem>(masterDv.DataItemId);
                if (masterDa == null)
                    throw new ModelException("Missing master DataItem");
                var sourceGuid = masterDa.SourceGuid;
                if (targetScs.Contains(sourceGuid)) {
                    var dv = DvForSource(atx, vi, sourceGuid);
                    if (dv != null) {
                        if (dv.LinkState != masterDv.LinkState) {
                            dv.LinkState = masterDv.LinkState;
                            atx.Oh.Update(dv);
                            atx.PreferCommit();
                        }
                        var da = atx.Oh.FindById<DataItem>(dv.DataItemId);
                    }else {
                        var da = EnsureRecurrenceDataItem(atx, masterDa, null, vi.ExceptionDate.Value);
                        atx.Oh.Add(new DataItemViewItem {
                            ParentId = vi.ParentId,
                            DataItemId = da.OID,
                            ViewItemId = vi.OID,
                            LinkState = masterDv.LinkState,
                        });
                        atx.PreferCommit();
                    }
                }
            }
        }

        /// <summary>
        /// Links are judged on the primary item, so an exception is swapped for its master first.
        /// The second check rejects a master that itself has an ExceptionDate. The query keeps only
        /// links whose state column is 1, and one Guid is returned per matching DataItem.
        /// </summary>
        public List<Guid> ConnectedSources(IAtomicTx atx, ViewItem vi)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            if (vi.ExceptionDate != null) {
                // A null MasterViewItemId is looked up as OID 0; if that finds nothing,
                // MissingMasterViException follows.
                vi = atx.Oh.FindById<ViewItem>(vi.MasterViewItemId ?? 0);
                if (vi == null) {
                    throw new MissingMasterViException();
                }
            }
            if (vi.ExceptionDate != null) {
                throw new ModelException("Not a primary ViewItem");
            }
            var das = atx.Oh.Find<DataItem>(@"
SELECT DA.dataItemId AS ID
  FROM DataItems_ViewItems DV
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE DV.viewItemId = @viewId
   AND DV.linkState = 1", // Only if linked
                new Dictionary<string, object> { { "viewId", vi.OID } });
            return (from da in das
                    select da.SourceGuid).ToList();
        }

        /// <summary>
        /// Sets every link to any DataItem of this source whose state column is not 0 to Disabled,
        /// across all folders and items. PreferCommit is requested only when at least one row
        /// changed.
        /// </summary>
        public void DisableAllConnections(IAtomicTx atx, Guid sourceGuid)
        {
            IList<DataItemViewItem> dvs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId AS ID
  FROM DataItems_ViewItems DV
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE DA.sourceGuid = @sourceGuid
   AND DV.linkState <> 0", // Not zero
                                                             new Dictionary<string, object>
                                                                 {
                                                                     {"sourceGuid", sourceGuid}
                                                                 });

            foreach (var dv in dvs) {
                dv.LinkState = DataItemViewItem.LinkStates.Disabled;
                atx.Oh.Update(dv);
            }
            if (dvs.Any()) atx.PreferCommit();
        }

        /// <summary>
        /// Marks the view item with UpdateItem and writes it even when no link for the source is
        /// found. Only links whose state column is 1 are switched to NotLinked.
        /// </summary>
        public void DisconnectData(IAtomicTx atx, SourceController sc, ViewItem vi)
        {
            IList<DataItemViewItem> dvs = atx.Oh.Find<DataItemViewItem>(@"
SELECT DV.dvItemId AS ID
  FROM DataItems_ViewItems DV
  JOIN DataItems DA
    ON DA.dataItemId = DV.dataItemId
 WHERE DV.viewItemId = @viewId
   AND DA.sourceGuid = @sourceGuid
   AND DV.linkState = 1", // Only if linked
                                                             new Dictionary<string, object>
                                                                 {
                                                                     {"viewId", vi.OID}, {"sourceGuid", sc.SourceGuid}
                                                                 });

            // This needs to trigger an update when they push/sync
            vi.UpdateItem = true;
            atx.Oh.Update(vi);

            foreach (var dv in dvs) {
                dv.LinkState = DataItemViewItem.LinkStates.NotLinked;
                atx.Oh.Update(dv);
            }
            atx.PreferCommit();
        }

        /// <summary>
        /// Merges the incoming local values into the DataItem's stored local values. It then keeps
        /// only what Subtract leaves after removing the remote data. A non-empty delta is stored
        /// and flags the Update action; an empty one clears LocalData and the flag, so a value set
        /// back to its remote form stops being pending.
        /// </summary>
        public void UpdateData(IAtomicTx atx, SourceController sc, ViewItem vi, DataItem da, IDictionary<string,string> localData, string attachmentData = null)
        {
            if (vi == null)
                throw new ArgumentNullException("vi");
            if (da == null)
                throw new ArgumentNullException("da");

            // Merge old and new values
            // NB: If there are NO local changes, there's NO local data and this just stores the same remote data!
            var local = DictionaryHelper.MergeLeft(SourceController.DeserializeData(da.LocalData), localData);
            var remote = SourceController.DeserializeData(da.RemoteData);
            var locDelta = local.Subtract(remote);
            if (locDelta.Count > 0) {
                da.LocalData = SourceController.SerializeData(atx, locDelta);
                da.Actions |= DataItem.ActionFlags.Update;
            }else {
                da.LocalData = null;
                da.Actions &= ~DataItem.ActionFlags.Update;
            }

            // Without attachment data the pending attachment changes are kept.
            da.AttUpsyncData = attachmentData ?? da.AttUpsyncData;
            atx.Oh.Update(da);
            // The source controller is told about the change only inside the commit callback and
            // only when the commit succeeds, so a rolled-back update does not mark the item as
            // updated.
            atx.MustCommit(args => {
                if (args.Success) sc.MarkDataItemsUpdated(new[] { da.OID });
            });
        }

        #endregion

        #region IM Methods

        /// <summary>
        /// With a remote ID, a DataItem with the same source and remote ID is reused, or one is
        /// added with the Insert action. Without a remote ID, a new DataItem with the Create action
        /// is always added, so repeated calls each add a row.
        /// </summary>
        public DataItem EnsurePrimaryDataItem(IAtomicTx atx, Guid sourceGuid, int? remoteId)
        {
            DataItem data;
            if (remoteId != null) {
                var primaryRemoteId = remoteId.Value;
                data = atx.Oh.FindFirst(new DataItem {SourceGuid = sourceGuid, RemoteItemId = primaryRemoteId});
                if (data == null) data = atx.Oh.Add(new DataItem {
                    SourceGuid = sourceGuid,
                    RemoteItemId = primaryRemoteId,
                    Actions = DataItem.ActionFlags.Insert
                });
            }else {
                data = atx.Oh.Add(new DataItem {
                    SourceGuid = sourceGuid,
                    Actions = DataItem.ActionFlags.Create
                });
            }
            atx.PreferCommit();
            return data;
        }

        /// <summary>
        /// Recurrence DataItems are keyed by source, master DataItem and the date part of the
        /// exception time, so two times on the same day share one row. Callers reaching here from
        /// EnsureViewItem pass a UTC time, so the day is the UTC day.
        /// </summary>
        public DataItem EnsureRecurrenceDataItem(IAtomicTx atx, DataItem masterDa, int? remoteId, DateTime exceptionDt)
        {
            if (masterDa == null)
                throw new ArgumentNullException("masterDa");
            var exday = exceptionDt.Date;
            DataItem recurrence = atx.Oh.FindFirst(new DataItem {
                SourceGuid = masterDa.SourceGuid,
                MasterDataItemId = masterDa.OID,
                ExceptionDate = exday,
            });
            if (recurrence != null) {
                // These checks compare against the same values used in the lookup above and throw
                // ModelException if the found row does not match them.
                if (recurrence.MasterDataItemId != masterDa.OID || recurrence.MasterDataItemId == null)
                {
                    throw new ModelException("Master item disconnected");
                }else if (recurrence.ExceptionDate == null || recurrence.ExceptionDate.Value != exday)
                {
                    throw new ModelException("Different exception date");
                }else if (remoteId.HasValue && recurrence.RemoteItemId == 0) {
                    recurrence.RemoteItemId = remoteId.Value;
                    atx.Oh.Update(recurrence);
                    atx.PreferCommit();
                }else if (remoteId.HasValue && recurrence.RemoteItemId != remoteId) {
                    throw new ModelException("Remote ID for item changed");
                }
            }else {
                if (remoteId != null) {
                    recurrence = atx.Oh.Add(new DataItem {
                        MasterDataItemId = masterDa.OID,
                        SourceGuid = masterDa.SourceGuid,
                        RemoteItemId = remoteId.Value, 
                        ExceptionDate = exday,
                        Actions = DataItem.ActionFlags.Insert,
                    });
                }else {
                    recurrence = atx.Oh.Add(new DataItem {
                        MasterDataItemId = masterDa.OID,
                        SourceGuid = masterDa.SourceGuid,
                        ExceptionDate = exday,
                        Actions = DataItem.ActionFlags.Create,
                    });
                }
            }
            // The first time an exception is ensured for a master DataItem, the master gets its
            // own OID in MasterViewItemId.
            if (masterDa.MasterDataItemId == null) {
                // Circular reference
                masterDa.MasterDataItemId = masterDa.OID;
                atx.Oh.Update(masterDa);
            }
            atx.PreferCommit();
            return recurrence;
        }

        #endregion

        #region SA Methods

        /// <summary>
        /// Stores a SharePoint list as a source, with the web URL as its base and the list Guid in
        /// braced "B" format as its identifier.
        /// </summary>
        public Source EnsureSpSource(IAtomicTx atx, Guid sourceGuid, Uri webUrl, Guid listGuid)
        {
            return EnsureSource(atx, "sharepoint",
                sourceGuid, webUrl.ToString(), listGuid.ToString("B"));
        }

        /// <summary>
        /// All four values must be non-empty. The lookup pattern holds only the SourceGuid, and the
        /// second argument carries the full set of fields.
        /// </summary>
        public Source EnsureSource(IAtomicTx atx,
            string provider, Guid sourceGuid, string sourceBase, string identifier)
        {
            if (string.IsNullOrEmpty(provider))
                throw new ArgumentNullException("provider");
            if (sourceGuid == Guid.Empty)
                throw new ArgumentException("Invalid UID", "sourceGuid");
            if (string.IsNullOrEmpty(sourceBase))
                throw new ArgumentNullException("sourceBase");
            if (string.IsNullOrEmpty(identifier))
                throw new ArgumentNullException("identifier");

            atx.PreferCommit();
            var source = atx.Oh.Ensure(
                new Source {
                    SourceGuid = sourceGuid,
                },
                new Source {
                    SourceGuid = sourceGuid,
                    Provider = provider,
                    SourceBase = sourceBase,
                    Identifier = identifier,
                }
            );
            return source;
        }

        #endregion

        #region Outlook Methods

        /// <summary>
        /// Reads the MAPI record keys of the folder's store and of the folder itself, and fails if
        /// either is missing. Returns null when the store has no row; otherwise it looks the folder
        /// up within that store's rows.
        /// </summary>
        public Parent FindParent(IAtomicTx atx, Folder folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");
            var storeRk = folder.Store.PropertyAccessor.GetOrElse<string>(Props.PrStoreRecordKey);
            var parentRk = folder.PropertyAccessor.GetOrElse<string>(Props.PrRecordKey);
            if (string.IsNullOrEmpty(storeRk))
                throw new InvalidOperationException("No store record key");
            if (string.IsNullOrEmpty(parentRk))
                throw new InvalidOperationException("No folder record key");
            var store = atx.Oh.FindFirst(new Store {IdentityKey = storeRk});
            if (store != null) return atx.Oh.FindSingle(new Parent {
                StoreId = store.OID,
                IdentityKey = parentRk
            });
            return null;
        }

        /// <summary>
        /// Stores are matched on their record key only; the display name is supplied only through
        /// the full row passed as Ensure's second argument.
        /// </summary>
        public Store EnsureStore(IAtomicTx atx, string storeRecordKey, string displayName)
        {
            if (string.IsNullOrEmpty(storeRecordKey))
                throw new ArgumentNullException("storeRecordKey");
            if (string.IsNullOrEmpty(displayName))
                throw new ArgumentNullException("displayName");
            atx.PreferCommit();
            var store = atx.Oh.Ensure(
                new Store {
                    IdentityKey = storeRecordKey,
                },
                new Store {
                    IdentityKey = storeRecordKey,
                    Name = displayName,
                }
            );
            return store;
        }

        /// <summary>
        /// Ensures the store row first so its OID can be written on the Parent. The Parent lookup
        /// pattern holds the folder record key only, while FindParent also filters by StoreId.
        /// </summary>
        public Parent EnsureParent(IAtomicTx atx, Folder folder)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");
            var storeRk = folder.Store.PropertyAccessor.GetOrElse<string>(Props.PrStoreRecordKey);
            var parentRk = folder.PropertyAccessor.GetOrElse<string>(Props.PrRecordKey);
            if (string.IsNullOrEmpty(storeRk))
                throw new InvalidOperationException("No store record key");
            if (string.IsNullOrEmpty(parentRk))
                throw new InvalidOperationException("No folder record key");
            var store = EnsureStore(atx, storeRk, folder.Store.DisplayName);
            var parent = atx.Oh.Ensure(
                new Parent {
                    IdentityKey = parentRk,
                },
                new Parent {
                    IdentityKey = parentRk,
                    StoreId = store.OID,
                    Path = OutlookFX.GetFolderPath(folder),
                }
            );
            atx.PreferCommit();
            return parent;
        }

        /// <summary>
        /// Tells a primary item from a recurrence exception by the item's Parent: when the parent
        /// is an AppointmentItem, the item is an exception of that master appointment. In that case
        /// the master's ViewItem is ensured first by recursing with the same folder, and the
        /// exception date is converted to UTC before use. The using block disposes the parent
        /// reference once the ViewItem is resolved.
        /// </summary>
        public ViewItem EnsureViewItem(IAtomicTx atx, Folder folder,
            IOutlookItem item, IEnumerable<SourceController> autoAttachSources = null)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            var fd = FindParent(atx, folder);
            if (fd == null)
                throw new ModelException("Missing Parent");
            long fid = fd.OID;

            using (var itemRef = item.Parent) {
                var masterAppt = itemRef.RCW as AppointmentItem;
                ItemEvidence evidence;
                if (masterAppt == null) {
                    // Evidence is optional; an item without the property yields a ViewItem with no
                    // links restored from evidence.
                    var evidenceProp = item.GetOrElse<byte[]>(Props.TelvivexEvidence);
                    if (evidenceProp != null) {
                        evidence = ItemEvidence.Decode(evidenceProp);
                    }else {
                        evidence = null;
                    }
                    var itemRecordKey = item.RecordKey;
                    var itemSearchKey = item.SearchKey;
                    return EnsurePrimaryViewItem(
                        atx, fid, itemRecordKey, itemSearchKey, evidence, autoAttachSources);
                }

                var masterItem = OutlookItem.Borrow(masterAppt);
                var exceptionDate = OutlookFX.GetRecurrenceExceptionDate((AppointmentItem)item.MAPIItem);
                var masterVi = EnsureViewItem(atx, folder, masterItem, autoAttachSources);
                if (masterVi == null)
                    throw new ModelException("Missing master ViewItem");
                var exdt = exceptionDate.Value.ToUniversalTime();
                // NB: Decided not to propagate recordId in order to reduce upsync flood
                byte[] recordKey = null;
                // The null record key is passed as the recurrence ViewItem's assocKey.
                var ri = EnsureRecurrenceViewItem(atx, fid, masterVi, exdt, recordKey);
                return ri;
            }
        }

        /// <summary>
        /// A missing assocKey is replaced by fresh random Guid bytes. Without a record key no
        /// lookup is made, so every such call adds a new ViewItem. An existing ViewItem is returned
        /// as it is; evidence and auto-attach are applied only to a newly added one.
        /// </summary>
        public ViewItem EnsurePrimaryViewItem(IAtomicTx atx, long parentId,
            byte[] recordKey, byte[] assocKey,
            ItemEvidence evidence, IEnumerable<SourceController> autoAttachSources)
        {
            if (assocKey == null) assocKey = Guid.NewGuid().ToByteArray();
            var vi = recordKey != null ? FindPrimaryViewItem(atx, parentId, recordKey) : null;

            if (vi == null)
            {
                Log.Verbose("Creating new primary VI: {0}", recordKey);
                vi = atx.Oh.Add(new ViewItem
                {
                    ParentId = parentId, RecordKey = recordKey, AssocKey = assocKey,
                    ExceptionDate = null, UpdateModel = true,
                    SyncInfo = ViewItem.SyncInfoFlags.Created,
                });
                if (evidence != null) {
                    var viUid = evidence.LocalItem.RecordKey;
                    // Evidence is applied only when it names this item's own record key; evidence
                    // carrying another item's key is ignored.
                    if (recordKey != null && viUid.SequenceEqual(recordKey)) {
                        Log.Verbose("Using evidence, sources: {0}",
                            string.Join(", ", evidence.RemoteItems.Select(ri => "" + ri.SourceGuid).ToArray()));
                        try {
                            ApplyEvidence(atx, vi, evidence);
                        }catch (DuplicateLinkException mx) {
                            Log.Warning("Failed to apply evidence", mx);
                        }
                    }else {
                        Log.Verbose("Evidence for different materialized item: assoc connects not supported");
                    }
                }
                if (autoAttachSources != null && autoAttachSources.Any()) {
                    // Despite its name, confirmExists is true when the new item has no links yet.
                    // Auto-attach sources are therefore connected only when evidence connected
                    // nothing, and each goes through the public overload that enables links.
                    var confirmExists = atx.Oh.FindFirst(new DataItemViewItem {ViewItemId = vi.OID}) == null;
                    if (confirmExists) {
                        foreach (var sc in autoAttachSources) {
                            EnsureConnectedData(atx, sc.SourceGuid, vi);
                        }
                    }
                }
            }

            atx.PreferCommit();
            return vi;
        }

        /// <summary>
        /// Recurrence ViewItems are found by master OID and exact exception time, without filtering
        /// on parentId. A newly added one makes the master's MasterViewItemId point at its own OID,
        /// which is written only when it differs.
        /// </summary>
        public ViewItem EnsureRecurrenceViewItem(IAtomicTx atx, long parentId, ViewItem masterVi, DateTime exceptionDate,
            byte[] assocKey)
        {
            if (masterVi == null)
                throw new ArgumentNullException("masterVi");

            var vi = atx.Oh.FindFirst(new ViewItem
            {
                MasterViewItemId = masterVi.OID, ExceptionDate = exceptionDate,
            });

            if (vi == null)
            {
                Log.Verbose("Creating new recurrence VI: {0}", exceptionDate);
                vi = atx.Oh.Add(new ViewItem {
                    ParentId = parentId,
                    ExceptionDate = exceptionDate,
                    MasterViewItemId = masterVi.OID,
                    AssocKey = assocKey,
                    UpdateModel = true,
                    SyncInfo = ViewItem.SyncInfoFlags.Created,
                });
                if (masterVi.MasterViewItemId != masterVi.OID) {
                    // Circular reference
                    masterVi.MasterViewItemId = masterVi.OID;
                    atx.Oh.Update(masterVi);
                }
            }

            atx.PreferCommit();
            return vi;
        }

        /// <summary>
        /// A null masterVi selects the primary path through the record key. Otherwise recId must
        /// carry a recurrence exception date, used as given with no UTC conversion, unlike the
        /// Folder overload.
        /// </summary>
        public ViewItem EnsureViewItem(IAtomicTx atx, long parentId, ViewItem masterVi, OutlookRecId recId,
            byte[] assocKey,
            ItemEvidence evidence, IEnumerable<SourceController> autoAttachSources)
        {
            if (masterVi == null)
            {
                var recordKey = recId.RecordKey;
                return EnsurePrimaryViewItem(atx, parentId, 
                    recordKey, assocKey, 
                    evidence, autoAttachSources);
            }else
            {
                var exdt = recId.RecurrenceExceptionDate.Value;
                return EnsureRecurrenceViewItem(atx, parentId, masterVi, exdt, assocKey);
            }
        }

        /// <summary>
        /// Matches the folder's ID and record key, with ExceptionDate left null in the pattern.
        /// </summary>
        public ViewItem FindPrimaryViewItem(IAtomicTx atx, long parentId, byte[] recordKey)
        {
            if (recordKey == null)
                throw new ArgumentNullException("recordKey");
            return atx.Oh.FindSingle<ViewItem>(new ViewItem {
                ParentId = parentId,
                RecordKey = recordKey,
                ExceptionDate = null,
            });
        }

        /// <summary>
        /// Unlike FindParent, which returns null for an unknown store, this throws ModelException
        /// when the folder has no Parent row.
        /// </summary>
        public ViewItem FindPrimaryViewItem(IAtomicTx atx, Folder folder, byte[] recordKey)
        {
            if (folder == null)
                throw new ArgumentNullException("folder");
            if (recordKey == null)
                throw new ArgumentNullException("recordKey");

            var parent = FindParent(atx, folder);
            if (parent != null)
                return FindPrimaryViewItem(atx, parent.OID, recordKey);
            throw new ModelException("Parent does not exist");
        }

        #endregion
    }
}
