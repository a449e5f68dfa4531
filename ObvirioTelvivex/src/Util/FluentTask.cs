/*
 * Runs one long function on a background thread and passes its outcome and progress to handlers
 * through a callback context. Handlers and the context are set by the chained setters and Bind,
 * then StartTask starts the worker once; the worker records its thread under the shared lock so
 * CancelTask can interrupt it. When the worker ends, AsyncCallback sorts its result or exception
 * into success, failure or cancellation and posts one callback that runs the matching handler and
 * then Done. Worker code polls IsCancelled or calls PromoteCancellationException to stop.
 */
using System;
using System.Threading;

namespace Obvirio.Telvivex.Util
{
    /// <summary>
    /// AsyncCallback treats any exception implementing IFluentTaskCancelException as cancellation,
    /// not failure, and sets the cancelled flag when it sees one.
    /// </summary>
    internal class FluentTaskCancelException : Exception, IFluentTaskCancelException
    {
      public FluentTaskCancelException()
        : this("Task cancelled")
      { }

      public FluentTaskCancelException(String message)
        : base(message)
      { }
    }

// a fluent version of BackgroundWorker<TSucc, TProgress>
// (1) FluentTask<succeed object, progress param> task = new FluentTask();
// (2) task.Bind(context).Do(longtime_action).Error(onerror).Success(...).Cancel(...).Progress(...).Done(...);
// (3) task.StartTask()
// task.CancelTask() to cancel

    internal class FluentTask<TSucc, TProgress> : IFluentTask
    {
      /// <summary>
      /// Passed to Done: Success comes with the result, Failure with the exception, Cancel with the
      /// default result and a null exception.
      /// </summary>
      public enum DoneStatus { Success = 1, Failure = 2, Cancel = 3 }


      /// <summary>
      /// Guards every flag and the worker thread field, and is also held while progress and
      /// completion handlers run, so those handlers never overlap each other.
      /// </summary>
      private readonly Object _lock_ = new Object();
      private Func<IFluentTask, TSucc> workerAction;

      /// <summary>
      /// A new instance on each read; its Post runs the action at once on the calling thread, so
      /// without Bind the handlers run on the worker's pool thread.
      /// </summary>
      private ICallbackContext DefaultContext { get { return new DoNothingContext(); } }
      private ICallbackContext cbContext = null;
      private Action<IFluentTask, TSucc> onSuccess = null;
      private Action<IFluentTask, Exception> onFailure = null;
      private Action<IFluentTask, Exception> onError = null;
      private Action<IFluentTask, TProgress> onProgress = null;
      private Action<IFluentTask> onCancel = null;
      private Action<IFluentTask, DoneStatus, TSucc, Exception> onDone = null;

      /// <summary>
      /// isActive is true from construction, before StartTask too, until AsyncCallback finishes;
      /// canStart allows a single StartTask; asyncThread is set only while the worker function
      /// runs.
      /// </summary>
      private bool isActive = true;
      private bool canStart = true;
      private bool isCancelled = false;
      private Thread asyncThread = null;

      private class DoNothingContext : ICallbackContext
      {
        public void Post(Action action)
        {
          action();
        }
      }

      public FluentTask()
      {
      }

      public FluentTask(Func<IFluentTask, TSucc> action)
      {
        this.Do(action);
      }

      public FluentTask<TSucc, TProgress> Do(Func<IFluentTask, TSucc> action)
      {
        workerAction = (IFluentTask sender) =>
        {
          // remember the worker thread so that CancelTask() can interrupt it
          lock (_lock_)
          {
            asyncThread = Thread.CurrentThread;
          }

          try
          {
            //long-time methods
            TSucc result = action(sender);

            lock (_lock_)
            {
              // A null field here means CancelTask interrupted the thread while the action ran or
              // just after; the ThreadInterruptedException then reaches AsyncCallback through
              // EndInvoke and, with isCancelled set, ends as cancellation.
              if (asyncThread == null)
              {
                // the task was cancelled: let a pending interrupt surface on this thread
                Thread.Sleep(0);
              }
              // Cleared before returning so that a CancelTask from now on only sets the flag and
              // no longer interrupts this pool thread.
              asyncThread = null;
            }
            return result;
          }
          finally
          {
            lock (_lock_)
            {
              asyncThread = null; //released
            }
          }
        };
        return this;
      }

      public FluentTask<TSucc, TProgress> StartTask()
      {
        lock (_lock_)
        {
          if (canStart)
          {
            canStart = false;
            // The delegate's BeginInvoke runs the worker on a thread-pool thread with this task as
            // sender and calls AsyncCallback there when it ends; a second StartTask throws.
            workerAction.BeginInvoke(this, AsyncCallback, null);
          }
          else throw new Exception("Task is not Active or has already been Started");
        }
        return this;
      }

      /// <summary>
      /// Sets the flag even before start or after finish; the interrupt only takes effect when the
      /// worker blocks, sleeps or waits, and nulling the field keeps it from being interrupted
      /// twice.
      /// </summary>
      public void CancelTask()
      {
        lock (_lock_)
        {
          isCancelled = true;
          if (asyncThread != null)
          {
            asyncThread.Interrupt();
            asyncThread = null;
          }
        }
      }

      public bool IsCancelled { get { lock (_lock_) { return isCancelled; } } }

      /// <summary>
      /// Worker code calls this to stop: the thrown exception flows out of the action and
      /// AsyncCallback reports it as cancellation.
      /// </summary>
      public void PromoteCancellationException()
      {
        lock (_lock_)
        {
          if (isCancelled)
          {
            throw new FluentTaskCancelException();
          }
        }
      }

      public bool IsActive { get { lock (_lock_) { return isActive; } } }

      /// <summary>
      /// Cancellation is checked when posting and again when the posted action runs, because
      /// CancelTask may land in between; after a cancel, progress is dropped.
      /// </summary>
      public void ReportProgress(TProgress progress)
      {
        Action<IFluentTask, TProgress> progressAction;
        Action post = null;
        lock (_lock_)
        {
          progressAction = this.onProgress;
          if (!this.isCancelled && progressAction != null)
          {
            ICallbackContext cbCtxt = cbContext ?? DefaultContext;
            if (post == null)
              post = () =>
              {
                lock (_lock_)
                {
                  if (!this.isCancelled)
                    this.SafeOnProgress(progress);
                }
              };
            cbCtxt.Post(post);
          }
        }
      }

      /// <summary>
      /// Each Safe wrapper skips a null handler and routes any exception it throws to the Error
      /// handler, so a throwing handler never stops Done from running.
      /// </summary>
      private void SafeOnSuccess(TSucc succ)
      {
        try { if (this.onSuccess != null) this.onSuccess(this, succ); }
        catch (Exception ex) { SafeOnError(ex); }
      }

      private void SafeOnFailure(Exception failException)
      {
        try { if (this.onFailure != null) this.onFailure(this, failException); }
        catch (Exception ex) { SafeOnError(ex); }
      }

      private void SafeOnError(Exception ex)
      {
        try { if (this.onError != null) this.onError(this, ex); }
        catch { };
        // avoid recursive exception handling
      }

      private void SafeOnProgress(TProgress progress)
      {
        try { if (this.onProgress != null) this.onProgress(this, progress); }
        catch (Exception ex) { SafeOnError(ex); }
      }

      private void SafeOnCancel()
      {
        try { if (this.onCancel != null) this.onCancel(this); }
        catch (Exception ex) { SafeOnError(ex); }
      }

      private void SafeOnDone(DoneStatus status, TSucc succ, Exception failException)
      {
        try { if (this.onDone != null) this.onDone(this, status, succ, failException); }
        catch (Exception ex) { SafeOnError(ex); }
      }

      /// <summary>
      /// Runs on the pool thread once the worker ends; it decides the outcome and posts at most one
      /// callback.
      /// </summary>
      private void AsyncCallback(IAsyncResult theAsyncResult)
      {
        try
          {
          bool cancelled;
          Action onSuccCallback = null;

          try
          {
            TSucc succ;
            lock (_lock_)
            {
              cancelled = isCancelled;

              try
              {
                // EndInvoke rethrows any exception from the worker, including cancel and interrupt
                // exceptions, which sends control to the outer catch.
                succ = workerAction.EndInvoke(theAsyncResult);
              }
              finally
              {
                theAsyncResult.AsyncWaitHandle.Close();
              }
            }
            // Nothing is posted when both the matching handler and Done are null.
            if ((!cancelled && onSuccess != null) || (cancelled && onCancel != null) || onDone != null)
            {
              ICallbackContext cbCtxt = cbContext ?? DefaultContext;
              if (onSuccCallback == null)
                onSuccCallback = () =>
                {
                  // A CancelTask landing after the worker returned but before this runs turns
                  // success into cancellation, and the result is discarded.
                  lock (_lock_)
                  {
                    if (!isCancelled)
                    {
                      this.SafeOnSuccess(succ);
                      this.SafeOnDone(DoneStatus.Success, succ, null);
                    }
                    else
                    {
                      this.SafeOnCancel();
                      this.SafeOnDone(DoneStatus.Cancel, default(TSucc), null);
                    }
                  }
                };
              cbCtxt.Post(onSuccCallback);
            }
          }
          catch (Exception ex)
          {
            Action onFailCallback = null;
            bool failCancelled;
            // An IFluentTaskCancelException marks the task cancelled even without CancelTask; any
            // other exception counts as cancellation only if the flag was already set, as with the
            // interrupt raised by CancelTask.
            if (ex is IFluentTaskCancelException)
            {
              lock (_lock_)
              {
                isCancelled = true;
                failCancelled = true;
              }
            }
            else
            {
              lock (_lock_)
              {
                failCancelled = isCancelled;
              }
            }
            if ((!failCancelled && onFailure != null) || (failCancelled && onCancel != null) || onDone != null)
            {
              ICallbackContext cbCtxt = cbContext ?? DefaultContext;
              if (onFailCallback == null)
                onFailCallback = () =>
                {
                  lock (_lock_)
                  {
                    if (isCancelled || ex is IFluentTaskCancelException)
                    {
                      this.SafeOnCancel();
                      this.SafeOnDone(DoneStatus.Cancel, default(TSucc), null);
                    }
                    else
                    {
                      this.SafeOnFailure(ex);
                      this.SafeOnDone(DoneStatus.Failure, default(TSucc), ex);
                    }
                  }
                };
              cbCtxt.Post(onFailCallback);
            }
          }
        }
        finally
        {
          // Cleared after posting whatever the outcome; with an asynchronous context the handlers
          // may not have run yet when IsActive turns false.
          lock (_lock_)
          {
            isActive = false;
          }
        }
      }

      /// <summary>
      /// Only one context may be bound; it is read when progress or completion is posted, not at
      /// StartTask.
      /// </summary>
      public FluentTask<TSucc, TProgress> Bind(ICallbackContext context)
      {
        if (cbContext != null)
          throw new InvalidOperationException("Context already bound");
        cbContext = context;
        return this;
      }

      public FluentTask<TSucc, TProgress> Success(Action<IFluentTask, TSucc> success)
      { this.onSuccess = success; return this; }

      public FluentTask<TSucc, TProgress> Failure(Action<IFluentTask, Exception> failure)
      { this.onFailure = failure; return this; }

      public FluentTask<TSucc, TProgress> Error(Action<IFluentTask, Exception> failure)
      { this.onError = failure; return this; }

      public FluentTask<TSucc, TProgress> Progress(Action<IFluentTask, TProgress> progress)
      { this.onProgress = progress; return this; }

      public FluentTask<TSucc, TProgress> Cancel(Action<IFluentTask> cancel)
      { this.onCancel = cancel; return this; }

      public FluentTask<TSucc, TProgress> Done(Action<IFluentTask, DoneStatus, TSucc, Exception> done)
      { this.onDone = done; return this; }
    }
}
