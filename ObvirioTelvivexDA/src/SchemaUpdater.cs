/*
 * Applies schema updates once each and records every applied update in the database, so later runs
 * skip it. ApplyUpdates does all its work in one transaction context. For each update with no
 * recorded row, it runs the matching hooks with a negative Position, then the update, then the
 * hooks with Position zero or above, and then records the update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.DA
{
    public class SchemaUpdater
    {
        /// <summary>
        /// The string constructor parses id with new Guid, which throws FormatException for text
        /// that is not a GUID.
        /// </summary>
        public class SchemaUpdate
        {
            public readonly Guid Id;
            public readonly String Comment;
            public readonly UpdateDelegate UpdateAction;
            public SchemaUpdate(Guid id, String comment, UpdateDelegate action)
            {
                Id = id;
                Comment = comment;
                UpdateAction = action;
            }

            public SchemaUpdate(string id, String comment, UpdateDelegate action)
                : this(new Guid(id), comment, action)
            {

            }
        }

        public class SchemaUpdateHook
        {
            /// <summary>
            /// Positive, so hooks built without a position run after their update.
            /// </summary>
            public static int DefaultPosition = 10;
            public readonly Guid TargetId;
            public readonly int Position;
            public readonly UpdateDelegate UpdateAction;
            public SchemaUpdateHook(Guid targetId, UpdateDelegate action, int position)
            {
                TargetId = targetId;
                UpdateAction = action;
                Position = position;
            }

            public SchemaUpdateHook(String targetId, UpdateDelegate action, int position)
                : this(new Guid(targetId), action, position)
            {

            }

            public SchemaUpdateHook(String targetId, UpdateDelegate action)
                : this(new Guid(targetId), action, DefaultPosition)
            {

            }
        }

        public delegate void UpdateDelegate(SchemaUpdate info, LiteOh oh);

        /// <summary>
        /// Returns the updates that ran, in the order given. If the transaction lock cannot be
        /// taken, the lambda never runs and the list comes back empty. If an update or hook throws,
        /// the exception propagates, nothing is returned, and the transaction rolls back unless
        /// some action called MustCommit.
        /// </summary>
        public IEnumerable<SchemaUpdate> ApplyUpdates(LiteOh oh, IEnumerable<SchemaUpdate> updates, IEnumerable<SchemaUpdateHook> updateHooks)
        {
            var appliedUpdates = new List<SchemaUpdate>();

            oh.UseTransactionContext(TransactionOptions.None, tx =>
            {
                // PreferCommit makes a normal finish commit while still letting an exception abort
                // the whole batch.
                tx.PreferCommit();

                foreach (SchemaUpdate update in updates)
                {
                    // The lookup matches by guid only, so a recorded update is skipped whatever
                    // its comment or action.
                    var dbInfo = oh.FindFirst(new DbSchemaUpdate { UpdateGuid = update.Id });
                    if (dbInfo == null)
                    {
                        // The update has not been applied already...

                        // Apply "before" hooks...
                        foreach (SchemaUpdateHook hook in updateHooks.Where(h => h.TargetId == update.Id && h.Position < 0).OrderBy(h => h.Position))
                        {
                            // OrderBy is stable for ties; with hooks at -5, -1, 0 and 10, the
                            // hooks at -5 and -1 run here in that order, and 0 then 10 run after
                            // the update.
                            hook.UpdateAction(update, oh);
                        }

                        // Apply update...
                        update.UpdateAction(update, oh);

                        // Apply "after" hooks...
                        foreach (SchemaUpdateHook hook in updateHooks.Where(h => h.TargetId == update.Id && h.Position >= 0).OrderBy(h => h.Position))
                        {
                            hook.UpdateAction(update, oh);
                        }

                        // Recorded in the same transaction as the update, so a rollback also
                        // removes the record and the update runs again on the next call.
                        oh.Add(new DbSchemaUpdate
                        {
                            UpdateGuid = update.Id,
                            Comment = update.Comment,
                        });

                        appliedUpdates.Add(update);
                    }
                }
            });

            return appliedUpdates;
        }
    }
}
