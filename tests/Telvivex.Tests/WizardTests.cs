/*
 * Each test gets a new AddinHost and the site URL of the SharePoint fixture shared by the class.
 * It opens a wizard through WizardLauncher or a protocol link, then polls the UI thread for pages,
 * controls and dialogs instead of waiting on events. Launch records the wizard window that appears
 * and the page it opened on. Page, Until and Answer wait for later states, and Find searches
 * control trees. Dispose closes the forms left open and disposes the host, so no window from one
 * test is seen by the next. Each test ends by reading SettingManager to check what the wizard
 * linked.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizard.Standard;
using Obvirio.Telvivex.UI.Wizards.AddSourceTask;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    // The wizards as the add-in opens them (WizardLauncher, AddinModule.HandleProtocolUrl), driven
    // as WizardForm drives them: a step's inputs filled, then Advance initiated, against the
    // SharePoint stand-in and the stand-in store.
    [Collection("Addin")]
    public class WizardTests : IClassFixture<SharePointFixture>, IDisposable
    {
        /// <summary>
        /// The same tasks list id the sharing and sync tests use.
        /// </summary>
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        readonly AddinHost host = new AddinHost();
        readonly string site;

        public WizardTests(SharePointFixture sp) { site = sp.Server.SiteUrl; }

        public void Dispose()
        {
            // Only forms whose exact type is Form stay open. ToList copies OpenForms first,
            // because closing a form changes the collection.
            host.Ui(() => { foreach (var f in Application.OpenForms.OfType<Form>().Where(f => f.GetType() != typeof(Form)).ToList()) f.Close(); });
            host.Dispose();
        }

        // ---- driving helpers -------------------------------------------------------------

        // Runs an entry point on the UI thread and returns the wizard window it opened.
        WizardForm Launch(Action entry)
        {
            // The wizards already open are recorded first, so an older wizard is not taken for the
            // one this entry point opens.
            var before = host.Ui(() => Application.OpenForms.OfType<WizardForm>().ToList());
            host.Ui(entry);
            // The probe takes the first visible wizard that was not open before. It reads the page
            // that wizard shows in the same UI-thread call, before any later step can replace that
            // page.
            return Until(() =>
            {
                var f = Application.OpenForms.OfType<WizardForm>().FirstOrDefault(w => w.Visible && !before.Contains(w));
                if (f != null) firstPage = f.VisibleWizardPage;
                return f;
            });
        }

        /// <summary>
        /// Launch overwrites it each time, so tests read it right after calling Launch.
        /// </summary>
        WizardPage firstPage; // the page a wizard opened on, read in the same turn of the UI thread that showed it

        T Until<T>(Func<T> probe, int seconds = 30) where T : class
        {
            // Calls probe on the UI thread every 50 ms until it gives a non-null value or the time
            // runs out (30 s by default). T must be a class, which is why callers write a
            // condition as "condition ? f : null".
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50)) {
                var v = host.Ui(probe);
                if (v != null) return v;
            }
            // On timeout the message lists every open form's type and caption, plus the texts of
            // its direct child controls, to show what the UI held at that moment.
            throw new TimeoutException("waited for " + typeof(T).Name + "; open: " + host.Ui(() => string.Join(", ", Application.OpenForms.OfType<Form>().Select(d => d.GetType().Name + " '" + d.Text + "' " + string.Join("|", d.Controls.OfType<Control>().Select(c => c.Text))))));
        }

        /// <summary>
        /// The as-cast gives null while another page type is showing, so this waits up to 60 s for
        /// a page of type T.
        /// </summary>
        T Page<T>(WizardForm f) where T : WizardPage { return Until(() => f.VisibleWizardPage as T, 60); }

        /// <summary>
        /// Only starts the action on the UI thread; the new state is awaited afterwards with Page
        /// or Until.
        /// </summary>
        void Act(WizardForm f, WizardActions a) { host.Ui(() => f.InitiateAction(a)); }

        /// <summary>
        /// Checks each child, then that child's descendants, before it moves to the next sibling.
        /// It returns the first match in that order, or null when none matches.
        /// </summary>
        static C Find<C>(Control root, Func<C, bool> match = null) where C : Control
        {
            foreach (Control c in root.Controls) {
                var hit = c as C;
                if (hit != null && (match == null || match(hit))) return hit;
                hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Sets the first TextBox Find reaches on the page, so it suits pages whose wanted input
        /// comes first.
        /// </summary>
        void Type(WizardPage page, string text) { host.Ui(() => Find<TextBox>(page).Text = text); }

        /// <summary>
        /// Finds the forward button by its caption, which is "&amp;Next &gt;" on middle steps and
        /// "&amp;Finish" on the last step.
        /// </summary>
        bool NextEnabled(WizardForm f) { return host.Ui(() => Find<Button>(f, b => b.Text == "&Next >" || b.Text == "&Finish").Enabled); }

        // The modal window a step opens is answered from the UI thread once it is up.
        void Answer<F>(DialogResult result) where F : Form
        {
            // Setting DialogResult on a form shown modally closes it, handing the result back to
            // the step that opened it.
            var dlg = Until(() => Application.OpenForms.OfType<F>().FirstOrDefault(d => d.Visible));
            host.Ui(() => dlg.DialogResult = result);
        }

        OutlookId TasksFolder()
        {
            return host.Ui(() => new OutlookId((Outlook.Folder)host.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks)));
        }

        // ---- the jobs --------------------------------------------------------------------

        [Fact]
        public void AddSourceFromAFolderResolvesTheListAndLinksTheFolder()
        {
            var folder = TasksFolder();
            var f = Launch(() => host.Module.WizardLauncher.LaunchAddSource(folder));
            var input = Page<InputStep>(f);
            Assert.False(NextEnabled(f));
            Type(input, "not a url");
            Assert.False(NextEnabled(f));
            Type(input, site + "/Lists/Nothing/AllItems.aspx");
            Assert.True(NextEnabled(f));
            Act(f, WizardActions.Advance);
            var resolve = Page<ResolveListStep>(f);
            Until(() => Find<Label>(resolve, l => l.Text.StartsWith("Could not find the list")));
            Assert.False(NextEnabled(f));
            Act(f, WizardActions.Back);
            input = Page<InputStep>(f);

            Type(input, site + "/Lists/Tasks/AllItems.aspx");
            Act(f, WizardActions.Advance);
            var add = Page<AddStep>(f);
            Assert.True(NextEnabled(f)); // the folder it was started from is compatible, so it is preset
            Act(f, WizardActions.Advance);
            // Advancing from AddStep opens the SettingsWindow, and answering OK lets the wizard
            // finish.
            Answer<SettingsWindow>(DialogResult.OK);
            // The wizard's form being disposed is taken as the sign that it finished.
            Until(() => f.IsDisposed ? f : null);

            host.Ui(() =>
            {
                // A link is expected in four places: the folder's SourceLinks, the source's
                // settings with the list title and id, the general KnownSources, and a source
                // controller.
                var settings = host.Module.SettingManager;
                var source = settings.GetFolderSettings(folder).SourceLinks.Single().SourceGuid;
                Assert.Equal("Tasks", settings.GetSourceSettings(source).SourceName);
                Assert.Equal(TasksId, settings.GetSourceSettings(source).ListGuid);
                Assert.NotNull(settings.GetFolderSourceSettings(folder, source));
                Assert.Contains(settings.GetGeneralSettings().KnownSources, l => l.SourceGuid == source);
                Assert.NotNull(host.Module.ControllerManager.GetSourceController(source));
            });
            Until(() => ((Outlook.Folder)host.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks)).Items.Count >= 3 ? f : null, 60); // the link starts the sync: the three tasks arrive
        }

        Outlook.MailItem OpenedMail()
        {
            // ActiveInspector is null until a window opens, and ?. keeps the probe returning null
            // until then.
            return Until(() => host.Outlook.ActiveInspector()?.CurrentItem as Outlook.MailItem);
        }

        [Fact]
        public void FindMyTasksLinksTheChosenListsToTheTasksFolderForMyTasksOnly()
        {
            var folder = TasksFolder();
            var f = Launch(() => host.Module.WizardLauncher.LaunchAssistant(folder));
            var choice = Page<Obvirio.Telvivex.UI.Wizards.TaskSelectorTask.SelectionStep>(f);
            // The assistant's search button leads to the step that asks for the site.
            host.Ui(() => Find<Button>(choice, b => b.Text == "Search for My Tasks").PerformClick());
            var ask = Page<Obvirio.Telvivex.UI.Wizards.FindListsTask.AskSiteStep>(f);
            Type(ask, site);
            Act(f, WizardActions.Advance);
            // The search pauses 3 s before each remote call (FindListsStep.WebserviceDelayHack).
            var lists = Page<Obvirio.Telvivex.UI.Wizards.FindListsTask.ChooseListsStep>(f);
            var names = host.Ui(() =>
            {
                var view = Find<ListView>(lists);
                foreach (ListViewItem item in view.Items) item.Checked = true;
                // Checks every list found, then returns the second column's texts sorted, so the
                // comparison does not depend on display order.
                return view.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).OrderBy(n => n).ToList();
            });
            Assert.Equal(new[] { "Project Tasks", "Tasks" }, names);
            Act(f, WizardActions.Advance);
            var added = Page<Obvirio.Telvivex.UI.Wizards.FindListsTask.AddListsStep>(f);
            // The final step reports how many task lists it added.
            Assert.Equal("Added 2 task lists", host.Ui(() => Find<Label>(added, l => l.Text.StartsWith("Added")).Text));
            // The "Help others" button opens a mail whose subject must be the
            // EvangelicalEmailSubject resource.
            host.Ui(() => Find<Button>(added, b => b.Text.StartsWith("Help others")).PerformClick());
            Assert.Equal(Obvirio.Telvivex.Resources.EvangelicalEmailSubject, OpenedMail().Subject);
            Act(f, WizardActions.Advance);
            Until(() => f.IsDisposed ? f : null);

            host.Ui(() =>
            {
                var settings = host.Module.SettingManager;
                var sources = settings.GetFolderSettings(folder).SourceLinks.Select(l => settings.GetSourceSettings(l.SourceGuid)).ToList();
                Assert.Equal(new[] { "Project Tasks", "Tasks" }, sources.Select(s => s.SourceName).OrderBy(n => n));
                // Every list the search added is linked with the rule to download only the user's
                // own tasks.
                foreach (var s in sources)
                    Assert.True(settings.GetFolderSourceSettings(folder, s.SourceGuid).TaskSyncRule.HasFlag(Obvirio.Telvivex.Config.FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks));
            });
        }

        // A list linked to a folder the way the wizards link it (SourceManipulator, no dialog).
        Guid Link(OutlookId folder, Guid list, string name)
        {
            return host.Ui(() =>
            {
                // The using block disposes the folder wrapper from OutlookFX.GetFolder; its RCW is
                // the Outlook folder handed to SourceManipulator.
                using (var f = OutlookFX.GetFolder(host.Outlook.Session, folder))
                {
                    var m = new Obvirio.Telvivex.SourceManipulator();
                    Obvirio.Telvivex.Config.SettingGroup g;
                    m.FetchSettings(f.RCW, new Uri(site + "/"), list, out g);
                    g.SourceSettings.SourceName = name;
                    m.FinalizeAddSource(f.RCW, g);
                    // The new source's guid is returned so tests can compare it with the links a
                    // wizard leaves.
                    return g.SourceSettings.SourceGuid;
                }
            });
        }

        [Fact]
        public void ShareCopiesTheSharingLinkAndOpensTheSharingMail()
        {
            var folder = TasksFolder();
            var source = Link(folder, TasksId, "Team tasks");
            var f = Launch(() => host.Module.WizardLauncher.LaunchShareSource(folder));
            var pick = Page<Obvirio.Telvivex.UI.Wizards.SharingTask.SelectionStep>(f);
            // Next stays disabled until a source is chosen in the tree.
            Assert.False(NextEnabled(f));
            host.Ui(() =>
            {
                var tree = Find<TreeView>(pick);
                // The tree must hold exactly one top node with exactly one child, and that child
                // is selected; Single throws otherwise.
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single().Nodes.Cast<TreeNode>().Single();
            });
            Act(f, WizardActions.Advance);
            var share = Page<Obvirio.Telvivex.UI.Wizards.SharingTask.ShareStep>(f);
            var link = host.Ui(() =>
            {
                Find<TextBox>(share, t => t.Name == "uxSuggestedFolder").Text = "Team Tasks";
                // The clipboard is cleared first, so text left there earlier cannot pass for the
                // copied link.
                Clipboard.Clear();
                Find<Button>(share, b => b.Text == "Copy Sharing Url").PerformClick();
                return Clipboard.GetText();
            });
            // The copied text must read back through SharingDataSerializer as one NativeSection
            // that carries the site, the list id and the suggested folder typed above.
            var data = host.Ui(() => new Obvirio.Telvivex.ProtocolUrl.SharingDataSerializer().Deserialize(new Uri(link)));
            var section = (Obvirio.Telvivex.ProtocolUrl.NativeSection)data.Sections.Single();
            Assert.Equal(site + "/", section.ResourceProvider);
            Assert.Equal(TasksId, new Guid(section.ResourceIdentifier));
            Assert.Equal("Team Tasks", section.SuggestedFolder);

            Act(f, WizardActions.Advance);
            var mail = OpenedMail();
            Assert.Equal(Obvirio.Telvivex.Resources.SharingEmailSubject, mail.Subject);
            // The mail's HTML body carries the same link text that was copied.
            Assert.Contains(link, mail.HTMLBody);
            Until(() => f.IsDisposed ? f : null);
            // Sharing leaves the folder's links exactly as they were.
            Assert.Equal(new[] { source }, host.Ui(() => host.Module.SettingManager.GetFolderSettings(folder).SourceLinks.Select(l => l.SourceGuid)));
        }

        /// <summary>
        /// Outlook collections start at 1, so this is the first store's root folder.
        /// </summary>
        Outlook.Folder Root() { return (Outlook.Folder)host.Outlook.Session.Folders[1]; }

        // AddStep's "choose folder" button, answered in the folder picker the session opens.
        void PickFolder(WizardPage add, string name)
        {
            // Post queues the click to run after this UI call returns. Clicking directly would
            // keep the call waiting while the modal picker stays open, and the picker could not be
            // answered.
            host.Ui(() => SynchronizationContext.Current.Post(_ => Find<Button>(add, b => b.Name == "uxFolderPicker").PerformClick(), null));
            var picker = Until(() => Application.OpenForms.OfType<Form>().FirstOrDefault(d => d.Text == "Select Folder" && d.Visible));
            host.Ui(() =>
            {
                var tree = Find<TreeView>(picker);
                // The picker's first root node is searched for a child whose text is the name, and
                // that child is selected before OK is set.
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == name);
                picker.DialogResult = DialogResult.OK;
            });
        }

        [Fact]
        public void ImportingASharingOrStssyncLinkOpensAtResolutionAndLinksThePickedFolder()
        {
            var tasks = TasksFolder();
            var shared = Link(tasks, TasksId, "Team tasks");
            // Builds the sharing link the way ShareStep builds it, for the tasks folder and the
            // source just linked.
            var link = host.Ui(() => new Obvirio.Telvivex.ProtocolUrl.SharingDataSerializer().Serialize(new Obvirio.Telvivex.UI.Wizards.SharingTask.ShareStep()
                .GetSharingData(new Obvirio.Telvivex.UI.Wizards.SharingTask.Selection { FolderId = tasks, SourceGuid = shared }, "Team Tasks")));
            // A folder named after the suggested folder is created as the place where the link
            // will be imported.
            var team = host.Ui(() => new OutlookId((Outlook.Folder)Root().Folders.Add("Team Tasks", Outlook.OlItemType.olTaskItem)));

            var f = Launch(() => host.Module.HandleProtocolUrl(link));
            // A protocol link opens the wizard at list resolution, skipping the input step.
            Assert.IsType<ResolveListStep>(firstPage);
            var add = Page<AddStep>(f);
            Assert.False(NextEnabled(f)); // no folder yet: it was not started from one
            PickFolder(add, "Team Tasks");
            Until(() => NextEnabled(f) ? f : null);
            Act(f, WizardActions.Advance);
            Answer<SettingsWindow>(DialogResult.OK);
            Until(() => f.IsDisposed ? f : null);
            // The new folder is linked to the same source guid that was shared.
            Assert.Equal(new[] { shared }, host.Ui(() => host.Module.SettingManager.GetFolderSettings(team).SourceLinks.Select(l => l.SourceGuid)));

            var calendar = host.Ui(() => new OutlookId(Root().Folders.OfType<Outlook.Folder>().Single(x => x.Name == "Calendar")));
            // An stssync link for the calendar list is built from the fixture's site and goes
            // through the same path.
            var sts = new Uri("stssync://sts/?ver=1.1&type=calendar&cmd=add-folder&base-url=" + Uri.EscapeDataString(site) +
                "&list-url=%2FLists%2FCalendar&guid=%7BB7E40ACD-D6C9-4792-83E3-883AE9196823%7D&site-name=Team&list-name=Calendar");
            f = Launch(() => host.Module.HandleProtocolUrl(sts));
            Assert.IsType<ResolveListStep>(firstPage);
            add = Page<AddStep>(f);
            PickFolder(add, "Calendar");
            Until(() => NextEnabled(f) ? f : null);
            Act(f, WizardActions.Advance);
            Answer<SettingsWindow>(DialogResult.OK);
            Until(() => f.IsDisposed ? f : null);
            host.Ui(() =>
            {
                var settings = host.Module.SettingManager;
                var source = settings.GetFolderSettings(calendar).SourceLinks.Single().SourceGuid;
                Assert.Equal("Calendar", settings.GetSourceSettings(source).SourceName);
            });

            // A link that cannot be read is refused before any wizard opens.
            var wizards = host.Ui(() => Application.OpenForms.OfType<WizardForm>().Count());
            host.Ui(() => host.Module.HandleProtocolUrl(new Uri("propersync://share/?data=@@not-base64@@")));
            var error = Until(() => Application.OpenForms.OfType<Form>().FirstOrDefault(d => d.Text == "Could not add source" && d.Visible));
            // The unreadable link only raises the error window; the number of open wizards stays
            // the same.
            Assert.Equal(wizards, host.Ui(() => Application.OpenForms.OfType<WizardForm>().Count()));
            // Answering OK closes the error window so it is not left open.
            host.Ui(() => error.DialogResult = DialogResult.OK);
        }

        // What each kind of link the input step takes carries into AddStep: a sharing link its
        // section (auto-import offered and on, its suggested folder), an stssync link or a plain
        // address only the list.
        [Fact]
        public void AddSourceTellsASharingLinkFromAnStssyncLinkAndAPlainAddress()
        {
            var tasks = TasksFolder();
            var shared = Link(tasks, TasksId, "Team tasks");
            var sharing = host.Ui(() => new Obvirio.Telvivex.ProtocolUrl.SharingDataSerializer().Serialize(new Obvirio.Telvivex.UI.Wizards.SharingTask.ShareStep()
                .GetSharingData(new Obvirio.Telvivex.UI.Wizards.SharingTask.Selection { FolderId = tasks, SourceGuid = shared }, "Team Tasks")));
            var sts = "stssync://sts/?ver=1.1&type=tasks&cmd=add-folder&base-url=" + Uri.EscapeDataString(site) +
                "&list-url=%2FLists%2FTasks&guid=%7B4F1AEE7D-52F9-4643-897F-C5098FEA1F5A%7D&site-name=Team&list-name=Tasks";
            var f = Launch(() => host.Module.WizardLauncher.LaunchAddSource(tasks));
            // Each kind of link goes through the input step in turn, and Back returns from AddStep
            // to the input before the next one.
            foreach (var link in new[] { sharing.ToString(), sts, site + "/Lists/Tasks/AllItems.aspx" }) {
                Type(Page<InputStep>(f), link);
                Act(f, WizardActions.Advance);
                var add = Page<AddStep>(f);
                var seen = host.Ui(() =>
                {
                    var auto = Find<CheckBox>(add, c => c.Name == "uxAutoImport");
                    // Joins the list name, whether auto-import is enabled and whether it is
                    // checked, and the suggested folder, into one string.
                    return string.Join(" ", Find<TextBox>(add, t => t.Name == "uxListName").Text, auto.Enabled, auto.Checked,
                        Find<TextBox>(add, t => t.Name == "uxSuggestedFolder").Text);
                });
                // Only the sharing link gives "Tasks True True Team tasks". The other two give
                // "Tasks False False " with a trailing space, because their suggested folder is
                // empty.
                Assert.Equal(link == sharing.ToString() ? "Tasks True True Team tasks" : "Tasks False False ", seen);
                Act(f, WizardActions.Back);
            }
        }

        // A list goes into a folder of its kind; AddStep presets the folder it was started from
        // only if compatible, unless the folder is locked (the folder property page).
        [Fact]
        public void OnlyAFolderOfTheListsKindIsPresetUnlessLocked()
        {
            var m = new Obvirio.Telvivex.SourceManipulator();
            var kinds = host.Ui(() => new[] { "Tasks", "Calendar", "Contacts", "Inbox" }.Select(name =>
            {
                var folder = Root().Folders.OfType<Outlook.Folder>().Single(x => x.Name == name);
                // For each folder, keeps those of the five numbers that CompatibleFolder accepts,
                // joined with commas. The folder name and a colon come first.
                return name + ":" + string.Join(",", new[] { 107, 150, 106, 105, 100 }.Where(t => m.CompatibleFolder(folder, t)));
            }).ToList());
            Assert.Equal(new[] { "Tasks:107,150", "Calendar:106", "Contacts:105", "Inbox:" }, kinds);

            var inbox = host.Ui(() => new OutlookId((Outlook.Folder)host.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox)));
            var f = Launch(() => host.Module.WizardLauncher.LaunchAddSource(inbox));
            Type(Page<InputStep>(f), site + "/Lists/Tasks/AllItems.aspx");
            Act(f, WizardActions.Advance);
            var add = Page<AddStep>(f);
            // Started from Inbox, which accepts none of the numbers, AddStep presets no folder:
            // Next is disabled and the folder picker is shown.
            Assert.False(NextEnabled(f));
            Assert.True(host.Ui(() => Find<Button>(add, b => b.Name == "uxFolderPicker").Visible));
            host.Ui(() => f.Close());

            var closed = false;
            // This overload takes the manipulator and a callback that runs when the wizard closes.
            // It is posted so that it runs after the UI call that queued it returns.
            f = Launch(() => SynchronizationContext.Current.Post(_ => host.Module.WizardLauncher.LaunchAddSource(inbox, m, () => closed = true), null));
            Type(Page<InputStep>(f), site + "/Lists/Tasks/AllItems.aspx");
            Act(f, WizardActions.Advance);
            add = Page<AddStep>(f);
            // Here Inbox is preset although it is not compatible: Next is enabled and the picker
            // is hidden.
            Assert.True(NextEnabled(f));
            // uxSelectedFolder may be a TextBox or a Label, and ?. falls back to the Label when no
            // TextBox has that name.
            Assert.Equal("Inbox", host.Ui(() => Find<TextBox>(add, t => t.Name == "uxSelectedFolder")?.Text ?? Find<Label>(add, l => l.Name == "uxSelectedFolder").Text));
            Assert.False(host.Ui(() => Find<Button>(add, b => b.Name == "uxFolderPicker").Visible));
            host.Ui(() => f.Close());
            // The close callback must run once the wizard is closed.
            Until(() => closed ? f : null);
        }

        /// <summary>
        /// Opens the assistant on the tasks folder and clicks the link button with the given
        /// caption. It waits for the wizard to leave the choice page, closes the wizard, and
        /// returns the page it reached.
        /// </summary>
        WizardPage Assistant(string link)
        {
            var folder = TasksFolder();
            var f = Launch(() => host.Module.WizardLauncher.LaunchAssistant(folder));
            var choice = Page<Obvirio.Telvivex.UI.Wizards.TaskSelectorTask.SelectionStep>(f);
            host.Ui(() => Find<Button>(choice, b => b.Text == link).PerformClick());
            var next = Until(() => f.VisibleWizardPage != choice ? f.VisibleWizardPage : null);
            host.Ui(() => f.Close());
            return next;
        }

        [Fact]
        public void AssistantLinksStartTheirWizardsAndRegisterOpensTheLicenceForm()
        {
            Assert.IsType<Obvirio.Telvivex.UI.Wizards.FindListsTask.AskSiteStep>(Assistant("Search for My Tasks"));
            Assert.IsType<InputStep>(Assistant("Add a ProperSync Source"));
            Assert.IsType<Obvirio.Telvivex.UI.Wizards.SharingTask.SelectionStep>(Assistant("Share a ProperSync Source"));

            var folder = TasksFolder();
            var f = Launch(() => host.Module.WizardLauncher.LaunchAssistant(folder));
            var choice = Page<Obvirio.Telvivex.UI.Wizards.TaskSelectorTask.SelectionStep>(f);
            // The register button opens a LicenseForm rather than a wizard page.
            host.Ui(() => Find<Button>(choice, b => b.Text == "Register ProperSync").PerformClick());
            var licence = Until(() => Application.OpenForms.OfType<Obvirio.Telvivex.UI.LicenseForm>().FirstOrDefault(d => d.Visible));
            var status = host.Ui(() =>
            {
                // Controls.Find with true searches every descendant, so controls nested inside
                // panels are found by name.
                licence.Controls.Find("uxActivationKey", true)[0].Text = "AAAA-BBBB-CCCC";
                ((Button)licence.Controls.Find("uxActivate", true)[0]).PerformClick();
                var text = licence.Controls.Find("uxStatusResult", true)[0].Text;
                ((Button)licence.Controls.Find("uxClose", true)[0]).PerformClick();
                return text;
            });
            // The status text read after Activate must begin with the ActivationFailed resource
            // text.
            Assert.StartsWith(Obvirio.Telvivex.UI.LicenseFormResources.ActivationFailed, status);
            Until(() => f.IsDisposed ? f : null);
            // After the failed activation the licence is still an evaluation and not registered.
            Assert.True(host.Ui(() => host.Module.LicenseManager.IsEvaluation));
            Assert.False(host.Ui(() => host.Module.LicenseManager.IsRegistered));
        }
    }
}
