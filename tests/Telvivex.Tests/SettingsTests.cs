using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AddinExpress.MSO;
using Obvirio.Telvivex;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.UI.Settings;
using Obvirio.Telvivex.UI.Wizard;
using Obvirio.Telvivex.UI.Wizard.Standard;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    // Answers the modal windows the add-in opens: a timer on the UI thread looks at the visible windows, topmost first,
    // for the one the next answer is for; the answer is used up, then acts (it may open the next modal window).
    // Past the deadline all windows close.
    sealed class Answers : IDisposable
    {
        readonly Queue<Tuple<Func<Form, bool>, Action<Form>>> queue = new Queue<Tuple<Func<Form, bool>, Action<Form>>>();
        readonly Timer timer = new Timer { Interval = 100 };
        readonly DateTime deadline = DateTime.Now.AddSeconds(30);

        public static Tuple<Func<Form, bool>, Action<Form>> On<T>(Action<T> act, Func<T, bool> when = null) where T : Form
        {
            return Tuple.Create<Func<Form, bool>, Action<Form>>(f => f is T t && (when == null || when(t)), f => act((T)f));
        }

        public Answers(params Tuple<Func<Form, bool>, Action<Form>>[] answers)
        {
            foreach (var a in answers) queue.Enqueue(a);
            timer.Tick += (s, e) =>
            {
                var open = Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.ShowInTaskbar).Reverse().ToList();
                if (DateTime.Now > deadline) { open.ForEach(f => f.Close()); return; }
                var form = queue.Count == 0 ? null : open.FirstOrDefault(queue.Peek().Item1);
                if (form != null) queue.Dequeue().Item2(form);
            };
            timer.Start();
        }

        public int Left { get { return queue.Count; } }

        public void Dispose() { timer.Dispose(); }

        public static T Field<T>(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static void Click(object o, string button) { Field<Button>(o, button).PerformClick(); }
    }

    [Collection("Addin")]
    public class SettingsTests : IClassFixture<SharePointFixture>
    {
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        readonly SharePointFixture sp;
        public SettingsTests(SharePointFixture fixture) { sp = fixture; }

        // Host row 14-16: Folder Properties raises NamespaceOptionPagesAdd, then NamespaceBeforeOptionPageAdd; the page
        // is created by reflection from the folder page's PageType and loads when shown. Null when the add-in cancels it.
        static ADXOlPropertyPage OpenFolderPage(AddinHost host, Outlook.Folder folder, out Form dialog)
        {
            dialog = null;
            var events = host.Module.GetContainer().Components.OfType<ADXOutlookAppEvents>().Single();
            events.RaiseNamespaceOptionPagesAdd(new List<object>(), folder);
            if (events.RaiseNamespaceBeforeOptionPageAdd(folder)) return null;
            var type = host.Module.GetType().Assembly.GetType(host.Module.FolderPages[0].PageType, true);
            var page = (ADXOlPropertyPage)Activator.CreateInstance(type, true);
            dialog = new Form { ShowInTaskbar = false };
            dialog.Controls.Add(page);
            dialog.Show();
            return page;
        }

        static Outlook.Folder Default(AddinHost host, Outlook.OlDefaultFolders which)
        {
            return (Outlook.Folder)host.Outlook.Session.GetDefaultFolder(which);
        }

        // The add-source wizard from the page: list URL, then Finish, then OK in its settings window.
        Tuple<Func<Form, bool>, Action<Form>>[] AddTasksList()
        {
            var url = sp.Server.SiteUrl + "/Lists/Tasks/AllItems.aspx";
            return new[] {
                Answers.On<WizardForm>(w => { Answers.Field<TextBox>(w.VisibleWizardPage, "uxSource").Text = url; w.InitiateAction(WizardActions.Advance); },
                    w => w.VisibleWizardPage is InputStep),
                Answers.On<WizardForm>(w => w.InitiateAction(WizardActions.Advance), w => w.VisibleWizardPage.GetType().Name == "AddStep"),
                Answers.On<SettingsWindow>(w => Answers.Click(w, "uxOK")),
            };
        }

        static string[] Sources(ADXOlPropertyPage page)
        {
            var list = Answers.Field<ListBox>(Answers.Field<object>(page, "uxFolderPropertyPane"), "uxSourceList");
            return list.Items.Cast<object>().Select(i => list.GetItemText(i)).ToArray();
        }

        static object Pane(ADXOlPropertyPage page) { return Answers.Field<object>(page, "uxFolderPropertyPane"); }

        [Fact]
        public void FolderPageAddsEditsAndRemovesASourceAndApplyStoresEachStep()
        {
            using (var host = new AddinHost())
            {
                var tasks = host.Ui(() => Default(host, Outlook.OlDefaultFolders.olFolderTasks));
                var folderId = host.Ui(() => new OutlookId(tasks));
                var web = new Uri(sp.Server.SiteUrl + "/");
                var settings = host.Module.SettingManager;
                Form dialog = null;
                var page = host.Ui(() => OpenFolderPage(host, tasks, out dialog));
                Assert.False(host.Ui(() => page.QueryDirty()));
                using (var answers = host.Ui(() => new Answers(AddTasksList())))
                {
                    host.Ui(() => Answers.Click(Pane(page), "uxAddConnection"));
                    Assert.Equal(0, answers.Left);
                }
                Assert.Equal(new[] { "Tasks" }, host.Ui(() => Sources(page)));
                Assert.True(host.Ui(() => page.QueryDirty()));
                Assert.Null(host.Ui(() => settings.GetFolderSettings(folderId)));
                host.Ui(() => page.DoApply());
                Assert.False(host.Ui(() => page.QueryDirty()));
                var link = host.Ui(() => settings.GetFolderSettings(folderId).SourceLinks.Single()).SourceGuid;
                var controller = host.Ui(() => host.Module.ControllerManager.GetSourceController(web, TasksId));
                Assert.Equal(link, controller.SourceGuid);

                // Settings...: a new category (created in Outlook, mapped as its "[PS] - " copy), the My Tasks view,
                // a reminder threshold, only my tasks; Update schema downloads the schema, Reset drops the change token.
                host.Ui(() => host.Module.AtxP.AtomicTx(atx => controller.SetLastChangeToken(atx, "1;3;token")));
                using (var answers = host.Ui(() => new Answers(
                    Answers.On<SettingsWindow>(w => w.Controls.Find("uxCategoryName", true)[0].Controls.OfType<Button>().Single().PerformClick()),
                    Answers.On<AddCategory>(w => { w.Controls.OfType<TextBox>().Single().Text = "Team"; w.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick(); }),
                    Answers.On<SettingsWindow>(w =>
                    {
                        Answers.Field<ComboBox>(w, "uxDefaultView").SelectedIndex = 1;
                        Answers.Field<ComboBox>(w, "uxReminderMode").SelectedItem = "less than";
                        Answers.Field<NumericUpDown>(w, "uxReminderThreshold").Value = 3;
                        Answers.Field<CheckBox>(w, "uxDownloadOnlyMyTasks").Checked = true;
                        Answers.Click(w, "uxUpdateSchema");
                        Answers.Click(w, "uxResetSource");
                        Answers.Click(w, "uxOK");
                    }))))
                {
                    host.Ui(() => Answers.Click(Pane(page), "uxSettings"));
                    Assert.Equal(0, answers.Left);
                }
                host.Ui(() => host.Module.AtxP.AtomicTx(atx =>
                {
                    Assert.Null(controller.GetLastChangeToken(atx));
                    Assert.NotNull(controller.GetRemoteSchema(atx).LastSuccesfulDownloadTime);
                }));
                Assert.True(host.Ui(() => page.QueryDirty()));
                Assert.Null(host.Ui(() => settings.GetFolderSourceSettings(folderId, link).MappedCategory));
                host.Ui(() => page.DoApply());
                var fs = host.Ui(() => settings.GetFolderSourceSettings(folderId, link));
                Assert.Equal("[PS] - Team", fs.MappedCategory);
                Assert.Equal("myTasks", fs.DefaultOutlookView);
                Assert.Equal(Obvirio.Telvivex.Config.FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks, fs.TaskSyncRule);
                Assert.Equal(TimeSpan.FromDays(3), host.Ui(() => settings.GetFolderSettings(folderId).ReminderThreshold));
                Assert.Equal(new[] { "Team", "[PS] - Team" }, host.Ui(() => host.Outlook.Session.Categories.Cast<Outlook.Category>().Select(c => c.Name).ToArray()));
                Assert.Contains("My Tasks", host.Ui(() => tasks.Views.Cast<Outlook.View>().Select(v => v.Name).ToArray()));
                host.Ui(() => dialog.Close());

                // Opened again: Remove marks the page dirty; Apply unlinks the source and its controller is gone.
                page = host.Ui(() => OpenFolderPage(host, tasks, out dialog));
                Assert.Equal(new[] { "Tasks" }, host.Ui(() => Sources(page)));
                host.Ui(() => Answers.Click(Pane(page), "uxDeleteSource"));
                Assert.True(host.Ui(() => page.QueryDirty()));
                host.Ui(() => page.DoApply());
                Assert.Empty(host.Ui(() => settings.GetFolderSettings(folderId).SourceLinks));
                Assert.Null(host.Ui(() => host.Module.ControllerManager.GetSourceController(web, TasksId)));
                host.Ui(() => dialog.Close());
            }
        }
    }
}
