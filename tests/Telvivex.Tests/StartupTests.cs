/*
 * Runs the add-in's startup inside an AddinHost and checks three things: whether the module ends
 * enabled with its database in place, what the ribbon offers for each window and folder kind, and
 * how a DisableWhen value in the current user's registry holds startup back until ResumeStartup is
 * called. The registry value is written just before a host is built and is deleted straight after,
 * so only that host's construction reads it. Every class in the "Addin" collection runs one at a
 * time, because the classes share the registry key, the process's open forms and the add-in host.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Obvirio.Telvivex.Config;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Telvivex.Tests
{
    /// <summary>
    /// DisableParallelization stops this collection from running alongside any other collection,
    /// and xUnit already runs the tests inside one collection one after another.
    /// </summary>
    [CollectionDefinition("Addin", DisableParallelization = true)]
    public class AddinCollection { }

    [Collection("Addin")]
    public class StartupTests
    {
        /// <summary>
        /// A value is written as a DWORD holding the enum's integer. Null removes the value
        /// instead, and DeleteValue with false does not throw when the value is already gone, so
        /// clearing it twice is harmless.
        /// </summary>
        static void SetDisableWhen(DisableModes? modes)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Telvivex"))
            {
                if (modes.HasValue) key.SetValue("DisableWhen", (int)modes.Value, RegistryValueKind.DWord);
                else key.DeleteValue("DisableWhen", false);
            }
        }

        /// <summary>
        /// The finally clears the value whether or not the constructor throws, so a failed start
        /// leaves no disable setting behind for the tests that follow.
        /// </summary>
        static AddinHost StartWith(DisableModes modes)
        {
            SetDisableWhen(modes);
            try { return new AddinHost(); }
            finally { SetDisableWhen(null); }
        }

        [Fact]
        public void StartEndsEnabledWithTheDatabaseInPlace()
        {
            using (var host = new AddinHost())
            {
                Assert.True(host.Ui(() => host.Module.Enabled));
                var db = Path.Combine(host.DataFolder, "main.sqlite3");
                // Both checks read the same data folder: TestDatabase must return 1311, and
                // main.sqlite3 must be larger than 4096 bytes, so a missing or empty file fails.
                Assert.Equal(1311, Obvirio.Telvivex.DA.DAO.TestDatabase(host.DataFolder));
                Assert.True(new FileInfo(db).Length > 4096);
            }
        }

        [Fact]
        public void ExplorerRibbonShowsItsButtonsOnlyForCalendarContactAndTaskFolders()
        {
            using (var host = new AddinHost())
            {
                // RaiseRibbonBeforeLoad returns the ribbon XML for a ribbon id. The explorer's XML
                // must carry all three button ids, while a mail read window gets an empty string,
                // so no ribbon is added there.
                var xml = host.Ui(() => host.Module.RaiseRibbonBeforeLoad("Microsoft.Outlook.Explorer"));
                foreach (var id in new[] { "erConnect", "erShare", "erAssistant" })
                    Assert.Contains("id=\"" + id + "\"", xml);
                Assert.Equal("", host.Ui(() => host.Module.RaiseRibbonBeforeLoad("Microsoft.Outlook.Mail.Read")));
                // Each call makes the active explorer show the top-level folder with the given
                // name, found among the Inbox's siblings under the store root. It then asks
                // erFolderTab_GetVisible with a RibbonControl whose Context is that explorer.
                // First throws if no folder has that name.
                Func<string, bool> visible = name => host.Ui(() =>
                {
                    var explorer = host.Outlook.ActiveExplorer();
                    var root = (Outlook.Folder)((Outlook.Folder)host.Outlook.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox)).Parent;
                    explorer.CurrentFolder = root.Folders.Cast<Outlook.MAPIFolder>().First(f => f.Name == name);
                    return host.Module.erFolderTab_GetVisible(new Microsoft.Office.Core.RibbonControl { Id = "erFolderTab", Context = explorer });
                });
                Assert.True(visible("Calendar"));
                Assert.True(visible("Contacts"));
                Assert.True(visible("Tasks"));
                Assert.False(visible("Inbox"));
            }
        }

        [Fact]
        public void DisableAlwaysLeavesItDisabledAndAtStartupDefersUntilResume()
        {
            // With Always, even ResumeStartup leaves the module disabled, and DisableReason
            // reports Always.
            using (var host = StartWith(DisableModes.Always))
            {
                host.Ui(() => host.Module.ResumeStartup());
                Assert.False(host.Ui(() => host.Module.Enabled));
                Assert.Equal(DisableModes.Always, host.Module.DisableReason);
            }
            // With AtStartup the module starts disabled, and ResumeStartup alone enables it.
            using (var host = StartWith(DisableModes.AtStartup))
            {
                Assert.False(host.Ui(() => host.Module.Enabled));
                host.Ui(() => host.Module.ResumeStartup());
                Assert.True(host.Ui(() => host.Module.Enabled));
            }
        }

        [Fact]
        public void LinkHandedInBeforeStartupIsHandledOnceStartupCompletes()
        {
            using (var host = StartWith(DisableModes.AtStartup))
            {
                var link = new Uri("stssync://sts/?ver=1.1&type=tasks&cmd=add-folder&base-url=http%3A%2F%2F127.0.0.1%3A1%2Fsites%2Fteam&list-url=%2FLists%2FTasks&guid=%7B4F1AEE7D-52F9-4643-897F-C5098FEA1F5A%7D&site-name=Team&list-name=Tasks");
                // While startup is held back, the link must open no wizard within 300 ms. After
                // ResumeStartup the test checks up to 50 times, 100 ms apart (about five seconds),
                // for exactly one wizard.
                host.Ui(() => host.Module.HandleProtocolUrl(link));
                Func<int> wizards = () => host.Ui(() => Application.OpenForms.OfType<Obvirio.Telvivex.UI.Wizard.WizardForm>().Count());
                Thread.Sleep(300);
                Assert.Equal(0, wizards());
                host.Ui(() => host.Module.ResumeStartup());
                for (int i = 0; i < 50 && wizards() == 0; i++) Thread.Sleep(100);
                Assert.Equal(1, wizards());
                // Closes the wizard so it does not stay in Application.OpenForms for later tests.
                // ToList copies the collection first, because closing a form changes OpenForms
                // while it is being enumerated.
                host.Ui(() => { foreach (var f in Application.OpenForms.OfType<Form>().ToList()) if (f is Obvirio.Telvivex.UI.Wizard.WizardForm) f.Close(); });
            }
        }
    }
}
