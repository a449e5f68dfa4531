// Stand-in for the Outlook object model's items (Microsoft.Office.Interop.Outlook, not available here): views over
// the stand-in store's items. Only the members the add-in and the stand-in host use.
using System;
using System.Collections;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Only these item kinds exist in this stub. Outlook's enumeration also has journal, note and
    /// distribution list items.
    /// </summary>
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olPostItem = 6 }
    public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
    /// <summary>
    /// Only by-value attachments exist in this stub. Outlook also defines by-reference,
    /// embedded-item and OLE attachment types.
    /// </summary>
    public enum OlAttachmentType { olByValue = 1 }
    /// <summary>
    /// This stub has no prompt-for-save mode, unlike Outlook's enumeration, so Close treats every
    /// mode other than save as a discard.
    /// </summary>
    public enum OlInspectorClose { olSave = 0, olDiscard = 1 }

    public delegate void ItemEvents_10_WriteEventHandler(ref bool Cancel);
    public delegate void ItemEvents_OpenEventHandler(ref bool Cancel);
    public interface ItemEvents_10_Event { event ItemEvents_10_WriteEventHandler Write; }
    public interface ItemEvents_Event { event ItemEvents_OpenEventHandler Open; }
    public interface _AppointmentItem { void Close(OlInspectorClose SaveMode); }
    public interface _TaskItem { void Close(OlInspectorClose SaveMode); }
    public interface _ContactItem { void Close(OlInspectorClose SaveMode); }

    public class PropertyAccessor
    {
        readonly Func<string, object> get;
        readonly Action<string, object> set;
        internal PropertyAccessor(Func<string, object> get, Action<string, object> set) { this.get = get; this.set = set; }

        public object GetProperty(string SchemaName) => get(SchemaName) ?? throw Db.NotFound("Property " + SchemaName);
        /// <summary>
        /// Any schema name is stored here, including read-only ones such as the entry ID, which
        /// GetProperty then still answers from the record's own ID. Outlook refuses to set
        /// read-only properties.
        /// </summary>
        public void SetProperty(string SchemaName, object Value) => set(SchemaName, Value);
        public void DeleteProperty(string SchemaName) { GetProperty(SchemaName); set(SchemaName, null); }
        public string BinaryToString(object Value) => Db.Hex((byte[])Value);
    }

    // Members common to every item kind.
    public abstract class ItemBase : ItemEvents_10_Event, ItemEvents_Event
    {
        internal readonly Db Db;
        internal readonly Rec R;
        internal ItemBase(Db db, Rec r) { Db = db; R = r; }

        public string Subject { get => R.S(Rec.SubjectTag); set => R[Rec.SubjectTag] = value; }
        public string Body { get => R.Body; set => R.Body = value; }
        public string Categories { get => R.S("Categories"); set => R["Categories"] = value; }
        public object Parent => R.Master != null ? Db.View(R.Master) : (object)Db.FolderObj(R.FolderId);
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(R.GetProp, R.SetProp);
        public string EntryID => R.Id;
        public DateTime LastModificationTime => R.Modified.ToLocalTime();
        public DateTime CreationTime => R.Created.ToLocalTime();
        public bool Saved => !R.Dirty;

        public event ItemEvents_10_WriteEventHandler Write;
        public event ItemEvents_OpenEventHandler Open;

        public void Save()
        {
            bool cancel = false;
            Write?.Invoke(ref cancel);
            if (!cancel) Db.Save(R);
        }

        public object Copy() => Db.View(Db.Copy(R));
        /// <summary>
        /// Removes the item from the store outright, except for occurrences. Outlook moves a
        /// deleted item to the Deleted Items folder, which this store never creates.
        /// </summary>
        public void Delete() => Db.Delete(R);

        // Opens the item in an inspector (the host shows it on Inspectors.NewInspector).
        public void Display(object Modal = null)
        {
            var open = Db.App.Inspectors.Cast<Inspector>().FirstOrDefault(i => i.CurrentItem == this);
            if (open != null) { Db.App.Inspectors.Active = open; return; }
            bool cancel = false;
            Open?.Invoke(ref cancel);
            if (!cancel) Db.App.Inspectors.Add(new Inspector(this));
        }

        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave) Save(); else Db.Discard(R);
            foreach (var i in Db.App.Inspectors.Cast<Inspector>().Where(i => i.CurrentItem == this).ToList()) Db.App.Inspectors.Remove(i);
        }
    }

    public class AppointmentItem : ItemBase, _AppointmentItem
    {
        internal AppointmentItem(Db db, Rec r) : base(db, r) { }
        public DateTime Start { get => R.Start; set => R.Start = value; }
        public DateTime End { get => R.End; set => R.End = value; }
        public string Location { get => R.S("Location"); set => R["Location"] = value; }
        public bool AllDayEvent { get => R.V("AllDayEvent", false); set => R["AllDayEvent"] = value; }
        public bool IsRecurring => R.IsRecurring;
        public OlRecurrenceState RecurrenceState => R.State;
        public RecurrencePattern GetRecurrencePattern() => new RecurrencePattern(Db, R.Master ?? R);
    }

    public class TaskItem : ItemBase, _TaskItem
    {
        internal TaskItem(Db db, Rec r) : base(db, r) { }
        public DateTime StartDate { get => R.V("StartDate", Rec.None); set => R["StartDate"] = value; }
        public DateTime DueDate { get => R.V("DueDate", Rec.None); set => R["DueDate"] = value; }
        public OlTaskStatus Status { get => (OlTaskStatus)R.V("Status", 0); set => R["Status"] = (int)value; }
        public bool IsRecurring => R.IsRecurring;
        public RecurrencePattern GetRecurrencePattern() => new RecurrencePattern(Db, R.Master ?? R);
    }

    public class ContactItem : ItemBase, _ContactItem
    {
        internal ContactItem(Db db, Rec r) : base(db, r) { }
        public string Title { get => R.S("Title"); set => R["Title"] = value; }
        public string FirstName { get => R.S("FirstName"); set => R["FirstName"] = value; }
        public string MiddleName { get => R.S("MiddleName"); set => R["MiddleName"] = value; }
        public string LastName { get => R.S("LastName"); set => R["LastName"] = value; }
        public string Suffix { get => R.S("Suffix"); set => R["Suffix"] = value; }
        public string Email1Address { get => R.S("Email1Address"); set => R["Email1Address"] = value; }
        public string CompanyName { get => R.S("CompanyName"); set => R["CompanyName"] = value; }
        public string FullName { get => Contact.FullName(R); set => Contact.Split(R, value); }
    }

    static class Contact
    {
        static readonly string[] Titles = { "mr", "mrs", "ms", "miss", "dr", "prof", "sir" };
        static readonly string[] Suffixes = { "jr", "sr", "ii", "iii", "iv", "phd", "md", "esq" };

        public static string FullName(Rec r) => string.Join(" ", new[] { "Title", "FirstName", "MiddleName", "LastName", "Suffix" }.Select(r.S).Where(s => s != ""));

        // Splits "Title First Middle Last Suffix" or "Last, First Middle" into the name parts, as Outlook does.
        public static void Split(Rec r, string full)
        {
            var parts = (full ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string Take(int i) { var s = parts[i]; parts.RemoveAt(i); return s; }
            bool Is(string[] set, int i) => parts.Count > 1 && set.Contains(parts[i].TrimEnd('.', ',').ToLowerInvariant());
            r["Title"] = Is(Titles, 0) ? Take(0) : "";
            r["Suffix"] = Is(Suffixes, parts.Count - 1) ? Take(parts.Count - 1) : "";
            string last = "";
            int comma = parts.FindIndex(p => p.EndsWith(","));
            if (comma >= 0) { last = string.Join(" ", parts.Take(comma + 1)).TrimEnd(','); parts.RemoveRange(0, comma + 1); }
            else if (parts.Count > 1) last = Take(parts.Count - 1);
            r["LastName"] = last;
            r["FirstName"] = parts.Count > 0 ? Take(0) : "";
            r["MiddleName"] = string.Join(" ", parts);
        }
    }

    public class MailItem : ItemBase
    {
        internal MailItem(Db db, Rec r) : base(db, r) { }
        public string HTMLBody { get => R.S("HTMLBody"); set => R["HTMLBody"] = value; }
        public DateTime TaskStartDate { get => R.V("StartDate", Rec.None); set => R["StartDate"] = value; }
    }

    public class PostItem : ItemBase
    {
        internal PostItem(Db db, Rec r) : base(db, r) { }
    }

    public class StorageItem : ItemBase
    {
        internal StorageItem(Db db, Rec r) : base(db, r) { }
    }

    public class RecurrencePattern
    {
        readonly Db db;
        readonly Rec master;
        internal RecurrencePattern(Db db, Rec master) { this.db = db; this.master = master; master.Pattern(); }
        public Exceptions Exceptions => new Exceptions(db, master);
        public AppointmentItem GetOccurrence(DateTime StartDate) => (AppointmentItem)db.View(master.Occurrence(StartDate));
    }

    public class Exceptions
    {
        readonly Db db;
        readonly Rec master;
        internal Exceptions(Db db, Rec master) { this.db = db; this.master = master; }
        public int Count => master.Pat.Excs.Count;
        public Exception this[int Index] => new Exception(db, master.Pat.Excs[Index - 1]);
    }

    // One exception of a recurrence (Outlook names this type Exception).
    public class Exception
    {
        readonly Db db;
        readonly Exc e;
        internal Exception(Db db, Exc e) { this.db = db; this.e = e; }
        public DateTime OriginalDate => e.Orig;
        public bool Deleted => e.Deleted;
        public AppointmentItem AppointmentItem => (AppointmentItem)db.View(e.Item);
    }
}
