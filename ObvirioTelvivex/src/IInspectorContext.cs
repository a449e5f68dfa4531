/*
 * Inspector-bound context that is told when an Outlook inspector is created or closed and raises
 * ContextClosed.
 */
using Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex
{
    interface IInspectorContext
    {
        event InspectorContextManager.ContextClosed ContextClosed;
        Inspector Inspector { get; }
        bool ComAutoRelease { get; }
        void OnContextCreated(Inspector inspector);
        void OnContextClosed(Inspector inspector);
    }
}
