/*
 * Keeps one context object per Outlook inspector window and finds it again from the inspector
 * alone. AddContext attaches a fresh Marker to the inspector, in the COM wrapper's data slot or
 * through SetPlainMarker, and records the marker/context pair. Lookups read the marker back and
 * match pairs by reference. After recording the pair it calls OnContextCreated and then binds the
 * inspector's close event. InspectorContext captures the inspector and its wrapped current item on
 * creation. On close it notifies ContextClosed subscribers and then releases both.
 */
using System;
using System.Collections.Generic;
using Obvirio.Telvivex.OutlookSupport;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using Obvirio.Telvivex.Util;
using Exception = System.Exception;

namespace Obvirio.Telvivex
{
    interface IInspectorContext
    {
        event InspectorContextManager.ContextClosed ContextClosed;

        Inspector Inspector { get; }

        IOutlookItem Item { get; }

        bool ComAutoRelease { get; }

        void OnContextCreated(Inspector inspector);

        void OnContextClosed(Inspector inspector);
    }

    /// <summary>
    /// Base context that holds the inspector and its item from OnContextCreated until
    /// OnContextClosed. Both are null before creation and after close.
    /// </summary>
    abstract class InspectorContext : IInspectorContext
    {
        #region IInspectorContext implementation

        public event InspectorContextManager.ContextClosed ContextClosed;

        public virtual Inspector Inspector
        {
            get;
            private set;
        }

        public virtual IOutlookItem Item
        {
            get;
            private set;
        }

        /// <summary>
        /// Defaults to true. Subclasses may override it.
        /// </summary>
        public virtual bool ComAutoRelease { get { return true; } }

        #endregion

        public virtual void OnContextCreated(Inspector inspector)
        {
            this.Inspector = inspector;
            // Inspector must be assigned first, because its CurrentItem is read from the property
            // just set.
            this.Item = OutlookItem.Take(this.Inspector.CurrentItem);
        }

        public virtual void OnContextClosed(Inspector inspector)
        {
            // Subscribers run while Item and Inspector are still available. The finally block
            // clears them even if a handler throws.
            try
            {
                if (ContextClosed != null)
                {
                    ContextClosed(this);
                }
            }
            finally
            {
                if (Item != null)
                {
                    Item.Dispose();
                    // Nulling after Dispose makes a repeated OnContextClosed skip the dispose
                    // instead of disposing the same item twice.
                    Item = null;
                }
                Inspector = null;
            }
        }
    }

    partial class InspectorContextManager
    {
        readonly ILogger log = LogManager.Create(typeof(InspectorContextManager));

        /// <summary>
        /// Pairs are matched by Marker reference, never by inspector. RemoveContext replaces this
        /// list as a whole instead of editing it.
        /// </summary>
        List<KeyValuePair<Marker, IInspectorContext>> contexts;

        /// <summary>
        /// Private key into the COM wrapper's data slot. Markers stored by one manager instance
        /// cannot be seen through another manager's key.
        /// </summary>
        readonly object RCWContextDataKey = new object();

        ILogger Log { get { return log; } }

        public InspectorContextManager()
        {
            this.contexts = new List<KeyValuePair<Marker, IInspectorContext>>();
        }

        /// <exception cref="ArgumentNullException"></exception>
        IInspectorContext FindContext(Inspector inspector)
        {
            if (inspector == null)
            {
                throw new ArgumentNullException("inspector");
            }

            // A null marker means this inspector was never registered, so the scan is skipped and
            // null is returned.
            var marker = Marshal.IsComObject(inspector) ? Marshal.GetComObjectData(inspector, RCWContextDataKey) : GetPlainMarker(inspector);

            if (marker != null)
            {
                foreach (var dataAndContext in this.contexts)
                {
                    if (ReferenceEquals(dataAndContext.Key, marker))
                    {
                        return dataAndContext.Value;
                    }
                }
            }

            return null;
        }

        /// <returns>True if a context was removed</returns>
        bool RemoveContext(Inspector inspector)
        {
            var marker = Marshal.IsComObject(inspector) ? Marshal.GetComObjectData(inspector, RCWContextDataKey) : GetPlainMarker(inspector);

            if (marker == null)
            {
                // Wasn't loaded to begin with
                return false;
            }
            var removed = false;
            // Builds a new list, so a loop still walking the previous list is not disturbed. Every
            // pair that matches the marker is dropped. The marker stays attached to the inspector
            // but no longer matches any pair, so FindContext then returns null.
            var newContexts = new List<KeyValuePair<Marker, IInspectorContext>>();
            foreach (var dataAndContext in this.contexts)
            {
                if (ReferenceEquals(dataAndContext.Key, marker))
                {
                    removed = true;
                }
                else
                {
                    newContexts.Add(dataAndContext);
                }
            }
            this.contexts = newContexts;
            return removed;
        }

        public void AddContext(Inspector inspector, IInspectorContext context)
        {
            if (inspector == null)
            {
                throw new ArgumentNullException("inspector");
            }
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // Registering an inspector that already has a context throws, so each inspector maps
            // to at most one context.
            if (FindContext(inspector) != null)
            {
                throw new InvalidOperationException("Duplicate context");
            }

            var marker = new Marker();

            if (Marshal.IsComObject(inspector))
                Marshal.SetComObjectData(inspector, RCWContextDataKey, marker);
            else
                SetPlainMarker(inspector, marker);
            
            // The pair is stored before OnContextCreated runs, so a context that looks itself up
            // during creation is found. The close binding comes last.
            this.contexts.Add(new KeyValuePair<Marker, IInspectorContext>(marker, context));
            context.OnContextCreated(inspector);

            BindToInspectorCloseEvent(inspector);
        }

        /// <summary>
        /// Throws when no context is registered. GetContextSafe returns null in that case instead.
        /// </summary>
        public IInspectorContext GetContext(Inspector inspector)
        {
            var context = FindContext(inspector);
            if (context == null)
            {
                throw new Exception("Context not found");                
            }
            else
            {
                return context;
            }
        }

        public IInspectorContext GetContextSafe(Inspector inspector)
        {
            return FindContext(inspector);
        }

        /// <summary>
        /// Raised by InspectorContext.OnContextClosed with the closing context as its argument.
        /// </summary>
        public delegate void ContextClosed(IInspectorContext context);

        /// <summary>
        /// does absolutely basic nothing. just used to mark objects.
        /// </summary>
        private class Marker
        {
        }
    }
}
