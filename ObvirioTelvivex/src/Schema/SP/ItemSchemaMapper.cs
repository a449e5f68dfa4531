/*
 * Maps each concrete ItemSchema field class to the .NET type its values use, such as Number to
 * decimal and both Choice and MultiChoice to ChoiceValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex.Schema.SP
{
    class ItemSchemaMapper
    {
        static IDictionary<Type, Type> typeMapper =
            new Dictionary<Type, Type>
            {
                { typeof(ItemSchema.Text), typeof(string) },
                { typeof(ItemSchema.Note), typeof(string) },
                { typeof(ItemSchema.Boolean), typeof(bool) },
                { typeof(ItemSchema.Choice), typeof(ChoiceValue) },
                { typeof(ItemSchema.MultiChoice), typeof(ChoiceValue) },
                { typeof(ItemSchema.Lookup), typeof(LookupValue) },
                { typeof(ItemSchema.Number), typeof(decimal) },
                { typeof(ItemSchema.DateTime), typeof(DateTime) },
                { typeof(ItemSchema.UserGroup), typeof(UserGroupValue) },
                { typeof(ItemSchema.Calculated), typeof(string) },
                { typeof(ItemSchema.Unknown), typeof(string) }
            };

        public static Type GetInternalType<T>(T item)
            where T : IItemSchema
        {
            // Looks up by item.GetType(), the exact runtime type rather than T; a schema class
            // absent from the table, including a subclass of a listed one, makes the Dictionary
            // indexer throw KeyNotFoundException.
            return typeMapper[item.GetType()];
        }
    }
}
