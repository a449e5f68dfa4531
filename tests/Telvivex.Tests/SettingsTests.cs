/*
 * Drives the add-in inside an AddinHost through its folder and options property pages, its licence
 * and disable-mode checks, and its connection layer's authentication prompts. Each test checks
 * what reaches the settings, the registry, Outlook and the sync engines. Answers scripts the modal
 * windows each action opens, and its Field and Click helpers reach private controls by reflection.
 * Most calls into the add-in go through host.Ui, and pages are built and shown the way the host
 * builds them before their controls are used. RegistryValues saves and restores the values the
 * options page writes, and AuthServer gives NTLM and forms-login answers on a loopback port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Win32;
using Obvirio.Telvivex;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizard.Standard;
using Xunit;
using static Telvivex.Tests.Answers;
using Outlook = Microsoft.Office.Interop.Outlook;
using Answer = System.Tuple<System.Func<System.Windows.Forms.Form, bool>, System.Action<System.Windows.Forms.Form>>;

namespace Telvivex.Tests
{
    // Answers the modal windows the add-in opens: a timer on the UI thread looks at the visible windows, topmost first,
    // for the one the next answer is for; the answer is used up, then acts (it may open the next modal window).
    // Past the deadline all windows close.
    sealed class Answers : IDisposable
    {
        /// <summary>
        /// Answers are kept in the order they must be used. Only the head of the queue is matched,
        /// so any window that is not the head's target stays open until the deadline.
        /// </summary>
        readonly Queue<Answer> queue = new Queue<Answer>();
        /// <summary>
        /// A Forms timer raises Tick on the thread that created it, so an Answers must be
        /// constructed on the UI thread, which is why the tests build it inside host.Ui.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Fixed when the Answers is created; from 30 seconds later on, every tick closes all
        /// visible taskbar windows, which ends a test stuck on a dialog.
        /// </summary>
        readonly DateTime deadline = DateTime.Now.AddSeconds(30);

        /// <summary>
        /// Pairs a match with an action for one window type. The match needs the form to be a T and
        /// to pass when, if when is given; the action casts the form back to T. For example,
        /// On&lt;SettingsWindow&gt;(w =&gt; Click(w, "uxOK")) confirms the first visible
        /// SettingsWindow.
        /// </summary>
        public static Answer On<T>(Action<T> act, Func<T, bool> when = null) where T : Form
        {
            return Tuple.Create<Func<Form, bool>, Action<Form>>(f => f is T t && (when == null || when(t)), f => act((T)f));
        }

        public Answers(params Answer[] answers)
        {
            foreach (var a in answers) queue.Enqueue(a);
            timer.Tick += (s, e) =>
            {
                // Only visible windows shown in the taskbar count, so the property page's own host
                // dialog is never matched or closed. The list is reversed so the most recently
                // opened window is tried first.
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.ShowInTaskbar).Reverse().ToList();
                if (DateTime.Now > deadline) { open.ForEach(f => f.Close()); return; }
                // Peek leaves the answer queued until a matching window appears; ticks in between
                // do nothing.
                var form = queue.Count == 0 ? null : open.FirstOrDefault(queue.Peek().Item1);
                // Posted: Mono does not tick a timer again while its Tick handler runs, so a modal window opened
                // from inside it would never be answered.
                if (form != null) form.BeginInvoke(queue.Dequeue().Item2, form);
            };
            timer.Start();
        }

        /// <summary>
        /// The number of answers not yet used. The tests assert 0 to prove that each expected
        /// window appeared and was answered.
        /// </summary>
        public int Left { get { return queue.Count; } }

        public void Dispose() { timer.Dispose(); }

        /// <summary>
        /// Looks for the instance field on the object's type and then on each base type in turn,
        /// because GetField does not return private fields declared on a base class. Throws
        /// MissingFieldException when no level has the field, and the cast throws if the field
        /// holds some other type.
        /// </summary>
        public static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        /// <summary>
        /// PerformClick raises the button's Click as a user click would, so the form's own handlers
        /// run.
        /// </summary>
        public static void Click(object o, string button) { Field<Button>(o, button).PerformClick(); }
    }

    /// <summary>
    /// Tests in the Addin collection run one after another, never in parallel, and the SharePoint
    /// fixture is built once for this class.
    /// </summary>
    [Collection("Addin")]
    public class SettingsTests : IClassFixture<SharePointFixture>
    {
        /// <summary>
        /// The ID of the Tasks list the wizard adds; a source controller is looked up by the site
        /// URL together with this ID.
        /// </summary>
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        readonly SharePointFixture sp;
        public SettingsTests(SharePointFixture fixture) { sp = fixture; }

        // As the host: the page is created by reflection from its type name and loads when its window shows.
        static ADXOlPropertyPage ShowPage(AddinHost host, string type)
        {
            // Passing true lets a non-public constructor be used. GetType with true throws if the
            // type name is not in the add-in's assembly.
            var page = (ADXOlPropertyPage)Activator.CreateInstance(host.Module.GetType().Assembly.GetType(type, true), true);
            // The host dialog is kept out of the taskbar, so Answers neither matches nor closes
            // it.
            var dialog = new Form { ShowInTaskbar = false };
            dialog.Controls.Add(page);
            // Showing the dialog is what loads the page, so its controls are filled before the
            // page is returned.
            dialog.Show();
            return page;
        }

        /// <summary>
        /// Single throws unless the module's container holds exactly one ADXOutlookAppEvents
        /// component.
        /// </summary>
        static ADXOutlookAppEvents Events(AddinHost host) { return host.Module.GetContainer().Components.OfType<ADXOutlookAppEvents>().Single(); }

        // Host rows 14-16: Folder Properties raises NamespaceOptionPagesAdd, then NamespaceBeforeOptionPageAdd, then
        // shows the folder page.
        static ADXOlPropertyPage OpenFolderPage(AddinHost host, Outlook.Folder folder)
        {
            Events(host).RaiseNamespaceOptionPagesAdd(new List<object>(), folder);
            // A false result from BeforeOptionPageAdd means the page is not cancelled for this
            // folder; the offered check in a later test reads it the same way.
            Assert.False(Events(host).RaiseNamespaceBeforeOptionPageAdd(folder));
            // Only the module's first folder page type is shown.
            return ShowPage(host, host.Module.FolderPages[0].PageType);
        }

        // Host row 17: the options page is the module's PageType.
        static object OpenOptionsPage(AddinHost host, out ADXOlPropertyPage page)
        {
            page = ShowPage(host, host.Module.PageType);
            // The options page keeps its controls in uxPropertyPane, which is returned so the
            // tests can read and set them.
            return Field<object>(page, "uxPropertyPane");
        }

        /// <summary>
        /// Closing the host dialog ends the page; like every other page call, this is done on the
        /// UI thread.
        /// </summary>
        static void Close(AddinHost host, ADXOlPropertyPage page) { host.Ui(() => page.ParentForm.Close()); }

        static Outlook.Folder Default(AddinHost host, Outlook.OlDefaultFolders which)
        {
            return (Outlook.Folder)host.Outlook.Session.GetDefaultFolder(which);
        }

        // The add-source wizard from the page: list URL, then Finish, then OK in its settings window.
        Answer[] AddTasksList()
        {
            // The list's AllItems view address, typed in as a user would paste it.
            var url = sp.Server.SiteUrl + "/Lists/Tasks/AllItems.aspx";
            // Three answers in order: the input step gets the URL and advances, the step named
            // AddStep advances again, and then the settings window is confirmed with OK. The when
            // conditions stop the two wizard answers from matching the same step.
            return new[] {
                On<WizardForm>(w => { Field<TextBox>(w.VisibleWizardPage, "uxSource").Text = url; w.InitiateAction(WizardActions.Advance); },
                    w => w.VisibleWizardPage is InputStep),
                On<WizardForm>(w => w.InitiateAction(WizardActions.Advance), w => w.VisibleWizardPage.GetType().Name == "AddStep"),
                On<SettingsWindow>(w => Click(w, "uxOK")),
            };
        }

        /// <summary>
        /// The folder page keeps its source list and buttons in uxFolderPropertyPane.
        /// </summary>
        static object Pane(ADXOlPropertyPage page) { return Field<object>(page, "uxFolderPropertyPane"); }

        static string[] Sources(ADXOlPropertyPage page)
        {
            var list = Field<ListBox>(Pane(page), "uxSourceList");
            // GetItemText gives each item's displayed text, so the tests compare list names as
            // shown, such as Tasks.
            return list.Items.Cast<object>().Select(i => list.GetItemText(i)).ToArray();
        }

        [Fact]
        public void FolderPageAddsEditsAndRemovesASourceAndApplyStoresEachStep()
        {
            using (var host = new AddinHost())
            {
                // Outlook objects are fetched and used on the UI thread through host.Ui.
                var tasks = host.Ui(() => Default(host, Outlook.OlDefaultFolders.olFolderTasks));
                var folderId = host.Ui(() => new OutlookId(tasks));
                var web = new Uri(sp.Server.SiteUrl + "/");
                var settings = host.Module.SettingManager;
                var page = host.Ui(() => OpenFolderPage(host, tasks));
                // A freshly loaded page is not dirty.
                Assert.False(host.Ui(() => page.QueryDirty()));
                using (var answers = host.Ui(() => new Answers(AddTasksList())))
                {
                    // The click runs the add-source wizard modally inside host.Ui, and Answers
                    // closes each window in turn, so the call returns only after OK.
                    host.Ui(() => Click(Pane(page), "uxAddConnection"));
                    Assert.Equal(0, answers.Left);
                }
                Assert.Equal(new[] { "Tasks" }, host.Ui(() => Sources(page)));
                Assert.True(host.Ui(() => page.QueryDirty()));
                // Adding a source stores nothing by itself. DoApply writes the folder settings and
                // clears the dirty flag.
                Assert.Null(host.Ui(() => settings.GetFolderSettings(folderId)));
                host.Ui(() => page.DoApply());
                Assert.False(host.Ui(() => page.QueryDirty()));
                // The link's SourceGuid identifies the source; the controller found by site and
                // list ID must carry the same GUID.
                var link = host.Ui(() => settings.GetFolderSettings(folderId).SourceLinks.Single()).SourceGuid;
                var controller = host.Ui(() => host.Module.ControllerManager.GetSourceController(web, TasksId));
                Assert.Equal(link, controller.SourceGuid);

                // Settings...: a new category (created in Outlook, mapped as its "[PS] - " copy), the My Tasks view,
                // a reminder threshold, only my tasks; Update schema downloads the schema, Reset drops the change token.
                host.Ui(() => host.Module.AtxP.AtomicTx(atx => controller.SetLastChangeToken(atx, "1;3;token")));
                // The first answer clicks the button inside uxCategoryName, which opens
                // AddCategory; that window names a category and confirms. The settings window is
                // then filled in and confirmed. The change token stored just above is what lets
                // Reset's effect show as null afterwards.
                using (var answers = host.Ui(() => new Answers(
                    On<SettingsWindow>(w => w.Controls.Find("uxCategoryName", true)[0].Controls.OfType<Button>().Single().PerformClick()),
                    On<AddCategory>(w => { w.Controls.OfType<TextBox>().Single().Text = "Team"; w.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick(); }),
                    On<SettingsWindow>(w =>
                    {
                        // Index 1 of the view list is stored below as myTasks.
                        Field<ComboBox>(w, "uxDefaultView").SelectedIndex = 1;
                        // This mode together with the threshold of 3 becomes a three-day
                        // ReminderThreshold once applied.
                        Field<ComboBox>(w, "uxReminderMode").SelectedItem = "less than";
                        Field<NumericUpDown>(w, "uxReminderThreshold").Value = 3;
                        Field<CheckBox>(w, "uxDownloadOnlyMyTasks").Checked = true;
                        // The uxSourcePage tab is selected first, so the tab holding the next two
                        // buttons is the one shown.
                        Field<DevExpress.XtraTab.XtraTabControl>(w, "uxPages").SelectedTabPage = Field<DevExpress.XtraTab.XtraTabPage>(w, "uxSourcePage");
                        // Update schema and Reset act on the source controller at once, before OK,
                        // as the transaction check after the window shows.
                        Click(w, "uxUpdateSchema");
                        Click(w, "uxResetSource");
                        Click(w, "uxOK");
                    }))))
                {
                    host.Ui(() => Click(Pane(page), "uxSettings"));
                    Assert.Equal(0, answers.Left);
                }
                host.Ui(() => host.Module.AtxP.AtomicTx(atx =>
                {
                    Assert.Null(controller.GetLastChangeToken(atx));
                    Assert.NotNull(controller.GetRemoteSchema(atx).LastSuccesfulDownloadTime);
                }));
                // The settings window's choices wait for Apply: the page is dirty and the mapped
                // category is still null.
                Assert.True(host.Ui(() => page.QueryDirty()));
                Assert.Null(host.Ui(() => settings.GetFolderSourceSettings(folderId, link).MappedCategory));
                host.Ui(() => page.DoApply());
                var fs = host.Ui(() => settings.GetFolderSourceSettings(folderId, link));
                // After Apply, the category is stored as its prefixed copy, the view as myTasks
                // and the task rule as DownloadOnlyMyTasks.
                Assert.Equal(new object[] { "[PS] - Team", "myTasks", FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks }, new object[] { fs.MappedCategory, fs.DefaultOutlookView, fs.TaskSyncRule });
                Assert.Equal(TimeSpan.FromDays(3), host.Ui(() => settings.GetFolderSettings(folderId).ReminderThreshold));
                // Both the typed category and its prefixed copy exist in Outlook, in the order
                // they were created.
                Assert.Equal(new[] { "Team", "[PS] - Team" }, host.Ui(() => host.Outlook.Session.Categories.Cast<Outlook.Category>().Select(c => c.Name).ToArray()));
                // Applying also creates the My Tasks view in the task folder.
                Assert.Contains("My Tasks", host.Ui(() => tasks.Views.Cast<Outlook.View>().Select(v => v.Name).ToArray()));
                Close(host, page);

                // Opened again: Remove marks the page dirty; Apply unlinks the source and its controller is gone.
                page = host.Ui(() => OpenFolderPage(host, tasks));
                // Reopening the page loads the stored link, so the source is listed again.
                Assert.Equal(new[] { "Tasks" }, host.Ui(() => Sources(page)));
                host.Ui(() => Click(Pane(page), "uxDeleteSource"));
                Assert.True(host.Ui(() => page.QueryDirty()));
                host.Ui(() => page.DoApply());
                // The folder settings remain but with an empty link list, and no controller is
                // left for the site and list ID.
                Assert.Empty(host.Ui(() => settings.GetFolderSettings(folderId).SourceLinks));
                Assert.Null(host.Ui(() => host.Module.ControllerManager.GetSourceController(web, TasksId)));
                Close(host, page);
            }
        }

        [Fact]
        public void FolderPageClosedWithoutApplyStoresNothing()
        {
            using (var host = new AddinHost())
            {
                var tasks = host.Ui(() => Default(host, Outlook.OlDefaultFolders.olFolderTasks));
                var page = host.Ui(() => OpenFolderPage(host, tasks));
                // The click returns only after the wizard's windows close, so the answers can be
                // disposed right after it.
                using (var answers = host.Ui(() => new Answers(AddTasksList())))
                    host.Ui(() => Click(Pane(page), "uxAddConnection"));
                Assert.True(host.Ui(() => page.QueryDirty()));
                // Closing without DoApply drops the added source: afterwards there are neither
                // folder settings nor a controller.
                Close(host, page);
                Assert.Null(host.Ui(() => host.Module.SettingManager.GetFolderSettings(new OutlookId(tasks))));
                Assert.Null(host.Ui(() => host.Module.ControllerManager.GetSourceController(new Uri(sp.Server.SiteUrl + "/"), TasksId)));
            }
        }

        [Fact]
        public void FolderPageIsOfferedOnlyForLocalCalendarContactAndTaskFolders()
        {
            using (var host = new AddinHost())
            {
                // A folder counts as offered when BeforeOptionPageAdd returns false, the same rule
                // OpenFolderPage asserts.
                Func<Outlook.Folder, bool> offered = f => host.Ui(() => !Events(host).RaiseNamespaceBeforeOptionPageAdd(f));
                var types = new[] { Outlook.OlItemType.olAppointmentItem, Outlook.OlItemType.olContactItem, Outlook.OlItemType.olTaskItem };
                // The folders under the Inbox's parent, so the Inbox and its siblings.
                var all = host.Ui(() => ((Outlook.Folder)Default(host, Outlook.OlDefaultFolders.olFolderInbox).Parent).Folders.Cast<Outlook.Folder>().ToList());
                // Four distinct default item types against three accepted ones ensure that the
                // loop checks at least one folder that is refused.
                Assert.Equal(4, all.Select(f => f.DefaultItemType).Distinct().Count());
                foreach (var f in all)
                    Assert.Equal(types.Contains(f.DefaultItemType), offered(f));
                // A SharePoint-linked task folder (the stand-in has no public way to link one).
                var linked = host.Ui(() => (Outlook.Folder)Default(host, Outlook.OlDefaultFolders.olFolderTasks).Folders.Add("Team Tasks", Outlook.OlItemType.olTaskItem));
                // A task folder is created for this check and marked as linked by setting
                // SharePoint, through reflection, on the object held in its private F field.
                var fld = typeof(Outlook.Folder).GetField("F", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(linked);
                fld.GetType().GetField("SharePoint").SetValue(fld, true);
                Assert.False(offered(linked));
            }
        }

        /// <summary>
        /// Returns the Text of a named private control, which serves for labels and text boxes
        /// alike.
        /// </summary>
        static string Text(object pane, string label) { return Field<Control>(pane, label).Text; }

        // Keeps the values the options page writes under HKCU\Software\Telvivex and puts them back.
        sealed class RegistryValues : IDisposable
        {
            /// <summary>
            /// Taken at construction: each value, or null where the value is absent.
            /// </summary>
            readonly Dictionary<string, object> saved = new[] { "DisableWhen", "SuppressedActivationModes", "LogLevel", "LogFile" }.ToDictionary(n => n, Get);
            /// <summary>
            /// CreateSubKey opens the key for writing, creating it first if it is missing.
            /// </summary>
            static RegistryKey Key() { return Registry.CurrentUser.CreateSubKey(@"Software\Telvivex"); }
            public static object Get(string name) { using (var key = Key()) return key.GetValue(name); }
            public static void Set(string name, int value) { using (var key = Key()) key.SetValue(name, value, RegistryValueKind.DWord); }
            /// <summary>
            /// Restores the saved values: those absent at the start are deleted, with false so an
            /// already missing value throws nothing, and the rest are written back. Tests call this
            /// early, and it runs again at the end of the using with the same result.
            /// </summary>
            public void Dispose()
            {
                using (var key = Key())
                    foreach (var kv in saved)
                        if (kv.Value == null) key.DeleteValue(kv.Key, false); else key.SetValue(kv.Key, kv.Value);
            }
        }

        [Fact]
        public void OptionsPageSavesDisableModesAndLogSettingsWhichTheNextStartReadsBack()
        {
            using (var registry = new RegistryValues())
            {
                ADXOlPropertyPage page = null;
                using (var host = new AddinHost())
                {
                    // The options pane is reached through host.Ui because its controls belong to
                    // the UI thread.
                    var pane = host.Ui(() => OpenOptionsPage(host, out page));
                    // A first start is enabled and running its evaluation.
                    Assert.Equal(new[] { "Enabled", "Evaluating (30 days left)" }, host.Ui(() => new[] { Text(pane, "uxState"), Text(pane, "uxLicense") }));
                    Assert.False(host.Ui(() => page.QueryDirty()));
                    host.Ui(() =>
                    {
                        // Both check boxes are set at once; the Apply below stores DisableWhen as
                        // AtStartup and SuppressedActivationModes as 2.
                        Field<CheckBox>(pane, "uxDisableAtStartup").Checked = Field<CheckBox>(pane, "uxNoPromptActivation").Checked = true;
                        Field<ComboBox>(pane, "uxLogLevel").SelectedItem = SourceLevels.Warning;
                        Field<TextBox>(pane, "uxLogFile").Text = "ProperSync-options";
                    });
                    Assert.True(host.Ui(() => page.QueryDirty()));
                    host.Ui(() => page.DoApply());
                    Assert.False(host.Ui(() => page.QueryDirty()));
                    Close(host, page);
                }
                // Read straight from the registry with no host running: the mode and the level as
                // ints, and the file name as text.
                Assert.Equal(new object[] { (int)DisableModes.AtStartup, 2, (int)SourceLevels.Warning, "ProperSync-options" },
                    new[] { "DisableWhen", "SuppressedActivationModes", "LogLevel", "LogFile" }.Select(RegistryValues.Get));

                // The next start is deferred: nothing loaded yet, the page shows the saved values; Enable now starts it.
                using (var host = new AddinHost())
                {
                    // With AtStartup saved in DisableWhen, the second host starts without enabling
                    // the module.
                    Assert.False(host.Ui(() => host.Module.Enabled));
                    var pane = host.Ui(() => OpenOptionsPage(host, out page));
                    // The old registry values are restored now that the page has read the saved
                    // ones, so the checks below still see the saved settings.
                    registry.Dispose();
                    Assert.Equal(new[] { true, true, false }, host.Ui(() => new[] { "uxDisableAtStartup", "uxNoPromptActivation", "uxDisableAlways" }.Select(n => Field<CheckBox>(pane, n).Checked).ToArray()));
                    Assert.Equal(SourceLevels.Warning, host.Ui(() => Field<ComboBox>(pane, "uxLogLevel").SelectedItem));
                    Assert.Equal("ProperSync-options", host.Ui(() => Text(pane, "uxLogFile")));
                    Assert.Equal(new[] { "Disabled by settings", "The evaluation can't be loaded." }, host.Ui(() => new[] { Text(pane, "uxState"), Text(pane, "uxLicense") }));
                    // uxActivate is disabled while the module is.
                    Assert.False(host.Ui(() => Field<Button>(pane, "uxActivate").Enabled));
                    // Enable now starts the module in place, and the pane's state and licence
                    // texts change to match.
                    host.Ui(() => Click(pane, "uxEnableNow"));
                    Assert.True(host.Ui(() => host.Module.Enabled));
                    Assert.Equal(new[] { "Enabled", "Evaluating (30 days left)" }, host.Ui(() => new[] { Text(pane, "uxState"), Text(pane, "uxLicense") }));
                    Close(host, page);
                }
            }
        }

        [Fact]
        public void ActivateOpensTheLicenceFormWhichPassesTheKeyOnAndReportsTheRefusal()
        {
            using (var host = new AddinHost())
            {
                ADXOlPropertyPage page = null;
                var pane = host.Ui(() => OpenOptionsPage(host, out page));
                string status = null;
                // status is written on the UI thread inside the answer and read after the using,
                // once the click has returned.
                using (var answers = host.Ui(() => new Answers(On<Obvirio.Telvivex.UI.LicenseForm>(f =>
                {
                    Field<Control>(f, "uxActivationKey").Text = "PSYNC-0001-0002-0003";
                    Click(f, "uxActivate");
                    status = Field<Control>(f, "uxStatusResult").Text;
                    Click(f, "uxClose");
                }))))
                {
                    host.Ui(() => Click(pane, "uxActivate"));
                    Assert.Equal(0, answers.Left);
                }
                // The form reports the refusal in its status, while the manager keeps its
                // evaluation state and an empty activation key.
                Assert.Equal("Activation failed. Refused: this stand-in licence server accepts no key.", status);
                var licence = host.Module.LicenseManager;
                Assert.True(licence.IsEvaluation);
                Assert.False(licence.IsRegistered);
                Assert.Equal("", licence.ActivationKey);
                Assert.Equal("Evaluating (30 days left)", host.Ui(() => Text(pane, "uxLicense")));
                Close(host, page);
            }
        }

        /// <summary>
        /// An engine counts as running while the System.Timers.Timer in its private timer field is
        /// enabled.
        /// </summary>
        static bool Running(AddinHost host, string engine)
        {
            return Field<System.Timers.Timer>(Field<object>(host.Module, engine), "timer").Enabled;
        }

        // The evaluation runs 30 days from the creation time of the add-in's config storage item in the Inbox
        // (SharedSettingsManager.EnsureCoreSettingStorage); here that item was made 31 days ago.
        static void CreatedLongAgo(AddinHost h)
        {
            // Passed as the AddinHost callback, so the storage item's date is changed before the
            // module checks the evaluation.
            var storage = Default(h, Outlook.OlDefaultFolders.olFolderInbox).GetStorage("propersync:Config", Outlook.OlStorageIdentifierType.olIdentifyByEntryID);
            storage.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x30070040", DateTime.UtcNow.AddDays(-31));
            // Save stores the changed property on the storage item.
            storage.Save();
        }

        [Fact]
        public void ExpiredEvaluationLeavesSyncAndSchemaEnginesStoppedAndTheStateSaysSo()
        {
            using (var host = new AddinHost(CreatedLongAgo))
            {
                // Here the module starts enabled despite the expired evaluation, but both engine
                // timers stay off.
                Assert.True(host.Module.LicenseManager.Expired);
                Assert.True(host.Ui(() => host.Module.Enabled));
                Assert.False(Running(host, "syncManager") || Running(host, "schemaSync"));
                ADXOlPropertyPage page = null;
                var pane = host.Ui(() => OpenOptionsPage(host, out page));
                Assert.Equal("This evaluation has expired", host.Ui(() => Text(pane, "uxLicense")));
                Close(host, page);
                // A source mapped to a folder queues a schema sync, which leaves a stopped engine stopped.
                page = host.Ui(() => OpenFolderPage(host, Default(host, Outlook.OlDefaultFolders.olFolderTasks)));
                using (var answers = host.Ui(() => new Answers(AddTasksList())))
                    host.Ui(() => Click(Pane(page), "uxAddConnection"));
                host.Ui(() => page.DoApply());
                // The source is still linked and its controller created; only the engines stay
                // stopped.
                Assert.NotNull(host.Ui(() => host.Module.ControllerManager.GetSourceController(new Uri(sp.Server.SiteUrl + "/"), TasksId)));
                Assert.False(Running(host, "syncManager") || Running(host, "schemaSync"));
                Close(host, page);
            }
        }

        [Fact]
        public void LicenceStatesFollowTheLicenceLibrarysAnswers()
        {
            // The library finds no stored key and validates none, so every copy is an evaluation running to the given date.
            var running = new LicenseManager(DateTime.Now.AddDays(10).AddHours(1), "", "PSYNC-DEFAULT");
            Assert.True(running.IsEvaluation);
            Assert.False(running.IsRegistered || running.Expired);
            Assert.Equal(11, running.DaysLeft);
            // The key is refused outright: the status is not valid, not an evaluation and not
            // waiting for activation.
            var status = running.ValidateLicense("PSYNC-0001-0002-0003", "");
            Assert.False(status.ValidLicense || status.IsEvaluation || status.NeedsActivation);
            Assert.False(running.Register(null, "PSYNC-0001-0002-0003"));
            Assert.False(running.IsRegistered);
            Assert.Equal("", running.ComputerKey);
            // A date one day in the past is expired yet still an evaluation, with DaysLeft at -1.
            var ended = new LicenseManager(DateTime.Now.AddDays(-1), "", "");
            Assert.True(ended.IsEvaluation && ended.Expired);
            Assert.Equal(-1, ended.DaysLeft);
        }

        /// <summary>
        /// DisableWhen holds the given modes only while the host is constructed; the using then
        /// restores the old values, so ResumeStartup and later hosts see the originals.
        /// </summary>
        static AddinHost StartWith(DisableModes modes, Action<AddinHost> before = null)
        {
            using (new RegistryValues())
            {
                RegistryValues.Set("DisableWhen", (int)modes);
                return new AddinHost(before);
            }
        }

        /// <summary>
        /// Opens the options page to read its state text, and closes it in the finally even when
        /// reading fails.
        /// </summary>
        static string State(AddinHost host)
        {
            ADXOlPropertyPage page = null;
            var pane = host.Ui(() => OpenOptionsPage(host, out page));
            try { return host.Ui(() => Text(pane, "uxState")); }
            finally { Close(host, page); }
        }

        [Fact]
        public void DisableModesNotRegisteredAndEvaluationExpiredStopStartupWithTheirReason()
        {
            // Resuming re-reads the registry: disabled while the mode is set, enabled once it is gone.
            using (var registry = new RegistryValues())
            using (var host = new AddinHost(h => RegistryValues.Set("DisableWhen", (int)DisableModes.NotRegistered)))
            {
                // ResumeStartup reads DisableWhen again; with NotRegistered set and no licence
                // registered, the module stays disabled and gives that reason.
                host.Ui(() => host.Module.ResumeStartup());
                Assert.False(host.Ui(() => host.Module.Enabled));
                Assert.Equal(DisableModes.NotRegistered, host.Module.DisableReason);
                Assert.Equal("Disabled: not registered", State(host));
                registry.Dispose();
                host.Ui(() => host.Module.ResumeStartup());
                Assert.True(host.Ui(() => host.Module.Enabled));
            }
            // EvalutaionExpired alone does not stop a running evaluation: the module is enabled
            // and both engines run.
            using (var host = StartWith(DisableModes.EvalutaionExpired))
            {
                Assert.True(host.Ui(() => host.Module.Enabled));
                Assert.True(Running(host, "syncManager") && Running(host, "schemaSync"));
            }
            // With the storage item dated 31 days back, the same mode stops startup.
            using (var host = StartWith(DisableModes.EvalutaionExpired, CreatedLongAgo))
            {
                Assert.False(host.Ui(() => host.Module.Enabled));
                Assert.Equal(DisableModes.EvalutaionExpired, host.Module.DisableReason);
                Assert.Equal("Disabled: the evaluation has expired", State(host));
            }
        }

        // The connection layer the SharePoint accesses share (ShadowAccess's ConnAgent), against AuthServer below.
        static Task<string> Fetch(AddinHost host, AuthServer server, string path = "sites/team/Lists/Tasks/AllItems.aspx")
        {
            // The realm's Path is the site root, so the prompt and any refusal belong to the site
            // rather than to the one page. The request runs on a pool thread, which leaves the UI
            // thread free to show the dialogs and answer them.
            var agent = host.Ui(() => host.Module.ConnectionAgent);
            var uri = new Uri(server.Url + path);
            var realm = new BasicAuthRealm { Path = new Uri(server.Url + "sites/team/") };
            return Task.Run(() => agent.GetResource(new ConnAgent.Resource { Uri = uri, BaseUri = uri, AuthRealm = realm }));
        }

        [Fact]
        public void On401TheCredentialsDialogAsksAndTheRetryUsesItsValues()
        {
            // server asks for NTLM and other for a forms login; other's _login path answers 200
            // without any challenge.
            using (var host = new AddinHost())
            using (var server = new AuthServer(false))
            using (var other = new AuthServer(true))
            {
                string message = null;
                var otherAnswered = false;
                // The dialog is matched by a title built from the server's host, and its first
                // label carries the requested URL.
                using (var answers = host.Ui(() => new Answers(On<Form>(f =>
                {
                    message = f.Controls.OfType<Label>().First().Text;
                    // A request to another server goes through while the dialog asks.
                    otherAnswered = Fetch(host, other, "_login").Wait(5000);
                    // The first box takes the domain and user and the second the password; the
                    // server checks only the domain and user.
                    var boxes = f.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = @"TEAM\beth";
                    boxes[1].Text = "secret";
                    f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                }, f => f.Text == "Connect to 127.0.0.1"))))
                {
                    var page = Fetch(host, server);
                    // The 30 seconds equal the Answers deadline, after which any stuck dialog is
                    // closed.
                    Assert.True(page.Wait(30000));
                    Assert.Equal("welcome", page.Result);
                    Assert.Equal(0, answers.Left);
                }
                Assert.Equal(server.Url + "sites/team/Lists/Tasks/AllItems.aspx", message);
                // The last NTLM answer the server saw carried the typed domain and user.
                Assert.Equal(@"TEAM\beth", server.Users.Last());
                Assert.True(otherAnswered);
            }
        }

        [Fact]
        public void FormsLoginOpensThePortalDialogAndCancellingItRefusesTheRequests()
        {
            using (var host = new AddinHost())
            using (var server = new AuthServer(true))
            {
                string title = null;
                // Closing the portal without logging in counts as refusing the request.
                using (var answers = host.Ui(() => new Answers(On<Obvirio.Telvivex.UI.FBALoginPortal>(f => { title = f.ResourceTitle; f.Close(); }))))
                {
                    var page = Fetch(host, server);
                    // Task.Wait wraps the failure in an AggregateException whose inner exception
                    // is the refusal.
                    var failure = Assert.Throws<AggregateException>(() => page.Wait(30000));
                    Assert.IsType<ConnAgent.ClientRefusesAuthException>(failure.InnerException);
                    Assert.Equal(0, answers.Left);
                }
                // The portal is titled with the realm's path, not with the requested page.
                Assert.Equal(server.Url + "sites/team/", title);
                // The refusal is kept for the realm: the next request fails at once, without asking.
                Assert.IsType<ConnAgent.ClientRefusesAuthException>(Assert.Throws<AggregateException>(() => Fetch(host, server).Wait(5000)).InnerException);
            }
        }
    }

    // A tiny server that wants NTLM (401 with WWW-Authenticate: NTLM, then its challenge; it notes the domain\user of
    // each answer and lets TEAM\beth in) or, with forms, a forms login (403 with X-Forms_Based_Auth_Required).
    sealed class AuthServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// Every domain and user pair from a Type 3 answer, in arrival order; the list is locked
        /// because the listener thread adds to it while the test may read it.
        /// </summary>
        public readonly List<string> Users = new List<string>();

        public AuthServer(bool forms)
        {
            // A TcpListener on port 0 is given a free port by the OS; that port is released and
            // then claimed by the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // One background thread answers the requests one at a time. GetContext throws once
            // Dispose closes the listener, and the catch turns that into the thread's exit.
            new Thread(() => { try { while (true) Answer(listener.GetContext(), forms); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext c, bool forms)
        {
            var res = c.Response;
            var auth = c.Request.Headers["Authorization"];
            // The value after "NTLM " is a base64 NTLM message; any other scheme, or no header at
            // all, leaves msg null.
            var msg = auth != null && auth.StartsWith("NTLM ") ? Convert.FromBase64String(auth.Substring(5)) : null;
            // Status 401 is kept unless a branch below changes it: forms logins answer 403, and
            // only an accepted path or user answers 200.
            int status = 401;
            // With forms, only /_login succeeds; every other path gets a 403 that points at it.
            if (forms && c.Request.Url.AbsolutePath == "/_login") status = 200;
            else if (forms) { res.AddHeader("X-Forms_Based_Auth_Required", Url + "_login"); status = 403; }
            else if (msg != null && msg[8] == 1)
            {
                // Type 2: signature, type, empty target name (offset 32), flags Unicode | NTLM, an 8-byte challenge.
                var challenge = Encoding.ASCII.GetBytes("NTLMSSP\0\x02\0\0\0\0\0\0\0\x20\0\0\0\x01\x02\0\0").Concat(Guid.NewGuid().ToByteArray().Take(8));
                // Eight bytes of a new GUID serve as the challenge, so each handshake gets its
                // own.
                res.AddHeader("WWW-Authenticate", "NTLM " + Convert.ToBase64String(challenge.ToArray()));
            }
            else if (msg != null)
            {
                // Type 3: domain and user are security buffers (length, then offset) at 28 and 36.
                Func<int, string> text = at => Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, at + 4), BitConverter.ToUInt16(msg, at));
                // For example, a buffer at 28 with length 8 and offset 64 reads the 4 UTF-16
                // characters in bytes 64 to 71.
                var user = text(28) + "\\" + text(36);
                lock (Users) Users.Add(user);
                // Any other user gets a bare NTLM challenge, which starts the handshake over.
                if (user == @"TEAM\beth") status = 200; else res.AddHeader("WWW-Authenticate", "NTLM");
            }
            else res.AddHeader("WWW-Authenticate", "NTLM");
            // Only a 200 response carries the body "welcome"; every other response has an empty
            // body and a ContentLength64 of 0.
            var body = Encoding.UTF8.GetBytes(status == 200 ? "welcome" : "");
            res.StatusCode = status;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            // Close sends the response and finishes this request.
            res.Close();
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends the answering thread.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }
}
