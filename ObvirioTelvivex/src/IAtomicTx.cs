/*
 * Contracts for running work inside an atomic transaction: a provider invokes the callback with an
 * IAtomicTx, which exposes the transaction and the commit or abort choices.
 */
using System;

using Obvirio.Telvivex.DA;

namespace Obvirio.Telvivex
{
    interface IAtomicTx
    {
        LiteOh Oh { get; }
        ISimpleTransaction Tx { get; }
        void PreferCommit();
        void MustCommit();
        void MustCommit(Action<TransactionCompleteArgs> action);
        void MustAbort();
    }

    interface IAtomicTxProvider
    {
        void AtomicTx(Action<IAtomicTx> action);
        /// <summary>
        /// The generic overload returns the callback's result, so a value computed inside the
        /// transaction can be passed out.
        /// </summary>
        T AtomicTx<T>(Func<IAtomicTx, T> action);
    }
}
