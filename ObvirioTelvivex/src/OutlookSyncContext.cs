/*
 * Captures a Windows Forms synchronization context on the constructing thread so other code can
 * run callbacks there. Post queues a callback without waiting, and Send blocks until the callback
 * finishes and returns its result. The constructor must run on the thread meant to own the
 * callbacks, because both the context and the thread id checked by IsCurrent come from that
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

namespace Obvirio.Telvivex {
    class OutlookSyncContext : ISyncContext, ICallbackContext {
        readonly SynchronizationContext syncContext;
        readonly int syncContextThreadId;
        public OutlookSyncContext() {
            syncContext = CreateSynchronizationContext();
            syncContextThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        // ISyncContext
        public void Post<T>(Action<T> callback, T state) {
            syncContext.Post((st) => { callback((T)st); }, state);
        }
        public void Post(Action callback) {
            syncContext.Post((_) => { callback(); }, null);
        }
        public TRet Send<TRet, TState>(Func<TState, TRet> callback, TState state) where TRet : class {
            TRet outResult = null;
            // Send blocks until the callback has run on the context thread; the result passes out
            // through a captured local, and the class constraint lets null stand for no result.
            this.syncContext.Send((st) => {
                var result = callback((TState)st);
                Interlocked.Exchange(ref outResult, result);
            }, state);
            return Interlocked.Exchange(ref outResult, null);
        }
        public T Send<T>(Func<T> callback) where T : class {
            return Send<T, object>((_) => callback(), null);
        }
        public void Send(Action callback) {
            Send<object, object>((_) => { callback(); return null; }, null);
        }

        public bool IsCurrent {
            get { return Thread.CurrentThread.ManagedThreadId == syncContextThreadId; }
        }

        // private
        SynchronizationContext CreateSynchronizationContext() {
            var oldAutoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            try {
                // With AutoInstall on, creating the control installs a
                // WindowsFormsSynchronizationContext on this thread, which Current then returns;
                // the finally restores the earlier setting.
                WindowsFormsSynchronizationContext.AutoInstall = true;
                using ( var dummy = new Control() ) {
                    dummy.CreateControl();
                    return SynchronizationContext.Current;
                }
            } finally {
                WindowsFormsSynchronizationContext.AutoInstall = oldAutoInstall;
            }
        }
    }
}
