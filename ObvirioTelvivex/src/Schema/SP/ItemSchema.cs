/*
 * Describes the fields of a SharePoint list item as serializable data contracts. The base class
 * carries the flags and names that every field kind shares, and each nested subclass overrides
 * ItemType and adds its own settings. The KnownType attributes let the serializer round-trip any
 * subclass through an ItemSchema reference. Members marked Obsolete are still declared as data
 * members, but their getters return null or false and their setters discard the value. Old
 * serialized data therefore still reads, but those values are dropped. LooksLikeCustomItem
 * combines the flags, the runtime subclass and the names to guess whether a field was
 * user-defined.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Collections;
using System.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
	[DataContract(Name = "ItemSchema", Namespace = "http://sync.example/schema/sp/item")]
	[KnownType(typeof(ItemSchema.Text))]
	[KnownType(typeof(ItemSchema.Note))]
	[KnownType(typeof(ItemSchema.Boolean))]
	[KnownType(typeof(ItemSchema.Number))]
	[KnownType(typeof(ItemSchema.Choice))]
	[KnownType(typeof(ItemSchema.MultiChoice))]
	[KnownType(typeof(ItemSchema.Lookup))]
	[KnownType(typeof(ItemSchema.DateTime))]
	[KnownType(typeof(ItemSchema.UserGroup))]
	[KnownType(typeof(ItemSchema.Calculated))]
	[KnownType(typeof(ItemSchema.Unknown))]

	partial class ItemSchema : IItemSchema
	{
		/// <summary>
		/// The base class reports Unknown; every subclass overrides this so that callers can switch
		/// on the field kind without type tests.
		/// </summary>
		public virtual ItemType ItemType { get { return ItemType.Unknown; } }

		[DataMember(Name = "Hidden", Order = 1, EmitDefaultValue = false)]
		public bool Hidden { get; set; }
		[DataMember(Name = "Required", Order = 1, EmitDefaultValue = false)]
		public bool Required { get; set; }
		[DataMember(Name = "ReadOnly", Order = 1, EmitDefaultValue = false)]
		public bool ReadOnly { get; set; }
		/// <summary>
		/// The large Order value places this member after all the Order = 1 members in serialized
		/// output. A null value is not written at all.
		/// </summary>
		[DataMember(Name = "RawDefault", Order = 2012010401, EmitDefaultValue = false)]
		[DefaultValue(null)]
		public string RawDefaultValue { get; set; }

		/// <summary>
		/// These three members have no EmitDefaultValue = false, so they are written even when
		/// null.
		/// </summary>
		[DataMember(Name = "InternalName", Order = 1)]
		public string InternalName { get; set; }
		[DataMember(Name = "DisplayName", Order = 1)]
		public string DisplayName { get; set; }
		[DataMember(Name = "SourceID", Order = 1)]
		public string SourceID { get; set; }

		/// <summary>
		/// Attempt to determine whether this item is a writable custom field 
		/// that should be copied as part of record duplication. Best-guess only.
		/// 
		/// The item looks like a custom item if:
		/// 1) it is not hidden
		/// 2) it is not read-only, or it's a calculated field
		/// 3) its type can be determined
		/// 4) it has a name
		/// 5) it's not a built-in type
		/// </summary>
		/// <returns>True if all 5 conditions are satisfied</returns>
		public bool LooksLikeCustomItem()
		{
			if (!Hidden)
			{
				if (!ReadOnly || ((ReadOnly) && (this is Calculated)))
				{
					if (!(this is Unknown))
					{
						if (this.DisplayName.Length > 0)
						{
							// beware of users who use this prefix on their own SharePoint fields
							return !this.SourceID.StartsWith("http://schemas.microsoft.com");
						}
					}
				}
			}
			// Reached as soon as any one of the nested tests fails.
			return false;
		}

		#region types
		[DataContract(Name = "Text", Namespace = "http://sync.example/schema/sp/item")]
		public class Text : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.Text; } }
		}

		[DataContract(Name = "Note", Namespace = "http://sync.example/schema/sp/item")]
		public class Note : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.Note; } }
			/// <summary>
			/// RichText is a public field rather than a property; DataMember serializes fields the
			/// same way.
			/// </summary>
			[DataMember(Name = "RichText", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(false)]
			public bool RichText = false;
		}
		[DataContract(Name = "Boolean", Namespace = "http://sync.example/schema/sp/item")]
		public class Boolean : ItemSchema
		{
			/// <summary>
			/// Reports ItemType.Boolean, so code that switches on ItemType treats these fields
			/// as booleans.
			/// </summary>
			public override ItemType ItemType { get { return ItemType.Boolean; } }
			public Boolean(bool defaultValue)
			{
			}
			/// <summary>
			/// The private data member still accepts an old "DefaultValue" element on read and
			/// throws it away. On write it yields false, which EmitDefaultValue = false keeps out
			/// of the output.
			/// </summary>
			[DataMember(Name = "DefaultValue", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(false)]
			[Obsolete("Use RawDefaultValue")]
			private bool TypedDefaultValue { get { return false; } set { } }
		}
		/// <summary>
		/// Unlike its siblings, Number uses the contract name "ItemSchema-Number" and a different
		/// namespace, so its serialized element names differ from the other kinds.
		/// </summary>
		[DataContract(Name = "ItemSchema-Number", Namespace = "http://sync.example/schema/sp")]
		public class Number : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.Number; } }
			[DataMember(Name = "IsPercent", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(false)]
			public bool IsPercent { get; set; }
			[DataMember(Name = "DecimalPlaces", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(0)]
			public int DecimalPlaces { get; set; }
			[DataMember(Name = "IsCurrency", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(false)]
			public bool IsCurrency { get; set; }
		}
		[DataContract(Name = "Choice", Namespace = "http://sync.example/schema/sp/item")]
		public class Choice : ItemSchema, ISelection
		{
			public override ItemType ItemType { get { return ItemType.Choice; } }
			/// <summary>
			/// Options is always written, even when null.
			/// </summary>
			[DataMember(Name = "Options", Order = 1)]
			public List<string> Options { get; set; }
			/// <summary>
			/// The getter always returns null, so this member is never emitted; an old "Default"
			/// value read from a stream is discarded.
			/// </summary>
			[DataMember(Name = "Default", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(null)]
			[Obsolete("Use RawDefaultValue")]
			public string DefaultValue { get { return null; } private set { } }
			/// <summary>
			/// ToList copies the options into a new list, so later changes to the caller's sequence
			/// do not show here. A null sequence makes ToList throw ArgumentNullException.
			/// </summary>
			public Choice(IEnumerable<string> options)
			{
				this.Options = options.ToList();
			}
		}
		[DataContract(Name = "MultiChoice", Namespace = "http://sync.example/schema/sp/item")]
		public class MultiChoice : Choice
		{
			public override ItemType ItemType { get { return ItemType.MultiChoice; } }
			/// <summary>
			/// MultiChoice inherits Options and ISelection from Choice and differs only in the
			/// ItemType it reports.
			/// </summary>
			public MultiChoice(IEnumerable<string> options)
				: base(options)
			{
			}
		}
		[DataContract(Name = "Lookup", Namespace = "http://sync.example/schema/sp/item")]
		public class Lookup : ItemSchema, ISelection
		{
			public override ItemType ItemType { get { return ItemType.Lookup; } }
			/// <summary>
			/// The setters are private, yet DataContractSerializer can still fill these members on
			/// deserialization. SourceWeb is serialized under the name "WebId".
			/// </summary>
			[DataMember(Name = "SourceList", Order = 1)]
			public string SourceList { get; private set; }
			[DataMember(Name = "WebId", Order = 1)]
			public string SourceWeb { get; private set; }
			[DataMember(Name = "SourceField", Order = 1)]
			public string SourceField { get; private set; }
			[DataMember(Name = "Default", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(null)]
			[Obsolete("Use RawDefaultValue")]
			private string Default { get { return null; } set { } }
			/// <summary>
			/// InternalOptions is serialized under "Options", the same element name Choice uses. It
			/// always reads null, so it is never written.
			/// </summary>
			[DataMember(Name = "Options", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(null)]
			[Obsolete("Use lookup value manager")]
			public List<string> InternalOptions { get { return null; } private set { } }
			public Lookup(string sourceList, string sourceWeb, string sourceField)
			{
				// Only sourceField is checked; sourceList and sourceWeb may be null or empty. The
				// exception message is the text "sourceField".
				if (String.IsNullOrEmpty(sourceField))
				{
					throw new ArgumentException("sourceField");
				}
				this.SourceList = sourceList;
				this.SourceWeb = sourceWeb;
				this.SourceField = sourceField;

			}
		}
		[DataContract(Name = "DateTime", Namespace = "http://sync.example/schema/sp/item")]
		public class DateTime : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.DateTime; } }
			/// <summary>
			/// DateOnly can be set only from inside this assembly or by the serializer.
			/// </summary>
			[DataMember(Name = "DateOnly", Order = 1, EmitDefaultValue = false)]
			[DefaultValue(false)]
			public bool DateOnly { get; internal set; }
		}
		[DataContract(Name = "UserGroup", Namespace = "http://sync.example/schema/sp/item")]
		public class UserGroup : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.UserGroup; } }
			[DataMember(Name = "List", Order = 1)]
			public string List { get; set; }
			[DataMember(Name = "ShowField", Order = 1)]
			public string ShowField { get; set; }
			[DataMember(Name = "SelectionMode", Order = 1)]
			public SelectionModes SelectionMode { get; set; }
			[DataMember(Name = "SelectionScope", Order = 1)]
			public int SelectionScope { get; set; }
			[DataMember(Name = "MultiSelection", Order = 1)]
			public bool MultiSelection { get; set; }
			/// <summary>
			/// No member has the value 0, so a UserGroup whose SelectionMode was never set holds a
			/// value matching neither name.
			/// </summary>
			public enum SelectionModes
			{
				UsersOnly = 1,
				UsersAndGroups = 2
			}
		}
		[DataContract(Name = "Calculated", Namespace = "http://sync.example/schema/sp/item")]
		public class Calculated : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.Calculated; } }
			/// <summary>
			/// ResultType is kept as a plain string and is not interpreted here.
			/// </summary>
			[DataMember(Name = "ResultType", Order = 1)]
			public string ResultType { get; set; }
		}
		[DataContract(Name = "Unknown", Namespace = "http://sync.example/schema/sp/item")]
		public class Unknown : ItemSchema
		{
			public override ItemType ItemType { get { return ItemType.Unknown; } }
			[DataMember(Name = "TypeName", Order = 1)]
			public string TypeName { get; private set; }
			/// <summary>
			/// Keeps the unrecognised type name so the field can still be described and
			/// round-tripped.
			/// </summary>
			public Unknown(string the_typeName)
			{
				TypeName = the_typeName;
			}
		}
		#endregion
	}
}
