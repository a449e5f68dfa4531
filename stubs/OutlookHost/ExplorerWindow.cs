// Stand-in for Outlook with Add-in Express (not available here): the explorer window (folder tree, items of the current
// folder, toolbar with the explorer ribbon), its context menus, the explorer forms, and the property-page dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Core = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    class ExplorerWindow : Form
    {
        readonly Outlook.Explorer explorer = Host.App.ActiveExplorer();
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        readonly ListView list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false };
        readonly ToolStrip toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        readonly StatusStrip status = new StatusStrip();
        readonly Panel formPane = new Panel { Dock = DockStyle.Bottom, Height = 300, Visible = false };
        readonly Splitter formSplitter = new Splitter { Dock = DockStyle.Bottom, Visible = false };
        readonly Dictionary<Tuple<string, ADXOlFormsCollectionItem>, ADXOlForm> folderForms = new Dictionary<Tuple<string, ADXOlFormsCollectionItem>, ADXOlForm>();
        /// <summary>
        /// Changes are picked up by polling every two seconds and comparing signatures, where
        /// Outlook updates its views from store events. Items changed by add-in code therefore
        /// appear here only on the next tick or after a menu command.
        /// </summary>
        readonly Timer poll = new Timer { Interval = 2000 };
        string folderSig, itemSig;
        bool switching;

        static readonly Dictionary<Outlook.OlItemType, string[]> Columns = new Dictionary<Outlook.OlItemType, string[]>
        {
            [Outlook.OlItemType.olAppointmentItem] = new[] { "Subject", "Location", "Start", "End" },
            [Outlook.OlItemType.olTaskItem] = new[] { "Subject", "Status", "StartDate", "DueDate" },
            [Outlook.OlItemType.olContactItem] = new[] { "FullName", "CompanyName", "Email1Address" },
            [Outlook.OlItemType.olMailItem] = new[] { "Subject", "LastModificationTime" },
        };

        public ExplorerWindow(string statusText)
        {
            Size = new Size(1100, 720);
            status.Items.Add(new ToolStripStatusLabel(statusText));
            toolbar.Items.Add(new ToolStripButton("New Item", null, (s, e) => NewItem()));
            toolbar.Items.Add(new ToolStripButton("Folder Properties", null, (s, e) => FolderProperties(Folder)));
            toolbar.Items.Add(new ToolStripButton("Options", null, (s, e) => Options()));
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            Load += (s, e) => split.SplitterDistance = 240;
            split.Panel1.Controls.Add(tree);
            split.Panel2.Controls.AddRange(new Control[] { list, formSplitter, formPane });
            Controls.AddRange(new Control[] { split, toolbar, status });
            tree.AfterSelect += (s, e) => { if (!switching) SwitchFolder((Outlook.MAPIFolder)e.Node.Tag); };
            tree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) FolderMenu((Outlook.Folder)e.Node.Tag, e.Location); };
            list.SelectedIndexChanged += (s, e) => SelectionChanged();
            list.ItemActivate += (s, e) => { foreach (var i in Selected) Open(i); };
            list.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) ItemMenu(e.Location); };
            Host.App.Inspectors.NewInspector += i => new InspectorWindow(i).Show();
            foreach (var fm in Host.FormsManagers) fm.ApplyRequested += (item, insp) => InspectorWindow.Of(insp)?.AddForm(item);
            poll.Tick += (s, e) => Host.Guard("refresh", () => { FillTree(); FillList(); });
            FillTree();
            FillList();
            poll.Start();
        }

        Outlook.Folder Folder => (Outlook.Folder)explorer.CurrentFolder;
        IEnumerable<object> Selected => list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag);

        public void LoadRibbon() => Ribbon.Get("Microsoft.Outlook.Explorer")?.Attach(toolbar, explorer);

        void FillTree()
        {
            var folders = new List<Outlook.Folder>();
            void Walk(Outlook.Folders fs) { foreach (Outlook.Folder f in fs) { folders.Add(f); Walk(f.Folders); } }
            Walk(Host.App.Session.Folders);
            var sig = string.Join("|", folders.Select(f => f.EntryID + f.Name));
            if (sig == folderSig) return;
            folderSig = sig;
            switching = true;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            void Add(TreeNodeCollection nodes, Outlook.Folders fs)
            {
                foreach (Outlook.Folder f in fs)
                {
                    var n = nodes.Add(f.EntryID, f.Name);
                    n.Tag = f;
                    if (f.EntryID == Folder.EntryID) tree.SelectedNode = n;
                    Add(n.Nodes, f.Folders);
                }
            }
            Add(tree.Nodes, Host.App.Session.Folders);
            tree.ExpandAll();
            tree.EndUpdate();
            switching = false;
            if (tree.SelectedNode == null && tree.Nodes.Count > 0) tree.SelectedNode = tree.Nodes[0];
        }

        void FillList()
        {
            var items = Folder.Items.Cast<Outlook.ItemBase>().ToList();
            var sig = Folder.EntryID + string.Join("|", items.Select(i => i.EntryID + i.LastModificationTime.Ticks));
            if (sig == itemSig) return;
            itemSig = sig;
            Text = explorer.Caption;
            var cols = Columns.TryGetValue(Folder.DefaultItemType, out var c) ? c : Columns[Outlook.OlItemType.olMailItem];
            var selected = new HashSet<string>(Selected.Cast<Outlook.ItemBase>().Select(i => i.EntryID));
            list.BeginUpdate();
            list.Clear();
            foreach (var col in cols) list.Columns.Add(col, 200);
            foreach (var item in items)
            {
                var values = cols.Select(p => item.GetType().GetProperty(p)?.GetValue(item)).Select(v => v is DateTime d && d.Year > 4500 ? "None" : Convert.ToString(v));
                list.Items.Add(new ListViewItem(values.ToArray()) { Tag = item, Selected = selected.Contains(item.EntryID) });
            }
            list.EndUpdate();
        }

        void SwitchFolder(Outlook.MAPIFolder folder)
        {
            HideForms();
            explorer.CurrentFolder = folder;
            explorer.Selection = new Outlook.Selection(new object[0]);
            FillList();
            // The switch cannot be cancelled here, unlike Outlook, whose BeforeFolderSwitch event
            // lets a handler cancel it.
            foreach (var ev in Host.AppEvents) Host.Guard("ExplorerFolderSwitch", () => ev.RaiseExplorerFolderSwitch(explorer));
            ShowForms();
        }

        void SelectionChanged()
        {
            explorer.Selection = new Outlook.Selection(Selected);
            foreach (var f in formPane.Controls.OfType<ADXOlForm>()) Host.Guard("ADXSelectionChange", f.RaiseSelectionChange);
        }

        // Explorer forms: one instance per folder and forms item (NewInstanceForEachFolder), kept while the host runs.
        void ShowForms()
        {
            int bit = 1 << (int)Folder.DefaultItemType;
            foreach (var item in Host.FormsManagers.SelectMany(m => m.Items).Where(i => ((int)i.ExplorerItemTypes & bit) != 0))
            {
                var key = Tuple.Create(Folder.EntryID, item);
                if (!folderForms.TryGetValue(key, out var form) || form.IsDisposed)
                {
                    form = folderForms[key] = Host.CreateForm(item, null, explorer);
                    if (form == null) continue;
                    form.Dock = DockStyle.Fill;
                    form.Enter += (s, e) => Host.Activate(form, true);
                    form.Leave += (s, e) => { Host.Guard("ADXLeave", form.RaiseLeave); Host.Activate(form, false); };
                    formPane.Controls.Add(form);
                }
                formPane.Visible = formSplitter.Visible = true;
                if (!Host.ShowForm(form)) formPane.Visible = formSplitter.Visible = formPane.Controls.OfType<Form>().Any(f => f != form && f.Visible);
            }
        }

        void HideForms()
        {
            foreach (var f in formPane.Controls.OfType<ADXOlForm>().Where(f => f.Visible).ToList())
            {
                Host.Guard("ADXLeave", f.RaiseLeave);
                Host.Activate(f, false);
                f.Hide();
            }
            formPane.Visible = formSplitter.Visible = false;
        }

        void NewItem() => Host.Guard("new item", () => ((Outlook.ItemBase)Folder.Items.Add()).Display());

        void Open(object item)
        {
            Host.Guard("opening the item", () => ((Outlook.ItemBase)item).Display());
            InspectorWindow.Of(Host.App.ActiveInspector())?.Activate();
        }

        // Context menus: Outlook's own entries first (Open has id 1661), then the add-in adds its buttons.
        void FolderMenu(Outlook.Folder folder, Point at)
        {
            var bar = new Core.CommandBar("Folder Context Menu");
            Builtin(bar, 1661, "Open", () => tree.SelectedNode = tree.Nodes.Find(folder.EntryID, true).FirstOrDefault() ?? tree.SelectedNode);
            // The new folder always takes the parent folder's DefaultItemType, where Outlook's
            // Create New Folder dialog lets the user pick what the folder contains.
            Builtin(bar, 2, "New Folder...", () => { var name = Prompt("New Folder", "Name:"); if (!string.IsNullOrEmpty(name)) folder.Folders.Add(name, folder.DefaultItemType); FillTree(); });
            Builtin(bar, 3, "Delete Folder", () =>
            {
                if (MessageBox.Show(this, "Delete the folder \"" + folder.Name + "\"?", "Outlook", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                if (folder.EntryID == Folder.EntryID) SwitchFolder(Host.App.Session.Folders[1]);
                folder.Delete();
                FillTree();
            });
            Builtin(bar, 4, "Properties", () => FolderProperties(folder)).BeginGroup = true;
            foreach (var ev in Host.AppEvents) Host.Guard("FolderContextMenuDisplay", () => ev.RaiseFolderContextMenuDisplay(bar, folder));
            ShowMenu(bar, tree, at);
        }

        void ItemMenu(Point at)
        {
            var hit = list.HitTest(at).Item;
            if (hit == null) return;
            if (!hit.Selected) { list.SelectedItems.Clear(); hit.Selected = true; SelectionChanged(); }
            var items = Selected.ToList();
            var bar = new Core.CommandBar("Context Menu");
            Builtin(bar, 1661, "Open", () => items.ForEach(Open));
            Builtin(bar, 2, "Copy", () => items.ForEach(i => ((Outlook.ItemBase)i).Copy()));
            Builtin(bar, 3, "Delete", () => items.ForEach(i => ((Outlook.ItemBase)i).Delete())).BeginGroup = true;
            foreach (var ev in Host.AppEvents) Host.Guard("ItemContextMenuDisplay", () => ev.RaiseItemContextMenuDisplay(bar, explorer.Selection));
            ShowMenu(bar, list, at);
        }

        static Core.CommandBarControl Builtin(Core.CommandBar bar, int id, string caption, Action run)
        {
            var c = bar.Controls.Add(Core.MsoControlType.msoControlButton, id);
            c.Caption = caption;
            c.Executed += run;
            return c;
        }

        void ShowMenu(Core.CommandBar bar, Control owner, Point at)
        {
            var menu = new ContextMenuStrip();
            foreach (var c in bar.Controls)
            {
                if (c.BeginGroup && menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                var ctl = c;
                menu.Items.Add(new ToolStripMenuItem(c.Caption, c.Picture as Image, (s, e) => BeginInvoke((Action)(() =>
                {
                    Host.Guard("running " + ctl.Caption, ctl.Execute);
                    FillTree();
                    FillList();
                }))));
            }
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            menu.Show(owner, at);
        }

        // Folder properties: NamespaceOptionPagesAdd, then per matching folder page NamespaceBeforeOptionPageAdd.
        void FolderProperties(Outlook.Folder folder)
        {
            var pages = new List<object>();
            foreach (var ev in Host.AppEvents) Host.Guard("NamespaceOptionPagesAdd", () => ev.RaiseNamespaceOptionPagesAdd(pages, folder));
            var general = new Label { Dock = DockStyle.Fill, Padding = new Padding(12), Text = $"Name: {folder.Name}\nType: {folder.DefaultItemType}\nItems: {folder.Items.Count}" };
            var tabs = new List<Tuple<string, Control>> { Tuple.Create("General", (Control)general) };
            int bit = 1 << (int)folder.DefaultItemType;
            foreach (var fp in Host.Module?.FolderPages ?? new List<ADXOlFolderPage>())
            {
                if (((int)fp.ItemTypes & bit) == 0) continue;
                bool cancel = false;
                foreach (var ev in Host.AppEvents) Host.Guard("NamespaceBeforeOptionPageAdd", () => cancel |= ev.RaiseNamespaceBeforeOptionPageAdd(folder));
                var page = cancel ? null : CreatePage(fp.PageType);
                if (page != null) { pages.Add(page); tabs.Add(Tuple.Create(fp.PageTitle, (Control)page)); }
            }
            using (var d = new PageDialog(folder.Name + " Properties", tabs)) d.ShowDialog(this);
        }

        void Options()
        {
            var page = Host.Module?.PageType == null ? null : CreatePage(Host.Module.PageType);
            var tabs = new List<Tuple<string, Control>>();
            if (page != null) tabs.Add(Tuple.Create(Host.Module.PageTitle ?? Host.Module.AddinName, (Control)page));
            else tabs.Add(Tuple.Create("General", (Control)new Label { Text = "No add-in options.", Padding = new Padding(12) }));
            using (var d = new PageDialog("Options", tabs)) d.ShowDialog(this);
        }

        static ADXOlPropertyPage CreatePage(string typeName)
        {
            ADXOlPropertyPage page = null;
            Host.Guard("creating page " + typeName, () => page = (ADXOlPropertyPage)Activator.CreateInstance(Host.Module.GetType().Assembly.GetType(typeName, true), true));
            return page;
        }

        static string Prompt(string title, string label)
        {
            using (var f = new Form { Text = title, Size = new Size(340, 130), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
            {
                var box = new TextBox { Left = 70, Top = 12, Width = 240 };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 154, Top = 50 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 236, Top = 50 };
                f.Controls.AddRange(new Control[] { new Label { Text = label, Left = 10, Top = 15, Width = 60 }, box, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            poll.Stop();
            // Open inspectors are closed with olDiscard, so unsaved changes are dropped without
            // the save prompt that Outlook shows on exit.
            foreach (Outlook.Inspector i in Host.App.Inspectors) Host.Guard("closing an inspector", () => i.Close(Outlook.OlInspectorClose.olDiscard));
            HideForms();
            foreach (var f in folderForms.Values.Where(f => f != null && !f.IsDisposed).ToList()) Host.Guard("closing a form", f.Close);
            base.OnFormClosing(e);
        }
    }

    // Outlook's property dialog: the pages' tabs with OK / Cancel / Apply. A page's status change makes the host ask it
    // for Dirty, which enables Apply; OK and Apply raise Apply on the dirty pages.
    class PageDialog : Form
    {
        readonly List<ADXOlPropertyPage> pages;
        readonly Button apply = new Button { Text = "Apply", Enabled = false };

        public PageDialog(string title, List<Tuple<string, Control>> tabs)
        {
            Text = title;
            Size = new Size(560, 520);
            StartPosition = FormStartPosition.CenterParent;
            var tc = new TabControl { Dock = DockStyle.Fill };
            foreach (var t in tabs)
            {
                var tp = new TabPage(t.Item1);
                t.Item2.Dock = DockStyle.Fill;
                tp.Controls.Add(t.Item2);
                tc.TabPages.Add(tp);
            }
            pages = tabs.Select(t => t.Item2).OfType<ADXOlPropertyPage>().ToList();
            foreach (var p in pages) p.StatusChanged += (s, e) => apply.Enabled = Dirty().Any();
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => { if (ApplyAll()) Close(); };
            apply.Click += (s, e) => { ApplyAll(); apply.Enabled = Dirty().Any(); };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 38 };
            buttons.Controls.AddRange(new Control[] { apply, cancel, ok });
            Controls.AddRange(new Control[] { tc, buttons });
            CancelButton = cancel;
            if (tc.TabPages.Count > 1 && pages.Count > 0) tc.SelectedIndex = tc.TabPages.Count - 1;
        }

        IEnumerable<ADXOlPropertyPage> Dirty()
        {
            var dirty = new List<ADXOlPropertyPage>();
            foreach (var p in pages) Host.Guard("Dirty", () => { if (p.QueryDirty()) dirty.Add(p); });
            return dirty;
        }

        bool ApplyAll() => Dirty().ToList().All(p => Host.Guard("Apply", p.DoApply));
    }
}
