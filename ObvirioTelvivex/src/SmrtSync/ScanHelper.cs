/*
 * Reads a snapshot of every item in an Outlook folder through the folder's table view, not item by
 * item. MaterializedTableScan replaces the table's columns with six properties: entry id, record
 * key, search key, last modification time, evidence and recurring flag. It then fetches all rows
 * in one array and turns each row into a SyncRow. All table work runs inside a delegate passed to
 * OutlookContext.Send, and that call's result is returned. The table and its column collection are
 * used through Transient wrappers, which the using blocks dispose.
 */
using System;
using System.Collections.Generic;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using AddinExpress.MSO;
using AddinExpress.OL;

namespace Obvirio.Telvivex.SmrtSync
{
    internal class ScanHelper
    {

        private readonly ILogger log = LogManager.Create(typeof (ScanHelper));
        private ILogger Log
        {
            get { return log; }
        }
        private NameSpace Session
        {
            get { return AddinModule.Active.Session; }
        }
        private ISyncContext OutlookContext
        {
            get { return AddinModule.Active.OutlookContext; }
        }
        private IDateTimeUtil DateTimeUtil { get; set; }

        public ScanHelper()
        {
            DateTimeUtil = new DateTimeUtil();
        }

        public SyncRow[] MaterializedTableScan(Folder folder)
        {
            string daslEntryId = Props.PrEntryId.Dasl;
            string daslRecordId = Props.PrRecordKey.Dasl;
            string daslSearchKey = Props.PrSearchKey.Dasl;
            string daslLastMod = Props.PrLastModificationTime.Dasl;
            string daslEvidence = Props.TelvivexEvidence.Dasl;
            string daslRecurring = Props.PidLidRecurring.Dasl;

            var columns = new List<string>
                              {
                                  daslEntryId,
                                  daslRecordId,
                                  daslSearchKey,
                                  daslLastMod,
                                  daslEvidence,
                                  daslRecurring
                              };

            // Indices are looked up from the list rather than hard-coded. If the column list is
            // reordered, every GetValue below still reads the right column.
            int idxPrEntryId = columns.IndexOf(daslEntryId);
            int idxPrRecordKey = columns.IndexOf(daslRecordId);
            int idxPrSearchKey = columns.IndexOf(daslSearchKey);
            int idxPrLastModificationTime = columns.IndexOf(daslLastMod);
            int idxPsEvidence = columns.IndexOf(daslEvidence);

            int idxPidLidRecurring = columns.IndexOf(daslRecurring);

            return OutlookContext.Send(() =>
                                           {
                                               using (var folderTable = folder.GetTable().Transient())
                                               {
                                                   using (var cols = folderTable.RCW.Columns.Transient())
                                                   {
                                                       // Clearing the default columns first makes the
                                                       // returned array hold exactly these six columns in
                                                       // list order. Without it, the indices above would
                                                       // point at other columns.
                                                       cols.RCW.RemoveAll();
                                                       foreach (var prop in columns) cols.RCW.Add(prop);
                                                   }
                                                   // An empty folder returns an empty array without
                                                   // calling GetArray.
                                                   if (folderTable.RCW.GetRowCount() == 0)
                                                   {
                                                       return new SyncRow[0];
                                                   }
                                                   // GetArray returns a two-dimensional array indexed
                                                   // as [row, column], asked here for as many rows as
                                                   // the table reports.
                                                   var rows = (Array) folderTable.RCW.GetArray(folderTable.RCW.GetRowCount());
                                                   // The row count comes from the array itself, not
                                                   // from GetRowCount, so a shorter array is still
                                                   // walked safely. For example, 3 returned rows give
                                                   // an upper bound of 2, which plus 1 is 3.
                                                   var rowsLength = rows.GetUpperBound(0)+1;
                                                   var result = new SyncRow[rowsLength];
                                                   for (var i = 0; i < rowsLength; i++)
                                                   {
                                                       // The "as" casts turn missing or differently typed
                                                       // values into null rather than throwing, so any
                                                       // field of a row may be null.
                                                       var rawLastModifiedAt = rows.GetValue(i, idxPrLastModificationTime) as DateTime?;
                                                       var rawEvidence = rows.GetValue(i, idxPsEvidence) as byte[];

                                                       // A row is marked Master only when the recurring
                                                       // flag is true. Null or false gives None, and this
                                                       // scan never produces ModifiedRecurrence or
                                                       // DeletedRecurrence.
                                                       var isRecurring = rows.GetValue(i, idxPidLidRecurring) as bool?;
                                                       var recurrenceType = (isRecurring ?? false) ? Obvirio.Telvivex.SmrtSync.ScanHelper.SyncRow.RecurrenceTypes.Master : Obvirio.Telvivex.SmrtSync.ScanHelper.SyncRow.RecurrenceTypes.None;

                                                       // AssocKey is filled from the search key column. A
                                                       // missing modification time becomes
                                                       // DateTime.MinValue. SpecifyKind only labels the
                                                       // time as UTC and does not shift its value.
                                                       var row = new SyncRow
                                                                     {
                                                                         EntryId = rows.GetValue(i, idxPrEntryId) as byte[],
                                                                         RecordKey = rows.GetValue(i, idxPrRecordKey) as byte[],
                                                                         AssocKey = rows.GetValue(i, idxPrSearchKey) as byte[],
                                                                         LastModifiedAt =
                                                                             DateTime.SpecifyKind(
                                                                                 rawLastModifiedAt ?? DateTime.MinValue,
                                                                                 DateTimeKind.Utc),
                                                                         RecurrenceType = recurrenceType,
                                                                         RawEvidence = rawEvidence
                                                                     };

                                                       result[i] = row;
                                                   }
                                                   return result;
                                               }
                                           });
        }

        /// <summary>
        /// Plain holder for one scanned row; its fields are filled only by MaterializedTableScan.
        /// </summary>
        public class SyncRow
        {
            public RecurrenceTypes RecurrenceType;
            public byte[] EntryId;
            public byte[] RecordKey;
            public byte[] AssocKey;
            public DateTime LastModifiedAt;

            public byte[] RawEvidence;
            public enum RecurrenceTypes
            {
                None,
                Master,
                ModifiedRecurrence,
                DeletedRecurrence
            }
            public override string ToString()
            {
                // Rows are printed by their record key, wrapped in OutlookRecId.
                return String.Format("<Row:{0}>", new OutlookRecId(RecordKey));
            }
        }
    }
}
