/*
 * Thin wrapper that forwards each commit and abort call unchanged to the transaction held in Tx,
 * so Tx must be set before any call; Oh is stored but not used here.
 */
using System;

using Obvirio.Telvivex.DA;

namespace Obvirio.Telvivex
{
   internal class AtomicTx : IAtomicTx
   {
      public LiteOh                 Oh         { get; set; }
      public ISimpleTransaction     Tx         { get; set; }

      public void PreferCommit()
      {
         Tx.PreferCommit();
      }
      public void MustCommit()
      {
         Tx.MustCommit();
      }
      public void MustCommit(Action<TransactionCompleteArgs> action)
      {
         Tx.MustCommit(action);
      }
      public void MustAbort()
      {
         Tx.MustAbort();
      }
   }
}
