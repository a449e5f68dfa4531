/*
 * Implements create, read, update and delete for one table by passing the table name and an
 * object's assigned values to AccessHelpers. The subclass's Create turns each result row into an
 * object. Reads call Init once per non-empty result set before the first Create, then build one
 * object per row from a RecordReader around the same data reader. Inserts re-read the new row by
 * its id, so callers get a loaded object.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.DA
{
    public abstract class SimpleTableAccess<T> : ILiteAccess<T> where T : class, ILiteObject
    {
        #region Protocol

        public String TableName { get; set; }

        public SimpleTableAccess()
        {
        }

        public SimpleTableAccess(String tableName)
        {
            TableName = tableName;
        }

        public abstract T Create(RecordReader reader);

        /// <summary>
        /// Default hook that does nothing; it is called once per non-empty result set, before the
        /// first row becomes an object.
        /// </summary>
        public virtual void Init(IDataReader reader)
        {

        }

        #endregion

        #region Crud

        public T Find(long rowid, LiteOh oh)
        {
            using (IDataReader reader = AccessHelpers.FindObject(oh, TableName, rowid))
            {
                if (reader.Read())
                {
                    Init(reader);
                    return Create(new RecordReader(reader));
                }
                // A missing id yields null rather than an exception.
                return (T)null;
            }
        }

        public IList<T> Find(T example, LiteOh oh)
        {
            // ToList runs the lazy query to the end, so the reader is disposed before the list is
            // returned.
            return _Find(example, oh).ToList();
        }

        /// <summary>
        /// Lazy: the reader stays open until enumeration finishes or the enumerator is disposed,
        /// and Init is skipped when there are no rows.
        /// </summary>
        public IEnumerable<T> _Find(T example, LiteOh oh)
        {
            using (IDataReader reader = AccessHelpers.QueryByExample(oh, TableName, example))
            {
                if (reader.Read())
                {
                    Init(reader);
                    do
                    {
                        yield return Create(new RecordReader(reader));
                    } while (reader.Read());
                }
            }
        }

        public IList<T> Query(string query, IDictionary<string, Object> args, LiteOh oh)
        {
            return _Query(query, args, oh).ToList();
        }

        private IEnumerable<T> _Query(string query, IDictionary<string, object> args, LiteOh oh)
        {
            using (IDataReader reader = AccessHelpers.Query(oh, TableName, query, args))
            {
                if (reader.Read())
                {
                    Init(reader);
                    do
                    {
                        yield return Create(new RecordReader(reader));
                    } while (reader.Read());
                }
            }
        }

        public T Ensure(T example, Func<T> defaultFn, LiteOh oh)
        {
            // An example with no assigned values is rejected before any query runs.
            if (example.AssignedValues.Count == 0)
            {
                throw new ArgumentException("Example is empty", "example");
            }

            var existing = Find(example, oh);
            if (existing.Count() == 0)
            {
                // The example's values take precedence over default values for the same column, e.g.
                // the example's name is kept over a default name.
                var assignedValues = new Dictionary<string, object>(example.AssignedValues);
                // defaultFn is called only on this insert path; with example {name: x} and default
                // {type: int}, the inserted row gets name x and type int.
                var defaultExample = defaultFn();
                foreach (var pair in defaultExample.AssignedValues)
                {
                    if (!assignedValues.ContainsKey(pair.Key))
                    {
                        assignedValues[pair.Key] = pair.Value;
                    }
                }

                var rowid = AccessHelpers.Insert(oh, TableName, assignedValues);
                // Re-reading by the new rowid returns an object that carries its OID, rather than
                // the example itself.
                return Find(rowid, oh);
            }
            else
            {
                // With several matches, this returns the first in reader order.
                return existing.First();
            }
        }

        public T Add(T liteObj, LiteOh oh)
        {
            // Inserts only the assigned columns; liteObj itself is left unchanged and a freshly
            // loaded object is returned.
            var rowid = AccessHelpers.Insert(oh, TableName, liteObj.AssignedValues);
            return Find(rowid, oh);
        }

        /// <summary>
        /// Writes every assigned value to the row with liteObj's OID and returns liteObj without
        /// re-reading it.
        /// </summary>
        public T Update(T liteObj, LiteOh oh)
        {
            AccessHelpers.UpdateObject(oh, TableName, liteObj.OID, liteObj.AssignedValues);
            return liteObj;
        }

        /// <summary>
        /// Virtual, so a subclass can change deletion; the base deletes by OID alone.
        /// </summary>
        public virtual void Delete(T liteObj, LiteOh oh)
        {
            AccessHelpers.DeleteObject(oh, TableName, liteObj.OID);
        }

        #endregion
    }
}
