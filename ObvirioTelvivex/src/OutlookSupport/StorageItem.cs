/*
 * Wraps an Outlook StorageItem COM object as an OutlookItem, forwarding title, body, parent,
 * property access, entry ID, dates, save and delete to it. Categories, saved state, dirty marking,
 * display and the Write event throw NotSupportedException. Copy returns null and Start is a stub.
 * The base class keeps ownership and releases the COM object on dispose when takeOwnership is
 * true.
 */
using System;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using drawing = System.Drawing;
using windows = System.Windows.Forms;
using System.Collections.Generic;

namespace Obvirio.Telvivex.OutlookSupport
{
    /// <summary>
    /// ST_NOTE ("StorageItem")
    /// Notes collection (e.g. shortcut folders)
    /// </summary>
    public class StorageItem : OutlookItem
    {
        /// <summary>
        /// Same COM object the base holds, only typed.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.StorageItem proxy;

        public StorageItem(Microsoft.Office.Interop.Outlook.StorageItem item, bool takeOwnership)
            : base(item, takeOwnership)
        {
            proxy = item;
        }


        #region Telvivex.Item

        #region Abstract
        public override string Title { get { return proxy.Subject; } set { proxy.Subject = value; } }
        public override string Body { get { return proxy.Body; } set { proxy.Body = value; } }
        public override ComUtil.Wrapper<object> Parent { get { return ComUtil.Transient<object>(proxy.Parent); } }
        public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor { get { return ComUtil.Transient(proxy.PropertyAccessor); } }
        public override string EntryID { get { return proxy.EntryID; } }
        public override DateTime LastModifiedTime { get { return CoerceLocalTime(proxy.LastModificationTime); } }
        public override DateTime CreationTime { get { return CoerceLocalTime(proxy.CreationTime); } }

        // Storage items don't support this property
        public override IEnumerable<string> Categories { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Because IsSaved throws, the base MarkDirty, which reads IsSaved first, could not work,
        /// so MarkDirty is overridden to throw directly.
        /// </summary>
        public override bool IsSaved { get { throw new NotSupportedException(); } }
        public override void MarkDirty() { throw new NotSupportedException(); }
        public override void Save() { base.Save(); proxy.Save(); }
        /// <summary>
        /// Callers must handle a null result, since no copy is made.
        /// </summary>
        public override IOutlookItem Copy() { return null; /*not supported*/ }
        public override void Delete() { proxy.Delete(); }
        public override void Display() { throw new NotSupportedException(); }

        // Write event == Save OR Send
        public override event ItemEvents_10_WriteEventHandler Write { add { throw new NotSupportedException(); } remove { throw new NotSupportedException(); } }
        /// <summary>
        /// Reports the mail type, so ItemType alone does not tell a storage item from a mail item.
        /// </summary>
        public override OlItemType ItemType { get { return OlItemType.olMailItem; } }
        #endregion // Abstract
        #endregion // Telvivex.Item


        #region Outlook Specific
        public DateTime Start
        {
            // Each read returns the current time, and the setter discards its value, so a written
            // Start is never read back.
            get { return DateTime.Now; }
            set { /* NOOP */ }
        }
        #endregion // Outlook
    }
}
