/*
 * Migrates the items in an Outlook folder from a per-item source-id property and remote-id
 * property to a single encoded evidence property. ScanUpgradeRows reads four columns for the whole
 * folder in one table query. It keeps only rows that have a parsable source GUID and a positive
 * remote id. ConvertToEvidenceModel then maps each row's source id to a controller's GUID, opens
 * the item, closes any open inspector with save, writes evidence when a controller matched, clears
 * the source id and saves. Both passes do their COM work inside OutlookContext.Send, and the scan
 * finishes before any update starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.OutlookSupport;

namespace Obvirio.Telvivex.SmrtSync
{
    class UpgradeHelper
    {
        private Util.ILogger Log = LogManager.Create(typeof(UpgradeHelper));

        private readonly Util.ParseUtils parseUtils = new Util.ParseUtils();
        private Util.ParseUtils ParseUtils
        {
            get { return this.parseUtils; }
        }

        private NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }

        /// <summary>
        /// Both the table scan and the item updates in this class are wrapped in Send on this
        /// context.
        /// </summary>
        private ISyncContext OutlookContext
        {
            get { return AddinModule.Active.OutlookContext; }
        }

        /// <summary>
        /// Closes an appointment, task or contact with olSave before its properties are written
        /// below; any other item type is left open and only logged as a warning.
        /// </summary>
        private void CloseInspector(object mapiItem)
        {
            var appt = mapiItem as _AppointmentItem;
            if (appt != null)
            {
                appt.Close(OlInspectorClose.olSave);
                return;
            }

            var task = mapiItem as _TaskItem;
            if (task != null)
            {
                task.Close(OlInspectorClose.olSave);
                return;
            }

            var card = mapiItem as _ContactItem;
            if (card != null)
            {
                card.Close(OlInspectorClose.olSave);
                return;
            }

            Log.Warning("Unexpected item type");
        }

        public void ConvertToEvidenceModel(Folder folder, IEnumerable<SourceController> scs)
        {
            // Keyed by each controller's ListId, because rows are later looked up by their stored
            // source id. ToDictionary throws if two controllers share a ListId.
            var listGuidMap = scs.ToDictionary(p => p.ListId, p => p.SourceGuid);
            var upgradeRows = ScanUpgradeRows(folder);

            OutlookContext.Send(() => {
                Log.Verbose("Have {0} rows to update", upgradeRows.Count);

                foreach (var row in upgradeRows)
                {
                    // The raw entry id bytes become a hex string, and together with the folder's
                    // store id they address the item for OutlookFX.GetItem.
                    var entryId = Util.ByteArrayHelper.AsHexString(row.EntryId);
                    var outlookId = new OutlookId(entryId, folder.StoreID);
                    using (var item = OutlookItem.Take(OutlookFX.GetItem(Session, outlookId)))
                    {
                        CloseInspector(item.MAPIItem);
                        ItemEvidence evidence = null;
                        {
                            Guid sourceGuid;
                            // With no matching controller, evidence stays null and nothing is
                            // written, yet the source id is still cleared below. The item then
                            // keeps neither the old cookie nor any evidence.
                            if (listGuidMap.TryGetValue(row.PsSourceId, out sourceGuid)) 
                            {
                                Log.Verbose("Creating evidence: record={0} source={1} id={2}",
                                    Util.ByteArrayHelper.AsHexString(row.RecordKey), sourceGuid, row.StsRemoteId);

                                var localLink = new ItemEvidence.LocalLink {
                                    RecordKey = row.RecordKey
                                };

                                // The evidence holds the item's record key as its local side and
                                // exactly one remote link, marked Connected, to the matched source
                                // and remote id.
                                evidence = new ItemEvidence(localLink, new List<ItemEvidence.RemoteLink>() {
                                    new ItemEvidence.RemoteLink() { 
                                        LinkFlags = ItemEvidence.RemoteLink.RemoteLinkFlags.Connected, 
                                        SourceGuid = sourceGuid, 
                                        RemoteId = row.StsRemoteId,
                                    }
                                });
                            }
                            else
                            {
                                Log.Warning("Failed to find SC for list: item is disconnected");
                            }
                        }

                        if (evidence != null) {
                            item.Set(Props.TelvivexEvidence, evidence.Encode());
                        }

                        // Must delete cookies: now they are only set with live evidence.
                        item.Set<byte[]>(Props.PsSourceId, null);

                        item.Save();
                    }
                }
            });
        }

        /// <summary>
        /// One scanned table row. EntryId and RecordKey are null when the column value is not a
        /// byte array.
        /// </summary>
        private struct UpgradeRow
        {
            public byte[] EntryId;
            public byte[] RecordKey;
            public Guid PsSourceId;
            public int StsRemoteId;
        }

        private IList<UpgradeRow> ScanUpgradeRows(Folder folder)
        {
            string PrEntryId = Props.PrEntryId.Dasl;
            string PrRecordKey = Props.PrRecordKey.Dasl;
            string PsSourceId = Props.PsSourceId.Dasl;
            string PsStsRemoteId = Props.StsId.Dasl;
            var columns = new List<string>() { PrEntryId, PrRecordKey, PsSourceId, PsStsRemoteId };

            // The indexes follow the list order above: entry id 0, record key 1, source id 2,
            // remote id 3. The table columns are added in that same order.
            int PrEntryIdIdx = columns.IndexOf(PrEntryId);
            int PrRecordKeyIdx = columns.IndexOf(PrRecordKey);
            int PrStsRemoteIdIdx = columns.IndexOf(PsStsRemoteId);
            int PrPsSourceIdIdx = columns.IndexOf(PsSourceId);

            return OutlookContext.Send(() =>
            {
                using (var r_table = Util.ComUtil.Transient(folder.GetTable())) {
                    var table = r_table.RCW;

                    using (var r_columns = Util.ComUtil.Transient(table.Columns)) {
                        var outlookColumns = r_columns.RCW;
                        // Clearing the default columns first makes the table return only these
                        // four, in list order, so the indexes above line up with GetArray's second
                        // dimension.
                        outlookColumns.RemoveAll();
                        foreach (var columnWithGuid in columns)
                            outlookColumns.Add(columnWithGuid);
                    }

                    if (table.GetRowCount() == 0)
                        return new List<UpgradeRow>();

                    // GetArray with the full row count returns a two-dimensional array of rows by
                    // columns; the row count is then read back from dimension 0.
                    var values = (Array)table.GetArray(table.GetRowCount());

                    int nRows = values.GetUpperBound(0) + 1;

                    var rows = new List<UpgradeRow>();
                    for (int row = 0; row < nRows; row++)
                    {
                        var psSourceId = this.ParseUtils.AsGuid(values.GetValue(row, PrPsSourceIdIdx));
                        // A missing or non-integer remote id becomes 0. For example, a null value
                        // gives 0, and 0 <= 0 skips the row.
                        int stsRemoteId = values.GetValue(row, PrStsRemoteIdIdx) as int? ?? 0;
                        // Only rows with both a parsable source GUID and a remote id above zero
                        // are upgraded; all other rows are left untouched.
                        if (psSourceId == null || stsRemoteId <= 0)
                            continue;

                        var resultRow = new UpgradeRow() {
                            EntryId = values.GetValue(row, PrEntryIdIdx) as byte[],
                            RecordKey = values.GetValue(row, PrRecordKeyIdx) as byte[],
                            PsSourceId = psSourceId.Value,
                            StsRemoteId = stsRemoteId,
                        };

                        rows.Add(resultRow);
                    }

                    return rows;
                }
            });
        }
    }
}
