/*
 * Field schema contract giving type, flags, names, raw default and source id, along with the
 * ItemType codes.
 */
using System;
using System.Linq;

namespace Obvirio.Telvivex.Schema.SP
{
    interface IItemSchema
    {
        ItemType ItemType { get; }
        bool Hidden { get; }
        bool Required { get; }
        bool ReadOnly { get; }
        string RawDefaultValue { get; }
        string InternalName { get; }
        string DisplayName { get; }
        string SourceID { get; }
    }

    /// <summary>
    /// Codes come in spaced groups: text kinds 1-4, choice and lookup 10-12, date and user 20-21,
    /// calculated 30.
    /// </summary>
    enum ItemType
    {
        Text = 1,
        Note = 2,
        Boolean = 3,
        Number = 4,
        Choice = 10,
        Lookup = 11,
        MultiChoice = 12,
        DateTime = 20,
        UserGroup = 21,
        Calculated = 30,
        /// <summary>
        /// Unknown is zero, the enum's default value, so an unset ItemType reads as Unknown.
        /// </summary>
        Unknown = 0,
    }
}
