/*
 * Builds and runs SQLite commands against a table given by name, as extension methods on LiteOh
 * that return a data reader, an affected-row count or a new rowid. Table and column names pass
 * through IdentQuote, and values are bound as SQLite parameters; the exceptions are row ids, which
 * are formatted straight into the text in FindObject and DeleteObject, and caller-written where or
 * query fragments, which are inserted verbatim. Example-style lookups and deletes turn a
 * column-to-value map into conditions joined with "and", where a null value becomes "is null".
 * Query first expands "#"-keyed list arguments into numbered parameters, then joins the caller's
 * subquery to the table on rowid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Obvirio.Telvivex.DA
{
    internal static class AccessHelpers
    {
        /// <summary>
        /// Embedded double quotes are removed rather than doubled, so a"b becomes "ab"; a null name
        /// throws on Replace.
        /// </summary>
        private static string IdentQuote(string ident)
        {
            return '"' + ident.Replace("\"", "") + '"';
        }

        public static IDataReader FindObject(
            this LiteOh oh, string table, long rowid)
        {
            // The rowid is a long, so it is rendered into the text as digits with an optional
            // sign. "limit 1" yields at most one row, shaped as _rowid_ followed by every table
            // column.
            var cmd = oh.NewCommand(
                String.Format(
                    "select _rowid_, * from {0} where _rowid_ = {1} limit 1",
                    IdentQuote(table), rowid));
            return cmd.ExecuteReader();
        }

        public static IDataReader FindSimple(
            this LiteOh oh, string table, string where, IDictionary<string, object> replacements)
        {
            // The where text is inserted unchanged, so its placeholders must be written as @name.
            // The replacement keys are given without the "@", which is added when each parameter
            // is created.
            var cmd = oh.NewCommand(String.Format(
                    "select _rowid_, * from {0} where {1}",
                    IdentQuote(table), where));
            foreach (var kvp in replacements)
            {
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter(
                    "@" + kvp.Key, kvp.Value));
            }
            return cmd.ExecuteReader();
        }

        public static IDataReader QueryByExample(
            this LiteOh oh, string table, ILiteObject obj)
        {
            // the name for the parameter is an Int32 reference, converted to a 
            // string.  (because people often rename columns in order to use 
            // reserved words, but you can't use a column name as a parameter name
            var namedQueries = obj.AssignedValues.Select((p, i) => new
                               {
                                   Param = (p.Value == null) ? null : i.ToString(),
                                   Condition = (p.Value == null) ? 
                                        String.Format("{0} is null", IdentQuote(p.Key)) :
                                        String.Format("{0} = @{1}", IdentQuote(p.Key), i),
                                   Value = p.Value
                               });
            // The index i counts every assigned value, including nulls, so numbers can skip. For
            // example, {name:"a", age:null, id:5} gives "name" = @0 and "age" is null and "id" =
            // @2, with parameters {"0":"a", "2":5}.
            return FindSimple(oh, table,
                string.Join(" and ", (from p in namedQueries select p.Condition).ToArray()),
                (from p in namedQueries
                 where p.Param != null
                 select p).ToDictionary(p => p.Param, p => p.Value));
        }

        private static ExpandQueryResults ExpandQuery(string query, IDictionary<string, object> args)
        {
            var expando = from kvp in args
                          where kvp.Key.StartsWith("#")
                          select kvp;
            var linearParams = new List<KeyValuePair<string, object>>(from kvp in args
                                                                     where !kvp.Key.StartsWith("#")
                                                                     select kvp);
            foreach (var kvp in expando)
            {
                if (kvp.Value is System.Collections.IEnumerable)
                {
                    var l = (from a in (kvp.Value as System.Collections.IEnumerable).OfType<object>() select a);
                    // The base index is the parameter count so far, which grows as each list is
                    // appended. With one plain argument and lists of 2 and 3 elements, the names
                    // run EX_1 to EX_2 and then EX_3 to EX_5, so they never collide. An empty list
                    // replaces the key with an empty string and adds no parameters.
                    int baseIndex = linearParams.Count;
                    var strParams = (from i in Enumerable.Range(baseIndex, l.Count())
                                     select "@EX_" + i);
                    string newQueryPart = string.Join(",", strParams.ToArray());
                    query = query.Replace(kvp.Key, newQueryPart);
                    foreach (var el in l.Select((v, index) => new { Value = v, Index = index }))
                    {
                        var elIndex = el.Index;
                        var val = el.Value;

                        // we should end up with unique parameter names and query placeholders. iterate
                        // over the parameters with Select() and return new string parameters
                        linearParams.Add(
                            new KeyValuePair<string, object>("EX_" + (baseIndex + elIndex), val));
                    }
                }
                else
                {
                    // A string counts as IEnumerable here, so a string value expands to one
                    // parameter per character.
                    throw new Exception("Only IEnumerable expando placeholders are allowed");
                }
            }
            return new ExpandQueryResults() { Query = query, Parameters = linearParams };
        }

        class ExpandQueryResults
        {
            public string Query;
            public IEnumerable<KeyValuePair<string, object>> Parameters;
        }

        public static IDataReader Query(this LiteOh oh, string table, string query, IDictionary<string, object> args)
        {
            var expanded = ExpandQuery(query, args);

            // The caller's query runs as a subquery and must return a column named id that holds
            // rowids of this table. Each matching row comes back in the FindObject shape, and any
            // duplicate ids in the subquery produce duplicate rows.
            var cmd = oh.NewCommand(
                String.Format(
                    "select BASE._rowid_, BASE.* from {0} BASE join ({1}) QUERY on BASE._rowid_ = QUERY.id",
                    IdentQuote(table), expanded.Query));
            foreach (var kvp in expanded.Parameters)
            {
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter(
                    "@" + kvp.Key, kvp.Value));
            }

            return cmd.ExecuteReader();
        }

        public static void UpdateObject(
            this LiteOh oh, string table, long rowid, IDictionary<string, object> props)
        {
            // Each property becomes "col" = @pN. For example, {name:"a", size:3} gives set "name"
            // = @p0, "size" = @p1. The @pN names cannot clash with @rowId.
            var kvs = props
                      .Select((p, i) => new {
                              ParamName = "@p" + i,
                              Ident = IdentQuote(p.Key),
                              Value = p.Value })
                      .Select(namedPair => new {
                         ParamName = namedPair.ParamName,
                         Assignment = String.Format("{0} = {1}", namedPair.Ident, namedPair.ParamName),
                         Value = namedPair.Value
                      });
            string assignments = string.Join(", ", (from p in kvs select p.Assignment).ToArray());
            var cmd = oh.NewCommand(String.Format(
                "update {0} set {1} where _rowid_ = @rowId",
                IdentQuote(table), assignments));
            cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter
                {
                    ParameterName = "@rowId",
                    Value = rowid
                });
            foreach (var kv in kvs)
            {
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter
                {
                    ParameterName = kv.ParamName,
                    Value = kv.Value
                });
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Param already includes the "@" prefix, unlike the keys passed to FindSimple, so Delete
        /// binds it as it stands.
        /// </summary>
        public class QueryClause 
        {
            public string Param;
            public string Condition;
            public object Value;
        }

        public static IEnumerable<QueryClause> BuildExampleQuery(IDictionary<string, object> props)
        {
            // A null value gets an "is null" condition but still carries a Param with a null
            // value. That parameter is bound but never referenced in the text.
            var kvs = props.Select((p, i) => p.Value == null
                      ? new QueryClause
                      {
                          Param = "@" + i,
                          Condition = String.Format("{0} is null", IdentQuote(p.Key)),
                          Value = p.Value
                      }
                      : new QueryClause
                      {
                          Param = "@" + i,
                          Condition = String.Format("{0} = @{1}", IdentQuote(p.Key), i),
                          Value = p.Value
                      });
            return kvs;
        }

        public static int DeleteByQuery(this LiteOh oh, string table, IDictionary<string,object> props)
        {
            var clause = BuildExampleQuery(props);
            return Delete(oh, table, clause);
        }



        /// <summary>
        /// The clause sequence is enumerated twice, once for the text and once for the parameters.
        /// Because BuildExampleQuery is lazy, the source dictionary must not change in between. The
        /// method returns the number of rows deleted.
        /// </summary>
        public static int Delete(this LiteOh oh, string table, IEnumerable<QueryClause> clause)
        {
            var cmd = oh.NewCommand(
                String.Format(
                    "delete from {0} where {1}",
                    IdentQuote(table),
                    string.Join(" and ", (from c in clause select c.Condition).ToArray())));
            foreach(var c in clause)
            {
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter(c.Param, c.Value));
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// As in FindObject, the rowid is formatted into the text. The result is 0 when no row has
        /// that rowid.
        /// </summary>
        public static int DeleteObject(this LiteOh oh, string table, long rowid)
        {
            var cmd = oh.NewCommand(String.Format(
                "delete from {0} where _rowid_ = {1}",
                IdentQuote(table), rowid));
            return cmd.ExecuteNonQuery();
        }

        public static long Insert(this LiteOh oh, string table, IDictionary<string, object> props)
        {
            // This command is built before the insert but executed after it, so it reads the rowid
            // the insert assigned. SQLite reports last_insert_rowid per connection, so both
            // commands from NewCommand must share one connection.
            var lastIdCmd = oh.NewCommand("select last_insert_rowid()");

            var kvs = props.Select((p, i) => new
                      {
                          Param = "@" + i,
                          Column = IdentQuote(p.Key),
                          Value = p.Value
                      });
            var cmd = oh.NewCommand(String.Format(
                "insert into {0} ({1}) values ({2})",
                IdentQuote(table),
                String.Join(", ", (from p in kvs select p.Column).ToArray()),
                String.Join(", ", (from p in kvs select p.Param).ToArray()))
                );
            foreach (var kv in kvs)
            {
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter(
                    kv.Param, kv.Value));
            }
            cmd.ExecuteNonQuery();
            // SQLite returns this value as a 64-bit integer, which the cast unboxes to long.
            return (long)lastIdCmd.ExecuteScalar();
        }
    }


    public interface ILiteAccess
    {
    }

    /// <summary>
    /// Each operation receives the LiteOh it runs against as an argument.
    /// </summary>
    public interface ILiteAccess<T> : ILiteAccess
    {
        T Find(long rowid, LiteOh oh);
        IList<T> Find(T example, LiteOh oh);
        IList<T> Query(string query, IDictionary<string, object> args, LiteOh oh);
        T Ensure(T example, Func<T> defaultObj, LiteOh oh);
        T Add(T obj, LiteOh oh);
        T Update(T obj, LiteOh oh);
        void Delete(T obj, LiteOh oh);
    }

    /// <summary>
    /// QueryByExample reads AssignedValues as column name to value pairs, treating a null value as
    /// an "is null" condition.
    /// </summary>
    public interface ILiteObject
    {
        long OID { get; }
        IDictionary<string, object> AssignedValues { get; }
    }
}
