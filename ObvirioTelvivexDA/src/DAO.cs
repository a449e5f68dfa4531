using System;
using System.Data; // IDbConnection
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Obvirio.Telvivex.DA {
	public class DAO {

		static string DatabaseFilename = "main.sqlite3";

		public static string FindDataPath(Type baseType)
		{
			// this has to work on Mono and on Windows
			String codeBase = baseType.Assembly.CodeBase;
			// Strips a leading "file:\" (Windows) or "file:" before a "/" (Mono) left by
			// GetDirectoryName on the CodeBase URI, so the result can be used as a plain path.
			string dataPath = Regex.Replace(Path.GetDirectoryName(codeBase), @"^file:\\?", "");
			return dataPath;
		}


		static string MakeConnectionString(string basePath, string filename)
		{
			var path = Path.Combine(basePath, filename);
			// Journal Mode=Truncate clears the rollback journal after each commit instead of
			// deleting it. Enlist=N keeps connections out of ambient System.Transactions scopes.
			string[] connStringArgs = {
				"Data Source=" + path,
				"Version=3",
				"Page Size=4096",
				"Journal Mode=Truncate",
				"Enlist=N",
			};
			var connString = String.Join(";", connStringArgs);
			return connString;
		}

		/// <summary>
		/// The caller owns the returned open connection and must dispose it.
		/// </summary>
		public static IDbConnection OpenDatabase(string dataPath)
		{
			var connString = MakeConnectionString(dataPath, DatabaseFilename);
			var conn = new SQLiteConnection(connString);
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Test whether the database is available. If the database isn't available,
		/// raises an exception rather than just returning false.
		/// </summary>
		/// <param name="dataPath">the directory where the database file can be found</param>
		/// <returns>The database user_version value</returns>
		public static long TestDatabase(string dataPath)
		{
			var connString = MakeConnectionString(dataPath, DatabaseFilename);

			// The connection is disposed on return, so this check leaves no handle open on the
			// file.
			using (var conn = new SQLiteConnection(connString)) {
				conn.Open();
				var cmd = new SQLiteCommand("pragma user_version", conn);
				var uv = cmd.ExecuteScalar();
				return Convert.ToInt64(uv);
			}
		}

		/// <summary>
		/// File.Delete does not throw when the file is missing, but it throws if the file is still
		/// held open by a connection.
		/// </summary>
		public static void DeleteDatabase(string dataPath)
		{
			var path = Path.Combine(dataPath, DatabaseFilename);
			File.Delete(path);
		}

		/// <summary>
		/// Sets the SQLite 'user_version' pragma to the given value.
		/// </summary>
		/// <param name="conn">the connection to do it on</param>
		/// <param name="userVersion">the value</param>
		public static void SetUserVersion(IDbConnection conn, long userVersion)
		{
			// Throws InvalidCastException for any connection that is not a SQLiteConnection.
			var sqlConn = (SQLiteConnection) conn;
			var cmd = new SQLiteCommand(String.Format("pragma user_version = '{0}'", userVersion), sqlConn);
			cmd.ExecuteNonQuery();
		}
	}
}
