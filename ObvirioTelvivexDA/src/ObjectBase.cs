/*
 * Gives each row object a dictionary that maps column names to values, plus a row id (OID) kept
 * outside that dictionary. Typed properties in subclasses read and write through GetProp and
 * SetProp, and table accessors use AssignedValues as the columns to insert, update or match.
 */
using System;
using System.Collections.Generic;

namespace Obvirio.Telvivex.DA
{
    public class ObjectBase : ILiteObject
    {
        public Int64 OID { get; protected set; }

        /// <summary>
        /// Returns the live dictionary, so changes made through it change the object's properties.
        /// </summary>
        public IDictionary<String, Object> AssignedValues
        {
            get { return values; }
        }

        /// <summary>
        /// Storing null still adds the key, so the column counts as assigned.
        /// </summary>
        public void SetProp<T>(String colName, T value)
        {
            values[colName] = value;
        }

        public T GetProp<T>(String colName)
        {
            return GetProp(colName, default(T));
        }

        public T GetProp<T>(String colName, T defaultValue)
        {
            object v;
            if (values.TryGetValue(colName, out v))
            {
                try
                {
                    // This is a plain cast, so a boxed long read as int fails and returns
                    // defaultValue instead of being converted.
                    return (T)v;
                }
                catch
                {
                    return defaultValue;
                }
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Works like GetProp but converts with fn, so a boxed long can be turned into an int; any
        /// exception from fn yields defaultValue.
        /// </summary>
        public T GetProp2<T>(String colName, T defaultValue, Func<object, T> fn)
        {
            object v;
            if (values.TryGetValue(colName, out v))
            {
                try
                {
                    return fn(v);
                }
                catch
                {
                    return defaultValue;
                }
            }
            else
            {
                return defaultValue;
            }
        }

        #region Storage
        private Dictionary<String, Object> values = new Dictionary<string, object>();
        #endregion
    }
}
