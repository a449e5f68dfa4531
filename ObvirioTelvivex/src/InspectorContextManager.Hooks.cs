/*
 * Attaches markers and close handling to Outlook inspectors. Inspectors that cannot carry data
 * keep their marker in a weak table keyed by the inspector object, so an entry lasts only as long
 * as that object. When an inspector closes, its context is told, then removed, and the COM
 * reference is released if the context asks for it.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.Util;
using Exception = System.Exception;

namespace Obvirio.Telvivex
{
    partial class InspectorContextManager
    {
        /// <summary>
        /// Markers of inspectors that are not COM objects, which cannot carry data of their own.
        /// </summary>
        readonly ConditionalWeakTable<object, Marker> plainMarkers = new ConditionalWeakTable<object, Marker>();

        /// <summary>
        /// Returns null when no marker was set for this inspector object.
        /// </summary>
        object GetPlainMarker(Inspector inspector)
        {
            Marker marker;
            return plainMarkers.TryGetValue(inspector, out marker) ? marker : null;
        }

        void SetPlainMarker(Inspector inspector, Marker marker)
        {
            // ConditionalWeakTable.Add throws on a key that is already present, so any old marker
            // is removed first and setting acts as a replace.
            plainMarkers.Remove(inspector);
            plainMarkers.Add(inspector, marker);
        }

        /// <summary>
        /// When the inspector closes, its context is told and removed, and the handler unhooked.
        /// </summary>
        void BindToInspectorCloseEvent(Inspector inspector)
        {
            var events = (InspectorEvents_10_Event)inspector;
            // Declared before it is assigned so that the lambda can refer to itself when
            // unhooking.
            InspectorEvents_10_CloseEventHandler onClose = null;
            onClose = () =>
            {
                try
                {
                    // Unhooked first, so later failures cannot leave the handler attached.
                    events.Close -= onClose;
                    var context = FindContext(inspector);
                    if (context == null)
                        return;
                    try
                    {
                        context.OnContextClosed(inspector);
                    }
                    finally
                    {
                        // In the finally block, the context is removed even when OnContextClosed
                        // throws.
                        RemoveContext(inspector);
                        if (context.ComAutoRelease)
                            ComUtil.ComRelease(ref inspector);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged, not rethrown, so none escapes into Outlook's event
                    // call.
                    Log.Critical("Failed to close inspector context", ex);
                }
            };
            events.Close += onClose;
        }
    }
}
