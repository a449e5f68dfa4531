/*
 * Wraps an Outlook mail COM object as an OutlookItem, forwarding each abstract member of the base
 * to the matching mail property or method. The base class owns the reference and releases it on
 * dispose when takeOwnership is true, while the typed proxy field gives direct access to mail
 * members. Dates pass through CoerceLocalTime, and categories pass through the OutlookFX split and
 * combine helpers.
 */
using System;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using drawing = System.Drawing;
using windows = System.Windows.Forms;
using System.Collections.Generic;

namespace Obvirio.Telvivex.OutlookSupport
{
    public class MailItem : OutlookItem
    {
        /// <summary>
        /// Same COM object the base stores as MAPIItem, only typed; the base's dispose is what
        /// releases it.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.MailItem proxy;

        public MailItem(Microsoft.Office.Interop.Outlook.MailItem item, bool takeOwnership)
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
        public override IEnumerable<string> Categories
        {
            get { return OutlookFX.SplitCategories(proxy.Categories); }
            set { proxy.Categories = OutlookFX.CombineCategories(value); }
        }
        public override bool IsSaved { get { return proxy.Saved; } }
        /// <summary>
        /// The base Save hook runs first; in OutlookItem it does nothing.
        /// </summary>
        public override void Save() { base.Save(); proxy.Save(); }
        /// <summary>
        /// The copy is taken with ownership, so disposing the returned item releases the new COM
        /// copy.
        /// </summary>
        public override IOutlookItem Copy() { return OutlookItem.Take(proxy.Copy()); }
        public override void Delete() { proxy.Delete(); }
        public override void Display() { proxy.Display(); }

        // Write event == Save OR Send
        public override event ItemEvents_10_WriteEventHandler Write { add { proxy.Write += value; } remove { proxy.Write -= value; } }
        public override OlItemType ItemType { get { return OlItemType.olMailItem; } }
        #endregion // Abstract
        #endregion // Telvivex.Item


        #region Outlook Specific
        /// <summary>
        /// Reads and writes the mail's TaskStartDate rather than any send or receive time.
        /// </summary>
        public DateTime Start
        {
            get { return proxy.TaskStartDate; }
            set { proxy.TaskStartDate = value; }
        }
        #endregion // Outlook
    }
}
