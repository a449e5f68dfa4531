using System;
using System.Linq;
using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.ProtocolUrl;
using Xunit;

namespace Telvivex.Tests
{
    // Links read by the add-source wizard (AddSourceTask.ExtractSharingData) and written by the sharing wizard (ShareStep).
    public class SharingLinkTests
    {
        static readonly Guid ListGuid = new Guid("4F1AEE7D-52F9-4643-897F-C5098FEA1F5A");

        [Fact]
        public void AnStssyncLinkIsReadIntoAnStsSection()
        {
            var link = "stssync://sts/?ver=1.1&type=tasks&cmd=add-folder&base-url=http%3A%2F%2Fserver%2Fsites%2Fteam"
                + "&list-url=%2Fsites%2Fteam%2FLists%2FTasks%2F&guid=%7B4F1AEE7D-52F9-4643-897F-C5098FEA1F5A%7D"
                + "&site-name=R%7C%26D%20Team&list-name=Tasks&user-id=7";
            var data = new SharingDataSerializer().Deserialize(new Uri(link));
            var sts = Assert.IsType<StsSection>(data.Sections.Single());
            Assert.Equal(new Uri(link), data.OriginalUri);
            Assert.Equal(new[] { "1.1", "tasks", "add-folder", "Tasks", "7" }, new[] { sts.Version, sts.FolderType, sts.CommandName, sts.ListName, sts.UserId });
            Assert.Equal(ListGuid, sts.ListGuid);
            // The '|' the tokeniser puts before '&' is dropped.
            Assert.Equal("R&D Team", sts.SiteName);
            Assert.Equal("http://server/sites/team/Lists/Tasks/", sts.ListUrl.ToString());
        }

        [Fact]
        public void TheAddinsOwnLinkReadsBackWhatWasShared()
        {
            // ShareStep.GetSharingData: the section carries the web, the list id, names and the folder's rules.
            var rules = new FolderSourceSettings
            {
                LocalDeleteRule = FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote,
                LocalCreateRule = FolderSourceSettings.LocalCreateRules.AutoAttach,
                RemoteCreateRule = 0,
                CategorySyncRule = FolderSourceSettings.CategorySyncRules.SyncUp,
                TaskSyncRule = FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks,
            };
            var shared = new NativeSection
            {
                ResourceProvider = "http://server/sites/team/", ResourceIdentifier = ListGuid.ToByteArray(),
                ResourceName = "Tasks", ResourcePath = "/sites/team/Lists/Tasks/AllItems.aspx", SuggestedFolder = "Team tasks",
                SectionOptions = new ImportExport().ExportSectionOptions(rules),
            };
            var serializer = new SharingDataSerializer();
            var link = serializer.Serialize(new SharingData { NoteTag = "Q2 & more?", Sections = new[] { shared } });
            Assert.Equal(SharingDataSerializer.NativeScheme, link.Scheme);

            // The link travels as text (mail, clipboard, the URL handler) and is read back by AddSourceTask.
            var data = serializer.Deserialize(new Uri(link.ToString()));
            Assert.Equal("Q2 & more?", data.NoteTag);
            var read = Assert.IsType<NativeSection>(data.Sections.Single());
            Assert.Equal(shared, read);
            Assert.Equal("Team tasks", read.SuggestedFolder);
            Assert.Equal(ListGuid, new Guid(read.ResourceIdentifier));   // as ResolveListStep reads it

            // AddSource imports the rules over the new folder's defaults: one delete flag stands for both delete rules, a rule
            // not shared is turned off, and half of the category rule is not shared.
            var imported = new ImportExport().ImportSectionSettings(read.SectionOptions, new FolderSourceSettings());
            Assert.Equal(FolderSourceSettings.LocalDeleteRules.DeleteOwnRemote | FolderSourceSettings.LocalDeleteRules.DeleteOtherRemote, imported.LocalDeleteRule);
            Assert.Equal(FolderSourceSettings.LocalCreateRules.AutoAttach, imported.LocalCreateRule);
            Assert.Equal((FolderSourceSettings.RemoteCreateRules)0, imported.RemoteCreateRule);
            Assert.Equal((FolderSourceSettings.CategorySyncRules)0, imported.CategorySyncRule);
            Assert.Equal(FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks, imported.TaskSyncRule & FolderSourceSettings.TaskSyncRules.DownloadOnlyMyTasks);
        }

        [Fact]
        public void LinksOfOtherKindsOrWithoutDataAreRefused()
        {
            var serializer = new SharingDataSerializer();
            Assert.Throws<ArgumentException>(() => serializer.Deserialize(new Uri("http://server/sites/team/Lists/Tasks/AllItems.aspx")));
            Assert.Throws<FormatException>(() => serializer.Deserialize(new Uri("propersync://share/?note=hello")));
            Assert.ThrowsAny<Exception>(() => serializer.Deserialize(new Uri("propersync://share/?data=AAAA_-_-")));
        }
    }
}
