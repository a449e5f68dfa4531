/*
 * Holds one folder's sync settings in the form DataContractSerializer stores them. They are
 * bit-flag rules for each kind of local or remote create, update, delete or detach, category and
 * task options, the chosen views, and two category names. The string properties pass input through
 * CollapseToNull, so blank text is kept as null, and the view list is copied on assignment.
 * SourceGuid and FolderId carry no DataMember, so they are left out of the stored form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.Config
{
    /// <summary>
    /// Stored XML is matched against this contract name and namespace, so changing either stops
    /// existing settings from loading.
    /// </summary>
    [DataContract(Name = "FolderSettings.Source", Namespace = "http://configsync.example/dc/config")]
    [Serializable]
    class FolderSourceSettings
    {

        /// <summary>
        /// Order groups members in the XML: Order 1 members come first, sorted by their Name, then
        /// Order 2, then Order 3.
        /// </summary>
        [DataMember(Name = "LocalUpdate", Order = 1)]
        public LocalUpdateRules LocalUpdateRule;

        [DataMember(Name = "LocalDetach", Order = 1)]
        public ManualDetachRules LocalDetachRule;
        
        [DataMember(Name = "RemoteUpdate", Order = 1)]
        public RemoteUpdateRules RemoteUpdateRule;
        
        [DataMember(Name = "RemoteDelete", Order = 1)]
        public RemoteDeleteRules RemoteDeleteRule;

        /// <summary>
        /// New instances get AllowAttach, DeleteOtherRemote and AutoCreateLocal from these
        /// initializers. DataContractSerializer runs no constructor or initializer when reading, so
        /// a rule missing from stored XML reads as 0.
        /// </summary>
        [DataMember(Name = "LocalCreate", Order = 1)]
        public LocalCreateRules LocalCreateRule = LocalCreateRules.AllowAttach;

        [DataMember(Name = "LocalDelete", Order = 1)]
        public LocalDeleteRules LocalDeleteRule = LocalDeleteRules.DeleteOtherRemote;
        
        [DataMember(Name = "RemoteCreate", Order = 1)]
        public RemoteCreateRules RemoteCreateRule = RemoteCreateRules.AutoCreateLocal;
        
        [DataMember(Name = "CategorySyncRule", Order = 2)]
        public CategorySyncRules CategorySyncRule;

        [DataMember(Name = "TaskSyncRules", Order = 2)]
        public TaskSyncRules TaskSyncRule;

        /// <summary>
        /// A new instance starts with an empty list, but for the same reason a read whose XML lacks
        /// Views leaves this null.
        /// </summary>
        [DataMember(Name = "Views", Order = 1)]
        List<string> _selectedViews = new List<string>();
        
        [DataMember(Name = "DefaultOutlookView", Order = 3)]
        string _defaultOutlookView;

        /// <summary>
        /// With EmitDefaultValue false, a null category is not written at all, and its absence on
        /// reading leaves the field null.
        /// </summary>
        [DefaultValue(default(string))]
        [DataMember(Name = "Category", Order = 1, EmitDefaultValue = false)]
        string _mappedCategory;

        [DataMember(Name = "TaskCategory", Order = 1, EmitDefaultValue = false)]
        [DefaultValue(default(string))]
        string _myTaskCategory;

        public Guid SourceGuid { get; internal set; }
        public OutlookId FolderId { get; internal set; }

        public string DefaultOutlookView { 
            get { return _defaultOutlookView; }
            set { _defaultOutlookView = CollapseToNull(value); }
        }

        /// <summary>
        /// Trims, and turns null, empty and whitespace-only input into null: "  Work " becomes
        /// "Work" and "   " becomes null.
        /// </summary>
        string CollapseToNull(string str)
        {
            string trim = (str ?? "").Trim();
            return String.IsNullOrEmpty(trim) ? null : trim;
        }

        public string MappedCategory
        {
            get { return _mappedCategory; }
            set { _mappedCategory = CollapseToNull(value); }
        }

        public string MyTaskCategory
        {
            get { return _myTaskCategory; }
            set { _myTaskCategory = CollapseToNull(value); }
        }

        public IEnumerable<string> SelectedViews
        {
            get { return _selectedViews; }
            // Copies the sequence into a new list, so later changes to the source do not show
            // here; a null value makes ToList throw ArgumentNullException.
            set { _selectedViews = value.ToList(); }
        }

        /// <summary>
        /// Flags values combine bit by bit, so one rule can hold several options, e.g. AllowAttach
        /// | AutoAttach is 3.
        /// </summary>
        [Flags]
        public enum LocalCreateRules : long
        {
            AllowAttach = 1 << 0,
            AutoAttach = 1 << 1,
            AlsoAttachRestrictedItems = 1 << 12
        }

        [Flags]
        public enum LocalDeleteRules : long
        {
            DeleteOwnRemote = 1 << 0,
            DeleteOtherRemote = 1 << 2,
            RestoreLocalItem = 1 << 12
        }

        [Flags]
        public enum LocalUpdateRules : long
        {
            UpdateOwnRemote = 1 << 0,
            UpdateWorldRemote = 1 << 2,
            OnlyPublishFreeBusy = 1 << 12,
            AllowRestrictedItemPublish = 1 << 13
        }

        [Flags]
        public enum ManualDetachRules : long
        {
            DeleteOwnRemote = 1 << 0,
        }

        [Flags]
        public enum RemoteCreateRules : long
        {
            AutoCreateLocal = 1 << 0,
        }

        [Flags]
        public enum RemoteDeleteRules : long
        {
            RestoreOwnRemote = 1 << 0,
            DetachLocal = 1 << 1,
        }

        [Flags]
        public enum RemoteUpdateRules : long
        {
            RestoreOwnRemote = 1 << 0,
        }

        [Flags]
        public enum CategorySyncRules
        {
            SyncUp = 1 << 0,
            SyncDown = 1 << 1,
            /// <summary>
            /// Both directions together: SyncUp 1 | SyncDown 2 gives 3.
            /// </summary>
            SyncCategories = SyncUp | SyncDown,
        }

        [Flags]
        public enum TaskSyncRules
        {
            /// <summary>
            /// Since the members carry EnumMember, the serializer writes the Value string, so the
            /// second member is stored as DeleteOtherLocal rather than its C# name; stored settings
            /// depend on these strings.
            /// </summary>
            [EnumMember(Value = "DownloadOnlyMyTasks")]
            DownloadOnlyMyTasks = 1 << 0,

            [EnumMember(Value = "DeleteOtherLocal")]
            [Obsolete("This was a broken idea. Do not use.")]
            DeleteTasksAssignedToOthersOnLocalUpdate = 1 << 1,
        }
    }
}
