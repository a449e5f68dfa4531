using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Obvirio.Telvivex;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.UI;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.SmrtSync;
using SharePointStandIn;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.UI.Controls;
using Obvirio.Telvivex.UI.PeoplePicker;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Schema.SP;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;
using Telerik.WinControls;
using Telerik.WinControls.UI;
using Telerik.WinControls.Data;
using Xunit;
using Core = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    // The item jobs on a task folder linked to the stand-in's Tasks list, entered as the host enters them.
    [Collection("Addin")]
    public class ItemTests : IDisposable
    {
        /// <summary>
        /// Id of the list every test links to; it is passed to the server's AddField, to
        /// FetchSettings and to ListInfoWithoutSite, so all three must name the same list in
        /// site.xml.
        /// </summary>
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server seeded from
        /// site.xml beside the test assembly; SiteUrl is only read after Start.
        /// </summary>
        readonly SharePointServer sp = new SharePointServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), 0);
        readonly AddinHost host;
        readonly ADXOlFormsManager forms;

        public ItemTests()
        {
            sp.Start();
            host = new AddinHost();
            // Single throws if the module's container holds no forms manager or more than one.
            forms = host.Module.GetContainer().Components.OfType<ADXOlFormsManager>().Single();
            // ApplyTo re-runs form creation for the inspector, as the host does: a form that hid itself is shown again.
            forms.ApplyRequested += (fi, insp) =>
            {
                var form = fi.Forms.FirstOrDefault(f => f.InspectorObj == insp && !f.IsDisposed);
                // CreateForm gives null when BeforeFormInstanceCreate cancels, and Show ignores
                // null, so a cancelled form is simply not shown.
                if (form == null) Show(CreateForm(fi, insp, null)); else if (!form.Visible) Show(form);
            };
        }

        public void Dispose()
        {
            // Timers from WhenShown calls whose form never appeared are disposed on the UI thread
            // that owns them, so they cannot act on a form in the next test.
            host.Ui(() => { timers.ForEach(t => t.Dispose()); timers.Clear(); });
            // Only forms with a non-empty Name are disposed; AddinHost's shared window is created
            // without a Name, so it stays alive for the next test.
            host.Ui(() => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f.Name != "").ToList()) f.Dispose(); });
            sp.Stop();
            host.Dispose();
        }

        static void WaitFor(Func<bool> done, int seconds = 60)
        {
            // Polls every 200 ms; done is checked before the deadline, so a condition that turns
            // true on the last poll still passes. With seconds = 5 it gives up with a
            // TimeoutException after about 25 polls.
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.Now > end) throw new TimeoutException();
        }

        /// <summary>
        /// Shared by all instances because WhenShown is static; Dispose clears it after each test.
        /// </summary>
        static readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();

        // Acts on the first shown form of type T (modal dialogs and message boxes run their own loop).
        static void WhenShown<T>(Action<T> act, Func<T, bool> match = null) where T : Form
        {
            // A Windows Forms timer ticks through the UI thread's message loop, including the
            // nested loop of a modal dialog, so it can act while the caller is blocked inside that
            // dialog.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timers.Add(timer);
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null) return;
                // The timer is disposed before act runs, so the action fires once even if act lets
                // messages run and another tick would find the same form.
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        // Answers the next message box; its caption is kept in captions.
        static void Answer(DialogResult result, List<string> captions = null)
        {
            // The box is recognised by its runtime type name; the caption is recorded before
            // DialogResult closes it, so captions keeps the order in which boxes appeared.
            WhenShown<Form>(f => { captions?.Add(f.Text); f.DialogResult = result; }, f => f.GetType().Name == "MessageBoxForm");
        }

        // AddSourceTask.AddSource on the Tasks folder: settings fetched and named after the list, the settings window
        // answered with OK, FinalizeAddSource; then the add-in's own sync fills the folder.
        Outlook.Folder LinkTasks()
        {
            var folder = host.Ui(() =>
            {
                var f = (Outlook.Folder)host.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks);
                var manipulator = new SourceManipulator();
                SettingGroup settings;
                // The site URL is given with a trailing slash; settings comes back filled for the
                // list with id TasksId.
                manipulator.FetchSettings(f, new Uri(sp.SiteUrl + "/"), TasksId, out settings);
                settings.SourceSettings.SourceName = "Tasks";
                // Registered before ShowFolderSourceSettings, which shows the window modally; the
                // Assert requires that OK makes it return true.
                WhenShown<SettingsWindow>(w => w.DialogResult = DialogResult.OK);
                Assert.True(manipulator.ShowFolderSourceSettings(f, ref settings));
                manipulator.FinalizeAddSource(f, settings);
                return f;
            });
            // Waits for three items, the count the Tasks list starts with in site.xml; if that
            // count changes, every test using LinkTasks times out after 60 s.
            SyncUntil(() => folder.Items.Count == 3);
            return folder;
        }

        // The add-in's own early-run trigger (SyncManager.QueueSync), then wait until done holds on the UI thread.
        void SyncUntil(Func<bool> done)
        {
            host.SyncManager.QueueSync();
            // done runs on the UI thread through host.Ui, so it may read Outlook objects; the
            // default limit of 60 s applies.
            WaitFor(() => host.Ui(done));
        }

        Outlook.TaskItem Task(Outlook.Folder folder, string subject)
        {
            // Single throws when no item or more than one carries the subject.
            return host.Ui(() => folder.Items.Cast<Outlook.TaskItem>().Single(t => t.Subject == subject));
        }

        // The host's form creation: BeforeFormInstanceCreate, then FormClassName created from the add-in's assembly.
        ADXOlForm CreateForm(ADXOlFormsCollectionItem fi, object inspector, object explorer)
        {
            // A true result from RaiseBeforeFormInstanceCreate means the creation was cancelled.
            if (forms.RaiseBeforeFormInstanceCreate(fi, inspector)) return null;
            // The form class is looked up by name in the add-in's assembly (throwing if absent)
            // and may have a non-public constructor.
            var form = (ADXOlForm)Activator.CreateInstance(typeof(AddinModule).Assembly.GetType(fi.FormClassName, true), true);
            fi.RegisterForm(form, inspector, explorer);
            return form;
        }

        // As the host shows it: ADXBeforeFormShow may hide the form again.
        static void Show(ADXOlForm form)
        {
            if (form == null) return;
            form.Show();
            // Visible is checked again after RaiseBeforeFormShow because its handler may hide the
            // form; AfterFormShow is raised only for a form still shown.
            form.RaiseBeforeFormShow();
            if (form.Visible) form.RaiseAfterFormShow();
        }

        // Opening an item: a new inspector (NewInspector), then its task-inspector forms created and shown.
        Outlook.Inspector Open(object item)
        {
            return host.Ui(() =>
            {
                var inspector = new Outlook.Inspector(item);
                host.Outlook.Inspectors.Add(inspector);
                forms.RaiseNewInspector(inspector);
                // Only form items whose InspectorItemTypes include the task flag get a form; the
                // list is copied first because creating forms changes what Forms holds.
                foreach (var fi in forms.Items.Where(i => ((int)i.InspectorItemTypes & (int)ADXOlInspectorItemTypes.olTask) != 0).ToList())
                    Show(CreateForm(fi, inspector, null));
                return inspector;
            });
        }

        RemoteItemForm Pane(Outlook.Inspector inspector)
        {
            // The newest visible RemoteItemForm of that inspector; a pane that hid itself gives
            // null, which the link tests use to tell an unlinked item.
            return host.Ui(() => forms.Items.SelectMany(i => i.Forms).OfType<RemoteItemForm>().LastOrDefault(f => f.InspectorObj == inspector && f.Visible));
        }

        static IEnumerable<T> All<T>(Control root) where T : Control
        {
            // Depth-first, each control before its children; the enumeration is lazy, so callers
            // run it on the UI thread.
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (var d in All<T>(c)) yield return d;
            }
        }

        // The list's items as the server holds them, read through the add-in's item access.
        IEnumerable<OwsItem> ServerItems(params string[] columns)
        {
            var access = new ItemAccess(new ShadowAccess(null).ConnectionAgent);
            return access.GetChangesSinceToken(ConnectionInfo.ListInfoWithoutSite(new Uri(sp.SiteUrl + "/"), TasksId), null, columns, new ItemAccess.GetChangesSinceTokenOptions()).Items;
        }

        string Server(int id, string field)
        {
            string value;
            ServerItems(field).Single(i => i.Id == id).Values.TryGetValue(field, out value);
            return value;
        }

        Dictionary<string, Control> Editors(RemoteItemForm pane)
        {
            // Waits up to 10 s for the editor to build its rows before reading them.
            WaitFor(() => host.Ui(() => All<ItemDataEditor>(pane).Any(e => e.Controls.Count > 0)), 10);
            return host.Ui(() =>
            {
                var rows = All<ItemDataEditor>(pane).Single().Controls.Cast<Control>().ToList();
                // Rows are read as pairs, control 2i the label and 2i+1 its editor; keys keep the
                // label's text without any '*', colon included, such as "Customer:". An odd last
                // control is dropped by the integer division.
                return Enumerable.Range(0, rows.Count / 2).ToDictionary(i => rows[2 * i].Text.Replace("*", ""), i => rows[2 * i + 1]);
            });
        }

        /// <summary>
        /// Each entry must end in " /&gt;", the text the tests replace to add a SourceID.
        /// </summary>
        static readonly string[] MoreFields =
        {
            "<Field Type='Text' Name='Region' DisplayName='Region' />",
            "<Field Type='Note' Name='Notes' DisplayName='Notes' />",
            "<Field Type='Choice' Name='Phase' DisplayName='Phase' Choices='Plan|Build|Run' />",
            "<Field Type='MultiChoice' Name='Teams' DisplayName='Teams' Choices='Red|Blue|Green' />",
            "<Field Type='DateTime' Name='Review' DisplayName='Review' Format='DateOnly' />",
        };

        [Fact]
        public void TheItemFormShowsTheListFieldsAndItsEditsReachTheList()
        {
            // SourceID is set to the list id in braces before the field is added to the list.
            foreach (var f in MoreFields) sp.AddField(TasksId, f.Replace(" />", " SourceID='" + TasksId.ToString("B") + "' />"), true);
            var folder = LinkTasks();
            // SchemaSync's queued run (15 s after the link) stores the values the form's lookups are filled from.
            var site = new Uri(sp.SiteUrl + "/");
            var customers = new LookupValueAccess.ValueSetId(null, null, "{DBDFE68E-7465-4272-838D-B81CD9504B29}", "Title");
            // WaitFor's default 60 s covers the 15 s delay named above; the read runs in the
            // add-in's own transaction on the UI thread.
            WaitFor(() => host.Ui(() => host.Module.AtxP.AtomicTx(atx => new LookupValueAccess().GetValues(atx, site, customers).Any())));
            var item = Task(folder, "Prepare budget");
            var inspector = Open(item);
            var pane = Pane(inspector);
            var editors = Editors(pane);
            // Each entry is the label key followed by the editor's type name, in the order the
            // pane builds them.
            Assert.Equal(new[] { "Assigned To:PeoplePickerControl", "Customer:ComboBoxEdit", "Effort (hours):TextEdit", "Billable:CheckEdit",
                "Region:TextEdit", "Notes:HtmlEditor", "Phase:ComboBoxEdit", "Teams:CheckedComboBoxEdit", "Review:DateTimeControl" },
                editors.Select(e => e.Key + e.Value.GetType().Name));
            host.Ui(() =>
            {
                Assert.Contains(All<InformationBox>(pane), b => b.Message.Contains("evaluation"));
                var customer = (ComboBoxEdit)editors["Customer:"];
                Assert.Equal("Miller", customer.Text);
                Assert.Contains(customer.Properties.Items.Cast<ItemDataEditor.LookupItem>(), i => i.DisplayValue == "Novak" && i.LookupKey != null);
                // The item starts unsaved-free and the two editor changes mark it dirty, which is
                // what Save & Close then writes.
                Assert.True(item.Saved);
                editors["Effort (hours):"].Text = "8";
                editors["Region:"].Text = "North";
                Assert.False(item.Saved);
                // Save & Close: the write's posted save has not run yet when the inspector closes, then its pane.
                inspector.Close(Outlook.OlInspectorClose.olSave);
                pane.Close();
            });
            SyncUntil(() => Server(1, "Region") == "North");
            // Effort is only checked once Region has arrived, so both edits are expected on the
            // server from the same save.
            Assert.Equal("8", Server(1, "Effort"));
        }

        [Fact]
        public void NotifyTeamLinksAndUnlinksTheItemAndThePaneFollows()
        {
            var folder = LinkTasks();
            var item = Task(folder, "Review contract");
            var inspector = Open(item);
            var button = new Core.RibbonControl { Id = "irShare", Context = inspector };
            // The label counts the item's linked sources against all sources, such as "1/1" for
            // the one linked Tasks list.
            Func<string> label = () => host.Ui(() => host.Module.irShare_GetLabel(button));
            Assert.True(host.Ui(() => host.Module.irShare_GetEnabled(button)));
            Assert.Equal("Notify Team (1/1)", label());
            Assert.NotNull(Pane(inspector));

            Action<bool> choose = tick => host.Ui(() =>
            {
                // Set up before irShare_OnAction, which shows the selector modally; the only row
                // must be the Tasks source.
                WhenShown<SourceSelectorDialog>(d =>
                {
                    var list = All<CheckedListBox>(d).Single();
                    Assert.Equal("Tasks", list.GetItemText(list.Items[0]));
                    list.SetItemChecked(0, tick);
                    d.DialogResult = DialogResult.OK;
                });
                host.Module.irShare_OnAction(button);
            });
            choose(false);
            Assert.Equal("Notify Team (0/1)", label());
            Assert.Null(Pane(inspector));
            // Unlinking leaves the Outlook item unsaved.
            Assert.False(host.Ui(() => item.Saved));
            choose(true);
            Assert.Equal("Notify Team (1/1)", label());
            Assert.NotNull(Pane(inspector));

            // A new item that was never linked: its pane hid itself when it opened, and comes back when it is linked.
            var venue = host.Ui(() =>
            {
                // A new item saved before it is opened, so it has never been linked.
                var t = (Outlook.TaskItem)folder.Items.Add();
                t.Subject = "Book venue";
                t.Save();
                return t;
            });
            inspector = Open(venue);
            button.Context = inspector;
            Assert.Null(Pane(inspector));
            Assert.Equal("Notify Team (0/1)", label());
            choose(true);
            Assert.Equal("Notify Team (1/1)", label());
            Assert.NotNull(Pane(inspector));
            host.Ui(() => venue.Save());
            // After linking and saving, sync has to create the item on the server.
            SyncUntil(() => ServerItems("Title").Any(i => i.Values["Title"] == "Book venue"));
        }

        // The states of every link the item's view item has.
        DataItemViewItem.LinkStates[] States(Outlook.Folder folder, object item)
        {
            return host.Ui(() => host.Module.AtxP.AtomicTx(atx =>
            {
                var vi = new ModelAccess().FindPrimaryViewItem(atx, folder, OutlookItem.Borrow(item).RecordKey);
                // An item with no primary view item gives an empty array, which is what a
                // never-attached item shows at the start of the attach test.
                return vi == null ? new DataItemViewItem.LinkStates[0] : atx.Oh.Find(new DataItemViewItem { ViewItemId = vi.OID }).Select(dv => dv.LinkState).ToArray();
            }));
        }

        // The item menu as the host builds it (Outlook's Open first, id 1661), the add-in's button run, and the pop-up
        // selector ticked or unticked, then left (it applies the links when it closes).
        void AttachMenu(object item, bool tick)
        {
            host.Ui(() =>
            {
                var bar = new Core.CommandBar("Context Menu");
                // Open with id 1661 comes first, as the host builds the menu; the add-in's handler
                // then adds its own button, which Single requires to appear exactly once.
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 1661).Caption = "Open";
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 2).Caption = "Copy";
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 3).Caption = "Delete";
                var events = host.Module.GetContainer().Components.OfType<ADXOutlookAppEvents>().Single();
                events.RaiseItemContextMenuDisplay(bar, new Outlook.Selection(new[] { item }));
                bar.Controls.Cast<Core.CommandBarControl>().Single(c => c.Caption == "Attach to Source").Execute();
                var popup = Application.OpenForms.OfType<SourceSelectorWindow>().Single();
                var box = All<CheckBox>(popup).Single();
                Assert.Equal("Tasks", box.Text);
                // The box must start in the other state, so setting it is a real change that the
                // popup applies when it closes.
                Assert.NotEqual(tick, box.Checked);
                box.Checked = tick;
                popup.Close();
            });
        }

        [Fact]
        public void AttachToSourceSendsAnItemToTheListAndDetachesIt()
        {
            var folder = LinkTasks();
            var item = host.Ui(() =>
            {
                var t = (Outlook.TaskItem)folder.Items.Add();
                t.Subject = "Book the venue";
                t.Save();
                return t;
            });
            Assert.Empty(States(folder, item));
            // Opened and closed before it is attached: the pane hides itself (no linked source) and closes with the inspector.
            var inspector = Open(item);
            var errors = new List<Exception>();
            // Any exception reported to Application.ThreadException while the inspector's forms
            // close is collected; the test requires none.
            ThreadExceptionEventHandler caught = (s, e) => errors.Add(e.Exception);
            host.Ui(() =>
            {
                Application.ThreadException += caught;
                forms.Items.SelectMany(i => i.Forms).Where(f => f.InspectorObj == inspector).ToList().ForEach(f => f.Close());
                Application.ThreadException -= caught;
            });
            Assert.Empty(errors);
            AttachMenu(item, true);
            Assert.Equal(new[] { DataItemViewItem.LinkStates.Active }, States(folder, item));
            SyncUntil(() => ServerItems("Title").Any(i => i.Values["Title"] == "Book the venue"));
            AttachMenu(item, false);
            Assert.Equal(new[] { DataItemViewItem.LinkStates.NotLinked }, States(folder, item));
        }

        static void Call(object target, Type type, string method, params object[] args)
        {
            // Invokes a non-public instance method; GetMethod gives null for a missing name, which
            // then throws on Invoke, and throws AmbiguousMatchException when several overloads
            // share the name.
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        // The explorer pane on the folder as the host shows it (a form per ExplorerItemTypes match), then activated.
        GridEdit Grid(Outlook.Folder folder, params object[] selection)
        {
            return host.Ui(() =>
            {
                var explorer = host.Outlook.ActiveExplorer();
                explorer.CurrentFolder = folder;
                explorer.Selection = new Outlook.Selection(selection);
                // Explorer item types are a bit set indexed by OlItemType, unlike inspector types,
                // which use the ADXOlInspectorItemTypes flag directly.
                var fi = forms.Items.Single(i => ((int)i.ExplorerItemTypes & (1 << (int)Outlook.OlItemType.olTaskItem)) != 0);
                var form = (GridEdit)CreateForm(fi, null, explorer);
                Show(form);
                // OnActivated is protected on Form, so it is reached through Call.
                Call(form, typeof(Form), "OnActivated", EventArgs.Empty);
                return form;
            });
        }

        static List<string> Column(DataGridView grid, string header)
        {
            // Only a visible column with that header counts; a null FormattedValue becomes ""
            // through the string concatenation.
            var c = grid.Columns.Cast<DataGridViewColumn>().Single(x => x.HeaderText == header && x.Visible);
            return grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[c.Index].FormattedValue + "").ToList();
        }

        [Fact]
        public void TheGridViewShowsEditsAndKeepsViewsOfTheFolder()
        {
            sp.AddField(TasksId, MoreFields[2].Replace(" />", " SourceID='" + TasksId.ToString("B") + "' />"), true);
            var folder = LinkTasks();
            var budget = Task(folder, "Prepare budget");
            var form = Grid(folder);
            var grid = host.Ui(() => All<DataGridView>(form).Single());
            host.Ui(() =>
            {
                var headers = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.HeaderText).ToList();
                // The grid may show more columns; only these must be among the visible headers.
                Assert.Subset(new HashSet<string>(headers), new HashSet<string> { "Subject", "Due Date", "Assigned To", "Customer", "Effort (hours)", "Billable" });
                var subjects = Column(grid, "Subject");
                Assert.Equal(3, subjects.Count);
                // An edited cell is committed when the pane is left.
                var effort = grid.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == "Effort (hours)");
                // Setting the cell's Value bypasses the editing control; the value only reaches
                // the item when RaiseLeave runs below.
                grid.Rows[subjects.IndexOf("Prepare budget")].Cells[effort.Index].Value = 9.5;
                // A choice typed into its cell.
                var phase = grid.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == "Phase");
                grid.CurrentCell = grid.Rows[subjects.IndexOf("Review contract")].Cells[phase.Index];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "Build";
                grid.EndEdit();
                form.RaiseLeave();
            });
            // Ids 1 and 2 are the rows edited above, Prepare budget and Review contract; 9.5
            // arrives as the text "9.5".
            SyncUntil(() => Server(1, "Effort") == "9.5" && Server(2, "Phase") == "Build");

            // Views: saved as a new name, renamed, reset and deleted.
            Func<string[]> views = () => host.Ui(() => All<RadDropDownButton>(form).Single().Items.Where(v => v.Tag != null).Select(v => v.Text).OrderBy(v => v).ToArray());
            // answer sets up the dialog handler before PerformClick opens it; DoEvents lets work
            // the click posted run before the next check.
            Action<string, Action> menu = (text, answer) => host.Ui(() =>
            {
                answer();
                Call(All<RadDropDownButton>(form).Single().Items.Single(v => v.Text == text), typeof(RadItem), "PerformClick");
                Application.DoEvents();
            });
            Action<string> name = value => WhenShown<InputDialog>(d => { d.Value = value; d.DialogResult = DialogResult.OK; });
            Assert.Equal(new[] { "Default View" }, views());
            var radGrid = host.Ui(() => All<RadGridView>(form).Single());
            Func<string> sorted = () => host.Ui(() => string.Join(",", radGrid.SortDescriptors.Select(d => d.PropertyName)));
            // A descending sort on Subject is set before saving, so choosing Mine later must bring
            // that sort back.
            host.Ui(() => radGrid.SortDescriptors.Add(new SortDescriptor("Subject", System.ComponentModel.ListSortDirection.Descending)));
            menu("Save view as...", () => name("Mine"));
            WaitFor(() => views().Length == 2, 5);
            Assert.Equal(new[] { "Default View", "Mine" }, views());
            menu("Mine", () => { });
            Assert.Equal("Subject", sorted());
            menu("Rename view...", () => name("Ours"));
            WaitFor(() => views().Contains("Ours"), 5);
            Assert.Equal(new[] { "Default View", "Ours" }, views());
            var captions = new List<string>();
            // Reset clears the sort; both confirmation captions are kept, and the final check
            // expects them in the order asked.
            menu("Reset view", () => Answer(DialogResult.Yes, captions));
            Assert.Equal("", sorted());
            menu("Delete view", () => Answer(DialogResult.Yes, captions));
            WaitFor(() => views().Length == 1, 5);
            Assert.Equal(new[] { "Reset view?", "Delete view?" }, captions);

            // Limit to selection, and a double-click on a row header opens that row's item.
            var review = Task(folder, "Review contract");
            host.Ui(() =>
            {
                host.Outlook.ActiveExplorer().Selection = new Outlook.Selection(new[] { review });
                // With only Review contract selected in the explorer, the grid must shrink to that
                // one row.
                All<RadCheckBox>(form).Single(c => c.Text == "Limit to selection").Checked = true;
                Assert.Equal(new[] { "Review contract" }, Column(grid, "Subject"));
                var header = grid.GetRowDisplayRectangle(0, false);
                // The double-click lands in the middle of the first row's header: x is half the
                // header width, y the middle of the row's rectangle.
                Call(grid, typeof(DataGridView), "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, grid.RowHeadersWidth / 2, header.Y + header.Height / 2, 0));
                Assert.Same(review, host.Outlook.ActiveInspector().CurrentItem);
            });
        }

        [Fact]
        public void ThePeoplePickerOffersTheSiteUsersAndKeepsOneForASingleUserField()
        {
            var folder = LinkTasks();
            var item = Task(folder, "Prepare budget");
            var picker = (PeoplePickerControl)Editors(Pane(Open(item)))["Assigned To:"];
            var offered = new List<string>();
            Action<string[]> pick = names => host.Ui(() =>
            {
                WhenShown<UserGroupSelector>(d =>
                {
                    var list = All<ListBox>(d).Single();
                    offered = list.Items.Cast<object>().Select(u => list.GetItemText(u)).ToList();
                    foreach (var n in names) list.SetSelected(offered.IndexOf(n), true);
                    d.DialogResult = DialogResult.OK;
                });
                // Clicking "+1" opens the selector modally; offered keeps what it listed in list
                // order.
                All<Button>(picker).Single(b => b.Text == "+1").PerformClick();
            });
            Func<string[]> chosen = () => host.Ui(() => picker.Users.Select(u => u.Name).ToArray());
            Assert.Equal(new[] { "Alex Admin" }, chosen());
            pick(new[] { "Beth Baker" });
            Assert.Equal(new[] { "Alex Admin", "Beth Baker", "Carl Cole" }, offered);
            // Picking Beth while Alex is held changes nothing: a single-user field keeps its one
            // user.
            Assert.Equal(new[] { "Alex Admin" }, chosen());
            host.Ui(() =>
            {
                var remove = All<LinkLabel>(picker).Single(l => l.Text == "\u00d7");
                // The "×" link removes the held user; OnLinkClicked is protected, so it is reached
                // through Call.
                Call(remove, typeof(LinkLabel), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(remove.Links[0]));
            });
            Assert.Empty(chosen());
            Assert.False(host.Ui(() => item.Saved));
            pick(new[] { "Carl Cole", "Beth Baker" });
            // The order names are ticked in does not decide: Beth, listed before Carl, is the one
            // kept.
            Assert.Equal(new[] { "Beth Baker" }, chosen());
            host.Ui(() => item.Save());
            // User values come back as id;#name, so user 2 is Beth Baker.
            SyncUntil(() => Server(1, "AssignedTo") == "2;#Beth Baker");
        }

        [Fact]
        public void SavingIsRefusedWithAMessageWhileARequiredFieldIsEmpty()
        {
            sp.AddField(TasksId, "<Field Type='Text' Name='Region' DisplayName='Region' Required='TRUE' SourceID='" + TasksId.ToString("B") + "' />", true);
            sp.AddField(TasksId, "<Field Type='Number' Name='Budget' DisplayName='Budget' Required='TRUE' SourceID='" + TasksId.ToString("B") + "' />", true);
            var folder = LinkTasks();
            var item = Task(folder, "Order supplies");
            var editors = Editors(Pane(Open(item)));
            var captions = new List<string>();
            // The answer is set up before Save, so the message box that refuses the save is closed
            // with OK; DoEvents lets it run.
            Action save = () => host.Ui(() => { Answer(DialogResult.OK, captions); item.Save(); Application.DoEvents(); });
            host.Ui(() => editors["Effort (hours):"].Text = "2");
            save();
            Assert.Equal(new[] { "Required field information missing" }, captions);
            Assert.False(host.Ui(() => item.Saved));
            host.Ui(() => editors["Region:"].Text = "North");
            save();
            // Region filled but Budget still empty: the save is refused again with a second
            // message.
            Assert.Equal(2, captions.Count);
            Assert.False(host.Ui(() => item.Saved));
            // No answer is set up here, so any message box would stay open and block the test;
            // this also checks that none appears once both fields hold values.
            host.Ui(() => { editors["Budget:"].Text = "120"; item.Save(); Application.DoEvents(); });
            Assert.Equal(2, captions.Count);
            Assert.True(host.Ui(() => item.Saved));
        }

        [Fact]
        public void EachEditorGivesItsTypedValueAndTheListGetsItInItsOwnForm()
        {
            foreach (var f in MoreFields) sp.AddField(TasksId, f.Replace(" />", " SourceID='" + TasksId.ToString("B") + "' />"), true);
            var folder = LinkTasks();
            var item = Task(folder, "Order supplies");
            var editors = Editors(Pane(Open(item)));
            host.Ui(() =>
            {
                ((ComboBoxEdit)editors["Phase:"]).SelectedItem = "Build";
                // All choices but Blue are ticked, giving Red and Green in list order.
                foreach (var c in ((CheckedComboBoxEdit)editors["Teams:"]).Properties.Items.Cast<CheckedListBoxItem>().Where(c => c.Description != "Blue"))
                    c.CheckState = CheckState.Checked;
                var review = (DateTimeControl)editors["Review:"];
                // The date editor is enabled before its value is set.
                review.Enabled = true;
                review.DateTime.Value = new DateTime(2027, 1, 15);
                ((CheckEdit)editors["Billable:"]).Checked = true;
                editors["Effort (hours):"].Text = "7.5";
                // GetTypedData is read from the ItemDataEditor that holds the editors, before the
                // save.
                var data = ((ItemDataEditor)editors["Phase:"].Parent).GetTypedData();
                Assert.Equal("Build", ((ChoiceValue)data["Phase"]).Choices.Single().Value);
                Assert.Equal(new[] { "Red", "Green" }, ((ChoiceValue)data["Teams"]).Choices.Select(c => c.Value));
                Assert.Equal(new DateTime(2027, 1, 15), ((DateTime)data["Review"]).Date);
                Assert.Equal(true, data["Billable"]);
                Assert.Equal(7.5m, data["Effort"]);
                item.Save();
            });
            // Item 3 is Order supplies; Phase is waited for, then the other columns are read.
            SyncUntil(() => Server(3, "Phase") == "Build");
            // Multi-choice values are joined with ;#, a boolean is stored as "1" and the number
            // keeps its invariant text.
            Assert.Equal(new[] { "Red;#Green", "1", "7.5" }, new[] { Server(3, "Teams"), Server(3, "Billable"), Server(3, "Effort") });
            // Only the date part is checked; a time part follows it.
            Assert.StartsWith("2027-01-15", Server(3, "Review"));
        }

        [Fact]
        public void UnlinkingLeavesTheItemAndTheListItemButNotTheLink()
        {
            var folder = LinkTasks();
            var item = Task(folder, "Review contract");
            var inspector = Open(item);
            var button = new Core.RibbonControl { Id = "irShare", Context = inspector };
            Action<bool> choose = tick => host.Ui(() =>
            {
                WhenShown<SourceSelectorDialog>(d => { All<CheckedListBox>(d).Single().SetItemChecked(0, tick); d.DialogResult = DialogResult.OK; });
                host.Module.irShare_OnAction(button);
                // Saving after the choice is what turns the link change into a stored state, which
                // the waits below poll for up to 5 s.
                item.Save();
            });
            Assert.Equal(new[] { DataItemViewItem.LinkStates.Active }, States(folder, item));
            choose(false);
            WaitFor(() => States(folder, item).SequenceEqual(new[] { DataItemViewItem.LinkStates.NotLinked }), 5);
            // The next sync (it brings a linked item's edit up) neither sends the unlinked item's edit nor deletes either side.
            var budget = Task(folder, "Prepare budget");
            host.Ui(() =>
            {
                item.Subject = "Review contract (local)";
                item.Save();
                budget.Subject = "Prepare the budget";
                budget.Save();
            });
            // The linked item's edit reaching the server shows the sync has run.
            SyncUntil(() => ServerItems("Title").Any(i => i.Values["Title"] == "Prepare the budget"));
            Assert.Equal(3, host.Ui(() => folder.Items.Count));
            // The unlinked item's local rename did not reach the server: item 2 keeps its old
            // title, and the folder still holds three items.
            Assert.Contains(ServerItems("Title"), i => i.Id == 2 && i.Values["Title"] == "Review contract");
            choose(true);
            WaitFor(() => States(folder, item).SequenceEqual(new[] { DataItemViewItem.LinkStates.Active }), 5);
        }
    }
}
