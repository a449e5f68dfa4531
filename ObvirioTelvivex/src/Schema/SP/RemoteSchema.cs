/*
 * Describes a remote list as data-contract serializable state: its server template id, item
 * schemas, views and download status. The template id picks a base type. That base type chooses
 * which standard field names are excepted, ignored or treated as base for the list. The view
 * queries combine these: AllowedViews orders the candidate views, and CustomFieldsForView narrows
 * a view's fields to custom item schemas minus the ignored names, with excepted names first.
 * Helpers also report download state, compare two schemas by display name and deep-copy a schema
 * through a serialized blob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using OBJID = System.Int64;
using FID = System.Guid;
using EID  = System.Int64;

using PropID = System.Int64;
using Obvirio.Telvivex.SmrtSync;

namespace Obvirio.Telvivex.Schema.SP {

    [KnownType(typeof(ItemSchema))]
    [KnownType(typeof(ViewSchema))]
    [DataContract(Name = "RemoteSchema", Namespace = "http://schemas.example/sharepoint")]
    class RemoteSchema {
        /// <summary>
        /// ErrorMessage and the download time have EmitDefaultValue set to false, so a null value
        /// is left out of the serialized form rather than written.
        /// </summary>
        [DataMemberAttribute(Name = "ErrorMessage", Order = 1, EmitDefaultValue = false)]
        [System.ComponentModel.DefaultValue(null)]
        public string ErrorMessage;
        [DataMemberAttribute(Name = "LastDownloadTime", Order = 1, EmitDefaultValue = false)]
        [System.ComponentModel.DefaultValue(null)]
        public DateTime? LastSuccesfulDownloadTime;

        /// <summary>
        /// This flag has no DataMember attribute, so it is not part of the data contract; it only
        /// changes IgnoredViewFieldNames for task lists.
        /// </summary>
        public bool FromItemEditor;

        [DataMemberAttribute(Name = "BaseType", Order = 1)]
        public int ServerTemplate;

        /// <summary>
        /// ProjectTasks shares the value 2 with TasksList, so the two names are the same enum value
        /// and compare equal.
        /// </summary>
        public enum RemoteBaseType {
            Unknown = 0,
            EventsList = 1,
            TasksList = 2,
            ProjectTasks = 2,
            ContactsList = 3
        }

        /// <summary>
        /// Template ids 107 and 150 map to TasksList, 106 to EventsList and 105 to ContactsList.
        /// Any other id, including 0, gives Unknown, which makes the field-name lists below empty.
        /// </summary>
        public static RemoteBaseType BaseTypeFromTemplateId(int id) {
            switch (id) {
                case 107:
                case 150: return RemoteBaseType.TasksList;
                case 106: return RemoteBaseType.EventsList;
                case 105: return RemoteBaseType.ContactsList;
                default: return RemoteBaseType.Unknown;
            }
        }

        public RemoteBaseType BaseType { 
            get { 
                return BaseTypeFromTemplateId(this.ServerTemplate);
            }
        }

        [DataMemberAttribute(Name = "ItemSchemas", Order = 1)]
        public List<ItemSchema> ItemSchemas = new List<ItemSchema>();

        /// <summary>
        /// This is a deferred query that re-reads ItemSchemas on each enumeration, so items added
        /// later are included.
        /// </summary>
        public IEnumerable<ItemSchema> CustomItems {
            get {
                return ItemSchemas.Where(s => s.LooksLikeCustomItem());
            }
        }

        public IEnumerable<String> InternalNames {
            get {
                return ItemSchemas.Select(i => i.InternalName);
            }
        }

        private IEnumerable<String> CustomFieldNames {
            get {
                return ItemSchemas.Where(i => i.LooksLikeCustomItem()).Select(i => i.InternalName);
            }
        }

        /// <summary>
        /// These three Order values are larger than the Order 1 used elsewhere, so the data
        /// contract places these members after the others. Among themselves, RelativeUrl comes
        /// first, then Title, then DefaultViewUrl.
        /// </summary>
        [DataMemberAttribute(Name = "Title", Order = 2012022111)]
        public string Title;
        [DataMemberAttribute(Name = "RelativeUrl", Order = 2012022110)]
        public Uri RelativeWebUrl;
        [DataMemberAttribute(Name = "DefaultView", Order = 1)]
        public string DefaultViewName;
        [DataMemberAttribute(Name = "Views", Order = 1)]
        public List<ViewSchema> Views = new List<ViewSchema>();
        [DataMemberAttribute(Name = "DefaultViewUrl", Order = 2012022112)]
        public Uri DefaultViewUrl;

        /// <summary>
        /// Names listed here bypass the view and ignore filters in CustomFieldsForView; only task
        /// lists have one, the AssignedTo field.
        /// </summary>
        public IEnumerable<string> ExceptedViewFieldNames {
            get {
                switch (BaseType) {
                    case RemoteBaseType.EventsList:
                        return Enumerable.Empty<String>();
                    case RemoteBaseType.TasksList:
                        return new[] { SpFieldNames.Task.AssignedTo };
                    default:
                        return Enumerable.Empty<String>();
                }
            }
        }
        /// <summary>
        /// For task lists, AssignedTo is removed from the ignore set, and the extra Outlook fields
        /// are ignored as well when FromItemEditor is set. Unknown base types ignore nothing.
        /// </summary>
        public IEnumerable<string> IgnoredViewFieldNames {
            get {
                switch (BaseType) {
                    case RemoteBaseType.EventsList:
                        return SpFieldNames.Calendar.StandardFields.Union(SpFieldNames.Common.AllFields).Union(new string[] { "LinkTitle", "WorkspaceLink" });
                    case RemoteBaseType.TasksList:
                        string[] additionalFields = new string[] { };
                        if (FromItemEditor) {
                            additionalFields = SpFieldNames.Task.AdditionalOutlookFields;
                        }

                        return SpFieldNames.Task.StandardFields.Union(SpFieldNames.Common.AllFields).Except(new string[] { SpFieldNames.Task.AssignedTo }).Union(additionalFields);
                    case RemoteBaseType.ContactsList:
                        return SpFieldNames.Contact.StandardFields.Union(SpFieldNames.Common.AllFields);
                    default:
                        return Enumerable.Empty<String>();
                }
            }
        }

        public IEnumerable<string> BaseFieldNames {
            get {
                switch (BaseType) {
                    case RemoteBaseType.EventsList:
                        return SpFieldNames.Calendar.StandardFields;
                    case RemoteBaseType.TasksList:
                        return SpFieldNames.Task.StandardFields;
                    case RemoteBaseType.ContactsList:
                        return SpFieldNames.Contact.StandardFields;
                    default:
                        return Enumerable.Empty<String>();
                }
            }
        }

        /// <summary>
        /// If at least one view is marked PropersyncSpecific, only the marked views are used;
        /// otherwise all views are used. OrderBy is stable, so the default view moves to the front
        /// while the rest keep their list order. Example: views [A, B, C] with none marked and
        /// DefaultViewName "B" yield [B, A, C].
        /// </summary>
        public IEnumerable<ViewSchema> AllowedViews {
            get {
                var propersyncViews = Views.Where(v => v.PropersyncSpecific);
                IEnumerable<ViewSchema> res = propersyncViews.Any() ? propersyncViews : Views;
                return res
                    .OrderBy(v => v.InternalName == DefaultViewName ? 0 : 1);
            }
        }

        /// <summary>
        /// A null or empty name throws; a name that matches no view returns an empty array rather
        /// than null.
        /// </summary>
        public IEnumerable<IItemSchema> FieldsForView(string internalName) {
            if (String.IsNullOrEmpty(internalName)) { throw new ArgumentException("internalName"); }
            var view = Views.FirstOrDefault(v => v.InternalName == internalName);
            if (view != null) {
                return CustomFieldsForView(view);
            }
            return new IItemSchema[] { };
        }

        /// <summary>
        /// Example for a task list whose view holds X, Y and Z, where Y and Z are custom items and
        /// Y is in the ignore set: existing is {Y, Z}, filtering leaves {Z}, and the result is
        /// AssignedTo (when an item schema has that name) followed by Z. Names with no matching
        /// ItemSchema are dropped.
        /// </summary>
        public IEnumerable<IItemSchema> CustomFieldsForView(ViewSchema view) {
            if (view == null) { throw new ArgumentNullException("view"); }
            List<IItemSchema> res = new List<IItemSchema>();
            var existing = view.ViewFields.Intersect(this.CustomFieldNames);
            var toinclude = ExceptedViewFieldNames.Concat(existing.Except( IgnoredViewFieldNames ));
            foreach (var fieldName in toinclude) {
                var item = ItemSchemas.FirstOrDefault(s => s.InternalName == fieldName);
                if (item != null) res.Add(item);
            }
            return  res; 
        }

        /// <summary>
        /// Takes the first of AllowedViews, which is the default view whenever it is among them;
        /// with no views at all the result is empty.
        /// </summary>
        public IEnumerable<IItemSchema> DefaultViewFields { 
            get {
                var view = AllowedViews.FirstOrDefault();
                if (view != null) {
                    return CustomFieldsForView(view);
                }
                return new IItemSchema[] { };
            }
        }

        public IEnumerable<String> DefaultViewFieldNames {
            get {
                return DefaultViewFields.Select(f => f.InternalName);
            }
        }

        public bool DownloadedOnce {
            get {
                return LastSuccesfulDownloadTime.HasValue;
            }
        }

        public bool LastDownloadFailed {
            get {
                return this.ErrorMessage != null;
            }
        }

        public bool IsEmpty {
            get {
                return ItemSchemas.Count == 0;
            }
        }

        public IEnumerable<ItemSchema> RequiredFields {
            get {
                return ItemSchemas.Where(s => s.Required);
            }
        }

        /// <summary>
        /// Intersect yields distinct names, so this is true only when both lists have the same set
        /// of display names and neither repeats one. Example: {A, B} against {B, A} gives counts 2,
        /// 2, 2 and true; {A, A, B} against {A, B} gives 2 against 3 and false.
        /// </summary>
        public bool CompatibleItemSchemas(RemoteSchema other) {
            var common_names = (from s in other.ItemSchemas
                               select s.DisplayName).Intersect(
                                from s in ItemSchemas
                                select s.DisplayName);

            return common_names.Count() == other.ItemSchemas.Count()
                && common_names.Count() == ItemSchemas.Count();
        }

        /// <summary>
        /// Makes a deep copy through a Deflate-compressed blob. Any exception, or a null blob,
        /// yields null instead of a copy, so callers must check the result.
        /// </summary>
        public static RemoteSchema Clone(RemoteSchema schema) {
            try {
                var ser = Util.XmlUtil.SerializeAsBlob(schema, Util.XmlUtil.SerializeFlags.Deflate);
                if (ser != null) {
                    return Util.XmlUtil.DeserializeBlob<RemoteSchema>(ser);
                }
            } catch (Exception) {
            }
            return null;
        }


        /// <summary>
        /// Throws on a null or empty name; returns null when no item schema has that internal name.
        /// </summary>
        public IItemSchema GetItemSchema(string internalName) {
            if (String.IsNullOrEmpty(internalName)) { throw new ArgumentException("internalName"); }
            return ItemSchemas.FirstOrDefault(s => s.InternalName == internalName);
        }
    }

}
