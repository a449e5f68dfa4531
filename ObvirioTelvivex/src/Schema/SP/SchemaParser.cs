/*
 * Builds ItemSchema objects from the Field elements of a list description. ParseListSchema
 * collects the Field children of every Fields element, and ParseField picks the schema type from
 * the Type attribute and fills in the common properties. The helpers match children by local name,
 * so any XML namespace is accepted. Flag attributes count as set only when they read "TRUE" in any
 * letter case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
	/// <summary>
	/// Reads the Fields/Field elements of a list description (GetList, or the List element of a
	/// change set) into item schemas. Elements are matched by local name.
	/// </summary>
	static class SchemaParser
	{
		/// <summary>
		/// Fields without a Name are skipped, and a repeated Name keeps its first definition.
		/// webUrl is not needed: lookups keep their list and web ids as the server sends them.
		/// </summary>
		public static IEnumerable<ItemSchema> ParseListSchema(XElement listNode, Uri webUrl)
		{
			// GroupBy keeps the order in which names first appear, and First takes the earliest
			// field with each name. ToList runs the whole parse here, so malformed input fails in
			// this call rather than during a later enumeration.
			return Children(listNode, "Fields")
				.SelectMany(fields => Children(fields, "Field"))
				.Where(field => !string.IsNullOrEmpty(Attr(field, "Name")))
				.Select(ParseField)
				.GroupBy(schema => schema.InternalName)
				.Select(g => g.First())
				.ToList();
		}

		static ItemSchema ParseField(XElement field)
		{
			// A missing Type falls through to ItemSchema.Unknown with an empty type name.
			var type = Attr(field, "Type") ?? "";
			// Only the first Default child counts, and it is null when there is none.
			var defaultValue = Children(field, "Default").Select(d => d.Value).FirstOrDefault();
			ItemSchema schema;
			switch (type)
			{
				case "Text":
					schema = new ItemSchema.Text();
					break;
				case "Note":
					schema = new ItemSchema.Note { RichText = IsTrue(field, "RichText") };
					break;
				case "Boolean":
				case "AllDayEvent":
				case "Recurrence":
					// Such a field defaults to true only when Default is exactly "1"; "TRUE" or a
					// missing Default gives false.
					schema = new ItemSchema.Boolean(defaultValue == "1");
					break;
				case "Number":
				case "Integer":
				case "Currency":
					// A missing or non-numeric Decimals attribute gives 0 decimal places.
					int decimals;
					schema = new ItemSchema.Number
					{
						IsPercent = IsTrue(field, "Percentage"),
						DecimalPlaces = int.TryParse(Attr(field, "Decimals"), out decimals) ? decimals : 0,
						IsCurrency = type == "Currency",
					};
					break;
				case "Choice":
					schema = new ItemSchema.Choice(Choices(field));
					break;
				case "MultiChoice":
					schema = new ItemSchema.MultiChoice(Choices(field));
					break;
				case "Lookup":
				case "LookupMulti":
					// ShowField falls back to "Title", while List and WebId stay null when absent.
					schema = new ItemSchema.Lookup(Attr(field, "List"), Attr(field, "WebId"), Attr(field, "ShowField") ?? "Title");
					break;
				case "DateTime":
					schema = new ItemSchema.DateTime { DateOnly = Attr(field, "Format") == "DateOnly" };
					break;
				case "User":
				case "UserMulti":
					int scope;
					var mode = Attr(field, "UserSelectionMode");
					// UserSelectionMode "PeopleAndGroups" or "1" allows groups; any other value,
					// or none, means users only, so "0" gives UsersOnly. UserMulti is always
					// multi-select, while User is multi-select only with Mult="TRUE".
					schema = new ItemSchema.UserGroup
					{
						List = Attr(field, "List"),
						ShowField = Attr(field, "ShowField"),
						SelectionMode = mode == "PeopleAndGroups" || mode == "1"
							? ItemSchema.UserGroup.SelectionModes.UsersAndGroups
							: ItemSchema.UserGroup.SelectionModes.UsersOnly,
						SelectionScope = int.TryParse(Attr(field, "UserSelectionScope"), out scope) ? scope : 0,
						MultiSelection = type == "UserMulti" || IsTrue(field, "Mult"),
					};
					break;
				case "Calculated":
					schema = new ItemSchema.Calculated { ResultType = Attr(field, "ResultType") };
					break;
				default:
					schema = new ItemSchema.Unknown(type);
					break;
			}
			// This is never null, because ParseListSchema drops fields without a Name before they
			// reach this method.
			schema.InternalName = Attr(field, "Name");
			// ItemSchema.LooksLikeCustomItem dereferences both, so they are never null.
			schema.DisplayName = Attr(field, "DisplayName") ?? "";
			schema.SourceID = Attr(field, "SourceID") ?? "";
			schema.Hidden = IsTrue(field, "Hidden");
			schema.Required = IsTrue(field, "Required");
			schema.ReadOnly = IsTrue(field, "ReadOnly");
			// The raw default text is kept for every type, including types that also parsed it
			// above.
			schema.RawDefaultValue = defaultValue;
			return schema;
		}

		static IEnumerable<string> Choices(XElement field)
		{
			// Choices come in document order, and the sequence is empty when there is no CHOICES
			// element.
			return Children(field, "CHOICES").SelectMany(c => Children(c, "CHOICE")).Select(c => c.Value);
		}

		static IEnumerable<XElement> Children(XElement parent, string localName)
		{
			return parent.Elements().Where(e => e.Name.LocalName == localName);
		}

		static string Attr(XElement field, string name)
		{
			var attr = field.Attribute(name);
			// Returns null for an absent attribute, so callers can tell a missing attribute from
			// an empty one.
			return attr == null ? null : attr.Value;
		}

		static bool IsTrue(XElement field, string name)
		{
			return string.Equals(Attr(field, name), "TRUE", StringComparison.OrdinalIgnoreCase);
		}
	}
}
