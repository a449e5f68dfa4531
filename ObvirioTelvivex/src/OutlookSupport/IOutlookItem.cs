/*
 * Disposable contract over an Outlook item: text fields, a wrapped COM parent, folder and property
 * accessor, typed property access by Prop, identity keys and timestamps, save, copy, delete and
 * display, plus the Write event.
 */
using System;
using System.Collections.Generic;

using Outlook = Microsoft.Office.Interop.Outlook;
using Util = Obvirio.Telvivex.Util;
using ComUtil = Obvirio.Telvivex.Util.ComUtil;

namespace Obvirio.Telvivex.OutlookSupport
{
    public interface IOutlookItem : IDisposable
    {
        object MAPIItem { get; }
        string Title { get; set; }
        string Body { get; set; }
        ComUtil.Wrapper<Outlook.Folder> ParentFolder { get; }
        ComUtil.Wrapper<object> Parent { get; }
        ComUtil.Wrapper<Outlook.PropertyAccessor> PropertyAccessor { get; }

        /// <summary>
        /// Set and GetOrElse write and read a value by Prop; the one-argument GetOrElse has no
        /// explicit fallback.
        /// </summary>
        void Set<T>(Prop prop, T value);
        T GetOrElse<T>(Prop prop, T elseValue);
        T GetOrElse<T>(Prop prop);

        string EntryID { get; }
        string FolderEntryID { get; }
        string StoreID { get; }
        OutlookId OutlookId { get; }
        byte[] SearchKey { get; }
        byte[] RecordKey { get; }
        DateTime LastModifiedTime { get; }
        DateTime CreationTime { get; }
        IEnumerable<string> Categories { get; set; }

        bool IsSaved { get; }
        void MarkDirty();
        void Save();
        IOutlookItem Copy();
        void Delete();
        void Display();
        event Outlook.ItemEvents_10_WriteEventHandler Write;

        Outlook.OlItemType ItemType { get; }
    }

    /// <summary>
    /// Priority values are centred on zero: Low is -1, Normal 0, High 1.
    /// </summary>
    enum TaskPriorityValue { Low = -1, Normal = 0, High = 1 }
    /// <summary>
    /// Statuses count up from NotStarted = 0, so InProgress is 1 through Deferred at 4.
    /// </summary>
    enum TaskStatusValue { NotStarted = 0, InProgress, Complete, Waiting, Deferred }
}
