using System;
using Obvirio.Telvivex.Util;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Obvirio.Telvivex.OutlookSupport
{
    /// <summary>
    /// Common base for the wrapped item types. It holds the raw COM item and releases it on dispose
    /// only when ownership was taken.
    /// </summary>
    public abstract class OutlookItem : IOutlookItem
    {
        #region Misc
        /// <summary>
        /// If set, this property ensures that functions that access 
        /// this item are in the same thread as the thread id provided
        /// 
        /// Outlook items are accessed from a specific apartment or
        /// message pump... this enables verification of correct thread.
        /// </summary>
        public static int? EnsureThreadId;
        #endregion


        #region Polymorphism and Coersion
        #region FindCoercion
        /// <summary>
        /// Caches the creator found for each item type
        /// </summary>
        private static Dictionary<object, Func<object, bool, IOutlookItem>> coercionMap = new Dictionary<object, Func<object, bool, IOutlookItem>>();

        /// <summary>
        /// Converts MAPI item to an `OutlookItem` derived type
        /// </summary>
        private static readonly Func<object, bool, IOutlookItem> storageCreator = (obj, take) => new StorageItem(obj as Outlook.StorageItem, take);
        private static readonly Func<object, bool, IOutlookItem> mailCreator = (obj, take) => new MailItem(obj as Outlook.MailItem, take);
        private static readonly Func<object, bool, IOutlookItem> apptCreator = (obj, take) => new ApptItem(obj as Outlook.AppointmentItem, take);
        private static readonly Func<object, bool, IOutlookItem> taskCreator = (obj, take) => new TaskItem(obj as Outlook.TaskItem, take);
        private static readonly Func<object, bool, IOutlookItem> postCreator = (obj, take) => new PostItem(obj as Outlook.PostItem, take);
        private static readonly Func<object, bool, IOutlookItem> contactCreator = (obj, take) => new ContactItem(obj as Outlook.ContactItem, take);

        /// <summary>
        /// Searches for polymorphic method of item given some odd sequence of item member inheritance
        /// </summary>
        private static Func<object, bool, IOutlookItem> FindCoercion(object item)
        {
            if (item is Outlook.StorageItem) return storageCreator;
            if (item is Outlook.MailItem) return mailCreator;
            if (item is Outlook.AppointmentItem) return apptCreator;
            if (item is Outlook.TaskItem) return taskCreator;
            if (item is Outlook.PostItem) return postCreator;
            if (item is Outlook.ContactItem) return contactCreator;

            return null;
        }

        /// <summary>
        /// Manages access to Outlook MAPIItem as Telvivex.Item derived type
        /// </summary>
        /// <param name="item">MAPI item</param>
        /// <param name="takeOwnership">If true, `item` will be released at some point</param>
        /// <returns>Telvivex.Item derived item (or null)</returns>
        private static IOutlookItem Coerce(object item, bool takeOwnership)
        {
            if (item == null) return null;

            Func<object, bool, IOutlookItem> build;
            Type itemType = item.GetType();
            // A COM RCW's GetType is a generic wrapper type, so the interface GUID is used to tell
            // item kinds apart.
            object typeKey = itemType.IsCOMObject ? ComTypeUtil.GetComTypeGuid(item) : itemType;

            // From type id, get appropriate method
            if (coercionMap.TryGetValue(typeKey, out build))
            {
                return build(item, takeOwnership);
            }
            else if ((build = FindCoercion(item)) != null)
            {
                coercionMap[typeKey] = build;
                return build(item, takeOwnership);
            }
            else
            {
                // An unsupported item that was taken is released here, since no wrapper will own
                // it.
                if (takeOwnership) ComUtil.ComRelease(ref item);
                return null;
            }
        }

        public static IOutlookItem Borrow(object item) { return Coerce(item, false); }
        public static IOutlookItem Take(object item) { return Coerce(item, true); }
        #endregion // FindCoercion


        #region Find
        public static IOutlookItem Find(NameSpace session, OutlookId id)
        {
            var obj = OutlookFX.GetItem(session, id);
            // Coerce already releases an unrecognized item it was given with ownership, so nothing
            // is left to release here.
            var item = OutlookItem.Coerce(obj, true);
            if (item == null)
            {
                return null;
            }
            return item;
        }
        #endregion // Find
        #endregion // Polymorphism and Coersion
        
        
        #region State
        private bool haveOwnership;
        private object _item;   // underlying COM object
        #endregion

        /// <param name="item">Outlook item instance</param>
        /// <param name="takeOwnership">Set to true if destructor should release COM item</param>
        public OutlookItem(object item, bool takeOwnership)
        {
            if (item == null) throw new ArgumentNullException("item");

            // When EnsureThreadId is set, construction fails on any other managed thread, which
            // keeps COM items on the thread that owns them.
            if (EnsureThreadId.HasValue
                && System.Threading.Thread.CurrentThread.ManagedThreadId != EnsureThreadId.Value)
            {
                throw new InvalidOperationException(Common.CrossThread);
            }

            _item = item;
            haveOwnership = takeOwnership;
        }

        public object MAPIItem { get { return _item; } }

        /// <summary>
        /// Coerces DateTime instance (e.g. when loaded from Jet) to localtime
        /// SpecifyKind(Local) is assumed from MAPI sources (which are always local time)
        /// </summary>
        protected DateTime CoerceLocalTime(DateTime dt)
        {
            if (dt.Kind == DateTimeKind.Utc)
                throw new ArgumentException("already in UTC");

            return DateTime.SpecifyKind(dt, DateTimeKind.Local);
        }

        #region Abstract
        public abstract string Title { get; set; }
        public abstract string Body { get; set; }

        /// <summary>
        /// Return containing COM object of item
        /// WARN: Can return a COM "Invalid Object" i.e.
        ///       Items within deleted folders!
        /// WARN: Can be null : i.e. PostItem 
        /// </summary>
        public abstract ComUtil.Wrapper<object> Parent { get; }

        public abstract ComUtil.Wrapper<PropertyAccessor> PropertyAccessor { get; }
        public abstract string EntryID { get; }
        public abstract DateTime LastModifiedTime { get; }
        public abstract DateTime CreationTime { get; }
        public abstract IEnumerable<string> Categories { get; set; }

        public abstract bool IsSaved { get; }

        public abstract IOutlookItem Copy();
        public abstract void Delete();
        public abstract void Display();

        // Write event == Save OR Send
        public abstract event Outlook.ItemEvents_10_WriteEventHandler Write;

        public abstract Outlook.OlItemType ItemType { get; }
        #endregion // Abstract

        /// <summary>
        /// The accessor wrapper is disposed after each call, so every Set or Get fetches a fresh
        /// PropertyAccessor.
        /// </summary>
        public void Set<T>(Prop prop, T value)
        {
            using(var accReference = PropertyAccessor)
            {
                var acc = accReference.RCW;
                PropAccess.Set(acc, prop, value, false);
            }
        }

        public T GetOrElse<T>(Prop prop, T elseValue)
        {
            using(var accReference = PropertyAccessor)
            {
                var acc = accReference.RCW;
                return PropAccess.GetOrElse(acc, prop, elseValue, false);
            }
        }

        public T GetOrElse<T>(Prop prop)
        {
            return GetOrElse(prop, default(T));
        }

        /// <summary>
        /// NOTE: if item is appt item, return this outlook item's "myschedulingobj",
        ///   because all of the important properties are on that
        ///   and not the appt occurrence in some calendar
        /// </summary>
        public virtual ComUtil.Wrapper<Folder> ParentFolder
        {
            get
            {
                using (var parentReference = Parent)
                {
                    if (parentReference.RCW is Folder)
                    {
                        // DetachRCW hands the folder to the new wrapper, so disposing
                        // parentReference does not release it.
                        return ComUtil.Transient((Folder) parentReference.DetachRCW());
                    }
                    else if (parentReference.RCW is AppointmentItem)
                    {
                        AppointmentItem appt = (AppointmentItem) parentReference.RCW;
                        // For an occurrence whose parent is the master appointment, the folder is
                        // taken from the master's own Parent.
                        return ComUtil.Transient((Folder) appt.Parent);
                    }
                    else
                    {
                        throw new Exception("Invalid parent: not Folder or Master Appointment");
                    }
                }
            }
        }

        public virtual string FolderEntryID
        {
            get
            {
                using (var folderRef = ParentFolder)
                {
                    return folderRef.RCW.EntryID;
                }
            }
        }
        
        public virtual string StoreID
        {
            get
            {
                using (var folderRef = ParentFolder)
                {
                    return folderRef.RCW.StoreID;
                }
            }
        }
        
        public OutlookId OutlookId
        {
            get
            {
                return new OutlookId(EntryID, StoreID);
            }
        }

        public virtual byte[] SearchKey
        {
            get { return GetOrElse<byte[]>(Props.PrSearchKey); }
        }

        public virtual byte[] RecordKey
        {
            get { return GetOrElse<byte[]>(Props.PrRecordKey); }
        }

        public virtual void MarkDirty()
        {
            // Reassigning the title flips the saved flag to dirty. Items that are already dirty
            // are left untouched.
            if (IsSaved)
            {
                Title = Title; // mark as modified
            }
        }

        /// <summary>
        /// Save
        /// </summary>
        public virtual void Save() { }

        #region IDisposable Members

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs from both Dispose and the finalizer. Clearing haveOwnership makes a second call do
        /// nothing, and items that were borrowed are never released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // No 'managed' resources directly held
            if (haveOwnership)
            {
                // cleanup
                IDisposable maybeDispose = _item as IDisposable;
                if (maybeDispose != null)
                {
                    maybeDispose.Dispose();
                }

                ComUtil.ComRelease(ref _item);
                haveOwnership = false;
            }
        }


        /// <summary>
        /// Destructor
        /// </summary>
        ~OutlookItem()
        {
            Dispose(false);
        }

        #endregion // IDisposable
    }

    /// <summary>
    /// Proxies requests and mapped properties to a proxy `OutlookItem` derived instance
    /// </summary>
    public class ProxiedOutlookItem : OutlookItem
    {
        /// <summary>
        /// Shares the proxy's COM object as its own item. Passing takeOwnership true here and also
        /// disposing the proxy would release that object twice.
        /// </summary>
        protected IOutlookItem proxy;

        public ProxiedOutlookItem(IOutlookItem proxy, bool takeOwnership)
            : base(proxy.MAPIItem, takeOwnership)
        {
            this.proxy = proxy;
        }

        #region Abstract
        public override string Title { get { return proxy.Title; } set { proxy.Title = value; } }
        public override string Body { get { return proxy.Body; } set { proxy.Body = value; } }
        public override ComUtil.Wrapper<object> Parent { get { return proxy.Parent; } }
        public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor { get { return proxy.PropertyAccessor; } }
        public override string EntryID { get { return proxy.EntryID; } }
        public override byte[] SearchKey { get { return proxy.SearchKey; } }
        public override byte[] RecordKey { get { return proxy.RecordKey; } }
        /// <summary>
        /// The proxy's dates are run through CoerceLocalTime again, so a UTC value from the proxy
        /// throws.
        /// </summary>
        public override DateTime LastModifiedTime { get { return CoerceLocalTime(proxy.LastModifiedTime); } }
        public override DateTime CreationTime { get { return CoerceLocalTime(proxy.CreationTime); } }
        public override IEnumerable<string> Categories { get { return proxy.Categories; } set { proxy.Categories = value; } }
        public override bool IsSaved { get { return proxy.IsSaved; } }
        public override void MarkDirty() { proxy.MarkDirty(); }
        /// <summary>
        /// OnBeforeSave is the hook for subclasses to write their properties before the proxy
        /// saves.
        /// </summary>
        public override void Save() { OnBeforeSave(); proxy.Save(); }
        public virtual void OnBeforeSave() { /* NOOP */ }
        public override IOutlookItem Copy() { return proxy.Copy(); }
        public override void Delete() { proxy.Delete(); }
        public override void Display() { proxy.Display(); }
        public override event ItemEvents_10_WriteEventHandler Write { add { proxy.Write += value; } remove { proxy.Write -= value; } }
        public override OlItemType ItemType { get { return proxy.ItemType; } }
        #endregion // Abstract
    }
}
