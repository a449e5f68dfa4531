namespace Obvirio.Telvivex.Util
{
    /// <summary>
    /// Task that can be cancelled and reports whether it still runs.
    /// </summary>
    interface IFluentTask
    {
        void CancelTask();
        bool IsCancelled { get; }
        bool IsActive { get; }
    }

    /// <summary>
    /// Marks an exception that cancels a task rather than failing it.
    /// </summary>
    interface IFluentTaskCancelException
    {
    }
}
