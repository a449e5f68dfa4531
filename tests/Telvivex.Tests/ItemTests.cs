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
using Obvirio.Telvivex.OutlookSupport;
using DevExpress.XtraEditors;
using Xunit;
using Core = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    // The item jobs on a task folder linked to the stand-in's Tasks list, entered as the host enters them.
    [Collection("Addin")]
    public class ItemTests : IDisposable
    {
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        readonly SharePointServer sp = new SharePointServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), 0);
        readonly AddinHost host;
        readonly ADXOlFormsManager forms;

        public ItemTests()
        {
            sp.Start();
            host = new AddinHost();
            forms = host.Module.GetContainer().Components.OfType<ADXOlFormsManager>().Single();
            // ApplyTo re-runs form creation for the inspector, as the host does.
            forms.ApplyRequested += (fi, insp) => Show(CreateForm(fi, insp, null));
        }

        public void Dispose()
        {
            host.Ui(() => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f.Name != "").ToList()) f.Dispose(); });
            sp.Stop();
            host.Dispose();
        }

        static void WaitFor(Func<bool> done, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
                if (DateTime.Now > end) throw new TimeoutException();
        }

        // Acts on the first shown form of type T (modal dialogs and message boxes run their own loop).
        static void WhenShown<T>(Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                timer.Dispose();
                act(form);
            };
            timer.Start();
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
                manipulator.FetchSettings(f, new Uri(sp.SiteUrl + "/"), TasksId, out settings);
                settings.SourceSettings.SourceName = "Tasks";
                WhenShown<SettingsWindow>(w => w.DialogResult = DialogResult.OK);
                Assert.True(manipulator.ShowFolderSourceSettings(f, ref settings));
                manipulator.FinalizeAddSource(f, settings);
                return f;
            });
            SyncUntil(() => folder.Items.Count == 3);
            return folder;
        }

        // The add-in's own early-run trigger (SyncManager.QueueSync), then wait until done holds on the UI thread.
        void SyncUntil(Func<bool> done)
        {
            var manager = (SyncManager)typeof(AddinModule).GetField("syncManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Module);
            manager.QueueSync();
            WaitFor(() => host.Ui(done));
        }

        Outlook.TaskItem Task(Outlook.Folder folder, string subject)
        {
            return host.Ui(() => folder.Items.Cast<Outlook.TaskItem>().Single(t => t.Subject == subject));
        }

        // The host's form creation: BeforeFormInstanceCreate, then FormClassName created from the add-in's assembly.
        ADXOlForm CreateForm(ADXOlFormsCollectionItem fi, object inspector, object explorer)
        {
            if (forms.RaiseBeforeFormInstanceCreate(fi, inspector)) return null;
            var form = (ADXOlForm)Activator.CreateInstance(typeof(AddinModule).Assembly.GetType(fi.FormClassName, true), true);
            fi.RegisterForm(form, inspector, explorer);
            return form;
        }

        static void Show(ADXOlForm form)
        {
            if (form == null) return;
            form.RaiseBeforeFormShow();
            form.Show();
            form.RaiseAfterFormShow();
        }

        // Opening an item: a new inspector (NewInspector), then its task-inspector forms created and shown.
        Outlook.Inspector Open(object item)
        {
            return host.Ui(() =>
            {
                var inspector = new Outlook.Inspector(item);
                host.Outlook.Inspectors.Add(inspector);
                forms.RaiseNewInspector(inspector);
                foreach (var fi in forms.Items.Where(i => ((int)i.InspectorItemTypes & (int)ADXOlInspectorItemTypes.olTask) != 0).ToList())
                    Show(CreateForm(fi, inspector, null));
                return inspector;
            });
        }

        RemoteItemForm Pane(Outlook.Inspector inspector)
        {
            return host.Ui(() => forms.Items.SelectMany(i => i.Forms).OfType<RemoteItemForm>().LastOrDefault(f => f.InspectorObj == inspector && f.Visible));
        }

        static IEnumerable<T> All<T>(Control root) where T : Control
        {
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
            WaitFor(() => host.Ui(() => All<ItemDataEditor>(pane).Any(e => e.Controls.Count > 0)), 10);
            return host.Ui(() =>
            {
                var rows = All<ItemDataEditor>(pane).Single().Controls.Cast<Control>().ToList();
                return Enumerable.Range(0, rows.Count / 2).ToDictionary(i => rows[2 * i].Text.TrimEnd('*'), i => rows[2 * i + 1]);
            });
        }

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
            foreach (var f in MoreFields) sp.AddField(TasksId, f.Replace(" />", " SourceID='" + TasksId.ToString("B") + "' />"), true);
            var folder = LinkTasks();
            // SchemaSync's queued run (15 s after the link) stores the values the form's lookups are filled from.
            var site = new Uri(sp.SiteUrl + "/");
            var customers = new LookupValueAccess.ValueSetId(null, null, "{DBDFE68E-7465-4272-838D-B81CD9504B29}", "Title");
            WaitFor(() => host.Ui(() => host.Module.AtxP.AtomicTx(atx => new LookupValueAccess().GetValues(atx, site, customers).Any())));
            var item = Task(folder, "Prepare budget");
            var pane = Pane(Open(item));
            var editors = Editors(pane);
            Assert.Equal(new[] { "Assigned To:PeoplePickerControl", "Customer:ComboBoxEdit", "Effort (hours):TextEdit", "Billable:CheckEdit",
                "Region:TextEdit", "Notes:HtmlEditor", "Phase:ComboBoxEdit", "Teams:CheckedComboBoxEdit", "Review:DateTimeControl" },
                editors.Select(e => e.Key + e.Value.GetType().Name));
            host.Ui(() =>
            {
                Assert.Contains(All<InformationBox>(pane), b => b.Message.Contains("evaluation"));
                var customer = (ComboBoxEdit)editors["Customer:"];
                Assert.Equal("Miller", customer.Text);
                Assert.Contains(customer.Properties.Items.Cast<ItemDataEditor.LookupItem>(), i => i.DisplayValue == "Novak" && i.LookupKey != null);
                Assert.True(item.Saved);
                editors["Effort (hours):"].Text = "8";
                editors["Region:"].Text = "North";
                Assert.False(item.Saved);
                item.Save();
            });
            SyncUntil(() => Server(1, "Region") == "North");
            Assert.Equal("8", Server(1, "Effort"));
        }

        [Fact]
        public void NotifyTeamLinksAndUnlinksTheItemAndThePaneFollows()
        {
            var folder = LinkTasks();
            var item = Task(folder, "Review contract");
            var inspector = Open(item);
            var button = new Core.RibbonControl { Id = "irShare", Context = inspector };
            Func<string> label = () => host.Ui(() => host.Module.irShare_GetLabel(button));
            Assert.True(host.Ui(() => host.Module.irShare_GetEnabled(button)));
            Assert.Equal("Notify Team (1/1)", label());
            Assert.NotNull(Pane(inspector));

            Action<bool> choose = tick => host.Ui(() =>
            {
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
            Assert.False(host.Ui(() => item.Saved));
            choose(true);
            Assert.Equal("Notify Team (1/1)", label());
            Assert.NotNull(Pane(inspector));
        }

        // The sources the add-in's model connects the item to (as DetermineAttachedSources reads them).
        Guid[] Links(Outlook.Folder folder, object item)
        {
            return host.Ui(() => host.Module.AtxP.AtomicTx(atx =>
            {
                var vi = new ModelAccess().FindPrimaryViewItem(atx, folder, OutlookItem.Borrow(item).RecordKey);
                return vi == null ? new Guid[0] : new ModelAccess().ConnectedSources(atx, vi).ToArray();
            }));
        }

        // The item menu as the host builds it (Outlook's Open first, id 1661), the add-in's button run, and the pop-up
        // selector ticked or unticked, then left (it applies the links when it closes).
        void AttachMenu(object item, bool tick)
        {
            host.Ui(() =>
            {
                var bar = new Core.CommandBar("Context Menu");
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 1661).Caption = "Open";
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 2).Caption = "Copy";
                bar.Controls.Add(Core.MsoControlType.msoControlButton, 3).Caption = "Delete";
                var events = host.Module.GetContainer().Components.OfType<ADXOutlookAppEvents>().Single();
                events.RaiseItemContextMenuDisplay(bar, new Outlook.Selection(new[] { item }));
                bar.Controls.Cast<Core.CommandBarControl>().Single(c => c.Caption == "Attach to Source").Execute();
                var popup = Application.OpenForms.OfType<SourceSelectorWindow>().Single();
                var box = All<CheckBox>(popup).Single();
                Assert.Equal("Tasks", box.Text);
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
            var source = SourceController.ComputeSourceGuid(new Uri(sp.SiteUrl + "/"), TasksId);
            Assert.Empty(Links(folder, item));
            AttachMenu(item, true);
            Assert.Equal(new[] { source }, Links(folder, item));
            SyncUntil(() => ServerItems("Title").Any(i => i.Values["Title"] == "Book the venue"));
            AttachMenu(item, false);
            Assert.Empty(Links(folder, item));
        }
    }
}
