// Stand-in for the Outlook application, session and windows (Microsoft.Office.Interop.Outlook, not available here).
// The stand-in host creates the Application over a store file and fills Inspectors, the explorer and COMAddIns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlCategoryColor { olCategoryColorNone = -1 }
    public enum OlCategoryShortcutKey { olCategoryShortcutKeyNone = 0 }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void InspectorEvents_10_CloseEventHandler();
    public interface InspectorsEvents_Event { event InspectorsEvents_NewInspectorEventHandler NewInspector; }
    public interface InspectorEvents_10_Event { event InspectorEvents_10_CloseEventHandler Close; }

    public class Application
    {
        internal readonly Db Db;
        readonly Explorer explorer;

        // The store is loaded from storeFile when it exists and saved to it after every change.
        public Application(string storeFile)
        {
            Db = new Db(storeFile, this);
            Session = new NameSpace(Db);
            explorer = new Explorer(this) { CurrentFolder = new Folder(Db, Db.Default(OlItemType.olMailItem)) };
        }

        public NameSpace Session { get; }
        public Inspectors Inspectors { get; } = new Inspectors();
        public COMAddIns COMAddIns { get; } = new COMAddIns();
        public Inspector ActiveInspector() => Inspectors.Active;
        public Explorer ActiveExplorer() => explorer;
        public object ActiveWindow() => (object)Inspectors.Active ?? explorer;

        // A new unsaved item in the default folder of its kind (mail and posts go to the Inbox).
        public object CreateItem(OlItemType ItemType)
        {
            // Outlook saves a newly created mail item to Drafts. Here a mail or post item goes to
            // the mail default folder, the Inbox, once it is saved.
            var kind = ItemType == OlItemType.olPostItem ? OlItemType.olMailItem : ItemType;
            return Db.View(Db.New(Db.Default(kind).Id, ItemType));
        }
    }

    public class NameSpace
    {
        readonly Db db;
        internal NameSpace(Db db) { this.db = db; }

        /// <summary>
        /// Outlook gives the MAPI session object here, but this stub gives its own store object.
        /// </summary>
        public object MAPIOBJECT => db;
        public Categories Categories => new Categories(db);
        public Recipient CurrentUser => new Recipient(db.D.User);
        public Folders Folders => new Folders(db, null);

        /// <summary>
        /// Only the tasks type is told apart. Every other OlDefaultFolders value, calendar and
        /// contacts included, gives the mail default folder, where Outlook gives the folder of that
        /// type.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) =>
            new Folder(db, db.Default(FolderType == OlDefaultFolders.olFolderTasks ? OlItemType.olTaskItem : OlItemType.olMailItem));

        /// <summary>
        /// EntryIDStore is ignored, and the folder is looked up in the one store the application
        /// holds.
        /// </summary>
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) => db.FolderObj(EntryIDFolder);
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) => db.View(db.Find(EntryIDItem));

        // Outlook's folder picker: a tree of the store's folders; null when cancelled.
        public MAPIFolder PickFolder()
        {
            using (var form = new Form { Text = "Select Folder", Width = 320, Height = 420, StartPosition = FormStartPosition.CenterScreen })
            {
                var tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { cancel, ok });
                void Fill(TreeNodeCollection nodes, Folders folders)
                {
                    foreach (Folder f in folders) { var n = nodes.Add(f.Name); n.Tag = f; Fill(n.Nodes, f.Folders); }
                }
                Fill(tree.Nodes, Folders);
                MAPIFolder picked = null;
                tree.AfterSelect += (s, e) => picked = e.Node.Tag as MAPIFolder;
                tree.ExpandAll();
                form.Controls.Add(tree);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? picked : null;
            }
        }
    }

    public class Recipient
    {
        internal Recipient(string name) { Name = name; }
        public string Name { get; }
    }

    public class Categories : IEnumerable
    {
        readonly Db db;
        internal Categories(Db db) { this.db = db; }

        // By 1-based position or by name; an unknown name throws.
        public Category this[object Index] => new Category(Index is string s
            ? db.D.Cats.FirstOrDefault(c => c.Name == s) ?? throw Db.NotFound("Category " + s)
            : db.D.Cats[Convert.ToInt32(Index) - 1]);

        public IEnumerator GetEnumerator() => db.D.Cats.Select(c => new Category(c)).ToList().GetEnumerator();

        public Category Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (db.D.Cats.Any(c => c.Name == Name)) throw new COMException("A category named " + Name + " already exists");
            var cat = new Cat
            {
                Name = Name,
                Color = Color == null || Color == Type.Missing ? OlCategoryColor.olCategoryColorNone : (OlCategoryColor)Convert.ToInt32(Color),
                Key = ShortcutKey == null || ShortcutKey == Type.Missing ? OlCategoryShortcutKey.olCategoryShortcutKeyNone : (OlCategoryShortcutKey)Convert.ToInt32(ShortcutKey),
            };
            db.D.Cats.Add(cat);
            db.Persist();
            return new Category(cat);
        }

        public void Remove(object Index)
        {
            db.D.Cats.Remove(this[Index].C);
            db.Persist();
        }
    }

    public class Category
    {
        internal readonly Cat C;
        internal Category(Cat c) { C = c; }
        /// <summary>
        /// Name, Color and ShortcutKey are read-only here, while Outlook's Category lets all three
        /// be set.
        /// </summary>
        public string Name => C.Name;
        public OlCategoryColor Color => C.Color;
        public OlCategoryShortcutKey ShortcutKey => C.Key;
    }

    public class Inspector : InspectorEvents_10_Event
    {
        public Inspector(object item) { CurrentItem = item; }
        public object CurrentItem { get; }
        public string Caption => (CurrentItem as ItemBase)?.Subject is string s && s != "" ? s : "Untitled";

        InspectorEvents_10_CloseEventHandler close;
        event InspectorEvents_10_CloseEventHandler InspectorEvents_10_Event.Close { add => close += value; remove => close -= value; }
        internal void RaiseClose() => close?.Invoke();

        // Closes the window: the item is saved or its unsaved changes dropped, then Close is raised.
        public void Close(OlInspectorClose SaveMode) => ((ItemBase)CurrentItem).Close(SaveMode);
    }

    // Open inspectors; the host adds and removes them (Add raises NewInspector, Remove raises the inspector's Close).
    public class Inspectors : InspectorsEvents_Event, IEnumerable
    {
        readonly List<Inspector> list = new List<Inspector>();
        public Inspector Active { get; set; }
        public int Count => list.Count;
        public Inspector this[int Index] => list[Index - 1];
        public IEnumerator GetEnumerator() => list.ToList().GetEnumerator();
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public void Add(Inspector inspector)
        {
            list.Add(inspector);
            Active = inspector;
            NewInspector?.Invoke(inspector);
        }

        public void Remove(Inspector inspector)
        {
            if (!list.Remove(inspector)) return;
            if (Active == inspector) Active = list.LastOrDefault();
            inspector.RaiseClose();
        }
    }

    public class Explorer
    {
        internal Explorer(Application app) { Application = app; }
        public Application Application { get; }
        public MAPIFolder CurrentFolder { get; set; }
        /// <summary>
        /// This is settable so the host can choose what is selected. Outlook's Explorer.Selection
        /// is read-only and follows what the user selects.
        /// </summary>
        public Selection Selection { get; set; } = new Selection(new object[0]);
        public string Caption => CurrentFolder?.Name + " - Outlook";
    }

    public class Selection : IEnumerable
    {
        readonly List<object> items;
        public Selection(IEnumerable<object> items) { this.items = items.ToList(); }
        public int Count => items.Count;
        public object this[int Index] => items[Index - 1];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class COMAddIn
    {
        internal COMAddIn(string progId, object obj) { ProgId = progId; Object = obj; }
        public string ProgId { get; }
        public object Object { get; set; }
    }

    // The host registers each add-in it loads under its ProgId.
    public class COMAddIns : IEnumerable
    {
        readonly List<COMAddIn> list = new List<COMAddIn>();
        public int Count => list.Count;
        public IEnumerator GetEnumerator() => list.GetEnumerator();

        public COMAddIn Item(object Index) => Index is string s
            ? list.FirstOrDefault(a => string.Equals(a.ProgId, s, StringComparison.OrdinalIgnoreCase)) ?? throw Db.NotFound("Add-in " + s)
            : list[Convert.ToInt32(Index) - 1];

        public COMAddIn Add(string progId, object obj)
        {
            var a = new COMAddIn(progId, obj);
            list.Add(a);
            return a;
        }
    }
}
