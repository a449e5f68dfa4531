using System.Collections.Generic;
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
	internal static class SchemaHelpers
	{
		public static bool TableExists(SQLiteConnection conn, string table)
		{
			var cmd = conn.CreateCommand();
			// sqlite_master also lists indexes, views and triggers, so a match on any of those
			// names returns true as well.
			cmd.CommandText = "select name from sqlite_master where name = @name";
			cmd.Parameters.Add( new SQLiteParameter ("@name", table) );
			using (var rdr = cmd.ExecuteReader()) {
				return rdr.HasRows;
			}
		}


		public class ColumnInfo {
			public long ColumnId;
			public string ColumnName;
			public TypeAffinity Type;
			public bool Nullable;
			public string DefaultValue;
			public bool IsPrimaryKey;

			public static TypeAffinity TypeAffinityFromName(string typeName)
			{
				// Only exact lowercase matches map, so INTEGER or VARCHAR(20) fall to
				// Uninitialized, while an untyped column, with an empty type string, gives Null.
				switch(typeName.ToLower()) {
				case "int": return TypeAffinity.Int64;
				case "real": return TypeAffinity.Double;
				case "blob": return TypeAffinity.Blob;
				case "text": return TypeAffinity.Text;
				case "": return TypeAffinity.Null;
				default: return TypeAffinity.Uninitialized;
				}
			}
		}


		/// <summary>
		/// Returns for the schema for the table. Ordered by Column ID.
		/// </summary>
		/// <param name="conn">Connection.</param>
		/// <param name="table">Table.</param>
		public static IEnumerable<ColumnInfo> GetColumnInfo(SQLiteConnection conn, string table)
		{
			var cmd = conn.CreateCommand();

			cmd.CommandText = "select * from pragma_table_info(@table)";
			cmd.Parameters.Add( new SQLiteParameter ("@table", table) );

			var results = new List<ColumnInfo>();

			using (var rdr = cmd.ExecuteReader()) {
				while(rdr.Read()) {
					// notnull is 1 for NOT NULL columns, so Nullable is its inverse; pk is the
					// column's 1-based position in the primary key, so only the first key column
					// gets IsPrimaryKey.
					var colInfo = new ColumnInfo () {
						ColumnId = (long) rdr ["cid"],
						ColumnName = (string) rdr ["name"],
						Type = ColumnInfo.TypeAffinityFromName ((string) rdr ["type"]),
						Nullable = ((long) rdr ["notnull"]) == 0,
						DefaultValue = rdr ["dflt_value"] as string,
						IsPrimaryKey = ((long) rdr ["pk"]) == 1
					};
					results.Add (colInfo);
				}
			}

			return results;
		}
	}
}
