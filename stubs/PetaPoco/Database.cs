// Stand-in for PetaPoco's Database class (the package is not served here): only the members the
// schema update hooks call. It runs its commands on the connection it is given, inside whatever
// transaction is open there; it never opens, closes or begins one itself.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace PetaPoco
{
    public class Database
    {
        private readonly IDbConnection connection;

        public Database(IDbConnection connection)
        {
            this.connection = connection;
        }

        public List<T> Fetch<T>(string sql, params object[] args)
        {
            if (!sql.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
                sql = "SELECT * FROM " + typeof(T).Name + " " + sql;
            var result = new List<T>();
            using (var cmd = CreateCommand(sql, args.Select((a, i) => new KeyValuePair<string, object>("@" + i, a))))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var poco = (T)Activator.CreateInstance(typeof(T), true);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var prop = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (prop == null || reader.IsDBNull(i))
                            continue;
                        var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        var value = reader.GetValue(i);
                        prop.SetValue(poco, type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type));
                    }
                    result.Add(poco);
                }
            }
            return result;
        }

        public int Update(string tableName, string primaryKeyName, object poco)
        {
            var props = poco.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var key = props.First(p => string.Equals(p.Name, primaryKeyName, StringComparison.OrdinalIgnoreCase));
            var others = props.Where(p => p != key).ToList();
            var sql = "UPDATE " + tableName + " SET " + string.Join(", ", others.Select(p => p.Name + " = @" + p.Name))
                + " WHERE " + key.Name + " = @" + key.Name;
            using (var cmd = CreateCommand(sql, props.Select(p => new KeyValuePair<string, object>("@" + p.Name, p.GetValue(poco)))))
                return cmd.ExecuteNonQuery();
        }

        private IDbCommand CreateCommand(string sql, IEnumerable<KeyValuePair<string, object>> args)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            foreach (var arg in args)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = arg.Key;
                p.Value = arg.Value ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }
    }
}
