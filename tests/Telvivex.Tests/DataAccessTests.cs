/*
 * Tests the SQLite data layer end to end. Each test opens a database in its own temp directory
 * through DAO.OpenDatabase and applies every schema update with SchemaUpdater. It then registers
 * the Source, DataItem and SpUser access objects and runs adds and lookups. Every read and write
 * goes through Tx, which runs the work in a transaction that asks to commit. Tests close their
 * connection themselves before Dispose deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Obvirio.Telvivex.DA;
using PetaPoco;
using Xunit;

namespace Telvivex.Tests
{
    public class DataAccessTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test-class instance gives each test its own directory, so no two tests
        /// share a database file.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "telvivex-da-" + Guid.NewGuid().ToString("N"));

        public DataAccessTests() { Directory.CreateDirectory(dir); }

        /// <summary>
        /// An IOException from the recursive delete is swallowed, so a file still held open never
        /// fails the run.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>
        /// The out list holds the schema updates this open actually applied. The first test expects
        /// all of them on a new database and none on a reopen. The access objects are registered
        /// only after the schema is in place.
        /// </summary>
        LiteOh Open(out List<SchemaUpdater.SchemaUpdate> applied)
        {
            var oh = new LiteOh(DAO.OpenDatabase(dir));
            applied = new SchemaUpdater().ApplyUpdates(oh, SchemaUpdaters.GetSchemaUpdates(), new SchemaUpdater.SchemaUpdateHook[0]).ToList();
            oh.AddAccess(new SourceAccess());
            oh.AddAccess(new DataItemAccess());
            oh.AddAccess(new SpUserAccess());
            return oh;
        }

        /// <summary>
        /// PreferCommit is reached only when work returns without throwing. A throw propagates out
        /// of UseTransactionContext without that call, and the result of work is passed through.
        /// </summary>
        static T Tx<T>(LiteOh oh, Func<T> work)
        {
            return oh.UseTransactionContext(TransactionOptions.None, tx => { var result = work(); tx.PreferCommit(); return result; });
        }

        List<string> Tables(LiteOh oh)
        {
            // Even this read of sqlite_master runs inside Tx, like every other call on the
            // connection in these tests.
            return Tx(oh, () => {
            using (var reader = oh.NewCommand("select name from sqlite_master where type = 'table'").ExecuteReader())
            {
                var names = new List<string>();
                while (reader.Read()) names.Add(reader.GetString(0));
                return names;
            }
            });
        }

        [Fact]
        public void NewDatabaseGetsEverySchemaStepAndReopenKeepsRows()
        {
            var oh = Open(out var applied);
            Assert.Equal(SchemaUpdaters.GetSchemaUpdates().Count(), applied.Count);
            // Except against the actual names, ignoring case, allows extra tables but fails if any
            // listed table is missing.
            var expected = new[] { "Properties", "SchemaUpdates", "CoreState", "Stores", "Parents", "ManagedSettings", "sp_groups", "sp_users",
                "sp_groups_users", "LookupValues", "Sources", "Parents_Sources", "Views", "ViewItems", "ViewItems_Views", "DataItems",
                "DataItems_ViewItems", "DataItems_Views", "SyncStates", "SourceSchemas" };
            Assert.Empty(expected.Except(Tables(oh), StringComparer.OrdinalIgnoreCase));
            var guid = Guid.NewGuid();
            Tx(oh, () => oh.Add(new Source { SourceGuid = guid, Provider = "sharepoint", SourceBase = "http://127.0.0.1/sites/team", Identifier = "{list}" }));
            // The connection is closed before the same directory is opened again, so the second
            // Open sees only what was committed.
            oh.Connection.Close();

            var again = Open(out var second);
            // An empty list shows that updates already applied are not run again on reopen.
            Assert.Empty(second);
            // FindSingle takes a template object with only the lookup key set.
            Assert.Equal("sharepoint", Tx(again, () => again.FindSingle(new Source { SourceGuid = guid })).Provider);
            again.Connection.Close();
        }

        [Fact]
        public void SourceAndDataItemAreFoundAgain()
        {
            var oh = Open(out _);
            var guid = Guid.NewGuid();
            var source = Tx(oh, () => oh.Add(new Source { SourceGuid = guid, Provider = "sharepoint", SourceBase = "http://x/web", Identifier = "{L}" }));
            Tx(oh, () => oh.Add(new DataItem { SourceGuid = guid, RemoteItemId = 7, RemoteVersion = 3, Actions = DataItem.ActionFlags.Download }));
            var found = Tx(oh, () => oh.FindSingle(new DataItem { SourceGuid = guid, RemoteItemId = 7 }));
            Assert.Equal(3, found.RemoteVersion);
            Assert.Equal(DataItem.ActionFlags.Download, found.Actions);
            // Equal OIDs show that the lookup returns the row that Add stored.
            Assert.Equal(source.OID, Tx(oh, () => oh.FindSingle(new Source { SourceGuid = guid })).OID);
            oh.Connection.Close();
        }

        [Fact]
        public void NestedTransactionFailsWithOwnExceptionAndOuterWorkStays()
        {
            var oh = Open(out _);
            var guid = Guid.NewGuid();
            Exception nested = null;
            // The inner UseTransactionContext on the same LiteOh is expected to throw
            // LiteOhException. It is caught here so the outer transaction can still prefer commit
            // and keep its row.
            oh.UseTransactionContext(TransactionOptions.None, tx =>
            {
                oh.Add(new Source { SourceGuid = guid, Provider = "outer", SourceBase = "b", Identifier = "i" });
                try { oh.UseTransactionContext(TransactionOptions.None, inner => { }); }
                catch (Exception ex) { nested = ex; }
                tx.PreferCommit();
            });
            Assert.IsType<LiteOh.LiteOhException>(nested);
            Assert.Equal("outer", Tx(oh, () => oh.FindSingle(new Source { SourceGuid = guid })).Provider);
            oh.Connection.Close();
        }

        [Fact]
        public void ACommitRefusedWhileTheFileIsReadElsewhereLeavesLaterTransactionsWorking()
        {
            var oh = Open(out _);
            // A one-second timeout keeps the refused write from waiting long on the lock held by
            // the other connection.
            oh.Connection.DefaultTimeout = 1;
            // A second connection holds a read transaction, and the select inside it keeps the
            // file read while oh tries to commit.
            using (var other = (SQLiteConnection)DAO.OpenDatabase(dir))
            using (var read = other.BeginTransaction(true))
            {
                new SQLiteCommand("select count(*) from Sources", other, read).ExecuteScalar();
                // The commit of "lost" must fail with a SQLiteException while the reader is open.
                Assert.ThrowsAny<SQLiteException>(() => Tx(oh, () => oh.Add(new Source { SourceGuid = Guid.NewGuid(), Provider = "lost", SourceBase = "b", Identifier = "i" })));
            }
            // After the reader is disposed, the same LiteOh must accept a new transaction. The
            // refused row must not exist.
            var guid = Guid.NewGuid();
            Tx(oh, () => oh.Add(new Source { SourceGuid = guid, Provider = "kept", SourceBase = "b", Identifier = "i" }));
            Assert.Equal("kept", Tx(oh, () => oh.FindSingle(new Source { SourceGuid = guid })).Provider);
            Assert.Null(Tx(oh, () => oh.FindSingle(new Source { Provider = "lost" })));
            // With no transaction open the file can be vacuumed.
            oh.Vacuum();
            oh.Connection.Close();
        }

        [Fact]
        public void StoredSpUserGivesBackItsId()
        {
            var oh = Open(out _);
            // The user is looked up by Email alone and must return the UserId it was stored with.
            Tx(oh, () => oh.Add(new SpUser { UserId = 42, DisplayName = "Ann", Email = "ann@example.org" }));
            Assert.Equal(42, Tx(oh, () => oh.FindSingle(new SpUser { Email = "ann@example.org" })).UserId);
            oh.Connection.Close();
        }
    }
}
