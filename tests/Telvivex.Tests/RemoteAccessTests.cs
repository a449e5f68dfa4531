/*
 * Integration tests that run the add-in's remote-access classes over HTTP against a local
 * SharePoint server, which SharePointFixture starts once for the whole test class. Each test
 * builds a root web URI and a "projects/" subweb URI from the server's SiteUrl. Small helpers
 * build list connections, update actions and change-set requests, so each test reads like the sync
 * code it mirrors. All tests share one server and one connection agent, so anything a test writes
 * stays visible to later tests in the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Obvirio.Telvivex;
using Obvirio.Telvivex.RemoteAccess;
using Obvirio.Telvivex.RemoteAccess.SP;
using Obvirio.Telvivex.Schema.SP;
using SharePointStandIn;
using Xunit;
using SAPT = Obvirio.Telvivex.RemoteAccess.SP.ItemAccess;

namespace Telvivex.Tests
{
    // One SharePoint stand-in per test class, on a free port, seeded from the site.xml copied beside the tests.
    public sealed class SharePointFixture : IDisposable
    {
        /// <summary>
        /// Public so tests can read SiteUrl and call AddField on the same server instance that the
        /// constructor starts and Dispose stops.
        /// </summary>
        public readonly SharePointServer Server = new SharePointServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"), 0);
        public SharePointFixture() { Server.Start(); }
        public void Dispose() { Server.Stop(); }
    }

    // The add-in's remote-access classes against the stand-in, joined as the wizards, SchemaSync and DataSync join them.
    // Each test works on its own list (or only reads) so the order the tests run in does not matter.
    public class RemoteAccessTests : IClassFixture<SharePointFixture>
    {
        /// <summary>
        /// These ids are compared against the ids the server returns, so they must match the lists
        /// defined in site.xml.
        /// </summary>
        static readonly Guid TasksId = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");
        static readonly Guid ContactsId = new Guid("DBDFE68E-7465-4272-838D-B81CD9504B29");
        static readonly Guid CalendarId = new Guid("B7E40ACD-D6C9-4792-83E3-883AE9196823");
        static readonly Guid ProjectTasksId = new Guid("5164627B-AE3D-4D46-8304-B3EBCC48AEDA");

        readonly SharePointFixture sp;
        // ShadowAccess owns the add-in's one connection agent and answers its credential-cache requests.
        readonly ConnAgent agent = new ShadowAccess(null).ConnectionAgent;
        readonly Uri site, projects;

        public RemoteAccessTests(SharePointFixture fixture)
        {
            sp = fixture;
            // The trailing slash makes the root a directory URI, so relative resolution appends to
            // it: a SiteUrl ending in /sites/team gives /sites/team/ and then
            // /sites/team/projects/. Without the slash, "projects/" would replace the last
            // segment.
            site = new Uri(sp.Server.SiteUrl + "/");
            projects = new Uri(site, "projects/");
        }

        /// <summary>
        /// Builds a list connection from only a web URL and a list id; tests that also need the
        /// site collection URL use ConnectionInfo.ListInfo instead.
        /// </summary>
        IListConnectionInfo List(Uri web, Guid id) { return ConnectionInfo.ListInfoWithoutSite(web, id); }

        static SAPT.UpdateAction<long> Act(SAPT.UpdateTask task, int id, int version, params string[] fields)
        {
            var values = new Dictionary<string, string>();
            // Reads the arguments as name/value pairs. The i + 1 bound drops a trailing name that
            // has no value, and a repeated name keeps its last value. For example ("Status",
            // "Completed") gives {Status: Completed}, and passing no fields gives an empty
            // dictionary, as the delete actions do.
            for (int i = 0; i + 1 < fields.Length; i += 2) values[fields[i]] = fields[i + 1];
            return new SAPT.UpdateAction<long> { Task = task, ItemId = id, Version = version, Fields = values };
        }

        SAPT.ChangeResults Changes(Guid list, string token, params string[] columns)
        {
            // Uses a fresh item-access object over the shared agent and default options; a null
            // token asks for the whole list.
            return new SAPT(agent).GetChangesSinceToken(List(site, list), token, columns, new SAPT.GetChangesSinceTokenOptions());
        }

        [Fact]
        public void FindListsWalksTheWebsAndKeepsOnlyTaskLists()
        {
            // FindListsStep.GetListsAssignedToUser
            var access = new SiteAccess(agent);
            var info = access.GetSiteInfo(site);
            // Trimming the trailing slash keeps the comparison independent of how the returned URI
            // ends.
            Assert.Equal(sp.Server.SiteUrl, info.SiteUrl.ToString().TrimEnd('/'));
            Assert.Equal(new Guid("D2CFA3F9-7483-45D1-8799-FEF892F36C3D"), info.SiteGuid);

            var webs = access.GetWebCollection(ConnectionInfo.WebInfo(info.SiteUrl, site), TimeSpan.Zero);
            // The webs come back in order, root first and then the projects subweb.
            Assert.Equal(new[] { site, projects }.Select(u => u.ToString().TrimEnd('/')), webs.Select(u => u.ToString().TrimEnd('/')));

            // Appending "" turns each template id into the string form BaseTypes takes.
            var wanted = new SiteAccess.GetListCollectionOptions { BaseTypes = new[] { SpAccess.TemplateIds.Task + "", SpAccess.TemplateIds.ProjectTasks + "" } };
            // The lists from every web are flattened in web order, which is why the root's Tasks
            // list comes before the subweb's Project Tasks.
            var lists = webs.SelectMany(w => access.GetListCollection(ConnectionInfo.WebInfo(info.SiteUrl, w), wanted)).ToList();
            Assert.Equal(new[] { "Tasks", "Project Tasks" }, lists.Select(l => l.ListName));
            Assert.Equal(ProjectTasksId, new Guid(lists[1].ListId));
            // Project Tasks lives in the subweb, so the connection pairs the site collection URL
            // with that list's own WebUrl.
            Assert.True(new SAPT(agent).HasItemsAssignedToMe(ConnectionInfo.ListInfo(info.SiteUrl, lists[1].WebUrl, ProjectTasksId)));
        }

        [Fact]
        public void ResolveListFindsTheListFromItsPageAndReadsItsSchemaAndLookups()
        {
            // ResolveListStep.Resolve: the list's page gives web and list; GetList gives its information and schema.
            var conn = new ListResolver().GetListConnectionInfo(new Uri(site, "Lists/Tasks/AllItems.aspx"), agent);
            Assert.Equal(site, conn.WebUrl);
            Assert.Equal(TasksId, conn.ListGuid);
            var siteInfo = new SiteAccess(agent).GetSiteInfo(conn.WebUrl);
            var info = new SAPT(agent).GetListInfo(ConnectionInfo.ListInfo(siteInfo.SiteUrl, conn.WebUrl, conn.ListGuid));
            Assert.Equal("Tasks", info.Title);
            Assert.Equal(107, info.ServerTemplate);
            Assert.Equal(TasksId, info.ListId);
            Assert.Equal("/sites/team/Lists/Tasks/AllItems.aspx", info.DefaultViewUrl.ToString());
            // Assert.IsType returns the schema already cast, so the choice options can be read
            // from it.
            var priority = Assert.IsType<ItemSchema.Choice>(info.ItemSchemas.Single(s => s.InternalName == "Priority"));
            Assert.Equal(new[] { "(1) High", "(2) Normal", "(3) Low" }, priority.Options);
            Assert.True(info.ItemSchemas.Single(s => s.InternalName == "Title").Required);

            // SchemaSync.UpdateLookup: the lookup's list is read at the site for the values of its show field.
            var customer = info.ItemSchemas.OfType<ItemSchema.Lookup>().Single(s => s.InternalName == "Customer");
            // The lookup's source list is addressed at the site collection URL, with its id parsed
            // from the SourceList string. int.MaxValue lifts the limit so every value returns,
            // each keyed by its item id.
            var values = new SAPT(agent).GetLookupValues(List(siteInfo.SiteUrl, new Guid(customer.SourceList)), customer.SourceField, int.MaxValue);
            Assert.Equal(new[] { "1:Miller", "2:Novak", "3:Okafor" }, values.Select(v => v.Key + ":" + v.Value));
        }

        [Fact]
        public void RemoteSchemaHoldsTheViewsWithTheirFieldsAndTheDefaultView()
        {
            // SchemaSync.UpdateSchema
            var schema = new RemoteSchemaHelper().GetRemoteSchema(List(site, TasksId), new SAPT(agent));
            Assert.Equal(new[] { "All Tasks", "Active Tasks" }, schema.Views.Select(v => v.DisplayName));
            // DefaultViewName holds the default view's braced id, not its display name.
            Assert.Equal("{66C7AC88-83A1-46E7-ACC5-181606670954}", schema.DefaultViewName);
            Assert.Equal(new[] { "Title", "AssignedTo", "Status", "DueDate" }, schema.Views[1].ViewFields);
            Assert.Equal(RemoteSchema.RemoteBaseType.TasksList, schema.BaseType);
            // The default view's custom columns, with AssignedTo always first for tasks.
            Assert.Equal(new[] { "AssignedTo", "Customer", "Effort", "Billable" }, schema.DefaultViewFieldNames);
        }

        [Fact]
        public void ChangeSetsGiveEverythingFirstThenOnlyWhatChangedAndDeletions()
        {
            // DataSync.Downsync / Upsync
            var first = Changes(TasksId, null, "Title", "Status");
            // A null token returns every item, together with the list schema and a token for the
            // next call.
            Assert.Equal(new[] { 1, 2, 3 }, first.Items.Select(i => i.Id));
            Assert.NotNull(first.Schema);
            Assert.NotNull(first.NextChangeToken);
            // The Attachments value holds attachment URLs, each one followed by ";#".
            Assert.Contains("/sites/team/Lists/Tasks/Attachments/1/budget-notes.txt;#", first.Items.First().Values["Attachments"]);

            var item2 = first.Items.Single(i => i.Id == 2);
            // Both actions go in one call, and the results come back in action order: results[0]
            // is the update and results[1] is the create.
            var results = new SAPT(agent).UpdateItems(List(site, TasksId), new[] {
                Act(SAPT.UpdateTask.Update, 2, item2.Version, "Status", "Completed"),
                Act(SAPT.UpdateTask.Create, 0, 0, "Title", "Call the bank") }).ToList();
            Assert.All(results, r => Assert.False(r.Status.HasError));
            Assert.True(results[0].Version > item2.Version);
            int created = results[1].Status.ItemId;

            var second = Changes(TasksId, first.NextChangeToken, "Title", "Status");
            // Only the edited item and the new one come back. Schema is null because the schema
            // has not changed since the previous token.
            Assert.Equal(new[] { 2, created }, second.Items.Select(i => i.Id));
            Assert.Equal("Completed", second.Items.First().Values["Status"]);
            Assert.Null(second.Schema);
            Assert.Empty(second.DeletedItems);

            // A delete carries no fields, and its version is 0.
            new SAPT(agent).UpdateItems(List(site, TasksId), new[] { Act(SAPT.UpdateTask.Delete, created, 0) });
            var third = Changes(TasksId, second.NextChangeToken, "Title");
            Assert.Empty(third.Items);
            Assert.Equal(new[] { created }, third.DeletedItems);

            // A schema change brings the schema back with the next change set, which DataSync parses.
            sp.Server.AddField(TasksId, "<Field Type='Text' Name='Region' DisplayName='Region' SourceID='{4F1AEE7D-52F9-4643-897F-C5098FEA1F5A}' />");
            // The token from before AddField now brings the changed schema back with the change
            // set.
            var fourth = Changes(TasksId, third.NextChangeToken, "Title");
            Assert.Contains("Region", SchemaParser.ParseListSchema(fourth.Schema, site).Select(s => s.InternalName));

            // A token the server no longer knows gives the whole list again, flagged, and no token to keep.
            var stale = Changes(TasksId, "1;3;" + TasksId + ";0;1", "Title");
            Assert.True(stale.InvalidTokenSupplied);
            Assert.Equal(new[] { 1, 2, 3 }, stale.Items.Select(i => i.Id));
            Assert.Null(stale.NextChangeToken);
        }

        [Fact]
        public void OnlyMyTasksKeepsTasksAssignedToMeAndMyOwnUnassignedOnes()
        {
            // DataSync.Downsync with a folder set to download only my tasks (the current user is Alex, id 1).
            var mine = new SAPT(agent).GetChangesSinceToken(List(site, TasksId), null, new[] { "Title" },
                new SAPT.GetChangesSinceTokenOptions { DownloadMyTasksOnly = true });
            // Item 2 is left out of the result; items 1 and 3 pass the my-tasks filter.
            Assert.Equal(new[] { 1, 3 }, mine.Items.Select(i => i.Id));
        }

        [Fact]
        public void LargeUploadsAreSplitAndLargeChangeSetsAreReadToTheEnd()
        {
            // More actions than one UpdateListItems may carry, then more changes than one reply (rowLimit 100) holds.
            var token = Changes(CalendarId, null, "Title").NextChangeToken;
            // One action more than the per-request limit forces the upload into at least two
            // requests.
            int n = SAPT.MaxUpdateCount + 1;
            var results = new SAPT(agent).UpdateItems(List(site, CalendarId),
                Enumerable.Range(0, n).Select(i => Act(SAPT.UpdateTask.Create, 0, 0, "Title", "Bulk " + i)).ToList()).ToList();
            // Batch ids restart in each request; every result still pairs with its own action.
            Assert.Equal(Enumerable.Range(0, n).Select(i => "Bulk " + i + "=" + (6 + i)), results.Select(r => r.Action.Fields["Title"] + "=" + r.Status.ItemId));

            var since = Changes(CalendarId, token, "Title");
            // The changes since the earlier token are exactly the created items in order, even
            // though there are more than one reply holds.
            Assert.Equal(results.Select(r => r.Status.ItemId), since.Items.Select(i => i.Id));
            Assert.Equal(Enumerable.Range(1, n + 5), Changes(CalendarId, null, "Title").Items.Select(i => i.Id));
        }

        [Fact]
        public void AStaleVersionIsADataConflictAndEachResultPairsWithItsAction()
        {
            var list = List(projects, ProjectTasksId);
            var item = new SAPT(agent).GetChangesSinceToken(list, null, new[] { "Title" }, new SAPT.GetChangesSinceTokenOptions()).Items.First(i => i.Id == 1);
            var ok = new SAPT(agent).UpdateItems(list, new[] { Act(SAPT.UpdateTask.Update, 1, item.Version, "Title", "Kick-off meeting") }).Single();
            Assert.Equal(SAPT.UpdateStatus.ErrorCodes.Success, ok.Status.ErrorCode);

            // Item 999 does not exist, so the first action gives MissingItem. The second reuses
            // item.Version, which the successful edit above has replaced, so it gives
            // DataConflict. The first failure does not stop the second action from being tried.
            var results = new SAPT(agent).UpdateItems(list, new[] {
                Act(SAPT.UpdateTask.Update, 999, 1, "Title", "Nobody"),
                Act(SAPT.UpdateTask.Update, 1, item.Version, "Title", "Stale edit") }).ToList();
            Assert.Equal(SAPT.UpdateStatus.ErrorCodes.MissingItem, results[0].Status.ErrorCode);
            Assert.Equal(SAPT.UpdateStatus.ErrorCodes.DataConflict, results[1].Status.ErrorCode);
            Assert.True(results[1].Status.HasError);
        }

        [Fact]
        public void AnAttachmentIsAddedDownloadedAndDeleted()
        {
            // DataSync.UpdateAttachments and DownloadAttachment
            var list = List(site, ContactsId);
            var access = new SAPT(agent);
            // A unique temp name keeps runs from colliding, and the finally block deletes the file
            // whether or not the upload succeeds.
            var file = Path.Combine(Path.GetTempPath(), "telvivex-att-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "call back on Monday");
            try { Assert.True(access.AddAttachment(list, "2", "call notes.txt", file)); }
            finally { File.Delete(file); }

            Func<string> attachments = () => Changes(ContactsId, null, "Title").Items.Single(i => i.Id == 2).Values["Attachments"];
            // The first URL is the text before the first ";#" separator.
            var url = attachments().Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[0];
            // The space in the file name comes back encoded as %20 in the URL.
            Assert.EndsWith("/sites/team/Lists/Contacts/Attachments/2/call%20notes.txt", url);
            // The download is authenticated against a realm built from the root web and the list
            // id in braced "B" form.
            var resource = new ConnAgent.Resource { Uri = new Uri(url), AuthRealm = new AuthRealm(null, site, ContactsId.ToString("B")) };
            Assert.Equal("call back on Monday", Encoding.UTF8.GetString(agent.GetResource2(resource)));

            Assert.True(access.DeleteAttachmentByName(list, "Contacts", "2", "call notes.txt"));
            // Once the only attachment is removed, the item's Attachments value reads "0".
            Assert.Equal("0", attachments());
            // Fetching the removed file fails with a WebException, so the file is gone from the
            // server and not just unlinked.
            Assert.Throws<WebException>(() => agent.GetResource2(resource));
            // A failed delete is reported as false, not thrown.
            Assert.False(access.DeleteAttachmentByName(list, "Contacts", "2", "call notes.txt"));
        }

        [Fact]
        public void SiteUsersComeFromTheUserGroupService()
        {
            // UserGroupSelector -> ShadowAccess.GetSiteUsers
            var users = new ShadowAccess(null).GetSiteUsers(sp.Server.SiteUrl, 0).ToList();
            // Users come back in ascending id order, each with its display name.
            Assert.Equal(new[] { "1 Alex Admin", "2 Beth Baker", "3 Carl Cole" }, users.Select(u => u.Id + " " + u.Name));
            Assert.Equal("beth@team.example", users[1].Email);
        }
    }
}
