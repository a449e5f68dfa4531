/*
 * Supplies data migrations that run during schema updates, each wrapped in a SchemaUpdateHook with
 * a string key, a method and sometimes a position value. Two hooks share the first key and two
 * share the second. Each hook opens a PetaPoco Database on the connection it is given and fetches
 * rows into small private row classes. It edits fields in memory and writes each changed row back
 * by primary key. The row classes' property names match column names, because PetaPoco maps
 * columns by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.DA;
using static Obvirio.Telvivex.DA.SchemaUpdater;
using Obvirio.Telvivex.SmrtSync;
using Obvirio.Telvivex.Util;
using PetaPoco;

namespace Obvirio.Telvivex
{
    static class UpdateHooks
    {
        #region hooks

        /// <summary>
        /// The iterator builds the hooks lazily, in the order listed, each time it is enumerated.
        /// </summary>
        public static IEnumerable<SchemaUpdateHook> GetUpdateHooks()
        {
            yield return new SchemaUpdateHook("{9009B9C5-F8FC-44E0-9EAC-59454DC3D233}", Hooks.ViewItems_MasterItemIdFixup, -10);

            yield return new SchemaUpdateHook("{9009B9C5-F8FC-44E0-9EAC-59454DC3D233}", Hooks.DataItems_AddExceptionDateColumn);

            yield return new SchemaUpdateHook("{E9CAA8DC-0518-4F43-8E37-1A33D87FFDF4}", Hooks.ViewItems_ExceptionDateFixup);

            yield return new SchemaUpdateHook("{E9CAA8DC-0518-4F43-8E37-1A33D87FFDF4}", Hooks.ViewItems_AssocFixup, SchemaUpdateHook.DefaultPosition + 1);

            yield return new SchemaUpdateHook("{9FE0FCE5-D9DB-4DA5-B7D6-8CB156238802}", Hooks.DataItems_LocalUpdateFixup);
        }

        #endregion

        #region internal

        static class Hooks
        {
            /// <summary>
            /// Returns one shared static instance rather than creating a parser per call.
            /// </summary>
            static ParseUtils ParseUtils { get { return parseUtils; } }

            static readonly ParseUtils parseUtils = new ParseUtils();

            #region utils

            // ReSharper disable InconsistentNaming
            // ReSharper disable MemberCanBePrivate.Local
            class ViewItems
            {
                /// <summary>
                /// Table and Pk are passed to Update so a row is written back to its table by its
                /// key column.
                /// </summary>
                public const string Table = "ViewItems";
                public const string Pk = "viewItemId";

                public long viewItemId { get; set; }
                public long? seriesItemId { get; set; }
                public long exceptionDate { get; set; }
                public byte[] recordKey { get; set; }
                public byte[] assocKey { get; set; }
            }

            // ReSharper disable InconsistentNaming
            // ReSharper disable MemberCanBePrivate.Local
            class DataItems
            {
                public const string Table = "DataItems";
                public const string Pk = "dataItemId";

                public long dataItemId { get; set; }
                public byte[] localData { get; set; }
                public byte[] remoteData { get; set; }
                public long exceptionDate { get; set; }
                public long actions { get; set; }
            }

            // ReSharper disable InconsistentNaming
            // ReSharper disable MemberCanBePrivate.Local
            class CoreState
            {
                public string name { get; set; }
                public byte[] value { get; set; }
            }

            #endregion


            /// <summary>
            /// Runs three passes in order. Rows with seriesItemId 0 get their own viewItemId, e.g.
            /// row 42 gets seriesItemId 42. Null exception dates become 0. Rows with a positive
            /// exception date lose their recordKey. Fetch returns a full list before each loop, so
            /// the updates do not change the rows being iterated.
            /// </summary>
            public static void ViewItems_MasterItemIdFixup(SchemaUpdate info, LiteOh oh)
            {
                var mdb = new Database(oh.GenericConnection);
                foreach (var row in mdb.Fetch<ViewItems>("WHERE seriesItemId = 0"))
                {
                    row.seriesItemId = row.viewItemId;
                    mdb.Update(ViewItems.Table, ViewItems.Pk, row);
                }
                foreach (var row in mdb.Fetch<ViewItems>("WHERE exceptionDate IS NULL"))
                {
                    row.exceptionDate = 0;
                    mdb.Update(ViewItems.Table, ViewItems.Pk, row);
                }
                foreach (var row in mdb.Fetch<ViewItems>("WHERE exceptionDate > 0"))
                {
                    row.recordKey = null;
                    mdb.Update(ViewItems.Table, ViewItems.Pk, row);
                }
            }

            public static void DataItems_AddExceptionDateColumn(SchemaUpdate info, LiteOh oh)
            {
                var mdb = new Database(oh.GenericConnection);

                // With no KVS.KeyMap entry in CoreState, there is nothing to deserialize with, and
                // no row changes.
                var kvs = mdb.Fetch<CoreState>("WHERE name = @0", "KVS.KeyMap");
                if (kvs.Any())
                {
                    var sm = new SerializationManager(kvs.First().value);

                    foreach (var row in mdb.Fetch<DataItems>(""))
                    {
                        var sData = sm.DeserializeSafe(row.localData);
                        var rData = sm.DeserializeSafe(row.remoteData);
                        var merged = DictionaryHelper.MergeLeft(rData, sData);

                        string exceptionDate;
                        // Only rows whose merged fields hold a non-empty recurrence exception date
                        // are written; other rows keep their current exceptionDate.
                        if (merged.TryGetValue(SpFieldNames.Calendar.RecurrenceExceptionDate, out exceptionDate) && !string.IsNullOrEmpty(exceptionDate))
                        {
                            var exceptionDateAsOriginalDate = ParseUtils.ReadAsUtc(exceptionDate);
                            // Keeps only the UTC calendar day, so a value read as 14:30 UTC
                            // becomes 00:00 UTC on the same day before it is stored as Ticks.
                            var exceptionDateAtMidnightOnDate = new DateTime(exceptionDateAsOriginalDate.Year, exceptionDateAsOriginalDate.Month, exceptionDateAsOriginalDate.Day, 0, 0, 0, DateTimeKind.Utc);

                            row.exceptionDate = exceptionDateAtMidnightOnDate.Ticks;
                            mdb.Update(DataItems.Table, DataItems.Pk, row);
                        }
                    }
                }
            }

            public static void ViewItems_ExceptionDateFixup(SchemaUpdate info, LiteOh oh)
            {
                var mdb = new Database(oh.GenericConnection);
                foreach (var row in mdb.Fetch<ViewItems>("WHERE exceptionDate <> 0"))
                {
                    // The stored long is read as UTC ticks and truncated to midnight of that day.
                    // Rows holding 0 are skipped, so 0 still means no exception date.
                    var dateTimeFromOriginDate = new DateTime(row.exceptionDate, DateTimeKind.Utc);

                    var utcDateWithMidnightTime = new DateTime(dateTimeFromOriginDate.Year, dateTimeFromOriginDate.Month, dateTimeFromOriginDate.Day, 0, 0, 0, DateTimeKind.Utc);

                    row.exceptionDate = utcDateWithMidnightTime.Ticks;

                    mdb.Update(ViewItems.Table, ViewItems.Pk, row);
                }
            }

            public static void ViewItems_AssocFixup(SchemaUpdate info, LiteOh oh)
            {
                var mdb = new Database(oh.GenericConnection);
                foreach (var row in mdb.Fetch<ViewItems>("WHERE assocKey IS NULL"))
                {
                    // Each row with no assocKey gets the 16 bytes of a fresh random GUID, so these
                    // rows get distinct keys.
                    row.assocKey = Guid.NewGuid().ToByteArray();
                    mdb.Update(ViewItems.Table, ViewItems.Pk, row);
                }
            }

            public static void DataItems_LocalUpdateFixup(SchemaUpdate info, LiteOh oh)
            {
                var mdb = new Database(oh.GenericConnection);

                foreach (var row in mdb.Fetch<DataItems>("WHERE actions <> 0"))
                {
                    // Only bit 1 is cleared and other bits are kept, e.g. actions 5 becomes 4.
                    // Rows whose bit 1 is already clear are not written, and the query already
                    // skips rows with actions 0.
                    if ((row.actions & 1) != 0)
                    {
                        row.actions &= ~1;
                        mdb.Update(DataItems.Table, DataItems.Pk, row);
                    }
                }
            }
        }

        #endregion
    }
}
