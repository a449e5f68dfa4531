/*
 * Wraps one SQLite connection with a single ambient transaction and a registry of per-type table
 * accessors. Callers run work through UseTransactionContext, which holds a lock, opens the
 * transaction, and commits or rolls back afterwards. Inside that call, NewCommand attaches the
 * transaction to every command, and the generic Find/Add/Ensure/Update/Delete calls route to the
 * ILiteAccess registered for the object's type, passing this instance back in. A thread that
 * cannot take the lock within the timeout stops waiting: it flags a deadlock, raises
 * TargetDeadlock and returns a default result, and the lock holder raises the event again when it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data.SQLite;
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class LiteOh
    {
        /// <summary>
        /// UseTransactionContext waits this long, 40 seconds, for another thread's transaction
        /// before treating the call as a deadlock.
        /// </summary>
        private static readonly TimeSpan TransactionLockTimeout = new TimeSpan(0, 0, 0, 40);

        public SQLiteConnection Connection { get; private set; }
        public IDbConnection GenericConnection { get { return Connection; } }

        /// <summary>
        /// Non-null only while a UseTransactionContext call is inside its lock;
        /// GetAmbientTransaction and NewCommand depend on it.
        /// </summary>
        private LiteOhTransaction ambientTransaction;
        /// <summary>
        /// A thread that timed out waiting for the lock writes this flag, and the lock holder reads
        /// it in its finally block, hence volatile.
        /// </summary>
        private volatile bool deadlockThisTransaction = false;

        private object lock_ambientTransaction = new object();
        /// <summary>
        /// Holds one accessor per object type; AddAccess replaces any earlier entry for the same
        /// type.
        /// </summary>
        private IDictionary<Type, ILiteAccess> access = new Dictionary<Type, ILiteAccess>();

        /// <summary>
        /// Handlers run synchronously on the raising thread; the lock holder raises it while it
        /// still holds the transaction lock.
        /// </summary>
        public event DeadlockEventHandler TargetDeadlock;

        public LiteOh(IDbConnection conn)
        {
            // The cast throws InvalidCastException for any connection that is not a
            // SQLiteConnection.
            Connection = (SQLiteConnection)conn;

            // Table creation runs inside a transaction context because CreateTableCommand goes
            // through NewCommand, which throws when there is no ambient transaction.
            UseTransactionContext(TransactionOptions.None, tx =>
            {
                EnsurePropTable();
                EnsureUpdatesTable();

                // Commit to ensuring required tables
                tx.MustCommit();
            });

            // Registers accessors for the two tables created above, so property and schema-update
            // rows can be read and written through the generic calls.
            AddAccess<DbProperty>(new DbPropertyAccess());
            AddAccess<DbSchemaUpdate>(new DbSchemaUpdateAccess());
        }

        /// <summary>
        /// Throws LiteOhException when called outside UseTransactionContext.
        /// </summary>
        public SQLiteTransaction GetAmbientTransaction()
        {
            lock (lock_ambientTransaction)
            {
                if (ambientTransaction != null)
                {
                    return ambientTransaction.BaseTransaction;
                }
                else
                {
                    throw new LiteOhException("No ambient transaction");
                }
            }
        }

        /// <summary>
        /// Adapts the action to the generic overload, whose result is null here.
        /// </summary>
        public void UseTransactionContext(TransactionOptions options, Action<ISimpleTransaction> action)
        {
            UseTransactionContext<object>(options, tx =>
            {
                action(tx);
                return null;
            });
        }

        /// <summary>
        /// Runs action against a new ambient transaction and returns its result. If the lock is not
        /// free within TransactionLockTimeout, it returns default(T) without running the action.
        /// The flags the action sets decide the outcome, so an action that throws after calling
        /// MustCommit still commits. Commit callbacks run after the base transaction is released
        /// but before the ambient reference is cleared, so a callback that calls
        /// UseTransactionContext on this instance from the same thread gets the re-entrancy
        /// exception.
        /// </summary>
        public T UseTransactionContext<T>(TransactionOptions options, Func<ISimpleTransaction, T> action)
        {
            if (Monitor.TryEnter(lock_ambientTransaction, TransactionLockTimeout))
            {
                // Checked before the finally below, which would release the outer transaction.
                if (ambientTransaction != null)
                {
                    Monitor.Exit(lock_ambientTransaction);
                    throw new LiteOhException("Ambient transactions are not re-entrant");
                }
                try
                {
                    // Starts each transaction with no pending deadlock flag.
                    deadlockThisTransaction = false;

                    ambientTransaction = new LiteOhTransaction(
                        Connection.BeginTransaction(),
                        options
                    );

                    try
                    {
                        return action(ambientTransaction);
                    }
                    catch
                    {
                        // TryAbort returns false and keeps the commit when MustCommit was called;
                        // in either case the exception is rethrown after the finally below has
                        // released the transaction.
                        ambientTransaction.TryAbort();
                        throw;
                    }
                }
                finally
                {
                    try
                    {
                        // Releasing commits or rolls back and disposes the base transaction, and
                        // callbacks run only after that. If the commit throws, the callbacks are
                        // skipped, the ambient reference is still cleared and the lock is still
                        // exited.
                        if (ambientTransaction != null)
                        {
                            try
                            {
                                ambientTransaction.ReleaseBaseTransaction();
                                ambientTransaction.InvokeCallbacks();
                            }
                            finally
                            {
                                ambientTransaction = null;
                            }
                        }
                        if (deadlockThisTransaction)
                        {
                            deadlockThisTransaction = false;

                            // Fire the nested callback before exiting the lock b/c
                            //  we want to ensure that this transaction is blocked before
                            //  it finishes, in case the callback is blocking out additional
                            //  deadlocks on the same transactions. Kind a pain in the butt
                            //  that we have to fire the event in the finally block, but
                            //  that's the only place in code we are guaranteed to fire once.
                            //  All the code above is in try block, and will fire multiple
                            //  times if we put event above.
                            FireTargetDeadlock(true);
                        }
                    }
                    finally
                    {
                        Monitor.Exit(lock_ambientTransaction);
                    }
                }
            }
            else
            {
                // The transaction lock is already locked, which means another
                //  thread is already running a transaction. If we block here
                //  we'll deadlock, since the other transaction is waiting for
                //  another transactions elsewhere in this code-block.
                deadlockThisTransaction = true;
                // Runs on the waiting thread while the lock holder is still busy; the caller gets
                // default(T), for example null for a reference type or 0 for an int, and its
                // action never runs.
                FireTargetDeadlock(false);
                return default(T);
            }
        }

        /// <summary>
        /// Copies the delegate first, so a handler removed by another thread between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        private void FireTargetDeadlock(bool isTargetTx)
        {
            var handler = TargetDeadlock;
            if (handler != null)
            {
                handler(this, isTargetTx);
            }
        }

        /// <summary>
        /// Same as the overload below, with no parameters; both require an ambient transaction.
        /// </summary>
        public SQLiteCommand NewCommand(string text)
        {
            return NewCommand(text, new SQLiteParameter[]{});
        }

        public SQLiteCommand NewCommand(string text, IEnumerable<SQLiteParameter> parameters)
        {
            // GetAmbientTransaction throws when no transaction context is active, so commands can
            // only be built inside UseTransactionContext.
            SQLiteCommand cmd = new SQLiteCommand()
            {
                Transaction = GetAmbientTransaction(),
                Connection = Connection,
                CommandText = text
            };
            foreach (SQLiteParameter p in parameters) cmd.Parameters.Add(p);
            
            return cmd;
        }

        /// <summary>
        /// The table name and column definitions go into the SQL text as given; for name T and
        /// attributes "a int" and "b text", the text is "create table T (\na int\n,b text\n)".
        /// </summary>
        public SQLiteCommand CreateTableCommand(string name, params string[] attributes)
        {
            return NewCommand(string.Format(
                "create table {0} (\n{1}\n)", name, string.Join("\n,", attributes)
            ));
        }

        /// <summary>
        /// Builds "alter table name add column columnDef" from the given strings and returns the
        /// command without executing it.
        /// </summary>
        public SQLiteCommand AddColumnCommand(string name, string columnDef)
        {
            return NewCommand(string.Format(
                "alter table {0} add column {1}", name, columnDef
            ));
        }

        public void SetPragma(string pragma, string value)
        {
            SQLiteCommand cmd = NewCommand(string.Format(
                "pragma {0} = {1}", pragma, value
            ));
            cmd.ExecuteNonQuery();
        }

        public void Vacuum()
        {
            // SQLite refuses to vacuum inside a transaction, so this runs on the bare connection
            // and not through NewCommand.
            SQLiteCommand cmd = new SQLiteCommand("vacuum", Connection);
            cmd.ExecuteNonQuery();
        }

        private void EnsurePropTable()
        {
            string table_name = "Properties";
            // Creates the table only when the helper reports it missing, so the constructor can
            // run against an existing database; the columns match what DbProperty.Load reads.
            if (!SchemaHelpers.TableExists(Connection, table_name))
            {
                SQLiteCommand cmd = CreateTableCommand(table_name,
                    "propId integer primary key autoincrement",
                    "name text not null unique",
                    "type text not null",
                    "value text"
                );
                cmd.ExecuteNonQuery();
            }
        }

        private void EnsureUpdatesTable()
        {
            string table_name = "SchemaUpdates";
            // Same check-then-create step, for the table holding one row per update, keyed by a
            // unique guid text.
            if (!SchemaHelpers.TableExists(Connection, table_name))
            {
                SQLiteCommand cmd = CreateTableCommand(table_name,
                    "updateId integer primary key autoincrement",
                    "guid text not null unique",
                    "comment not null"
                );
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Registering a second accessor for the same T replaces the first.
        /// </summary>
        public void AddAccess<T>(ILiteAccess<T> accessImpl) where T : ILiteObject
        {
            access[typeof(T)] = accessImpl;
        }

        /// <summary>
        /// An unregistered type surfaces as a LiteOhException naming the type, with the
        /// dictionary's KeyNotFoundException as the inner exception.
        /// </summary>
        private ILiteAccess<T> Access<T>() where T : ILiteObject
        {
            try
            {
                return (ILiteAccess<T>)access[typeof(T)];
            }
            catch (Exception ex)
            {
                throw new LiteOhException("Couldn't get access: " + typeof(T).FullName, ex);
            }
        }

        public T FindById<T>(long rowid) where T : ILiteObject
        {
            return Access<T>().Find(rowid, this);
        }

        /// <summary>
        /// Runs the full query-by-example and keeps the first row, or default when nothing matches.
        /// </summary>
        public T FindFirst<T>(T example) where T : ILiteObject
        {
            return Find(example).FirstOrDefault();
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException when more than one row matches the
        /// example.
        /// </summary>
        public T FindSingle<T>(T example) where T : ILiteObject
        {
            return Find(example).SingleOrDefault();
        }

        public IList<T> Find<T>(T example) where T : ILiteObject
        {
            return Access<T>().Find(example, this);
        }

        /// <summary>
        /// Passes an empty argument dictionary; the registered accessor decides how the query text
        /// is used.
        /// </summary>
        public IList<T> Find<T>(string query) where T : ILiteObject
        {
            return Access<T>().Query(query, new Dictionary<string, object>(), this);
        }

        public IList<T> Find<T>(string query, IDictionary<string, object> args) where T : ILiteObject
        {
            return Access<T>().Query(query, args, this);
        }

        /// <summary>
        /// Returns whatever the accessor returns; SimpleTableAccess re-reads the inserted row
        /// rather than returning liteObj.
        /// </summary>
        public T Add<T>(T liteObj) where T : ILiteObject
        {
            return Access<T>().Add(liteObj, this);
        }

        /// <summary>
        /// With no separate default, the example itself supplies the values that are inserted when
        /// nothing matches.
        /// </summary>
        public T Ensure<T>(T example) where T : ILiteObject
        {
            return Ensure(example, defaultFn: () => example);
        }

        public T Ensure<T>(T example, T defaultExample) where T : ILiteObject
        {
            return Ensure(example, defaultFn: () => defaultExample);
        }

        /// <summary>
        /// Passes defaultFn through unchanged; SimpleTableAccess calls it only when no row matches.
        /// </summary>
        public T Ensure<T>(T example, Func<T> defaultFn) where T : ILiteObject
        {
            return Access<T>().Ensure(example, defaultFn, this);
        }

        public T Update<T>(T liteObj) where T : ILiteObject
        {
            return Access<T>().Update(liteObj, this);
        }

        public void Delete<T>(T liteObj) where T : ILiteObject
        {
            Access<T>().Delete(liteObj, this);
        }

        #region Exceptions

        public class LiteOhException : Exception
        {
            public LiteOhException(string msg) : base(msg)
            {}

            public LiteOhException(string msg, Exception ex) : base(msg, ex)
            {}
        }

        public class DeadlockException : LiteOhException
        {
            public DeadlockException() : base("Deadlock detected")
            {}
        }

        #endregion

        /// <summary>
        /// isBlockingTx is true when the thread that held the lock raises the event and false when
        /// the thread that timed out waiting raises it.
        /// </summary>
        public delegate void DeadlockEventHandler(LiteOh sender, bool isBlockingTx);
    }
}
