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
}
