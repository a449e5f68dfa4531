// Stand-in for Outlook's MAPI message store (not available here): one store of folders and items, kept in memory
// and saved to a file after every change. The Outlook object model, Folder.GetTable and Redemption are views of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Redemption;

namespace Microsoft.Office.Interop.Outlook
{
    [Serializable]
    class Att { public string Name; public byte[] Data; }

    [Serializable]
    class Exc { public DateTime Orig; public bool Deleted; public Rec Item; }

    [Serializable]
    class Pat
    {
        public rdoRecurrenceType Type = rdoRecurrenceType.rdoRecursWeekly;
        public int Interval = 1, Mask, Dom, Moy, Instance, Count;
        public DateTime Start, End = Rec.None;
        public rdoRecurrenceEndKind EndKind = rdoRecurrenceEndKind.rdoEndAfterNoDate;
        public List<Exc> Excs = new List<Exc>();

        // Local dates of the occurrences, in order, from the pattern start.
        public IEnumerable<DateTime> Days()
        {
            int n = 0;
            foreach (var d in Candidates(Start.Date))
            {
                if (d.Year > 4500 || EndKind == rdoRecurrenceEndKind.rdoEndAfterDate && d > End.Date
                    || EndKind == rdoRecurrenceEndKind.rdoEndAfterOccurrences && n >= Count) yield break;
                n++;
                yield return d;
            }
        }

        bool InMask(DateTime d, DateTime s) => ((Mask == 0 ? 1 << (int)s.DayOfWeek : Mask) & (1 << (int)d.DayOfWeek)) != 0;

        IEnumerable<DateTime> Candidates(DateTime s)
        {
            int iv = Math.Max(1, Interval);
            switch (Type)
            {
                case rdoRecurrenceType.rdoRecursDaily:
                    for (var d = s; d.Year <= 4500; d = d.AddDays(Mask == 0 ? iv : 1))
                        if (Mask == 0 || InMask(d, s)) yield return d;
                    yield break;
                case rdoRecurrenceType.rdoRecursWeekly:
                    for (var w = s.AddDays(-(int)s.DayOfWeek); w.Year <= 4500; w = w.AddDays(7 * iv))
                        for (int i = 0; i < 7; i++)
                            if (w.AddDays(i) >= s && InMask(w.AddDays(i), s)) yield return w.AddDays(i);
                    yield break;
                default:
                    bool yearly = Type == rdoRecurrenceType.rdoRecursYearly || Type == rdoRecurrenceType.rdoRecursYearNth;
                    bool nth = Type == rdoRecurrenceType.rdoRecursMonthNth || Type == rdoRecurrenceType.rdoRecursYearNth;
                    for (var m = new DateTime(s.Year, yearly && Moy > 0 ? Moy : s.Month, 1); m.Year <= 4500; m = m.AddMonths(yearly ? 12 * iv : iv))
                    {
                        DateTime d;
                        if (nth)
                        {
                            var all = Enumerable.Range(0, DateTime.DaysInMonth(m.Year, m.Month)).Select(i => m.AddDays(i)).Where(x => Mask == 0 || InMask(x, s)).ToList();
                            d = Instance >= 1 && Instance <= 4 && Instance <= all.Count ? all[Instance - 1] : all.Last();
                        }
                        else d = m.AddDays(Math.Min(Dom > 0 ? Dom : s.Day, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
                        if (d >= s) yield return d;
                    }
                    yield break;
            }
        }
    }

    // One item: every property by name or by exact DASL string; well-known DASL names map onto the same state.
    [Serializable]
    class Rec
    {
        public const string PT = "http://schemas.microsoft.com/mapi/proptag/0x";
        public const string EntryIdTag = PT + "0FFF0102", RecordKeyTag = PT + "0FF90102", SearchKeyTag = PT + "300B0102",
            LastModTag = PT + "30080040", CreatedTag = PT + "30070040", SubjectTag = PT + "0037001F",
            KeywordsTag = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/Keywords",
            RecurringTag = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8223000B";
        public static readonly DateTime None = new DateTime(4501, 1, 1);

        public byte[] Eid;
        public string FolderId, StorageKey;
        public OlItemType Kind;
        public Dictionary<string, object> P = new Dictionary<string, object>();
        public List<Att> Atts = new List<Att>();
        public Pat Pat;
        public Rec Master;   // set on occurrences and exceptions
        public DateTime Orig; // their original local start
        public bool Dirty = true;
        public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;

        public string Id => Db.Hex(Eid ?? Master?.Eid);

        public object this[string k]
        {
            get => P.TryGetValue(k, out var v) ? v : null;
            set { P[k] = value; Dirty = true; }
        }
        public string S(string k) => this[k] as string ?? "";
        public T V<T>(string k, T def) => this[k] is T v ? v : def;

        // DASL names the add-in reads for properties the object model also shows.
        static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            [PT + "3A06001E"] = "FirstName", [PT + "3A11001E"] = "LastName", [PT + "3A44001E"] = "MiddleName", [PT + "3A16001E"] = "CompanyName",
            [PT + "3A17001E"] = "JobTitle", [PT + "3A09001E"] = "HomeTelephoneNumber", [PT + "3A08001E"] = "BusinessTelephoneNumber",
            [PT + "3A24001E"] = "BusinessFaxNumber", [PT + "3A1C001E"] = "MobileTelephoneNumber",
            ["http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8083001E"] = "Email1Address",
            ["http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040"] = "StartDate",
            ["http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040"] = "DueDate",
            ["http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003"] = "Status",
        };

        public void SetProp(string dasl, object value)
        {
            var k = Alias.TryGetValue(dasl, out var a) ? a : dasl;
            if (value == null) P.Remove(k); else P[k] = value;
            Dirty = true;
        }

        public object GetProp(string dasl)
        {
            switch (dasl)
            {
                case EntryIdTag: return Eid ?? Master?.Eid;
                case LastModTag: return Modified;
                case CreatedTag: return Created;
                case RecurringTag: return Pat != null;
                case KeywordsTag: return S("Categories") == "" ? null : S("Categories").Split(',').Select(c => c.Trim()).ToArray();
                default: return this[Alias.TryGetValue(dasl, out var k) ? k : dasl];
            }
        }

        public DateTime StartUtc
        {
            get => V("Start", DateTime.MinValue);
            set { var d = EndUtc - StartUtc; this["Start"] = value; this["End"] = value + d; if (Pat != null) Pat.Start = value.ToLocalTime().Date; }
        }
        public DateTime EndUtc { get => V("End", DateTime.MinValue); set => this["End"] = value; }
        public static DateTime Utc(DateTime v) => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime();
        public DateTime Start { get => StartUtc.ToLocalTime(); set => StartUtc = Utc(value); }
        public DateTime End { get => EndUtc.ToLocalTime(); set => EndUtc = Utc(value); }

        public string Body { get => S("Body"); set { this["Body"] = value; this["RTF"] = null; } }
        public string Rtf { get => this["RTF"] as string ?? ToRtf(Body); set { this["RTF"] = value; P["Body"] = Plain(value); } }

        public bool IsRecurring => Pat != null || Master != null;
        public OlRecurrenceState State => Pat != null ? OlRecurrenceState.olApptMaster : Master == null ? OlRecurrenceState.olApptNotRecurring
            : Master.Pat.Excs.Any(e => e.Item == this) ? OlRecurrenceState.olApptException : OlRecurrenceState.olApptOccurrence;

        public Pat Pattern()
        {
            if (Master != null) return Master.Pattern();
            if (Pat == null)
            {
                var s = Kind == OlItemType.olTaskItem ? V("StartDate", DateTime.Today) : Start;
                Pat = new Pat { Start = s.Date, Mask = 1 << (int)s.DayOfWeek };
                Dirty = true;
            }
            return Pat;
        }

        // The occurrence on the given local day: its exception item, or a new occurrence that becomes one when saved.
        public Rec Occurrence(DateTime day)
        {
            var p = Pattern();
            var exc = p.Excs.FirstOrDefault(e => e.Orig.Date == day.Date);
            if (exc != null)
                return exc.Item ?? throw new COMException("The occurrence was deleted", unchecked((int)0x8004010F));
            var d = p.Days().TakeWhile(x => x <= day.Date).LastOrDefault();
            if (d != day.Date) throw new COMException("No occurrence on " + day.ToShortDateString(), unchecked((int)0x8004010F));
            var r = new Rec { Master = this, Kind = Kind, FolderId = FolderId, P = new Dictionary<string, object>(P), Atts = Atts.ToList(), Orig = d + Start.TimeOfDay };
            r.P[SearchKeyTag] = Guid.NewGuid().ToByteArray();
            r.P.Remove(RecordKeyTag);
            r.Start = r.Orig;
            r.Dirty = false;
            return r;
        }

        static string ToRtf(string text)
        {
            var sb = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 ");
            foreach (var c in text.Replace("\r\n", "\n"))
                sb.Append(c == '\n' ? @"\par " : c == '\\' || c == '{' || c == '}' ? "\\" + c : c > 127 ? @"\u" + (short)c + "?" : c.ToString());
            return sb.Append('}').ToString();
        }

        static readonly string[] Skipped = { "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer" };

        static string Plain(string rtf)
        {
            if (rtf == null || !rtf.StartsWith(@"{\rtf")) return rtf ?? "";
            var sb = new StringBuilder();
            var stack = new Stack<bool>();
            bool skip = false;
            for (int i = 0; i < rtf.Length;)
            {
                char c = rtf[i++];
                if (c == '{') stack.Push(skip);
                else if (c == '}') skip = stack.Count > 0 && stack.Pop();
                else if (c == '\r' || c == '\n') { }
                else if (c != '\\') { if (!skip) sb.Append(c); }
                else if (i < rtf.Length)
                {
                    char n = rtf[i];
                    if (n == '*') { skip = true; i++; }
                    else if (n == '\'') { if (!skip) sb.Append(Encoding.GetEncoding(1252).GetString(new[] { Convert.ToByte(rtf.Substring(i + 1, 2), 16) })); i += 3; }
                    else if (!char.IsLetter(n)) { if (!skip && (n == '\\' || n == '{' || n == '}')) sb.Append(n); i++; }
                    else
                    {
                        int s = i;
                        while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                        var w = rtf.Substring(s, i - s);
                        int a = i;
                        if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i]))) i++;
                        while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                        var arg = rtf.Substring(a, i - a);
                        if (i < rtf.Length && rtf[i] == ' ') i++;
                        if (Skipped.Contains(w)) skip = true;
                        else if (skip) { }
                        else if (w == "par" || w == "line") sb.Append("\r\n");
                        else if (w == "tab") sb.Append('\t');
                        else if (w == "u" && arg != "") { sb.Append((char)(short)int.Parse(arg)); if (i < rtf.Length && rtf[i] == '?') i++; }
                    }
                }
            }
            return sb.ToString().TrimEnd('\r', '\n');
        }
    }

    [Serializable]
    class ViewRec { public string Name, Xml, Filter; }

    [Serializable]
    class Cat { public string Name; public OlCategoryColor Color; public OlCategoryShortcutKey Key; }

    [Serializable]
    class Fld
    {
        public byte[] Eid, Key;
        public string Parent, Name, Current;
        public OlItemType Type;
        public bool Hidden, SharePoint;
        public List<ViewRec> Views = new List<ViewRec>();
        public List<string> Udp = new List<string>();
        public Dictionary<string, object> P = new Dictionary<string, object>();
        public string Id => Db.Hex(Eid);
    }

    [Serializable]
    class StoreData
    {
        public string Name = "Outlook Data File", User = Environment.UserName;
        public byte[] Eid = Db.NewEid(), Key = Guid.NewGuid().ToByteArray();
        public List<Fld> Folders = new List<Fld>();
        public List<Cat> Cats = new List<Cat>();
        public Dictionary<string, object> P = new Dictionary<string, object>();
        public Dictionary<string, byte[]> Saved = new Dictionary<string, byte[]>(); // last saved state of each item
    }

    class Db
    {
        readonly string file;
        public readonly StoreData D;
        public readonly Application App;
        readonly Dictionary<string, Rec> live = new Dictionary<string, Rec>();
        readonly ConditionalWeakTable<Rec, ItemBase> views = new ConditionalWeakTable<Rec, ItemBase>();
        public event Action<Rec> Changed;

        public Db(string file, Application app)
        {
            this.file = file;
            App = app;
            if (File.Exists(file))
            {
                D = (StoreData)Des(File.ReadAllBytes(file));
                foreach (var kv in D.Saved) live[kv.Key] = (Rec)Des(kv.Value);
                return;
            }
            D = new StoreData();
            // A new store gets only these folders. A new Outlook data file also has folders such
            // as Deleted Items, Sent Items, Drafts and Outbox.
            var root = AddFolder(null, "Personal Folders", OlItemType.olMailItem);
            AddFolder(root, "Inbox", OlItemType.olMailItem);
            AddFolder(root, "Calendar", OlItemType.olAppointmentItem);
            AddFolder(root, "Contacts", OlItemType.olContactItem);
            AddFolder(root, "Tasks", OlItemType.olTaskItem);
            AddFolder(root, "To-Do List", OlItemType.olTaskItem).Hidden = true;
            Persist();
        }

        public static string Hex(byte[] b) => b == null ? "" : BitConverter.ToString(b).Replace("-", "");
        public static byte[] NewEid() => new byte[4].Concat(Guid.NewGuid().ToByteArray()).ToArray();
        static byte[] Ser(object o) { var m = new MemoryStream(); new BinaryFormatter().Serialize(m, o); return m.ToArray(); }
        static object Des(byte[] b) => new BinaryFormatter().Deserialize(new MemoryStream(b));
        public static COMException NotFound(string what) => new COMException(what + " not found", unchecked((int)0x8004010F));

        public string StoreId => Hex(D.Eid);

        public void Persist()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, Ser(D));
        }

        public Fld AddFolder(Fld parent, string name, OlItemType type)
        {
            var f = new Fld { Eid = NewEid(), Key = Guid.NewGuid().ToByteArray(), Parent = parent?.Id, Name = name, Type = type };
            var view = type == OlItemType.olTaskItem ? "Simple List" : type == OlItemType.olAppointmentItem ? "Calendar" : type == OlItemType.olContactItem ? "Address Cards" : "Messages";
            f.Views.Add(new ViewRec { Name = view, Xml = $"<?xml version=\"1.0\"?><view type=\"table\"><viewname>{view}</viewname></view>" });
            f.Current = view;
            D.Folders.Add(f);
            return f;
        }

        public void RemoveFolder(Fld f)
        {
            foreach (var c in D.Folders.Where(x => x.Parent == f.Id).ToList()) RemoveFolder(c);
            foreach (var r in live.Values.Where(r => r.FolderId == f.Id).ToList()) { live.Remove(r.Id); D.Saved.Remove(r.Id); }
            D.Folders.Remove(f);
        }

        public Fld Folder(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new COMException("Invalid entry id", unchecked((int)0x80040107));
            return D.Folders.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound("Folder " + id);
        }

        public Folder FolderObj(string id) => new Folder(this, Folder(id));
        public Fld Root => D.Folders.First(f => f.Parent == null);
        public Fld Default(OlItemType t) => D.Folders.First(f => f.Parent == Root.Id && f.Type == t && !f.Hidden);

        public Rec Find(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length % 2 != 0 || !id.All(Uri.IsHexDigit))
                throw new COMException("Invalid entry id", unchecked((int)0x80040107));
            return live.TryGetValue(id.ToUpperInvariant(), out var r) ? r : throw NotFound("Item " + id);
        }

        public IEnumerable<Rec> Items(Fld f) => live.Values.Where(r => r.FolderId == f.Id && r.StorageKey == null).OrderBy(r => r.Created);
        public Rec Storage(Fld f, string key) => live.Values.FirstOrDefault(r => r.FolderId == f.Id && r.StorageKey == key);

        public Rec New(string folderId, OlItemType kind)
        {
            var r = new Rec { FolderId = folderId, Kind = kind };
            r.P[Rec.SearchKeyTag] = Guid.NewGuid().ToByteArray();
            if (kind == OlItemType.olAppointmentItem)
            {
                var now = DateTime.UtcNow;
                r.P["Start"] = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute < 30 ? 30 : 0, 0, DateTimeKind.Utc).AddHours(now.Minute < 30 ? 0 : 1);
                r.P["End"] = ((DateTime)r.P["Start"]).AddMinutes(30);
            }
            return r;
        }

        // The Outlook object model hands out one object per item, as Outlook does.
        public ItemBase View(Rec r)
        {
            if (r == null) return null;
            return views.GetValue(r, x =>
            {
                switch (x.StorageKey != null ? (OlItemType)(-1) : x.Kind)
                {
                    case OlItemType.olAppointmentItem: return new AppointmentItem(this, x);
                    case OlItemType.olTaskItem: return new TaskItem(this, x);
                    case OlItemType.olContactItem: return new ContactItem(this, x);
                    case OlItemType.olPostItem: return new PostItem(this, x);
                    case OlItemType.olMailItem: return new MailItem(this, x);
                    default: return new StorageItem(this, x);
                }
            });
        }

        public void Save(Rec r)
        {
            r.Modified = DateTime.UtcNow;
            r.Dirty = false;
            if (r.Master != null)
            {
                var excs = r.Master.Pat.Excs;
                if (!excs.Any(e => e.Item == r))
                {
                    excs.RemoveAll(e => e.Orig.Date == r.Orig.Date);
                    excs.Add(new Exc { Orig = r.Orig, Item = r });
                    excs.Sort((a, b) => a.Orig.CompareTo(b.Orig));
                }
                Save(r.Master);
                return;
            }
            bool existed = r.Eid != null;
            if (!existed)
            {
                r.Eid = NewEid();
                // PR_CREATION_TIME set before the first save is kept, as a PST store keeps it for imported items.
                r.Created = r.P.TryGetValue(Rec.CreatedTag, out var made) ? Rec.Utc((DateTime)made) : r.Modified;
                r.P[Rec.RecordKeyTag] = Guid.NewGuid().ToByteArray();
                live[r.Id] = r;
            }
            D.Saved[r.Id] = Ser(r);
            Persist();
            if (existed) Changed?.Invoke(r);
        }

        public void Delete(Rec r)
        {
            if (r.Master != null)
            {
                var excs = r.Master.Pat.Excs;
                excs.RemoveAll(e => e.Orig.Date == r.Orig.Date);
                excs.Add(new Exc { Orig = r.Orig, Deleted = true });
                excs.Sort((a, b) => a.Orig.CompareTo(b.Orig));
                Save(r.Master);
                return;
            }
            if (r.Eid == null) return;
            live.Remove(r.Id);
            D.Saved.Remove(r.Id);
            Persist();
        }

        public void Discard(Rec r)
        {
            if (r.Master != null || r.Eid == null || !D.Saved.TryGetValue(r.Id, out var b)) return;
            var s = (Rec)Des(b);
            r.P = s.P;
            r.Atts = s.Atts;
            r.Pat = s.Pat;
            foreach (var e in r.Pat?.Excs ?? new List<Exc>()) if (e.Item != null) e.Item.Master = r;
            r.Dirty = false;
        }

        public Rec Copy(Rec r)
        {
            var c = (Rec)Des(Ser(r));
            c.Eid = null;
            c.Master = null;
            c.P.Remove(Rec.RecordKeyTag);
            c.P[Rec.SearchKeyTag] = Guid.NewGuid().ToByteArray();
            Save(c);
            return c;
        }
    }
}
