/*
 * Helper routines for an Outlook add-in that reach items and folders through both the Outlook
 * object model and the Redemption RDO layer, using the sessions of the active add-in module. Most
 * lookups start from an OutlookId carrying an entry ID, a store ID and an optional recurrence
 * date. The item, or its recurrence master, is fetched by ID; when a date is present, the master's
 * recurrence pattern is searched for an exception whose original date falls on the same local
 * calendar day. COM objects are returned inside Wrapper values from ComUtil.Transient, and
 * intermediate objects are released with ComUtil.ComRelease, so most returned objects are the
 * caller's to dispose. Folder helpers walk the folder tree by name in both directions, a table
 * scanner with early stop fills a record-key cache, and an inspector hook opens a new appointment,
 * cancels its window and hands the item to a callback.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using Outlook = Microsoft.Office.Interop.Outlook;
using Redemption;
using System.Diagnostics;

using System.Collections.Generic;
using static Obvirio.Telvivex.Util.ComUtil;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.OutlookSupport
{
    // Misc Outlook Support routines.
    // Mostly at OOM-level, but some DASL and other low-level stuff.
    // Also some RDO support routines.
    internal class OutlookFX
    {
        /// <summary>
        /// Shared logger for this class; GetItem and WithRecurrenceItems use it to report failures
        /// they swallow instead of rethrowing.
        /// </summary>
        private static ILogger Log = LogManager.Create(typeof(OutlookFX));

        /// <summary>
        /// Read from AddinModule.Active on every access, so these helpers always act on whichever
        /// add-in instance is current rather than on a cached session.
        /// </summary>
        private static Outlook.NameSpace Session { get { return AddinModule.Active.Session; } }
        /// <summary>
        /// Also read on every access; the RDO lookups and the entry-ID comparisons in IsOpen go
        /// through this session.
        /// </summary>
        private static Redemption.RDOSession RDOSession { get { return AddinModule.Active.RDOSession; } }

        /// <summary>
        /// Walks every open inspector and reports whether any of them shows the item with both this
        /// entry ID and this store ID. The store ID is required because a match needs both IDs to
        /// compare equal.
        /// </summary>
        public static bool IsOpen(OutlookId id)
        {
            if (id.StoreId == null)
                throw new ArgumentException("no store ID");

            using (var _inspectors = AddinModule.Active.Inspectors) {
                var inspectors = _inspectors.RCW;
                // Inspectors is a COM collection, so indexing is 1-based and runs up to Count
                // inclusive. Each inspector and its current item are released when the loop body
                // ends, including on the early return.
                for (int i = 1; i <= inspectors.Count; i++) {
                    using (var _inspector = ComUtil.Transient(inspectors[i])) {
                        var inspector = _inspector.RCW;
                        using (var _curItem = ComUtil.Transient(inspector.CurrentItem)) {
                            var mapiItem = _curItem.RCW;

                            var wrappedItem = OutlookItem.Borrow(mapiItem);
                            // IDs are compared through the RDO session rather than with string
                            // equality. The method returns true on the first inspector whose entry
                            // ID and store ID both match; if no inspector matches, the loop
                            // finishes and the result is false.
                            if (RDOSession.CompareEntryIDs(wrappedItem.EntryID, id.EntryId) && 
                                RDOSession.CompareEntryIDs(wrappedItem.StoreID, id.StoreId))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the item has unsaved changes. A non-COM object is asked for its Saved
        /// property by name and the result is negated. A COM object is queried by dispatch id
        /// instead, and that value is returned as it is, without negation.
        /// </summary>
        public static bool IsOutlookItemModified(object outlookItem)
        {
            var t = outlookItem.GetType();
            // An object that is not COM has no dispatch ids; its !Saved means the same.
            if (!Marshal.IsComObject(outlookItem))
                return !(bool) t.InvokeMember("Saved", BindingFlags.GetProperty, null, outlookItem, null);
            // Late-bound read by numeric dispatch id: the "[DispID=n]" member-name form makes
            // InvokeMember call the property with this id on the COM object instead of resolving
            // it by name.
            var dispId = 0xF024;
            return (bool) t.InvokeMember(
                string.Format("[DispID={0}]", dispId),
                BindingFlags.GetProperty | BindingFlags.InvokeMethod,
                null,
                outlookItem,
                null);
        }

        /// <summary>
        /// Loads the item by ID through GetItem, which returns null on any failure, so a missing
        /// item yields false rather than an exception.
        /// </summary>
        public static bool IsModified(OutlookId id)
        {
            using (var _item = ComUtil.Transient(OutlookFX.GetItem(AddinModule.Active.Session, id)))
            {
                var item = OutlookItem.Borrow(_item.RCW);
                if (item != null)
                {
                    using (var _parent = item.Parent)
                    {
                        // When the parent is an appointment, the item is an occurrence of a
                        // recurring series. Unsaved changes on that master count as a modification
                        // of the item, so they are checked before the item's own state.
                        if (_parent.RCW is Outlook.AppointmentItem && IsOutlookItemModified(_parent.RCW))
                            return true;
                    }
                    return IsOutlookItemModified(item.MAPIItem);
                }
                return false;
            }
        }

        /// <summary>
        /// The separator is fixed; SplitCategories and CombineCategories both use it, so any string
        /// produced by one is parsed back by the other.
        /// </summary>
        public static string EnsureListSeparator()
        {
            return ",";
        }
        /// <summary>
        /// A null input is treated as empty and yields no entries. Empty pieces are dropped but
        /// whitespace is kept: "a,,b" gives "a" and "b", while "a, b" gives "a" and " b".
        /// </summary>
        public static IEnumerable<string> SplitCategories(string categories)
        {
            return (categories ?? "").Split(new string[] { EnsureListSeparator() },
                        StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// A null sequence gives an empty string; otherwise the entries are joined with the
        /// separator, for example "a" and "b" become "a,b".
        /// </summary>
        public static string CombineCategories(IEnumerable<string> categories)
        {
            if (categories == null)
                return "";
            return String.Join(EnsureListSeparator(), categories.ToArray());
        }

        /// <summary>
        /// The inbox wrapper is disposed when the using block ends. The returned parent folder is a
        /// separate object that the caller must dispose.
        /// </summary>
        public static Wrapper<Outlook.Folder> GetInboxParentFolder(Outlook.NameSpace session)
        {
            // default inbox is the root IMAP Inbox folder.
            // its parent is the true root of the tree.
            using (var _sessionInbox = OutlookFX.GetDefaultInbox(session))
            {
                var sessionInbox = _sessionInbox.RCW;
                return ComUtil.Transient((Outlook.Folder)sessionInbox.Parent);
            }
        }

        /// <summary>
        /// The as-cast yields a wrapper around null if the default folder is not an Outlook.Folder.
        /// </summary>
        public static Wrapper<Outlook.Folder> GetDefaultInbox(Outlook.NameSpace session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            return ComUtil.Transient(session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox) as Outlook.Folder);
        }

        /// <summary>
        /// Same pattern as GetDefaultInbox, but for the default tasks folder; a wrapper around null
        /// results if the cast fails.
        /// </summary>
        public static Wrapper<Outlook.Folder> GetDefaultTasksFolder(Outlook.NameSpace _session)
        {
            if (_session == null)
                throw new ArgumentNullException("session");
            return ComUtil.Transient(_session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks) as Outlook.Folder);
        }
        
        /// <summary>
        /// Fetches the same folder again by its entry and store IDs. The caller gets its own
        /// reference to dispose, separate from the reference it passed in.
        /// </summary>
        public static Wrapper<Outlook.Folder> Own(Outlook.Folder folder)
        {
            return ComUtil.Transient((Outlook.Folder)
                folder.Session.GetFolderFromID(folder.EntryID, folder.StoreID));
        }

        /// <summary>
        /// Runs eachRow once per table row over exactly the given columns. The callback's second
        /// argument is a stop action; calling it ends the scan after the current row. The columns
        /// and the table passed in are released when the method exits, so the table must not be
        /// used after this call.
        /// </summary>
        public static void ScanHelper(Outlook.Table table, IEnumerable<string> columns,
            Action<Outlook.Row, Action> eachRow)
        {
            bool _stop = false;
            var stop = new Action(() => { _stop = true; });

            Outlook.Columns columnCollection = null;

            try {
                columnCollection = table.Columns;
                // Existing columns are cleared first, so each row's column indexes follow the
                // order of the columns argument, counting from 1.
                columnCollection.RemoveAll();
                foreach (var column in columns)
                    columnCollection.Add(column);

                Outlook.Row row;
                while ((row = table.GetNextRow()) != null)
                    try {
                        // Each row is released in the finally below, even when eachRow throws, so
                        // the callback must copy out any values it needs and must not keep the
                        // row.
                        eachRow(row, stop);

                        if (_stop)
                            break;
                    } finally {
                        ComUtil.ComRelease(ref row);
                    }
            } finally {
                ComUtil.ComRelease(ref columnCollection);
                ComUtil.ComRelease(ref table);
            }
        }

        /// <summary>
        /// Maps record keys to item IDs so that repeated lookups can skip table scans. The caller
        /// creates one cache and passes it to every GetIdFromRecordKey call; entries are added but
        /// never removed here.
        /// </summary>
        public class RecordKeyCache
        {
            public Dictionary<byte[], OutlookId> Mapping { get; private set; }

            public RecordKeyCache()
            {
                var comparer = new ByteArrayComparer();
                // The keys are byte arrays, so lookups rely on the supplied comparer rather than
                // on array reference equality.
                Mapping = new Dictionary<byte[], OutlookId>(comparer);
            }
        }
        /// <summary>
        /// Resolves an item's record key to its ID within one folder. A null key returns null at
        /// once. On a cache miss, the whole folder is scanned once, every row is added to the
        /// cache, and then the lookup is repeated. For example, in a folder of three items, the
        /// first miss caches all three, so later lookups of any of them need no scan. A key absent
        /// from the folder still costs a full scan on every call and returns null.
        /// </summary>
        public static OutlookId? GetIdFromRecordKey(Outlook.Folder folder, byte[] recordKey, RecordKeyCache cache)
        {
            if (recordKey == null)
                return null;

            var prEntryId = Props.PrEntryId.Dasl;
            var prRecordKey = Props.PrRecordKey.Dasl;

            OutlookId ret;
            if (cache.Mapping.TryGetValue(recordKey, out ret))
                return ret;

            using (var _table = ComUtil.Transient(folder.GetTable("", Outlook.OlTableContents.olUserItems)))
            {
                var storeId = folder.StoreID;

                ScanHelper(_table.RCW, new[] { prEntryId, prRecordKey }, (row, stop) => {
                    // Column 1 is the entry ID, because it was listed first in ScanHelper's
                    // columns; it is read as a string to build the ID.
                    var id = (string)row.BinaryToString(1);
                    var rk = (byte[])row[prRecordKey];
                    // The indexer assignment overwrites any earlier entry with the same key
                    // instead of throwing on duplicates, so rescanning the same folder is
                    // harmless.
                    cache.Mapping[rk] = new OutlookId(id, storeId);
                });
            }

            if (cache.Mapping.TryGetValue(recordKey, out ret))
                return ret;

            return null;
        }



        #region RCW

        /// <summary>
        /// Thrown when a lookup fails with one of the two not-found error codes below. The class is
        /// private and nested, so outside code can only catch it as a plain Exception.
        /// </summary>
        class ItemNotFoundException : Exception
        {
            public ItemNotFoundException(OutlookId id, Exception cause)
                : base(String.Format("Could not find item: {0}", id), cause) { }
        }

        /// <summary>
        /// HRESULT values compared against COMException.ErrorCode. The unchecked cast keeps the bit
        /// pattern as a negative int, which matches how ErrorCode reports these codes.
        /// </summary>
        private static int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);
        private static int MAPI_E_INVALID_ENTRYID = unchecked((int)0x80040107);

        /// <summary>
        /// DebuggerNonUserCode keeps the debugger from stopping inside this method under Just My
        /// Code. Of the errors coming from the ID lookup, only the two codes above become
        /// ItemNotFoundException; every other COMException is rethrown unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        private static RDOMail GetRdoMessageFromID(Redemption.RDOSession session, OutlookId id)
        {
            try
            {
                return session.GetMessageFromID(id.EntryId, id.StoreId);
            }
            catch (COMException e)
            {
                if (e.ErrorCode == MAPI_E_NOT_FOUND ||
                    e.ErrorCode == MAPI_E_INVALID_ENTRYID)
                    throw new ItemNotFoundException(id, e);
                throw;
            }
        }

        [DebuggerNonUserCode]
        static object GetOutlookItemFromID(Outlook.NameSpace session, OutlookId id)
        {
            try 
            { 
                return session.GetItemFromID(id.EntryId);
            }
            catch (COMException e) 
            {
                if (e.ErrorCode == MAPI_E_NOT_FOUND ||
                    e.ErrorCode == MAPI_E_INVALID_ENTRYID)
                    throw new ItemNotFoundException(id, e);
                throw;
            }
        }

        /// <summary>
        /// Wraps the RDO message directly. Any recurrence date in the ID is ignored, so for an
        /// occurrence this returns the master.
        /// </summary>
        public static Wrapper<RDOMail> GetRdoItem(Redemption.RDOSession session, OutlookId id)
        {
            return ComUtil.Transient(GetRdoMessageFromID(session, id));
        }

        // may throw AccessViolationException if you are accessing item
        // from wrong thread.
        public static RDOItemWrapper GetRdoItemW(Redemption.RDOSession session, OutlookId id)
        {
            // With a recurrence date, this returns the matching exception inside an
            // RDOItemWrapper; without one, it returns the message itself with the other parts left
            // null.
            if (session == null)
                throw new ArgumentNullException("session");
            if (String.IsNullOrEmpty(id.EntryId))
                throw new ArgumentException("entryId");

            RDOMail item = null;
            try
            {
                // If any later step throws, the catch below releases this message.
                item = GetRdoMessageFromID(session, id);

                if (id.RecurrenceExceptionDate == null) {
                    return new RDOItemWrapper(item, null, null);
                } else {
                    // Ownership of the master moves to GetRdoExceptionItem, which releases it on
                    // failure. Setting item to null keeps the catch here from releasing it a
                    // second time.
                    var master = item;
                    item = null;
                    return GetRdoExceptionItem(session, master, id.RecurrenceExceptionDate.Value);
                }
            }
            catch
            {
                ComUtil.ComRelease(ref item);
                throw;
            }
        }

        /// <summary>
        /// Ensures the master is released whenever no wrapper takes it. That covers both an
        /// exception and a null result, which is turned into an exception that reports the date in
        /// local time.
        /// </summary>
        private static RDOItemWrapper GetRdoExceptionItem(RDOSession session, RDOMail item, DateTime utcRecurrenceDate)
        {
            try {
                var item_ = _GetRdoExceptionItem(session, item, utcRecurrenceDate);
                if (item_ == null)
                    throw new Exception(String.Format("Could not find exception item: {0} (local)",
                                                      utcRecurrenceDate.ToLocalTime()));
                return item_;
            } catch {
                ComUtil.ComRelease(ref item);
                throw;
            }
        }
        /// <summary>
        /// Converts the UTC date to local time and looks for an exception whose original date falls
        /// on that local day. For example, in a UTC+2 zone an occurrence at 23:00 UTC counts as the
        /// next local day. An occurrence that has never been changed has no exception entry, so
        /// this returns null for it. Only appointment masters are searched; every other item type
        /// throws.
        /// </summary>
        private static RDOItemWrapper _GetRdoExceptionItem(RDOSession session, RDOMail item, DateTime utcRecurrenceDate)
        {
            var localRecurrenceDate = utcRecurrenceDate.ToLocalTime();

            RDORecurrencePattern pattern;
            var apptItem = item as RDOAppointmentItem;
            // note: RDOTaskItem.RecurrenceState appears busted (always returns rdoRecurrenceState.rdoRecursNone).
            // using IsRecurring instead.
            if (apptItem is RDOAppointmentItem &&
                ((RDOAppointmentItem)apptItem).RecurrenceState == rdoRecurrenceState.olApptMaster)
                pattern = apptItem.GetRecurrencePattern();
            else {
                var taskItem = item as RDOTaskItem;
                if (taskItem is RDOTaskItem && ((RDOTaskItem)taskItem).IsRecurring) {
                    pattern = taskItem.GetRecurrencePattern();

                    throw new Exception("Recurrence not supported: Task item, or is not Recurring");
                } else {
                    throw new Exception("Recurrence not supported: not Appointment, Task, or is not Recurring");
                }
                
            }

            using (var _exceptions = ComUtil.Transient(pattern.Exceptions))
            {
                var exceptions = _exceptions.RCW;

                for (int i = 1; i <= exceptions.Count; i++)
                {
                    RDOException r = null;
                    try
                    {
                        r = exceptions[i];
                        var day = DateTime.SpecifyKind(r.OriginalDate, DateTimeKind.Local);

                        // Only the calendar day is compared, not the time of day; both values are
                        // Local, so SameDate does not throw on a kind mismatch.
                        if (SameDate(localRecurrenceDate, day))
                        {
                            // A deleted occurrence has no item of its own, so the wrapper is given
                            // null for the item but still holds the exception record. A live one
                            // gets its item.
                            if (r.Deleted == false)
                            {
                                var eitem = r.Item;
                                return new RDOItemWrapper(item, eitem, r);
                            }
                            else
                            {
                                return new RDOItemWrapper(item, null, r);
                            }
                        }

                        // Exception records that do not match are released here. The matching one
                        // is not released, because the returned wrapper now holds it.
                        ComUtil.ComRelease(ref r);
                    }
                    catch
                    {
                        ComUtil.ComRelease(ref r);
                        throw;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the occurrence on the ID's recurrence date for a recurring appointment, marked
        /// as an exception, whether or not an exception entry for that day already exists. The
        /// parent must be a recurring RDO appointment; anything else throws.
        /// </summary>
        public static RDOItemWrapper CreateRdoException(RDOSession session, OutlookId id)
        {
            if (id.RecurrenceExceptionDate == null)
                throw new ArgumentException("no recurrence date", "id");

            RDOMail parent = null;
            RDOMail exception = null;

            try {
                parent = GetRdoMessageFromID(session, id);

                RDOAppointmentItem apptItem = parent as RDOAppointmentItem;
                if (apptItem == null || apptItem.IsRecurring == false)
                    throw new Exception("parent missing or not a recurrence parent");

                using (var _pattern = ComUtil.Transient(apptItem.GetRecurrencePattern()))
                {
                    var pattern = _pattern.RCW;

                    var exceptionTime = id.RecurrenceExceptionDate.Value.ToLocalTime();
                    // GetOccurence takes the occurrence's local start time, so the UTC date is
                    // converted first. Its result is kept even when a matching exception entry
                    // turns up below.
                    exception = pattern.GetOccurence(exceptionTime);

                    using (var _exceptions = ComUtil.Transient(pattern.Exceptions))
                    {
                        var exceptions = _exceptions.RCW;

                        for (int i = 1; i <= exceptions.Count; i++)
                        {
                            RDOException r = null;
                            try
                            {
                                r = exceptions[i];
                                var day = DateTime.SpecifyKind(r.OriginalDate, DateTimeKind.Local);

                                // Every branch below marks the wrapper as an exception. A live
                                // entry is returned with the occurrence, a deleted entry with no
                                // item, and if no entry matches, the occurrence is returned
                                // without a record.
                                if (SameDate(exceptionTime, day))
                                {
                                    if (r.Deleted == false) {
                                        // XXX OK so it exists and already occurence already...
                                        // wonky. Re creating.
                                        return new RDOItemWrapper(
                                            parent, exception, r,
                                            isException: true);
                                    }
                                    else
                                    {
                                        return new RDOItemWrapper(
                                            parent, null, r,
                                            isException: true);
                                    }
                                }

                                ComUtil.ComRelease(ref r);
                            }
                            catch
                            {
                                ComUtil.ComRelease(ref r);
                                throw;
                            }
                        }
                    }

                    // Reached when no exception entry falls on that day; a null occurrence means
                    // the series has nothing on that date, so the method throws.
                    if (exception != null)
                        return new RDOItemWrapper(
                            parent, exception, null,
                            isException: true);
                    else
                        throw new Exception("could not find exception item or entry");
                }
            } catch {
                // On any failure both the parent and the occurrence are released. On success they
                // belong to the returned wrapper.
                ComUtil.ComRelease(ref parent);
                ComUtil.ComRelease(ref exception);
                throw;
            }
        }

        /// <summary>
        /// Calls action once for each requested date with that date's occurrence of the series. The
        /// master must be recurring and already saved, meaning it has a non-empty entry ID.
        /// </summary>
        public static void WithRecurrenceItems(Redemption.RDOAppointmentItem appt,
            IEnumerable<DateTime> lExceptionDates, Action<Redemption.RDOAppointmentItem, DateTime> action)
        {
            if (appt == null)
                throw new ArgumentNullException("appt");
            if (appt.IsRecurring == false || String.IsNullOrEmpty(appt.EntryID))
                throw new ArgumentException("not a recurrence master");

            using (var _pattern = ComUtil.Transient(appt.GetRecurrencePattern()))
            {
                var pattern = _pattern.RCW;

                // A failure on one date is logged and the loop moves on to the next date, so the
                // action may run for fewer dates than were given.
                foreach (var time in lExceptionDates) {
                    try
                    {
                        // GetOccurence expects the occurrence's local start time, not a UTC value:
                        // the local date given plus the series' local start time.
                        using (var _item = ComUtil.Transient(pattern.GetOccurence(time.Date + appt.Start.TimeOfDay)))
                        {
                            // The occurrence is released when its using block ends, so the action
                            // must not keep the item after it returns.
                            var item = (Redemption.RDOAppointmentItem)_item.RCW;
                            action(item, time);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Critical("Failed to get occurence: date={0}",
                                          e, time);
                    }
                }
            }
        }

        // XXX Outlook's Exceptions is inherently sketchy. we don't use it anywhere.
        [Obsolete("This should be avoided. The Exception collection in the OOM seems problematic.")]
        public static void ForeachExceptionItem(Outlook.AppointmentItem appt,
            Action<object, Outlook.Exception, Action> action)
        {
            // Calls action for each exception of the series. The item is null when the occurrence
            // was deleted. The third argument stops the loop after the current exception.
            if (appt == null)
                throw new ArgumentNullException("appt");
            if (appt.IsRecurring == false || String.IsNullOrEmpty(appt.EntryID))
                throw new ArgumentException("not a recurrence master");

            bool _stop = false;
            var stop = new Action(() => { _stop = true; });

            using (var _pattern = ComUtil.Transient(appt.GetRecurrencePattern()))
            using (var _exceptions = ComUtil.Transient(_pattern.RCW.Exceptions))
            {
                var exceptions = _exceptions.RCW;

                // The exceptions collection is 1-based. Each exception record is released after
                // its action runs, so the action must not keep it.
                for (int i = 1; i <= exceptions.Count; i++)
                    using (var _e = ComUtil.Transient(exceptions[i]))
                    {
                        var r = _e.RCW;

                        var item = (r.Deleted == false) ?
                            r.AppointmentItem :
                            null;
                        action(item, r, stop);

                        if (_stop)
                            break;
                    }
            }
        }

        /// <summary>
        /// RDO version of the loop above. The item is null for a deleted occurrence, and also when
        /// the exception's item is not an RDO appointment, because of the as-cast.
        /// </summary>
        public static void ForeachExceptionItem(Redemption.RDOAppointmentItem appt,
            Action<Redemption.RDOAppointmentItem, Redemption.RDOException, Action> action)
        {
            if (appt == null)
                throw new ArgumentNullException("appt");
            if (appt.IsRecurring == false || String.IsNullOrEmpty(appt.EntryID))
                throw new ArgumentException("not a recurrence master");

            bool _stop = false;
            var stop = new Action(() => { _stop = true; });

            using (var _pattern = ComUtil.Transient(appt.GetRecurrencePattern()))
            using (var _exceptions = ComUtil.Transient(_pattern.RCW.Exceptions))
            {
                var exceptions = _exceptions.RCW;

                // Same 1-based walk and per-record release as the OOM version; calling stop ends
                // the loop after the current exception.
                for (int i = 1; i <= exceptions.Count; i++)
                    using (var _e = ComUtil.Transient(exceptions[i]))
                    {
                        var r = _e.RCW;

                        var item = (r.Deleted == false) ?
                            r.Item as Redemption.RDOAppointmentItem:
                            null;
                        action(item, r, stop);

                        if (_stop)
                            break;
                    }
            }
        }

        /// <summary>
        /// Finds the original date of the exception that a given occurrence belongs to. It returns
        /// null for a non-recurring item, and also for an item whose parent is not an appointment,
        /// as with a master stored directly in a folder.
        /// </summary>
        public static DateTime? GetRecurrenceExceptionDate(Outlook.AppointmentItem appt)
        {
            if (appt == null || appt.IsRecurring == false)
                return null;

            string parentId = null;
            using (var _parent = ComUtil.Transient(appt.Parent))
            {
                var parent = _parent.RCW as Outlook.AppointmentItem;
                if (parent != null)
                {
                    parentId = parent.EntryID;
                    // An occurrence of an unsaved master has no entry ID to look that master up
                    // by, so this throws instead of guessing.
                    if (String.IsNullOrEmpty(parentId))
                        throw new Exception("Parent item is not materialized yet");
                }
            }
            if (parentId == null)
                return null;

            // The master is fetched through RDO using only its entry ID; the store ID is passed as
            // null.
            using (var _parentRDO = OutlookFX.GetRdoItem(RDOSession, new OutlookId(parentId, null)))
            {
                var parentRDO = _parentRDO.RCW as RDOAppointmentItem;
                if (parentRDO != null)
                {
                    using (var _pattern = ComUtil.Transient(parentRDO.GetRecurrencePattern()))
                    using (var _exceptions = ComUtil.Transient(_pattern.RCW.Exceptions))
                    {
                        var exceptions = _exceptions.RCW;

                        for (int i = 1; i <= exceptions.Count; i++)
                            using (var _e = ComUtil.Transient(exceptions[i]))
                            {
                                var e = _e.RCW;

                                if (e.Deleted == false)
                                {
                                    using (var _item = ComUtil.Transient(e.Item))
                                    {
                                        var item = _item.RCW as RDOAppointmentItem;

                                        // A match requires the start times to be exactly equal.
                                        // Only live exceptions are checked, so a moved occurrence
                                        // is found by its new start and its original date is
                                        // returned.
                                        if (item.Start == appt.Start)
                                        {
                                            var day = e.OriginalDate;
                                            return DateTime.SpecifyKind(day, DateTimeKind.Local);
                                        }
                                    }
                                }
                            }
                    }
                }
                else
                {
                    throw new Exception("Parent was not Appointment Item");
                }
            }

            // Reached when no live exception starts at the item's start time, which also covers an
            // unchanged occurrence that has no exception entry.
            throw new RecurrenceItemNotFoundException();
        }

        /// <summary>
        /// Public so that callers of GetRecurrenceExceptionDate can catch the no-match case on its
        /// own.
        /// </summary>
        public class RecurrenceItemNotFoundException : Exception
        {
            public RecurrenceItemNotFoundException() : base("Recurrence item not found") { }
        }


        #region Outlook-access (note: tends to fail when item is recurring)

        // find item referred to by id. 
        // if item is inside recurrence and recurrenceDate is not provided, 
        // get the recurrence master. otherwise get the exception item.
        public static object GetItem(Outlook.NameSpace session, OutlookId id)
        {
            // Any failure, including a bad argument or a missing item, is logged and turned into
            // null, so callers must check for null instead of catching.
            try { 
                return _GetItem(session, id);
            } catch (Exception e) {
                Log.Warning("Failed to find item: {0}",
                            e, id.EntryId);
                return null;
            }
        }

        /// <summary>
        /// Throwing version of GetItem. With a recurrence date it returns the exception item, or
        /// null when that occurrence was deleted or has no exception entry; otherwise it returns
        /// the item itself.
        /// </summary>
        public static object _GetItem(Outlook.NameSpace session, OutlookId id)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (String.IsNullOrEmpty(id.EntryId))
                throw new ArgumentException("entryId");

            object item = null;
            try
            {
                item = OutlookFX.GetOutlookItemFromID(session, id);

                if (id.RecurrenceExceptionDate == null)
                {
                    return item;
                }
                else
                {
                    try {
                        // The exception item is a separate object, so the master is released here
                        // once the lookup finishes, whether it succeeds or fails.
                        return _GetExceptionItem(session, item, id.RecurrenceExceptionDate.Value);
                    } finally {
                        ComUtil.ComRelease(ref item);
                    }
                }
            }
            catch
            {
                ComUtil.ComRelease(ref item);
                throw;
            }
        }

        /// <summary>
        /// OOM version of _GetRdoExceptionItem. It moves the date to local time and matches
        /// exceptions by calendar day. A deleted match returns null, the same as no match. Only
        /// appointment masters are searched; any other item type throws.
        /// </summary>
        static object _GetExceptionItem(Outlook.NameSpace session, object item,
                                        DateTime recurrenceDate)
        {
            recurrenceDate = recurrenceDate.ToLocalTime();

            Outlook.RecurrencePattern pattern;
            var apptItem = item as Outlook.AppointmentItem;
            if (apptItem is Outlook.AppointmentItem &&
                ((Outlook.AppointmentItem)apptItem).RecurrenceState == Outlook.OlRecurrenceState.olApptMaster)
                pattern = apptItem.GetRecurrencePattern();
            else {
                var taskItem = item as Outlook.TaskItem;
                if (taskItem is Outlook.TaskItem && ((Outlook.TaskItem)taskItem).IsRecurring)
                {
                    pattern = taskItem.GetRecurrencePattern();

                    throw new Exception("Recurrence not supported: Task item, or is not Recurring");
                }
                else
                {
                    throw new Exception("Recurrence not supported: not Appointment, Task, or is not Recurring");
                }
                
            }

            using (var _exceptions = ComUtil.Transient(pattern.Exceptions))
            {
                var exceptions = _exceptions.RCW;

                for (int i = 1; i <= exceptions.Count; i++)
                {
                    using (var _e = ComUtil.Transient(exceptions[i]))
                    {
                        var e = _e.RCW;
                        var day = DateTime.SpecifyKind(e.OriginalDate, DateTimeKind.Local);

                        // The exception's original date is marked Local so that its Kind matches
                        // the converted recurrenceDate; SameDate throws on mismatched kinds.
                        if (SameDate(recurrenceDate, day))
                        {
                            if (e.Deleted == false)
                            {
                                var eitem = e.AppointmentItem;
                                return eitem;
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
                }
            }

            return null;
        }

        // both dates need to have the same Kind.
        public static bool SameDate(DateTime date1, DateTime date2)
        {
            // Only year, month and day are compared. 10:00 and 23:59 on the same day match. The
            // same instant held once as Utc and once as Local throws instead of comparing.
            if (date1.Kind != date2.Kind)
                throw new ArgumentException("date-kind mismatch");
            return
                date1.Year == date2.Year &&
                date1.Month == date2.Month &&
                date1.Day == date2.Day;
        }

        /// <summary>
        /// Two nulls are equal: boxing a null Nullable yields null, so ReferenceEquals is true. One
        /// null and one value give false. Two values are compared by day, with the same Kind rule
        /// as the other overload.
        /// </summary>
        public static bool SameDate(DateTime? date1, DateTime? date2)
        {
            if (ReferenceEquals(date1, date2))
                return true;
            return date1.HasValue && date2.HasValue && SameDate(date1.Value, date2.Value);
        }

        /// <summary>
        /// Any failure, including a failed cast to Folder, gives a wrapper around null rather than
        /// an exception, so callers must check its RCW for null.
        /// </summary>
        public static Wrapper<Outlook.Folder> GetFolder(Outlook.NameSpace session, string folderId, string storeId)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (String.IsNullOrEmpty(folderId))
                throw new ArgumentException("folderId");

            object _folder = null;
            try 
            {
                _folder = session.GetFolderFromID(folderId, storeId);
                return ComUtil.Transient((Outlook.Folder)_folder);
            } 
            catch 
            {
                // Releases whatever was obtained before the failure; if nothing was obtained,
                // _folder is still null.
                ComUtil.ComRelease(ref _folder);
                return ComUtil.Transient<Outlook.Folder>(null);
            }
        }
        public static Wrapper<Outlook.Folder> GetFolder(Outlook.NameSpace session, OutlookId id)
        {
            return GetFolder(session, id.EntryId, id.StoreId);
        }

        /// <summary>
        /// The attribute keeps the debugger from stopping inside this call under Just My Code.
        /// Errors from the accessor still reach the caller unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public static object GetProperty(Outlook.PropertyAccessor accessor, string dasl)
        {
            return accessor.GetProperty(dasl);
        }

        /// <summary>
        /// Passes the folder's storage item with the given subject to func and returns func's
        /// result. An item that has never been saved has an empty entry ID, so when create is set
        /// it is saved before func sees it. Without create, func may receive an unsaved item.
        /// </summary>
        public static T WithStorage<T>(Outlook.Folder folder, string storageName, bool create,
            Func<Outlook.StorageItem, T> func)
        {

            using (var _storage = ComUtil.Transient(folder.GetStorage(storageName, Outlook.OlStorageIdentifierType.olIdentifyBySubject)))
            {
                var storage = _storage.RCW;
                if (create && String.IsNullOrEmpty(storage.EntryID))
                    storage.Save();
                return func(storage);
            }
        }

        #endregion


        #region object transportion / synchronization

        [Obsolete("Do not use. Handle RCW management better.")]
        public static T SyncItem<T>(T item)
        {
            if (item != null)
            {
                var mapi = ReflectUtil.GetProperty(item, "MAPIOBJECT");
                ComUtil.ComRelease(ref mapi);
            }
            return item;
        }
        
        // don't dispose!
        public static object GetMAPIObject(object item)
        {
            // Returns the raw MAPIOBJECT value; per the note above, the caller must not dispose
            // it.
            return ReflectUtil.GetProperty(item, "MAPIOBJECT");
        }

        // XXX appt and task may take different code paths
        public static Outlook.Folder GetParentFolder(Outlook.AppointmentItem item)
        {
            // For an occurrence, Parent is the master appointment; for anything else it is the
            // containing folder.
            var _parent = item.Parent;

            if (item.IsRecurring && _parent is Outlook.AppointmentItem)
            {
                // exception item's parent is whatever the parent is.
                try
                {
                    // Recurses up to the master and returns the master's parent folder. The
                    // intermediate master is released afterwards, but the returned folder is not.
                    return GetParentFolder(_parent as Outlook.AppointmentItem);
                }
                finally
                {
                    ComUtil.ComRelease(ref _parent);
                }
            }
            else
            {
                // Yields null when the parent is neither an appointment nor a folder.
                return _parent as Outlook.Folder;
            }
        }

        /// <summary>
        /// Returns the folder that the item itself reports as its parent; a null item throws.
        /// </summary>
        public static Wrapper<Outlook.Folder> GetRealFolder(IOutlookItem item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            var eid = item.EntryID;
            return item.ParentFolder;
        }
        #endregion


        #region folder operations

        /// <summary>
        /// An empty path returns the current folder itself, wrapped. Otherwise the search goes down
        /// into its subfolders and the current folder is released, so the caller gives up the
        /// folder it passed in.
        /// </summary>
        public static Wrapper<Outlook.MAPIFolder> GetFolderFromPath(Outlook.MAPIFolder _currentFolder,
                                                                           IEnumerable<string> path)
        {
            if (path.Count() == 0) {
                return ComUtil.Transient(_currentFolder);
            }
            try {
                return GetFolderFromPath(_currentFolder.Folders, path);
            } finally {
                ComUtil.ComRelease(ref _currentFolder);
            }
        }

        // remember to free the returned folder!
        public static Wrapper<Outlook.MAPIFolder> GetFolderFromPath(Outlook.Folders _folders, IEnumerable<string> path)
        {
            try
            {
                // Takes the first path component and compares child names with exact,
                // case-sensitive string equality; the first child that matches is followed.
                var f = path.First();
                for (var i = 1; i <= _folders.Count; i++)
                {
                    var folder = _folders[i];
                    if (folder.Name == f)
                        return GetFolderFromPath(folder, path.Skip(1));

                    // Children that do not match are released straight away. The Folders
                    // collection is released in the finally block whether or not a match was
                    // found.
                    ComUtil.ComRelease(ref folder);
                }
            }
            finally
            {
                ComUtil.ComRelease(ref _folders);
            }

            // A wrapper around null means no child at this level had the wanted name.
            return ComUtil.Transient<Outlook.MAPIFolder>(null);
        }

        /// <summary>
        /// Splits the path on backslashes and starts from the session's top-level folders. For
        /// example, "Mailbox\Inbox\Sub" becomes "Mailbox", "Inbox" and "Sub", and these are matched
        /// level by level.
        /// </summary>
        public static Wrapper<Outlook.MAPIFolder> GetFolderFromPath(Outlook.NameSpace session, string path)
        {
            // eh. good enough
            var components = path.Split('\\');

            return GetFolderFromPath(session.Folders, components);
        }

        public static IEnumerable<string> GetFolderPathComponents(Outlook.Folder folder)
        {
            // Recursion stops at a null folder, which also covers a parent that is not a Folder,
            // or at a folder with an empty name. Either case contributes no components.
            if (folder == null || String.IsNullOrEmpty(((Outlook.MAPIFolder)folder).Name))
                return new List<string>();

            object parent = folder.Parent; 
            try {
                // Parent names come first. An inbox whose parent is the store root "Mailbox"
                // yields "Mailbox" then "Inbox". The name is read before the parent is released,
                // so the returned sequence holds only strings.
                return GetFolderPathComponents(parent as Outlook.Folder).Concat(new[] { ((Outlook.MAPIFolder)folder).Name });
            } finally {
                ComUtil.ComRelease(ref parent);
            }
        }

        /// <summary>
        /// Joins the components with the given separator. A folder with no components gives an
        /// empty string.
        /// </summary>
        public static string GetFolderPath(Outlook.Folder folder, string separator)
        {
            return String.Join(separator, GetFolderPathComponents(folder).ToArray());
        }
        public static string GetFolderPath(Outlook.Folder folder)
        {
            // The backslash form matches what GetFolderFromPath(session, path) splits on, so a
            // path built here can be looked up again there.
            return GetFolderPath(folder, "\\");
        }
        
        #endregion


        #region AddinModule inspector-new hook

        // decided to make this callback style to encourage the user
        // to de-allocate the item.
        // call lifetime is:
        // result = NewItemCallback();
        // try {
        //   /* one chance to use it */
        //   result.Something */
        // } finally {
        //   item.Close();  // (implicit by releasing)
        //   ComRelease(result);
        // }
        public static void NewItemCallback(
            Outlook.Explorer explorer,
            Action<Outlook.AppointmentItem> result)
        {
            // Declared as null first so that the lambda below can refer to its own delegate; the
            // handler that swaps in this one removes it again after Display.
            Outlook.InspectorsEvents_NewInspectorEventHandler newInspector =
                null;
            // Runs for the inspector that opens while item.Display is in progress below. It hooks
            // the Open event of that inspector's item, and the event then hands the item to
            // result.
            newInspector = new Outlook.InspectorsEvents_NewInspectorEventHandler((_inspector) =>
            {
                Outlook.ItemEvents_OpenEventHandler open = null;

                try
                {
                    using (var inspector = ComUtil.Transient(_inspector))
                        using (var item_ = ComUtil.Transient(inspector.RCW.CurrentItem))
                        {
                            var item = item_.RCW;

                            // IFS. This seems disconnected from the lifetime of the inspector...
                            // can probably just dispose sanely?
                            open = new Outlook.ItemEvents_OpenEventHandler((ref bool cancel) =>
                            {
                                ((Outlook.ItemEvents_Event)item).Open -= open;

                                // aborts this inspector from appearing as per
                                // http://msdn.microsoft.com/en-us/library/bb629008(office.14).aspx
                                cancel = true;

                                try
                                {
                                    // An exception from the caller's callback is logged and
                                    // swallowed so that it does not reach the Open event.
                                    result(item as Outlook.AppointmentItem);
                                }
                                catch (Exception e)
                                {
                                    Log.Critical("CreateTransientAppointment: exception in callback",
                                        e);
                                }
                            });
                            ((Outlook.ItemEvents_Event)item).Open += open;
                        }
                }
                finally
                {
                    // i think it's okay to release during event handler
                    // because of the way COM does object lifetime. (everything is refcounted
                    // and being released during a COM call doesn't violate memory safety).
                    // actually, in some odd way, we depend on the clr's conservativeness
                    // where it won't collect things that are itself executing (& in this
                    // case, the CLR doesn't know that the event handler placing a reference
                    // to this NewInspector callback not collect it).

                    ComUtil.ComRelease(ref _inspector);
                }
            });

            // The AppointmentItem inspector apparently needs to	
            // materialize first in the Explorer view.
            Outlook.InspectorsEvents_NewInspectorEventHandler newInspectorHandler = null;
            // The first handler to run. It ignores inspectors whose current item is not an
            // appointment. On the first appointment it unhooks itself, hooks newInspector for just
            // the span of item.Display, and then unhooks newInspector again.
            newInspectorHandler =
                delegate(Outlook.Inspector ins)
                {
                    // if the new inspector is an AppointmentItem, call the callback. otherwise, ignore it.
                    using (var inspector = ComUtil.Transient(ins)) {
                        var r = inspector.RCW;
                        var item = r.CurrentItem as Outlook.AppointmentItem;
                        if (item != null) {
                            ((Outlook.InspectorsEvents_Event)explorer.Application.Inspectors).NewInspector -=
                                newInspectorHandler;
                            ((Outlook.InspectorsEvents_Event)explorer.Application.Inspectors).NewInspector +=
                                newInspector;

                            try {
                                // Display opens a new inspector for this item, which fires
                                // NewInspector and so reaches the hook registered just above.
                                item.Display(Modal: false);

                                // Outlook only sends the NewInspector event once, but Outlook's Close()
                                // call doesn't wait for the inspector to die. Hence these incomplete
                                // inspectors can accumulate. I've tried Application.DoEvents, but the Inspector
                                // doesn't seem to like it.
                            } catch {
                                // leak!
                            } finally {
                                // should be safe. RCW dieing shouldn't dick with what's going on in the window.
                                // theoretically.
                                ((Outlook.InspectorsEvents_Event)explorer.Application.Inspectors).NewInspector -=
                                    newInspector;
                            }
                        }
                    }
                };

            ((Outlook.InspectorsEvents_Event)explorer.Application.Inspectors).NewInspector += newInspectorHandler;
            // On return only the first handler is registered; the callback runs later from Outlook
            // events, once an appointment inspector opens.
            return;
        }

        #endregion

        #endregion
    }
}
