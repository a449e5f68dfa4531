// Stand-in for Redemption's RDO library (not available here): RDO objects over the same stand-in store that the
// Outlook object model shows. An RDOSession attaches to it with rdo.MAPIOBJECT = nameSpace.MAPIOBJECT.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public enum rdoTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
    public enum rdoRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
    public enum rdoRecurrenceType { rdoRecursDaily = 0, rdoRecursWeekly = 1, rdoRecursMonthly = 2, rdoRecursMonthNth = 3, rdoRecursYearly = 5, rdoRecursYearNth = 6 }
    public enum rdoRecurrenceEndKind { rdoEndAfterNoDate = 0, rdoEndAfterOccurrences = 1, rdoEndAfterDate = 2 }
    [Flags] public enum rdoDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }

    public class RDOSession
    {
        internal Db Db;

        // Attach to Outlook's session: rdo.MAPIOBJECT = nameSpace.MAPIOBJECT.
        public object MAPIOBJECT { get => Db; set => Db = (Db)value; }
        /// <summary>
        /// A fixed "16.0", where Redemption reports the version of the Outlook that is installed.
        /// </summary>
        public string OutlookVersion => "16.0";
        /// <summary>
        /// Always 0 in this stub, where Redemption reports the actual connection mode of the
        /// Exchange store.
        /// </summary>
        public int ExchangeConnectionMode => 0;
        public RDOAddressEntry CurrentUser => new RDOAddressEntry(Db.D.User);

        /// <summary>
        /// EntryIDStore and Flags are ignored here. When the lookup finds no record this returns
        /// null, where Redemption raises an error for an entry ID it cannot open.
        /// </summary>
        public RDOMail GetMessageFromID(string EntryIDMessage, object EntryIDStore = null, object Flags = null) => RDOMail.Wrap(this, Db.Find(EntryIDMessage));
        public RDOFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null, object Flags = null) => new RDOFolder(this, Db.Folder(EntryIDFolder));

        /// <summary>
        /// Compares the strings only, ignoring case, and gives false for a null or empty first ID.
        /// Two different entry IDs of the same object therefore compare unequal here, unlike
        /// Redemption, which lets the store provider compare them.
        /// </summary>
        public bool CompareEntryIDs(string EntryID1, string EntryID2) =>
            !string.IsNullOrEmpty(EntryID1) && string.Equals(EntryID1, EntryID2, StringComparison.OrdinalIgnoreCase);
    }

    public class RDOAddressEntry
    {
        internal RDOAddressEntry(string name) { Name = name; }
        public string Name { get; }
    }

    public class RDOFolder
    {
        internal RDOFolder(RDOSession s, Fld f) { Items = new RDOItems(s, f); }
        public RDOItems Items { get; }
    }

    public class RDOItems
    {
        readonly RDOSession s;
        readonly Fld f;
        internal RDOItems(RDOSession s, Fld f) { this.s = s; this.f = f; }

        // A new unsaved item of the given OlItemType (the folder's own type when none is given).
        public RDOMail Add(object Type = null) => RDOMail.Wrap(s, s.Db.New(f.Id, Type == null ? f.Type : (OlItemType)Convert.ToInt32(Type)));
    }

    public class RDOMail
    {
        internal readonly RDOSession S;
        internal readonly Rec R;
        internal RDOMail(RDOSession s, Rec r) { S = s; R = r; }

        internal static RDOMail Wrap(RDOSession s, Rec r)
        {
            if (r == null) return null;
            if (r.StorageKey != null) return new RDOMail(s, r);
            switch (r.Kind)
            {
                case OlItemType.olAppointmentItem: return new RDOAppointmentItem(s, r);
                case OlItemType.olTaskItem: return new RDOTaskItem(s, r);
                case OlItemType.olContactItem: return new RDOContactItem(s, r);
                default: return new RDOMail(s, r);
            }
        }

        public RDOSession Session => S;
        public string EntryID => R.Id;
        public string Subject { get => R.S(Rec.SubjectTag); set => R[Rec.SubjectTag] = value; }
        public string Categories { get => R.S("Categories"); set => R["Categories"] = value; }
        public string RTFBody { get => R.Rtf; set => R.Rtf = value; }
        public bool ReminderSet { get => R.V("ReminderSet", false); set => R["ReminderSet"] = value; }
        public DateTime LastModificationTime => R.Modified.ToLocalTime();
        public RDOAttachments Attachments => new RDOAttachments(R);

        /// <summary>
        /// The tag is cast to string, so an integer property tag, which Redemption accepts, throws
        /// InvalidCastException here. GetProps goes through this getter, so the same holds for it.
        /// </summary>
        public object get_Fields(object PropTag) => R.GetProp((string)PropTag);
        public void set_Fields(object PropTag, object value) => R.SetProp((string)PropTag, value);
        public object[] GetProps(object PropTags) => ((IEnumerable)PropTags).Cast<object>().Select(get_Fields).ToArray();

        public void Save() => S.Db.Save(R);
        /// <summary>
        /// DeleteFlags is ignored, so the soft delete and move to Deleted Items that Redemption's
        /// flags select do not happen here.
        /// </summary>
        public void Delete(object DeleteFlags = null) => S.Db.Delete(R);
    }

    public class RDOAppointmentItem : RDOMail
    {
        internal RDOAppointmentItem(RDOSession s, Rec r) : base(s, r) { }
        public DateTime Start => R.Start;
        public DateTime End => R.End;
        public DateTime StartUTC { get => R.StartUtc; set => R.StartUtc = DateTime.SpecifyKind(Rec.Utc(value), DateTimeKind.Utc); }
        public DateTime EndUTC { get => R.EndUtc; set => R.EndUtc = DateTime.SpecifyKind(Rec.Utc(value), DateTimeKind.Utc); }
        public int Duration => (int)(R.EndUtc - R.StartUtc).TotalMinutes;
        public bool AllDayEvent { get => R.V("AllDayEvent", false); set => R["AllDayEvent"] = value; }
        public string Location { get => R.S("Location"); set => R["Location"] = value; }
        public bool IsRecurring => R.IsRecurring;
        public rdoRecurrenceState RecurrenceState => (rdoRecurrenceState)R.State;
        public RDORecurrencePattern GetRecurrencePattern() => new RDORecurrencePattern(S, R.Master ?? R);
    }

    public class RDOTaskItem : RDOMail
    {
        internal RDOTaskItem(RDOSession s, Rec r) : base(s, r) { Fields = new RDOFields(r); }
        public RDOFields Fields { get; }
        public DateTime StartDate { get => R.V("StartDate", Rec.None); set => R["StartDate"] = value; }
        public DateTime DueDate { get => R.V("DueDate", Rec.None); set => R["DueDate"] = value; }
        public rdoTaskStatus Status { get => (rdoTaskStatus)R.V("Status", 0); set => R["Status"] = (int)value; }
        public int Importance { get => R.V("Importance", 1); set => R["Importance"] = value; }
        public int PercentComplete { get => R.V("PercentComplete", 0); set => R["PercentComplete"] = value; }
        public int FlagStatus { get => R.V("FlagStatus", 0); set => R["FlagStatus"] = value; }
        public string Mileage { get => R.S("Mileage"); set => R["Mileage"] = value; }
        public string BillingInformation { get => R.S("BillingInformation"); set => R["BillingInformation"] = value; }
        public bool IsRecurring => R.IsRecurring;
        public RDORecurrencePattern GetRecurrencePattern() => new RDORecurrencePattern(S, R.Master ?? R);
    }

    public class RDOFields
    {
        readonly Rec r;
        internal RDOFields(Rec r) { this.r = r; }
        /// <summary>
        /// As with RDOMail.get_Fields, only string tags work here, where Redemption also takes
        /// integer property tags.
        /// </summary>
        public object this[object Index] { get => r.GetProp((string)Index); set => r.SetProp((string)Index, value); }
    }

    public class RDOContactItem : RDOMail
    {
        internal RDOContactItem(RDOSession s, Rec r) : base(s, r) { }
        string this[string k] { get => R.S(k); set => R[k] = value; }
        public string Title { get => this["Title"]; set => this["Title"] = value; }
        public string FirstName { get => this["FirstName"]; set => this["FirstName"] = value; }
        public string MiddleName { get => this["MiddleName"]; set => this["MiddleName"] = value; }
        public string LastName { get => this["LastName"]; set => this["LastName"] = value; }
        public string Suffix { get => this["Suffix"]; set => this["Suffix"] = value; }
        public string FullName => Contact.FullName(R);
        public string Email1Address { get => this["Email1Address"]; set => this["Email1Address"] = value; }
        public string CompanyName { get => this["CompanyName"]; set => this["CompanyName"] = value; }
        public string JobTitle { get => this["JobTitle"]; set => this["JobTitle"] = value; }
        public string HomeTelephoneNumber { get => this["HomeTelephoneNumber"]; set => this["HomeTelephoneNumber"] = value; }
        public string MobileTelephoneNumber { get => this["MobileTelephoneNumber"]; set => this["MobileTelephoneNumber"] = value; }
        public string BusinessTelephoneNumber { get => this["BusinessTelephoneNumber"]; set => this["BusinessTelephoneNumber"] = value; }
        public string BusinessFaxNumber { get => this["BusinessFaxNumber"]; set => this["BusinessFaxNumber"] = value; }
        public string BusinessAddressStreet { get => this["BusinessAddressStreet"]; set => this["BusinessAddressStreet"] = value; }
        public string BusinessAddressCity { get => this["BusinessAddressCity"]; set => this["BusinessAddressCity"] = value; }
        public string BusinessAddressState { get => this["BusinessAddressState"]; set => this["BusinessAddressState"] = value; }
        public string BusinessAddressCountry { get => this["BusinessAddressCountry"]; set => this["BusinessAddressCountry"] = value; }
        public string BusinessAddressPostalCode { get => this["BusinessAddressPostalCode"]; set => this["BusinessAddressPostalCode"] = value; }
    }

    public class RDOAttachments
    {
        readonly Rec r;
        internal RDOAttachments(Rec r) { this.r = r; }
        public int Count => r.Atts.Count;
        public RDOAttachment this[int Index] => new RDOAttachment(r, r.Atts[Index - 1]);

        // Copies the file's bytes into the item.
        public RDOAttachment Add(object Source, object Type = null)
        {
            // Source is taken only as a file path and Type is ignored, where Redemption also
            // accepts an item or other object as Source and uses Type to choose the kind of
            // attachment.
            var a = new Att { Name = Path.GetFileName((string)Source), Data = File.ReadAllBytes((string)Source) };
            r.Atts.Add(a);
            r.Dirty = true;
            return new RDOAttachment(r, a);
        }
    }

    public class RDOAttachment
    {
        readonly Rec r;
        readonly Att a;
        internal RDOAttachment(Rec r, Att a) { this.r = r; this.a = a; }
        public string DisplayName => a.Name;
        public string FileName => a.Name;
        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, a.Data);
        public void Delete() { r.Atts.Remove(a); r.Dirty = true; }
    }

    public class RDORecurrencePattern
    {
        readonly RDOSession s;
        readonly Rec m;
        internal RDORecurrencePattern(RDOSession s, Rec master) { this.s = s; m = master; m.Pattern(); }
        Pat P => m.Pattern();
        void Set(Action a) { a(); m.Dirty = true; }

        public rdoRecurrenceType RecurrenceType { get => P.Type; set => Set(() => P.Type = value); }
        public int Interval { get => P.Interval; set => Set(() => P.Interval = value); }
        public int DayOfWeekMask { get => P.Mask; set => Set(() => P.Mask = value); }
        public int DayOfMonth { get => P.Dom; set => Set(() => P.Dom = value); }
        public int MonthOfYear { get => P.Moy; set => Set(() => P.Moy = value); }
        public int Instance { get => P.Instance; set => Set(() => P.Instance = value); }
        public rdoRecurrenceEndKind PatternEndKind { get => P.EndKind; set => Set(() => P.EndKind = value); }

        // The first occurrence's date; the master's start moves with it.
        public DateTime PatternStartDate { get => P.Start; set => Set(() => { P.Start = value.Date; m.Start = value.Date + m.Start.TimeOfDay; }); }

        public DateTime PatternEndDate
        {
            get => P.EndKind == rdoRecurrenceEndKind.rdoEndAfterDate ? P.End
                : P.EndKind == rdoRecurrenceEndKind.rdoEndAfterOccurrences ? P.Days().DefaultIfEmpty(P.Start).Last() : Rec.None;
            set => Set(() => P.End = value.Date);
        }

        public int Occurrences
        {
            get => P.EndKind == rdoRecurrenceEndKind.rdoEndAfterOccurrences ? P.Count : P.EndKind == rdoRecurrenceEndKind.rdoEndAfterDate ? P.Days().Count() : 0;
            set => Set(() => P.Count = value);
        }

        // Times of day of each occurrence, kept on the master's start and end.
        public DateTime StartTime { get => m.Start; set => m.Start = m.Start.Date + value.TimeOfDay; }
        public DateTime EndTime
        {
            get => m.End;
            set { var e = m.Start.Date + value.TimeOfDay; while (e < m.Start) e = e.AddDays(1); m.End = e; }
        }
        public int Duration { get => (int)(m.EndUtc - m.StartUtc).TotalMinutes; set => m.EndUtc = m.StartUtc.AddMinutes(value); }

        public RDOExceptions Exceptions => new RDOExceptions(s, m);

        // The occurrence on the given local day (matched by calendar day, not by start time).
        public RDOMail GetOccurence(object Date) => RDOMail.Wrap(s, m.Occurrence(Convert.ToDateTime(Date)));
    }

    public class RDOExceptions
    {
        readonly RDOSession s;
        readonly Rec m;
        internal RDOExceptions(RDOSession s, Rec m) { this.s = s; this.m = m; }
        public int Count => m.Pat.Excs.Count;
        public RDOException this[int Index] => new RDOException(s, m, m.Pat.Excs[Index - 1]);
    }

    public class RDOException
    {
        readonly RDOSession s;
        readonly Rec m;
        readonly Exc e;
        internal RDOException(RDOSession s, Rec m, Exc e) { this.s = s; this.m = m; this.e = e; }
        public DateTime OriginalDate => e.Orig;
        public bool Deleted => e.Deleted;
        public RDOMail Item => RDOMail.Wrap(s, e.Item);
        public bool OverrideSubject => e.Item != null && e.Item.S(Rec.SubjectTag) != m.S(Rec.SubjectTag);
        public string ModifiedSubject => e.Item?.S(Rec.SubjectTag);
        public bool OverrideLocation => e.Item != null && e.Item.S("Location") != m.S("Location");
        public string ModifiedLocation => e.Item?.S("Location");
    }
}
