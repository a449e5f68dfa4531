/*
 * Wraps four kinds of Outlook interop items (appointments, tasks, posts and contacts) behind the
 * common OutlookItem base so callers can treat them alike. Each wrapper keeps the typed COM object
 * in proxy and forwards title, body, identity, timestamps, categories, saving, copying, deletion,
 * display and the Write event to it. Times pass through the base class's CoerceLocalTime,
 * categories are converted by OutlookFX, and Parent and PropertyAccessor come back wrapped by
 * ComUtil.Transient. The appointment wrapper differs from the rest: it rejects a null item,
 * exposes Start, and runs the base Save before the item's own.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using Obvirio.Telvivex.Util;
using System.Collections.Generic;

namespace Obvirio.Telvivex.OutlookSupport {

	/// <summary>
	/// The COM object goes to the base constructor together with takeOwnership, and the same object
	/// is kept here as proxy.
	/// </summary>
	public class ApptItem : OutlookItem {
		/// <summary>
		/// Typed reference used by every member, so no cast is needed per call.
		/// </summary>
		private readonly AppointmentItem proxy;

		public ApptItem(AppointmentItem item, bool takeOwnership)
			: base(item, takeOwnership) {
			// Only this wrapper rejects a null item; the other three store the item as given.
			if (item == null) throw new ArgumentNullException("item");
			proxy = item;
		}

		/// <summary>
		/// Title maps to the item's Subject, here and in the other wrappers.
		/// </summary>
		public override string Title {
			get { return proxy.Subject; }
			set { proxy.Subject = value; }
		}
		public override string Body {
			get { return proxy.Body; }
			set { proxy.Body = value; }
		}

		/// <summary>
		/// Each read fetches the value from the item again and wraps it with ComUtil.Transient
		/// instead of returning the raw object.
		/// </summary>
		public override ComUtil.Wrapper<object> Parent {
			get { return ComUtil.Transient<object>(proxy.Parent); }
		}
		public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor {
			get { return ComUtil.Transient(proxy.PropertyAccessor); }
		}
		public override string EntryID {
			get { return proxy.EntryID; }
		}
		/// <summary>
		/// Every DateTime read from Outlook goes through CoerceLocalTime, in all four wrappers.
		/// </summary>
		public override DateTime LastModifiedTime {
			get { return CoerceLocalTime(proxy.LastModificationTime); }
		}
		public override DateTime CreationTime {
			get { return CoerceLocalTime(proxy.CreationTime); }
		}
		/// <summary>
		/// Outlook exposes categories as one string; OutlookFX splits it on read and joins the
		/// sequence on write, and an assignment replaces the whole list.
		/// </summary>
		public override IEnumerable<string> Categories {
			get { return OutlookFX.SplitCategories(proxy.Categories); }
			set { proxy.Categories = OutlookFX.CombineCategories(value); }
		}

		public override bool IsSaved {
			get { return proxy.Saved; }
		}
		/// <summary>
		/// The base Save runs before the COM item's Save; the other three wrappers call only the
		/// item's Save.
		/// </summary>
		public override void Save() {
			base.Save();
			proxy.Save();
		}
		/// <summary>
		/// Outlook creates a new item, and OutlookItem.Take wraps it, so the result is a separate
		/// wrapper rather than this one.
		/// </summary>
		public override IOutlookItem Copy() {
			return OutlookItem.Take(proxy.Copy());
		}
		public override void Delete() {
			proxy.Delete();
		}
		public override void Display() {
			proxy.Display();
		}
		/// <summary>
		/// Handlers attach to the COM item's own Write event, so Outlook calls them directly, and
		/// removal needs the same delegate instance.
		/// </summary>
		public override event ItemEvents_10_WriteEventHandler Write {
			add { proxy.Write += value; }
			remove { proxy.Write -= value; }
		}

		/// <summary>
		/// Fixed per wrapper, so callers can branch on the item kind without type tests.
		/// </summary>
		public override OlItemType ItemType {
			get { return OlItemType.olAppointmentItem; }
		}
		/// <summary>
		/// Only appointments expose Start; reads pass through CoerceLocalTime, while writes go to
		/// Outlook unchanged.
		/// </summary>
		public DateTime Start {
			get { return CoerceLocalTime(proxy.Start); }
			set { proxy.Start = value; }
		}

	}

	/// <summary>
	/// This class name matches the interop TaskItem, which is why the interop type is written with
	/// its full namespace here and in PostItem and ContactItem.
	/// </summary>
	public class TaskItem : OutlookItem {
		private readonly Microsoft.Office.Interop.Outlook.TaskItem proxy;

		public TaskItem(Microsoft.Office.Interop.Outlook.TaskItem item, bool takeOwnership)
			: base(item, takeOwnership) {
			proxy = item;
		}

		public override string Title {
			get { return proxy.Subject; }
			set { proxy.Subject = value; }
		}
		public override string Body {
			get { return proxy.Body; }
			set { proxy.Body = value; }
		}

		public override ComUtil.Wrapper<object> Parent {
			get { return ComUtil.Transient<object>(proxy.Parent); }
		}
		public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor {
			get { return ComUtil.Transient(proxy.PropertyAccessor); }
		}
		public override string EntryID {
			get { return proxy.EntryID; }
		}
		public override DateTime LastModifiedTime {
			get { return CoerceLocalTime(proxy.LastModificationTime); }
		}
		public override DateTime CreationTime {
			get { return CoerceLocalTime(proxy.CreationTime); }
		}
		public override IEnumerable<string> Categories {
			get { return OutlookFX.SplitCategories(proxy.Categories); }
			set { proxy.Categories = OutlookFX.CombineCategories(value); }
		}

		public override bool IsSaved {
			get { return proxy.Saved; }
		}
		public override void Save() {
			proxy.Save();
		}
		public override IOutlookItem Copy() {
			return OutlookItem.Take(proxy.Copy());
		}
		public override void Delete() {
			proxy.Delete();
		}
		public override void Display() {
			proxy.Display();
		}
		public override event ItemEvents_10_WriteEventHandler Write {
			add { proxy.Write += value; }
			remove { proxy.Write -= value; }
		}

		public override OlItemType ItemType {
			get { return OlItemType.olTaskItem; }
		}
	}

	public class PostItem : OutlookItem {
		private readonly Microsoft.Office.Interop.Outlook.PostItem proxy;

		public PostItem(Microsoft.Office.Interop.Outlook.PostItem item, bool takeOwnership)
			: base(item, takeOwnership) {
			proxy = item;
		}

		public override string Title {
			get { return proxy.Subject; }
			set { proxy.Subject = value; }
		}
		public override string Body {
			get { return proxy.Body; }
			set { proxy.Body = value; }
		}

		public override ComUtil.Wrapper<object> Parent {
			get { return ComUtil.Transient<object>(proxy.Parent); }
		}
		public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor {
			get { return ComUtil.Transient(proxy.PropertyAccessor); }
		}
		public override string EntryID {
			get { return proxy.EntryID; }
		}
		public override DateTime LastModifiedTime {
			get { return CoerceLocalTime(proxy.LastModificationTime); }
		}
		public override DateTime CreationTime {
			get { return CoerceLocalTime(proxy.CreationTime); }
		}
		public override IEnumerable<string> Categories {
			get { return OutlookFX.SplitCategories(proxy.Categories); }
			set { proxy.Categories = OutlookFX.CombineCategories(value); }
		}

		public override bool IsSaved {
			get { return proxy.Saved; }
		}
		public override void Save() {
			proxy.Save();
		}
		public override IOutlookItem Copy() {
			return OutlookItem.Take(proxy.Copy());
		}
		public override void Delete() {
			proxy.Delete();
		}
		public override void Display() {
			proxy.Display();
		}
		public override event ItemEvents_10_WriteEventHandler Write {
			add { proxy.Write += value; }
			remove { proxy.Write -= value; }
		}

		public override OlItemType ItemType {
			get { return OlItemType.olPostItem; }
		}
	}

	/// <summary>
	/// Its Title reads and writes the contact's Subject, as in the other wrappers.
	/// </summary>
	public class ContactItem : OutlookItem {
		private readonly Microsoft.Office.Interop.Outlook.ContactItem proxy;

		public ContactItem(Microsoft.Office.Interop.Outlook.ContactItem item, bool takeOwnership)
			: base(item, takeOwnership) {
			proxy = item;
		}

		public override string Title {
			get { return proxy.Subject; }
			set { proxy.Subject = value; }
		}
		public override string Body {
			get { return proxy.Body; }
			set { proxy.Body = value; }
		}

		public override ComUtil.Wrapper<object> Parent {
			get { return ComUtil.Transient<object>(proxy.Parent); }
		}
		public override ComUtil.Wrapper<PropertyAccessor> PropertyAccessor {
			get { return ComUtil.Transient(proxy.PropertyAccessor); }
		}
		public override string EntryID {
			get { return proxy.EntryID; }
		}
		public override DateTime LastModifiedTime {
			get { return CoerceLocalTime(proxy.LastModificationTime); }
		}
		public override DateTime CreationTime {
			get { return CoerceLocalTime(proxy.CreationTime); }
		}
		public override IEnumerable<string> Categories {
			get { return OutlookFX.SplitCategories(proxy.Categories); }
			set { proxy.Categories = OutlookFX.CombineCategories(value); }
		}

		public override bool IsSaved {
			get { return proxy.Saved; }
		}
		public override void Save() {
			proxy.Save();
		}
		public override IOutlookItem Copy() {
			return OutlookItem.Take(proxy.Copy());
		}
		public override void Delete() {
			proxy.Delete();
		}
		public override void Display() {
			proxy.Display();
		}
		public override event ItemEvents_10_WriteEventHandler Write {
			add { proxy.Write += value; }
			remove { proxy.Write -= value; }
		}

		public override OlItemType ItemType {
			get { return OlItemType.olContactItem; }
		}
	}
}
