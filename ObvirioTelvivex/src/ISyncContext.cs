/*
 * Extends ICallbackContext with a typed Post, Send overloads that return results, and an IsCurrent
 * check.
 */
using System;

namespace Obvirio.Telvivex
{
    interface ISyncContext : ICallbackContext
    {
        void Post<T>(Action<T> callback, T state);
        /// <summary>
        /// The class constraint limits Send results to reference types.
        /// </summary>
        T Send<T, TState>(Func<TState, T> callback, TState state)
            where T : class;
        T Send<T>(Func<T> callback)
            where T : class;
        void Send(Action callback);
        bool IsCurrent { get; }
    }
}
