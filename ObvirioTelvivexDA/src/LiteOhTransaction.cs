/*
 * Tracks how one SQLite transaction should end and applies that decision once the work is done.
 * Callers mark their intent with PreferCommit, MustCommit or MustAbort. ReleaseBaseTransaction
 * then commits or rolls back and disposes the transaction. InvokeCallbacks runs the MustCommit
 * callbacks only if the commit path was taken, and it must be called after the release.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
    /// <summary>
    /// Passed to commit callbacks; InvokeCallbacks always fills it with Success true and no
    /// exception.
    /// </summary>
    public class TransactionCompleteArgs
    {
        public Exception Exception;
        public bool Success;
    }

    internal class LiteOhTransaction : ISimpleTransaction, IDisposable
    {
        public SQLiteTransaction BaseTransaction;

        /// <summary>
        /// Set by PreferCommit or by the AutoCommit option; it leads to a commit unless an abort is
        /// marked.
        /// </summary>
        private bool preferCommit = false;
        /// <summary>
        /// mustCommit and mustAbort exclude each other: setting either one throws if the other is
        /// already set.
        /// </summary>
        private bool mustCommit = false;
        private bool mustAbort = false;

        private IList<Action<TransactionCompleteArgs>> onCommitActions; 

        public LiteOhTransaction(SQLiteTransaction tx, TransactionOptions options)
        {
            BaseTransaction = tx;
            preferCommit = (options & TransactionOptions.AutoCommit) != 0;
        }

        public void PreferCommit()
        {
            if (mustAbort) throw new Exception("Transaction marked to abort");
            
            preferCommit = true;
        }

        public void MustCommit()
        {
            if (mustAbort) throw new Exception("Transaction marked to abort");

            mustCommit = true;
        }

        public void MustCommit(Action<TransactionCompleteArgs> callback)
        {
            if (mustAbort) throw new Exception("Transaction marked to abort");

            mustCommit = true;
            onCommitActions = onCommitActions ?? new List<Action<TransactionCompleteArgs>>();
            onCommitActions.Add(callback);
        }

        public void MustAbort()
        {
            if (mustCommit) throw new Exception("Transaction marked to commit");

            mustAbort = true;
        }

        public bool TryAbort()
        {
            // Unlike MustAbort, this never throws; it reports false when a commit was required and
            // leaves that commit in place.
            if (mustCommit) return false;

            mustAbort = true;
            return true;
        }

        public void ReleaseBaseTransaction()
        {
            if (BaseTransaction != null)
            {
                try
                {
                    // mustAbort overrides preferCommit, and with no flag set the default is
                    // rollback, so options None plus an action that marks nothing ends in a
                    // rollback.
                    if (mustAbort)
                    {
                        BaseTransaction.Rollback();
                    }
                    else if (mustCommit || preferCommit)
                    {
                        BaseTransaction.Commit();
                    }
                    else
                    {
                        BaseTransaction.Rollback();
                    }
                }
                finally
                {
                    // A failed commit or rollback still releases the transaction.
                    BaseTransaction.Dispose();
                    BaseTransaction = null;
                }
            }
        }

        public void InvokeCallbacks()
        {
            if (onCommitActions != null)
            {
                if (BaseTransaction != null)
                    throw new Exception("Can't invoke callbacks while base transaction is active");

                // Uses the same decision as the release, so callbacks fire only when the commit
                // branch was taken; the list is cleared in either case, so each callback runs at
                // most once.
                if (!mustAbort && (mustCommit || preferCommit))
                {
                    var args = new TransactionCompleteArgs
                    {
                        Exception = null,
                        Success = true
                    };

                    foreach (var action in onCommitActions)
                    {
                        action(args);
                    }
                }

                onCommitActions = null;
            }
        }
        /// <summary>
        /// Releases through the same commit-or-rollback decision and does nothing if the
        /// transaction was already released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            ReleaseBaseTransaction();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~LiteOhTransaction()
        {
            Dispose(false);
        }
    }
}
