// Stand-in for the Outlook object model's folders, tables, views and store (Microsoft.Office.Interop.Outlook, not
// available here): views over the stand-in store. Only the members the add-in and the stand-in host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderInbox = 6, olFolderTasks = 13 }
    public enum OlUserPropertyType { olText = 1 }
    public enum OlViewType { olTableView = 0 }
    public enum OlViewSaveOption { olViewSaveOptionThisFolderEveryone = 0 }
    public enum OlTableContents { olUserItems = 0 }
    public enum OlStorageIdentifierType { olIdentifyBySubject = 0, olIdentifyByEntryID = 1 }
    public enum OlSpecialFolders { olSpecialFolderAllTasks = 0 }

    public interface MAPIFolder
    {
        string Name { get; }
        string EntryID { get; }
        Folders Folders { get; }
        OlItemType DefaultItemType { get; }
    }

    public class Folder : MAPIFolder
    {
        readonly Db db;
        internal readonly Fld F;
        internal Folder(Db db, Fld f) { this.db = db; F = f; }

        public string Name { get => F.Name; set { F.Name = value; db.Persist(); } }
        public string EntryID => F.Id;
        public string StoreID => db.StoreId;
        public object Parent => F.Parent == null ? (object)db.App.Session : db.FolderObj(F.Parent);
        public NameSpace Session => db.App.Session;
        public OlItemType DefaultItemType => F.Type;
        public Folders Folders => new Folders(db, F);
        public Items Items => new Items(db, F);
        public Views Views => new Views(db, F);
        public View CurrentView => new View(db, F, F.Views.First(v => v.Name == F.Current));
        public UserDefinedProperties UserDefinedProperties => new UserDefinedProperties(db, F);
        public bool IsSharePointFolder => F.SharePoint;
        public Store Store => new Store(db);

        public PropertyAccessor PropertyAccessor => new PropertyAccessor(
            k => k == Rec.EntryIdTag ? F.Eid : k == Rec.RecordKeyTag ? F.Key : F.P.TryGetValue(k, out var v) ? v : null,
            (k, v) => { if (v == null) F.P.Remove(k); else F.P[k] = v; db.Persist(); });

        public Table GetTable(object Filter = null, object TableContents = null)
        {
            // Outlook accepts a DASL or Jet filter here, and TableContents can ask for hidden
            // items. This stub throws on any non-empty filter and ignores TableContents.
            if (!string.IsNullOrEmpty(Filter as string)) throw new NotSupportedException("Table filters are not supported by the stand-in");
            return new Table(db.Items(F).ToList());
        }

        // Storage items are kept per folder by their identifier; a missing one comes back new and unsaved.
        public StorageItem GetStorage(string StorageIdentifier, OlStorageIdentifierType StorageIdentifierType)
        {
            // StorageIdentifierType is ignored, so both kinds are looked up by the identifier
            // string alone, and a miss gives a new item. Outlook instead throws for an entry ID it
            // can't find.
            var r = db.Storage(F, StorageIdentifier);
            if (r == null)
            {
                r = db.New(F.Id, OlItemType.olMailItem);
                r.StorageKey = StorageIdentifier;
                r.P[Rec.SubjectTag] = StorageIdentifier;
            }
            return (StorageItem)db.View(r);
        }

        public void Delete()
        {
            db.RemoveFolder(F);
            db.Persist();
        }
    }

    public class Folders : IEnumerable
    {
        readonly Db db;
        readonly Fld parent;
        internal Folders(Db db, Fld parent) { this.db = db; this.parent = parent; }
        List<Fld> L => db.D.Folders.Where(f => f.Parent == parent?.Id && !f.Hidden).ToList();
        public int Count => L.Count;
        public MAPIFolder this[int Index] => new Folder(db, L[Index - 1]);
        public IEnumerator GetEnumerator() => L.Select(f => new Folder(db, f)).GetEnumerator();

        // Type is the new folder's OlItemType; without one it takes its parent's.
        public MAPIFolder Add(string Name, object Type = null)
        {
            if (L.Any(f => f.Name == Name)) throw new System.Runtime.InteropServices.COMException("A folder named " + Name + " already exists");
            var f = db.AddFolder(parent, Name, Type is OlItemType t ? t : parent?.Type ?? OlItemType.olMailItem);
            db.Persist();
            return new Folder(db, f);
        }
    }

    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);

    public class Items : IEnumerable
    {
        readonly Db db;
        readonly Fld f;
        internal Items(Db db, Fld f) { this.db = db; this.f = f; }

        // Raised when a saved item of the folder is saved again, through either object model.
        ItemsEvents_ItemChangeEventHandler change;
        public event ItemsEvents_ItemChangeEventHandler ItemChange
        {
            add { if (change == null) db.Changed += OnChanged; change += value; }
            remove { change -= value; if (change == null) db.Changed -= OnChanged; }
        }
        void OnChanged(Rec r) { if (r.FolderId == f.Id && r.StorageKey == null) change?.Invoke(db.View(r)); }

        public int Count => db.Items(f).Count();
        public object this[int Index] => db.View(db.Items(f).ElementAt(Index - 1));
        // A new unsaved item in this folder, of the folder's kind unless Type (an OlItemType) says otherwise.
        public object Add(object Type = null) => db.View(db.New(f.Id, Type is OlItemType t ? t : f.Type));
        public IEnumerator GetEnumerator() => db.Items(f).Select(db.View).ToList().GetEnumerator();
    }

    public class Store
    {
        readonly Db db;
        internal Store(Db db) { this.db = db; }
        public string DisplayName => db.D.Name;
        public PropertyAccessor PropertyAccessor => new PropertyAccessor(
            k => k == Rec.PT + "0FFA0102" ? db.D.Key : db.D.P.TryGetValue(k, out var v) ? v : null,
            (k, v) => { if (v == null) db.D.P.Remove(k); else db.D.P[k] = v; db.Persist(); });
        /// <summary>
        /// FolderType is ignored: whatever special folder is asked for, the first hidden folder
        /// under the root is returned.
        /// </summary>
        public MAPIFolder GetSpecialFolder(OlSpecialFolders FolderType) => new Folder(db, db.D.Folders.First(f => f.Parent == db.Root.Id && f.Hidden));
    }

    public class Views : IEnumerable
    {
        readonly Db db;
        readonly Fld f;
        internal Views(Db db, Fld f) { this.db = db; this.f = f; }
        public int Count => f.Views.Count;
        public View this[int Index] => new View(db, f, f.Views[Index - 1]);
        public IEnumerator GetEnumerator() => f.Views.Select(v => new View(db, f, v)).ToList().GetEnumerator();

        public View Add(string Name, OlViewType ViewType, OlViewSaveOption SaveOption)
        {
            // ViewType and SaveOption are ignored: every view added is a table view whose XML sets
            // only its name, while Outlook creates the view type asked for.
            var v = new ViewRec { Name = Name, Xml = $"<?xml version=\"1.0\"?><view type=\"table\"><viewname>{Name}</viewname></view>" };
            f.Views.Add(v);
            db.Persist();
            return new View(db, f, v);
        }
    }

    public class View
    {
        readonly Db db;
        readonly Fld f;
        readonly ViewRec v;
        internal View(Db db, Fld f, ViewRec v) { this.db = db; this.f = f; this.v = v; }
        public string Name => v.Name;
        public string XML { get => v.Xml; set => v.Xml = value; }
        public string Filter { get => v.Filter ?? ""; set => v.Filter = value; }
        public void Save() => db.Persist();
        public void Apply() { f.Current = v.Name; db.Persist(); }
    }

    public class UserDefinedProperty
    {
        internal UserDefinedProperty(string name) { Name = name; }
        public string Name { get; }
    }

    public class UserDefinedProperties
    {
        readonly Db db;
        readonly Fld f;
        internal UserDefinedProperties(Db db, Fld f) { this.db = db; this.f = f; }
        public UserDefinedProperty Find(string Name) => f.Udp.Contains(Name) ? new UserDefinedProperty(Name) : null;

        public UserDefinedProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            // Type, AddToFolderFields and DisplayFormat are ignored, and only the name is kept.
            // Adding a name already present changes nothing but still saves.
            if (!f.Udp.Contains(Name)) f.Udp.Add(Name);
            db.Persist();
            return new UserDefinedProperty(Name);
        }
    }

    // A table over a folder's items (storage items excluded), read with the columns added by DASL name.
    public class Table
    {
        readonly List<Rec> rows;
        int pos;
        internal Table(List<Rec> rows) { this.rows = rows; }
        public Columns Columns { get; } = new Columns();
        public int GetRowCount() => rows.Count;
        public Row GetNextRow() => pos >= rows.Count ? null : new Row(Columns, rows[pos++]);

        public object GetArray(int MaxRows)
        {
            int n = Math.Max(0, Math.Min(MaxRows, rows.Count - pos));
            var a = new object[n, Columns.L.Count];
            for (int i = 0; i < n; i++, pos++)
                for (int j = 0; j < Columns.L.Count; j++)
                    a[i, j] = rows[pos].GetProp(Columns.L[j]);
            return a;
        }
    }

    public class Columns
    {
        /// <summary>
        /// Outlook starts a new table with default columns such as EntryID, Subject, CreationTime,
        /// LastModificationTime and MessageClass, but here the only starting column is EntryID.
        /// </summary>
        internal readonly List<string> L = new List<string> { Rec.EntryIdTag };
        public void Add(string Name) => L.Add(Name);
        public void RemoveAll() => L.Clear();
    }

    public class Row
    {
        readonly Columns cols;
        readonly Rec r;
        internal Row(Columns cols, Rec r) { this.cols = cols; this.r = r; }

        // By 1-based column position or by the column's DASL name.
        public object this[object Index]
        {
            get
            {
                var name = Index is string s ? s : cols.L[Convert.ToInt32(Index) - 1];
                if (!cols.L.Contains(name)) throw new ArgumentException("Not a column of the table: " + name);
                return r.GetProp(name);
            }
        }

        public string BinaryToString(object Index) => Db.Hex((byte[])this[Index]);
    }
}
