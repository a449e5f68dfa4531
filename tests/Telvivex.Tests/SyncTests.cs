using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Obvirio.Telvivex;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.SmrtSync;
using Microsoft.Office.Interop.Outlook;
using SharePointStandIn;
using Xunit;
using SAPT = Obvirio.Telvivex.RemoteAccess.SP.ItemAccess;
using Exception = System.Exception;

namespace Telvivex.Tests
{
    // A folder linked to a list as the add-source wizard links it; the add-in's own SyncManager cycle
    // (queued as a mapping change queues it) then moves the data both ways.
    [Collection("Addin")]
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// The ids of the three lists the tests link folders to and then query on the server.
        /// </summary>
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        static readonly Guid CalendarId = new Guid("B7E40ACD-D6C9-4792-83E3-883AE9196823");
        static readonly Guid ContactsId = new Guid("DBDFE68E-7465-4272-838D-B81CD9504B29");

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh
        /// server and host.
        /// </summary>
        readonly SharePointServer sp = new SharePointServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), 0);
        readonly AddinHost host;
        readonly Uri web;

        /// <summary>
        /// The server is started before the host. web is the site URL with a trailing slash, and it
        /// is the form FetchSettings and ListInfoWithoutSite receive here.
        /// </summary>
        public SyncTests()
        {
            sp.Start();
            web = new Uri(sp.SiteUrl + "/");
            host = new AddinHost();
        }

        public void Dispose()
        {
            sp.Stop();
            host.Dispose();
        }

        // AddSourceTask.AddSource: FetchSettings, the list title as the source name, the settings dialog's
        // choices, FinalizeAddSource.
        Folder Link(string name, OlItemType type, Guid listId, string title)
        {
            return host.Ui(() =>
            {
                // Outlook collections start at 1, so Folders[1] is the first store's root. The new
                // folder is created there with the item type that matches the list.
                var root = (Folder)host.Outlook.Session.Folders[1];
                var folder = (Folder)root.Folders.Add(name, type);
                var manipulator = new SourceManipulator();
                SettingGroup settings;
                manipulator.FetchSettings(folder, web, listId, out settings);
                // The source takes the caller's title. Categories are synced, and AutoAttach and
                // DeleteOwnRemote are OR-ed into whatever rules FetchSettings proposed, so the
                // other flags are kept.
                settings.SourceSettings.SourceName = title;
                var fs = settings.FolderSourceSettings;
                fs.CategorySyncRule = FolderSourceSettings.CategorySyncRules.SyncCategories;
                fs.LocalCreateRule |= FolderSourceSettings.LocalCreateRules.AutoAttach;
                fs.LocalDeleteRule |= FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote;
                manipulator.FinalizeAddSource(folder, settings);
                return folder;
            });
        }

        // The add-in's own early-run trigger (SyncManager.QueueSync), then wait until what is expected shows.
        void SyncUntil(Func<bool> done, string what)
        {
            // Checks up to 90 times, one second apart, for about a minute and a half. QueueSync
            // runs on rounds 0, 15, 30, 45, 60 and 75, so a cycle that ran before a change was
            // made is followed by a later one. The condition is tested right after each new
            // trigger.
            for (int i = 0; i < 90; i++)
            {
                if (i % 15 == 0) host.SyncManager.QueueSync();
                if (done()) return;
                Thread.Sleep(1000);
            }
            // Reached only after 90 rounds without the condition holding; the test then fails with
            // the description of what was awaited.
            Assert.True(false, "Sync did not bring: " + what);
        }

        // The folder's items as the add-in reads them (Redemption over the same store).
        List<Redemption.RDOMail> Rdo(Folder folder)
        {
            // Maps each Outlook item by EntryID to an RDOMail through the module's RDO session,
            // which exposes task status, recurrence exceptions and named properties the way the
            // add-in reads them.
            return folder.Items.Cast<ItemBase>().Select(i => host.Module.RDOSession.GetMessageFromID(i.EntryID)).ToList();
        }

        T One<T>(Folder folder, string subject) where T : Redemption.RDOMail
        {
            // Single throws when no item, or more than one item, has the subject, so every lookup
            // also checks that subjects are unique.
            return Rdo(folder).OfType<T>().Single(i => i.Subject == subject);
        }

        /// <summary>
        /// A new ItemAccess is built on every read of Sp.
        /// </summary>
        SAPT Sp { get { return new SAPT(new ShadowAccess(null).ConnectionAgent); } }

        IEnumerable<OwsItem> ServerItems(Guid list)
        {
            // Asks only for Title plus one column that depends on the list kind: WorkState for
            // contacts, PercentComplete for the others. The null change token makes the request
            // read the items without reference to an earlier point.
            var columns = new[] { "Title", list == ContactsId ? "WorkState" : "PercentComplete" };
            return Sp.GetChangesSinceToken(ConnectionInfo.ListInfoWithoutSite(web, list), null, columns, new SAPT.GetChangesSinceTokenOptions()).Items;
        }

        /// <summary>
        /// Returns null when no item has the id, which is how the tests detect a delete on the
        /// server.
        /// </summary>
        OwsItem ServerItem(Guid list, int id) { return ServerItems(list).FirstOrDefault(i => i.Id == id); }

        void ServerChange(Guid list, SAPT.UpdateTask task, int id, params string[] fields)
        {
            var values = new Dictionary<string, string>();
            // fields alternates names and values: ("Title", "X", "Status", "Completed") gives two
            // entries. A trailing name without a value is ignored, because i + 1 must stay in
            // range.
            for (int i = 0; i + 1 < fields.Length; i += 2) values[fields[i]] = fields[i + 1];
            // An update carries the item's current server version, read just before it is sent; a
            // delete sends 0.
            var version = task == SAPT.UpdateTask.Update ? ServerItem(list, id).Version : 0;
            var action = new SAPT.UpdateAction<long> { Task = task, ItemId = id, Version = version, Fields = values };
            // Exactly one result must come back, and it must carry no error.
            Assert.True(Sp.UpdateItems(ConnectionInfo.ListInfoWithoutSite(web, list), new[] { action }).Single().Status.HasError == false);
        }

        [Fact]
        public void PullFillsTheFoldersAndBringsLaterServerChanges()
        {
            var tasks = Link("Team Tasks", OlItemType.olTaskItem, TasksId, "Tasks");
            var events = Link("Team Calendar", OlItemType.olAppointmentItem, CalendarId, "Calendar");
            var contacts = Link("Team Contacts", OlItemType.olContactItem, ContactsId, "Contacts");
            // Each of the three lists is expected to hold three items once the first download is
            // done.
            SyncUntil(() => host.Ui(() => tasks.Items.Count == 3 && events.Items.Count == 3 && contacts.Items.Count == 3), "all three lists");
            host.Ui(() =>
            {
                var budget = One<Redemption.RDOTaskItem>(tasks, "Prepare budget");
                Assert.Equal(Redemption.rdoTaskStatus.olTaskInProgress, budget.Status);
                Assert.Equal(2, budget.Importance);
                Assert.Equal(50, budget.PercentComplete);
                Assert.Equal(new DateTime(2024, 3, 1), budget.StartDate.Date);
                Assert.Equal(new DateTime(2024, 3, 15), budget.DueDate.Date);
                // The assigned person is read through the DASL name in the Props table, not
                // through a Redemption property.
                Assert.Equal("Alex Admin", budget.Fields[Obvirio.Telvivex.OutlookSupport.Props.PS_Assigned_To.Dasl]);
                // The body is read through the Outlook object model's TaskItem rather than
                // Redemption.
                Assert.Contains("Draft the Q2 budget.", tasks.Items.Cast<TaskItem>().Single(t => t.Subject == "Prepare budget").Body);
                Assert.Equal("budget-notes.txt", budget.Attachments[1].FileName);

                var series = One<Redemption.RDOAppointmentItem>(events, "Weekly team meeting");
                Assert.True(series.IsRecurring);
                Assert.Equal("Room 1", series.Location);
                Assert.Contains("Meeting", series.Categories);
                var pattern = series.GetRecurrencePattern();
                Assert.Equal(Redemption.rdoRecurrenceType.rdoRecursWeekly, pattern.RecurrenceType);
                Assert.Equal(10, pattern.Occurrences);
                // Recurrence exceptions are indexed from 1, so Range(1, Count) visits each one.
                // Ordering by OriginalDate makes exceptions[0] the moved occurrence and
                // exceptions[1] the deleted one.
                var exceptions = Enumerable.Range(1, pattern.Exceptions.Count).Select(i => pattern.Exceptions[i]).OrderBy(e => e.OriginalDate).ToList();
                Assert.Equal(new[] { new DateTime(2024, 3, 11), new DateTime(2024, 3, 18) }, exceptions.Select(e => e.OriginalDate.Date));
                Assert.Equal("Room 3", exceptions[0].ModifiedLocation);
                Assert.Equal(new DateTime(2024, 3, 12, 9, 0, 0), ((Redemption.RDOAppointmentItem)exceptions[0].Item).StartUTC);
                Assert.True(exceptions[1].Deleted);
                var holiday = One<Redemption.RDOAppointmentItem>(events, "Company holiday");
                // The all-day event is compared on its local Start; the timed ones are compared on
                // StartUTC.
                Assert.True(holiday.AllDayEvent);
                Assert.Equal(new DateTime(2024, 5, 1), holiday.Start);
                Assert.Equal(new DateTime(2024, 4, 2, 13, 0, 0), One<Redemption.RDOAppointmentItem>(events, "Quarterly review").StartUTC);
                // The list's Category choices become Outlook categories.
                Assert.NotNull(host.Outlook.Session.Categories["Holiday"]);

                var dana = Rdo(contacts).OfType<Redemption.RDOContactItem>().Single(c => c.LastName == "Miller");
                Assert.Equal("dana@northwind.example", dana.Email1Address);
                Assert.Equal("WA", dana.BusinessAddressState);
            });

            // The server renames item 2 and marks it Completed, then deletes item 3. The wait ends
            // when two tasks remain and the new title shows, and the Completed status must arrive
            // as olTaskComplete.
            ServerChange(TasksId, SAPT.UpdateTask.Update, 2, "Title", "Review the contract", "Status", "Completed");
            ServerChange(TasksId, SAPT.UpdateTask.Delete, 3);
            SyncUntil(() => host.Ui(() => tasks.Items.Count == 2 && Rdo(tasks).Any(t => t.Subject == "Review the contract")), "the server's change and deletion");
            Assert.Equal(Redemption.rdoTaskStatus.olTaskComplete, host.Ui(() => One<Redemption.RDOTaskItem>(tasks, "Review the contract").Status));
        }

        [Fact]
        public void PushSendsCreatedChangedAndDeletedItemsAndAttachments()
        {
            var tasks = Link("Team Tasks", OlItemType.olTaskItem, TasksId, "Tasks");
            var contacts = Link("Team Contacts", OlItemType.olContactItem, ContactsId, "Contacts");
            SyncUntil(() => host.Ui(() => tasks.Items.Count == 3 && contacts.Items.Count == 3), "the lists");

            // The attachment source file is written into the host's folder before any item is
            // edited.
            var file = Path.Combine(host.Folder, "minutes.txt");
            File.WriteAllText(file, "Minutes of the call.");
            host.Ui(() =>
            {
                var created = (TaskItem)tasks.Items.Add();
                created.Subject = "Book the venue";
                created.Save();
                var budget = One<Redemption.RDOTaskItem>(tasks, "Prepare budget");
                budget.Subject = "Prepare the budget";
                budget.PercentComplete = 75;
                budget.Attachments[1].Delete();
                budget.Save();
                var review = One<Redemption.RDOTaskItem>(tasks, "Review contract");
                review.Attachments.Add(file);
                review.Save();
                // Order supplies is item 3 on the server, so the wait below expects that id to be
                // gone.
                One<Redemption.RDOTaskItem>(tasks, "Order supplies").Delete();
                var dana = Rdo(contacts).OfType<Redemption.RDOContactItem>().Single(c => c.LastName == "Miller");
                dana.BusinessAddressState = "OR";
                dana.Save();
            });

            // The new task is found by title, because its server id is assigned only when it is
            // uploaded.
            Func<OwsItem> venue = () => ServerItems(TasksId).FirstOrDefault(i => i.Values["Title"] == "Book the venue");
            // Waits for all four effects together: the new task exists, item 3 is gone, contact
            // 1's WorkState holds the new BusinessAddressState, and item 2 reports attachments.
            SyncUntil(() => venue() != null && ServerItem(TasksId, 3) == null && ServerItem(ContactsId, 1).Values["WorkState"] == "OR"
                && ServerItem(TasksId, 2).Values["Attachments"] != "0", "the local edits");
            var item1 = ServerItem(TasksId, 1);
            Assert.Equal("Prepare the budget", item1.Values["Title"]);
            // A local PercentComplete of 75 is stored on the server as the fraction 0.75. It is
            // parsed with the invariant culture and compared to 3 decimal places.
            Assert.Equal(0.75, double.Parse(item1.Values["PercentComplete"], System.Globalization.CultureInfo.InvariantCulture), 3);
            // The budget task had one attachment, and it was deleted, so the server counts 0.
            Assert.Equal("0", item1.Values["Attachments"]);
            // Exactly one local copy of the new task exists, so the upload did not come back as a
            // second item.
            Assert.Equal(1, host.Ui(() => Rdo(tasks).Count(t => t.Subject == "Book the venue")));
        }

        [Fact]
        public void ConflictEndsWithTheServerEditAndTheResentLocalEdit()
        {
            var tasks = Link("Team Tasks", OlItemType.olTaskItem, TasksId, "Tasks");
            SyncUntil(() => host.Ui(() => tasks.Items.Count == 3), "the list");
            host.Ui(() =>
            {
                var budget = One<Redemption.RDOTaskItem>(tasks, "Prepare budget");
                budget.Subject = "Prepare the Q2 budget";
                budget.Save();
            });
            // The server's edit lands before the local one is sent: the upload meets a newer version.
            ServerChange(TasksId, SAPT.UpdateTask.Update, 1, "PercentComplete", "0.9");
            // The wait ends only when the server holds the local title and the local item holds
            // the server's 0.9 as 90 percent, so neither edit was lost.
            SyncUntil(() => ServerItem(TasksId, 1).Values["Title"] == "Prepare the Q2 budget"
                && host.Ui(() => Rdo(tasks).OfType<Redemption.RDOTaskItem>().Any(t => t.Subject == "Prepare the Q2 budget" && t.PercentComplete == 90)), "both edits");
            // The resent local edit left the server's PercentComplete as it was.
            Assert.Equal("0.9", ServerItem(TasksId, 1).Values["PercentComplete"]);
        }

        [Fact]
        public void SchemaFieldAddedOnTheServerReachesTheStoredSchema()
        {
            var tasks = Link("Team Tasks", OlItemType.olTaskItem, TasksId, "Tasks");
            SyncUntil(() => host.Ui(() => tasks.Items.Count == 3), "the list");
            // The controller is looked up by site and list id. hasRegion reads the stored remote
            // schema inside an atomic transaction on each call, so it sees each newly stored
            // schema.
            var sc = host.Module.ControllerManager.GetSourceController(web, TasksId);
            Func<bool> hasRegion = () => host.Module.AtxP.AtomicTx(atx => sc.GetRemoteSchema(atx)).ItemSchemas.Any(f => f.InternalName == "Region");
            Assert.False(hasRegion());

            sp.AddField(TasksId, "<Field Type='Choice' Name='Region' DisplayName='Region' Choices='North|South' SourceID='{4F1AEE7D-52F9-4643-897F-C5098FEA1F5A}' />");
            // The sync cycle's download sees the changed list and marks the schema for update; the next schema
            // refresh (SchemaSync's queued run, or the sync cycle's own on a stale schema) stores it.
            host.Module.SchemaSync.QueueSync();
            SyncUntil(hasRegion, "the new field");
            var region = host.Module.AtxP.AtomicTx(atx => sc.GetRemoteSchema(atx)).ItemSchemas.Single(f => f.InternalName == "Region");
            // The stored options keep the order of the field's Choices.
            Assert.Equal(new[] { "North", "South" }, ((Obvirio.Telvivex.Schema.SP.ItemSchema.Choice)region).Options);
        }
    }
}
