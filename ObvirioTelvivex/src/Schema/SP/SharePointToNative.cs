/*
 * Converts field values between the SharePoint string form and native .NET values in both
 * directions. Import and Export pick a mapper from a table keyed by the schema item's runtime
 * type, and the mapper's untyped IMapper methods cast into its typed overrides. Multi-valued
 * fields use the ";#" delimiter: choices as plain items, lookups and users as key and display
 * pairs. Text, calculated and unknown fields pass through unchanged, notes swap the empty string
 * for an empty div, and numbers, booleans and dates are parsed and formatted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.Schema.SP;

using System.Xml;

namespace Obvirio.Telvivex.Schema.SP
{
    class SharePointToNative
    {
        /// <summary>
        /// Keys are exact runtime types, so this table is where each schema class gets its mapper;
        /// one mapper instance per class is shared by every call on this converter.
        /// </summary>
        Dictionary<Type, IMapper> typeMapper = new Dictionary<Type, IMapper>
        {
            {typeof(ItemSchema.Text), new TextMapper()},
            {typeof(ItemSchema.Note), new NoteMapper()},
            {typeof(ItemSchema.Boolean), new BooleanMapper()},
            {typeof(ItemSchema.MultiChoice), new MultiChoiceMapper()},
            {typeof(ItemSchema.Choice), new ChoiceMapper()},
            {typeof(ItemSchema.Lookup), new LookupMapper()},
            {typeof(ItemSchema.Number), new NumberMapper()},
            {typeof(ItemSchema.DateTime), new DateTimeMapper()},
            {typeof(ItemSchema.UserGroup), new UserGroupMapper()},
            {typeof(ItemSchema.Calculated), new CalculatedMapper()},
            {typeof(ItemSchema.Unknown), new UnknownMapper()}
        };

        /// <summary>
        /// Untyped view of a mapper, letting mappers with different value types sit in one
        /// dictionary.
        /// </summary>
        interface IMapper
        {
            object Import(string value, IItemSchema item);
            string Export(object value, IItemSchema item);
        }

        /// <summary>
        /// The result is boxed as object; its real type follows the mapper, e.g. bool? for Boolean,
        /// decimal? for Number, ChoiceValue for Choice.
        /// </summary>
        public object Import<S>(string value, S item)
            where S : IItemSchema
        {
            // Checked before GetType, which would otherwise throw NullReferenceException on a null
            // item.
            if (item == null) throw new ArgumentNullException("item");
            var itemType = item.GetType();
            // The lookup uses the runtime type, not S; a schema class missing from the table
            // throws KeyNotFoundException from the indexer.
            return typeMapper[itemType].Import(value, item);
        }

        public string Export<S>(object value, S item)
            where S : IItemSchema
        {
            if (item == null) throw new ArgumentNullException("item");
            var itemType = item.GetType();
            // The value passes through as object and the mapper casts it, so a value of the wrong
            // type throws InvalidCastException there.
            return typeMapper[itemType].Export(value, item);
        }

        /// <summary>
        /// Bridges IMapper to typed overrides: T is the native value type and S the schema class,
        /// so each subclass implements only the typed pair.
        /// </summary>
        abstract class Mapper<T, S> : IMapper
            where S : IItemSchema
        {
            public abstract T Import(string value, S item);
            public abstract string Export(T value, S item);

            public object Import(string value, IItemSchema item)
            {
                // The cast to S holds because the dictionary pairs each mapper with its own schema
                // type.
                return Import(value, (S)item);
            }
            public string Export(object value, IItemSchema item)
            {
                // Casting null to T works when T is a reference or nullable type, which holds for
                // every mapper here, so null values reach the typed Export.
                return Export((T)value, (S)item);
            }
        }

        class TextMapper : Mapper<string, ItemSchema.Text>
        {
            public override string Import(string value, ItemSchema.Text item)
            {
                // Text passes through unchanged, null included.
                return value;
            }

            public override string Export(string value, ItemSchema.Text item)
            {
                return value;
            }
        }

        class NoteMapper : Mapper<string, ItemSchema.Note>
        {
            /// <summary>
            /// Marker used in place of an empty note; only an exact match counts, so a div with
            /// whitespace or attributes is kept as is.
            /// </summary>
            static string EmptyButNotBlank = "<div></div>";
            public override string Import(string value, ItemSchema.Note item)
            {
                // Importing exactly "<div></div>" yields "", and null passes through unchanged.
                if (value == EmptyButNotBlank) return "";
                return value;
            }

            public override string Export(string value, ItemSchema.Note item)
            {
                // Exporting "" yields the marker, the inverse of Import; null still passes
                // through.
                if (value == "") return EmptyButNotBlank;
                return value;
            }
        }

        class BooleanMapper : Mapper<bool?, ItemSchema.Boolean>
        {
            readonly Util.ParseUtils parseUtils = new Util.ParseUtils();
            Util.ParseUtils ParseUtils { get { return this.parseUtils; } }

            public override bool? Import(string value, ItemSchema.Boolean item)
            {
                return ParseUtils.AsBool(value);
            }

            public override string Export(bool? value, ItemSchema.Boolean item)
            {
                // Writes true as "1" and false as "0"; a null bool? exports as null rather than an
                // empty string.
                if (value.HasValue) return value.Value ? "1" : "0";
                else return null;
            }
        }

        class ChoiceMapper : Mapper<ChoiceValue, ItemSchema.Choice>
        {
            IEnumerable<ChoiceValue.ChoiceItem> ImportChoiceValues(string lookup)
            {
                // Splits on the two-character ";#" and keeps empty entries: "Red;#Blue" gives
                // ["Red","Blue"] while "Red;#" gives ["Red",""], an empty choice item. The
                // iterator body runs only when the returned sequence is enumerated, and again on
                // each enumeration.
                string[] parts = (lookup ?? "").Split(new string[] { ";#" }, StringSplitOptions.None);

                for (int i = 0; i < parts.Length; i++)
                {
                    string choice = parts[i];
                    yield return new ChoiceValue.ChoiceItem(choice);
                }
            }

            string ExportChoiceValues(IEnumerable<ChoiceValue.ChoiceItem> values)
            {
                // Joins item values back with ";#", the inverse of the split; an empty sequence
                // gives "".
                return string.Join(";#",
                    values.Select(v => v.Value)
                    .ToArray());
            }

            public override ChoiceValue Import(string value, ItemSchema.Choice item)
            {
                // Null and "" both import as null, not as a ChoiceValue with no items.
                if (!string.IsNullOrEmpty(value))
                {
                    return new ChoiceValue
                    {
                        Choices = ImportChoiceValues(value)
                    };
                }
                else return null;
            }

            public override string Export(ChoiceValue value, ItemSchema.Choice item)
            {
                if (value != null)
                {
                    return ExportChoiceValues(value.Choices);
                }
                else return null;
            }
        }

        /// <summary>
        /// Same splitting, joining and null handling as ChoiceMapper, registered for MultiChoice
        /// fields.
        /// </summary>
        class MultiChoiceMapper : Mapper<ChoiceValue, ItemSchema.MultiChoice>
        {
            IEnumerable<ChoiceValue.ChoiceItem> ImportChoiceValues(string lookup)
            {
                string[] parts = (lookup ?? "").Split(new string[] { ";#" }, StringSplitOptions.None);

                for (int i = 0; i < parts.Length; i++)
                {
                    string choice = parts[i];
                    yield return new ChoiceValue.ChoiceItem(choice);
                }
            }

            string ExportChoiceValues(IEnumerable<ChoiceValue.ChoiceItem> values)
            {
                return string.Join(";#",
                    values.Select(v => v.Value)
                    .ToArray());
            }

            public override ChoiceValue Import(string value, ItemSchema.MultiChoice item)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    return new ChoiceValue
                    {
                        Choices = ImportChoiceValues(value)
                    };
                }
                else return null;
            }

            public override string Export(ChoiceValue value, ItemSchema.MultiChoice item)
            {
                if (value != null)
                {
                    return ExportChoiceValues(value.Choices);
                }
                else return null;
            }
        }

        class LookupMapper : Mapper<LookupValue, ItemSchema.Lookup>
        {
            IEnumerable<LookupValue.SelectionItem> ImportLookupValues(string lookup)
            {
                string[] parts = (lookup ?? "").Split(new string[] { ";#" }, StringSplitOptions.None);

                // Reads parts as key and display pairs, stepping by two: "1;#Alpha;#2;#Beta" gives
                // (1,Alpha) and (2,Beta). The bound Length - 1 drops an unpaired trailing part, so
                // "1;#Alpha;#2" yields only (1,Alpha).
                for (int i = 0; i < parts.Length - 1; i+=2)
                {
                    string key = parts[i];
                    string displayValue = parts[i + 1];
                    yield return new LookupValue.SelectionItem(key, displayValue);
                }
            }

            string ExportLookupValues(IEnumerable<LookupValue.SelectionItem> values)
            {
                // Each selection becomes "Key;#DisplayValue" and the pairs are joined with ";#",
                // the same flat layout Import reads.
                return string.Join(";#",
                    values.Select(u => u.Key + ";#" + u.DisplayValue)
                    .ToArray());
            }

            public override LookupValue Import(string value, ItemSchema.Lookup item)
            {
                // Null and "" both import as null.
                if (!string.IsNullOrEmpty(value))
                {
                    return new LookupValue
                    {
                        Selections = ImportLookupValues(value)
                    };
                }
                else return null;
            }

            public override string Export(LookupValue value, ItemSchema.Lookup item)
            {
                if (value != null)
                {
                    return ExportLookupValues(value.Selections);
                }
                else return null;
            }
        }

        class NumberMapper : Mapper<decimal?, ItemSchema.Number>
        {
            readonly Util.ParseUtils parseUtils = new Util.ParseUtils();
            Util.ParseUtils ParseUtils { get { return this.parseUtils; } }

            public override decimal? Import(string value, ItemSchema.Number item)
            {
                // Parsing is left to ParseUtils.AsDecimal, and the result is nullable.
                return ParseUtils.AsDecimal(value);
            }

            public override string Export(decimal? value, ItemSchema.Number item)
            {
                // Formats with the DecimalPlaces taken from the schema item; a null value exports
                // as null.
                if (value.HasValue)
                    return ParseUtils.DecimalToFixed(value.Value, item.DecimalPlaces, false);
                else return null;
            }
        }

        class DateTimeMapper : Mapper<DateTime?, ItemSchema.DateTime>
        {
            public override DateTime? Import(string value, ItemSchema.DateTime item)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Only FormatException is caught, turning an unparsable date into null; other
                    // exceptions propagate.
                    try
                    {
                        // Local mode converts a time carrying a zone or offset to local time; a
                        // string without one is taken as local.
                        return XmlConvert.ToDateTime(value,
                            XmlDateTimeSerializationMode.Local);
                    }
                    catch (FormatException) { return null; }
                }
                else return null;
            }

            public override string Export(DateTime? value, ItemSchema.DateTime item)
            {
                // Export converts to UTC before formatting, so a local time read by Import is
                // written back shifted: 10:00 local at UTC+2 is written as 08:00 UTC.
                if (value.HasValue) return
                    XmlConvert.ToString(value.Value,
                        XmlDateTimeSerializationMode.Utc);
                else return null;
            }
        }

        class UserGroupMapper : Mapper<UserGroupValue, ItemSchema.UserGroup>
        {
            IEnumerable<UserGroupValue.UserGroupItem> ImportUsers(string lookup)
            {
                string[] parts = (lookup ?? "").Split(new string[] { ";#" }, StringSplitOptions.None);

                // Same pairing as lookups, id then display name, with an unpaired trailing part
                // dropped.
                for (int i = 0; i < parts.Length - 1; i += 2)
                {
                    yield return new UserGroupValue.UserGroupItem
                    {
                        Id = Convert.ToInt32(parts[i]),
                        DisplayName = parts[i+1]
                    };
                }
            }

            string ExportUsers(IEnumerable<UserGroupValue.UserGroupItem> users)
            {
                // Each user becomes "Id;#DisplayName" with the int Id in default formatting, and
                // the pairs are joined with ";#".
                IEnumerable<string> pairs = users.Select(u => u.Id + ";#" + u.DisplayName);
                return string.Join(";#", pairs.ToArray());
            }

            public override UserGroupValue Import(string value, ItemSchema.UserGroup item)
            {
                // Null and "" both import as null.
                if (!string.IsNullOrEmpty(value))
                {
                    return new UserGroupValue
                    {
                        UsersAndGroups = ImportUsers(value)
                    };
                }
                else return null;
            }

            public override string Export(UserGroupValue value, ItemSchema.UserGroup item)
            {
                if (value != null)
                {
                    return ExportUsers(value.UsersAndGroups);
                }
                else return null;
            }
        }

        class CalculatedMapper : Mapper<string, ItemSchema.Calculated>
        {
            /// <summary>
            /// Calculated values pass through as text in both directions.
            /// </summary>
            public override string Import(string value, ItemSchema.Calculated item)
            {
                return value;
            }

            public override string Export(string value, ItemSchema.Calculated item)
            {
                return value;
            }
        }

        class UnknownMapper : Mapper<string, ItemSchema.Unknown>
        {
            /// <summary>
            /// Unknown field types pass through as raw text in both directions.
            /// </summary>
            public override string Import(string value, ItemSchema.Unknown item)
            {
                return value;
            }

            public override string Export(string value, ItemSchema.Unknown item)
            {
                return value;
            }
        }
    }
}
