/*
 * Tracks which remote sources an open Outlook inspector item is linked to, and pushes the item's
 * data to those sources after it is saved. When the context is created it records the item's
 * modification time, hooks Write and loads the targets. It takes the links stored in the model
 * first and otherwise uses folder sources whose rule has both AllowAttach and AutoAttach.
 * item_Write lets BeforeItemSave handlers veto the save per source, then posts AfterWritePosted
 * once. Inside one atomic transaction, that step collects data from the ItemSaved handlers for
 * each live source, stores it, and disconnects unlinked sources.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Obvirio.Telvivex
{
	using SmrtSync;
	using Util;
	using OutlookSupport;
	using Config;
	using DA;
	using UI;
	using Office = Microsoft.Office.Interop.Outlook;

	internal class RemoteItemContext : InspectorContext, ILinkItemContext
	{
		public delegate void BeforeItemSaveEventHandler(object sender, BeforeItemSaveEventArgs args);
		public delegate void ItemSavedEventHandler(object sender, ItemSavedEventArgs args);
		public delegate void TargetsChangedHandler(RemoteItemContext sender);

		/// <summary>
		/// A new instance is built for each pair of target source and handler. Setting Cancel to
		/// true stops the save before anything is posted.
		/// </summary>
		public class BeforeItemSaveEventArgs
		{
			internal BeforeItemSaveEventArgs(SourceController sc)
			{
				SourceController = sc;
			}

			public SourceController SourceController { get; internal set; }
			public Boolean Cancel { get; set; }
		}

		/// <summary>
		/// Handlers fill Data and AttData, which start empty. Both are then passed to
		/// ModelAccess.UpdateData together with the values already stored.
		/// </summary>
		public class ItemSavedEventArgs
		{
			internal ItemSavedEventArgs(SourceController sc, IAtomicTx atx, DA.ViewItem vi)
			{
				SourceController = sc;
				AtomicTx = atx;
				ViewItem = vi;
			}

			public IDictionary<String, String> Data = new Dictionary<String, String>();
			public String AttData = "";

			public SourceController SourceController { get; private set; }
			public IAtomicTx AtomicTx { get; private set; }
			public ViewItem ViewItem { get; private set; }
		}

		#region Private Operations
		private readonly ILogger log = LogManager.Create(typeof(RemoteItemContext));
		private ILogger Log
		{
			get { return log; }
		}

		private readonly ModelAccess modelAccess = new ModelAccess();
		private ModelAccess ModelAccess
		{
			get { return modelAccess; }
		}

		private readonly SettingHelper settingHelper = new SettingHelper();
		private SettingHelper SettingHelper
		{
			get { return settingHelper; }
		}

		/// <summary>
		/// These accessors read AddinModule.Active on every access, so they need an active add-in
		/// module at the moment of the call.
		/// </summary>
		private IAtomicTxProvider AtxP
		{
			get { return AddinModule.Active.AtxP; }
		}

		private ISyncContext OutlookContext
		{
			get { return AddinModule.Active.OutlookContext; }
		}

		private ControllerManager ControllerManager
		{
			get { return AddinModule.Active.ControllerManager; }
		}

		private SharedSettingsManager SettingManager
		{
			get { return AddinModule.Active.SettingManager; }
		}

		private RemoteItemForm form;
		/// <summary>
		/// lu, lw and lx hold the delegates of BeforeItemSave, ItemSaved and TargetsChanged. They
		/// are only changed through the compare-exchange accessors below.
		/// </summary>
		private BeforeItemSaveEventHandler lu;
		private ItemSavedEventHandler lw;
		private TargetsChangedHandler lx;
		/// <summary>
		/// Captured in OnContextCreated and compared in AfterWritePosted, so that a Write which did
		/// not advance LastModifiedTime pushes nothing.
		/// </summary>
		private DateTime lInitialModificationTime;
		/// <summary>
		/// postPending means AfterWritePosted has been queued and has not run yet. shouldSave means
		/// that run should write. item_Write sets both flags and AfterWritePosted clears both.
		/// </summary>
		private Boolean postPending, shouldSave;

		/// <summary>
		/// LinkSource and UnlinkSource move a controller from one set to the other. Controllers in
		/// obsoleteSources are disconnected in the model on the next deferred save.
		/// </summary>
		private HashSet<SourceController> targetSources = new HashSet<SourceController>();
		private HashSet<SourceController> obsoleteSources = new HashSet<SourceController>();

		/// <summary>
		/// Each accessor reads the current delegate, builds the combined one and retries if another
		/// thread replaced the field in between. This way no subscription is lost, and no lock is
		/// taken.
		/// </summary>
		public event BeforeItemSaveEventHandler BeforeItemSave
		{
			add
			{
				BeforeItemSaveEventHandler oldValue, newValue;
				do
				{
					oldValue = this.lu; // here for threadsafe sake
					newValue = (BeforeItemSaveEventHandler)Delegate.Combine(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lu, newValue, oldValue));
			}
			remove
			{
				BeforeItemSaveEventHandler oldValue, newValue;
				do
				{
					oldValue = this.lu; // here for threadsafe sake
					newValue = (BeforeItemSaveEventHandler)Delegate.Remove(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lu, newValue, oldValue));
			}
		}

		public event ItemSavedEventHandler ItemSaved
		{
			add
			{
				ItemSavedEventHandler oldValue, newValue;
				do
				{
					oldValue = this.lw;
					newValue = (ItemSavedEventHandler)Delegate.Combine(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lw, newValue, oldValue));
			}
			remove
			{
				ItemSavedEventHandler oldValue, newValue;
				do
				{
					oldValue = this.lw;
					newValue = (ItemSavedEventHandler)Delegate.Remove(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lw, newValue, oldValue));
			}
		}

		public event TargetsChangedHandler TargetsChanged
		{
			add
			{
				TargetsChangedHandler oldValue, newValue;
				do
				{
					oldValue = this.lx;
					newValue = (TargetsChangedHandler)Delegate.Combine(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lx, newValue, oldValue));
			}
			remove
			{
				TargetsChangedHandler oldValue, newValue;
				do
				{
					oldValue = this.lx;
					newValue = (TargetsChangedHandler)Delegate.Remove(oldValue, value);
				} while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.lx, newValue, oldValue));
			}
		}
		/// <summary>
		/// Copying the field to a local first means a concurrent unsubscribe cannot null it between
		/// the test and the call.
		/// </summary>
		private void FireTargetsChanged()
		{
			TargetsChangedHandler h = this.lx;
			if (h != null) h(this);
		}

		
		public Redemption.RDOSession RDOSession { get { return AddinModule.Active.RDOSession; } }

		public AddinExpress.OL.ADXOlFormsCollectionItem FormItem { get; private set; }
		/// <summary>
		/// Both getters return snapshots. AfterWritePosted relies on this, because it removes
		/// entries from obsoleteSources while it iterates the copy.
		/// </summary>
		public IEnumerable<SourceController> TargetSources
		{
			get { return new List<SourceController>(this.targetSources); }
		}
		public IEnumerable<SourceController> ObsoleteSources
		{
			get { return new List<SourceController>(this.obsoleteSources); }
		}

		public Boolean IsRecurrenceItem()
		{
			using (ComUtil.Wrapper<object> itemParent = Item.Parent)
			{
				// For an occurrence of a recurring series, Outlook makes the master
				// AppointmentItem the Parent. For other items the Parent is not an
				// AppointmentItem, so the result is false.
				return (itemParent.RCW as Office.AppointmentItem) != null;
			}
		}

		/// <summary>
		/// Loads the TargetSources associated with the Item (onto the 'targetSources' variable)
		/// </summary>
		private void LoadTargetSources()
		{
			// -------------------------------------------------
			// 1. Try to get existing source links from database
			// -------------------------------------------------
			using (ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.Folder> folderWrapper = Item.ParentFolder)
			{
				var folder = folderWrapper.RCW;
				// An item without a RecordKey has not been stored yet, so no links are looked up
				// for it.
				if (Item.RecordKey != null)
				{
					using (var itemParentWrapper = Item.Parent)
					{
						Office.AppointmentItem parentCalItem = itemParentWrapper.RCW as Office.AppointmentItem;
						// For an occurrence, the links are read from the master appointment, so
						// every occurrence shares the series' links.
						var primaryItem = parentCalItem == null ? Item : OutlookItem.Borrow(parentCalItem);

						// EnsureViewItem can create the view item. Source GUIDs with no registered
						// controller give null and are skipped.
						AtxP.AtomicTx(atx => {
							var vi = ModelAccess.EnsureViewItem(atx, folder, primaryItem);
							foreach (var sourceGuid in ModelAccess.ConnectedSources(atx, vi))
							{
								var sc = ControllerManager.GetSourceController(sourceGuid);
								if (sc != null)
									targetSources.Add(sc);
							}
						});
					}
				}
			}

			// ------------------------------------------------
			// 2. If no existing links, try to create new links
			// ------------------------------------------------
			if (targetSources.Count == 0)
			{
				// Reached for new items and for items with no usable stored links. For example, a
				// rule of AllowAttach alone is skipped, while AllowAttach with AutoAttach links
				// the source. Each such link marks the item dirty and fires TargetsChanged.
				var fs = this.GetFolderSettings();
				var fsses = SettingHelper.GetFolderSourceSettings(fs);
				
				var requiredFlags = FolderSourceSettings.LocalCreateRules.AllowAttach | FolderSourceSettings.LocalCreateRules.AutoAttach;
				foreach (var fss in fsses)
				{
					// if auto attach
					if ((fss.LocalCreateRule & requiredFlags) == requiredFlags)
					{
						var ss = SettingManager.GetSourceSettings(fss.SourceGuid);
						// LinkSource throws ArgumentNullException if no controller matches this
						// web URL and list.
						var sc = ControllerManager.GetSourceController(ss.WebUrl, ss.ListGuid);
						this.LinkSource(sc);
					}
				}
			}
		}


		/// <summary>
		/// Handles all save calls for the actual item, including explicit calls (e.g. .Write)
		/// </summary>
		/// <param name="cancel">ByRef boolean parameter to cancel the save in this function</param>
		private void item_Write(ref bool cancel)
		{
			try
			{
				BeforeItemSaveEventHandler beforeItemSave = this.lu;
				if (beforeItemSave != null)
				{
					// Each handler is called once per target source. With no target sources no
					// handler runs, and the save is posted unconditionally.
					var handlers = from restrictedHandler in beforeItemSave.GetInvocationList()
								   select (BeforeItemSaveEventHandler)restrictedHandler;

					BeforeItemSaveEventArgs args;
					foreach (BeforeItemSaveEventHandler handler in handlers)
					{
						// can't call beforeItemSave.Invoke(this, args), because cancel will not propogate back
						foreach (var sc in this.targetSources)
						{
							args = new BeforeItemSaveEventArgs(sc);
							handler.Invoke(this, args);
							if (args.Cancel)
							{
								Log.Verbose("Save canceled (internal)");
								cancel = true;
								return;
							}
						}
					}
				}

				// don't queue up two events if second comes in before first
				if (!this.postPending)
				{
					// Both flags are set before Post so that a second Write, arriving before the
					// post runs, falls through without queuing again.
					this.shouldSave = true;
					this.postPending = true;

					// Deferring the work lets AfterWritePosted read the item after this Write call
					// has returned to Outlook.
					this.OutlookContext.Post(AfterWritePosted);
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and not rethrown, so a failure here never sets cancel.
				Log.Critical(ex);
			}
		}

		private void AfterWritePosted()
		{
			try
			{
				// The early return leaves both flags as they are.
				if (!this.shouldSave)
				{
					if (this.postPending)
						Log.Verbose("Not saving: external cancel or false-positive");
					
					return;
				}
				// The flags are cleared before the checks below, so that a later Write can queue a
				// new post even when this one returns early.
				this.shouldSave = false;
				this.postPending = false;

				if (Item.LastModifiedTime == this.lInitialModificationTime)
				{
					Log.General("Not saving: modification time not updated");
					return;
				}
				else if (String.IsNullOrEmpty(Item.EntryID) || Item.RecordKey == null)
				{
					Log.General("Not saving: missing Entry ID or Record Key");
					return;
				}

				bool isRecurrenceItem = false;
				DateTime? exceptionDate = null;
				using (var itemParent = Item.Parent)
				{
					Office.AppointmentItem parentCal = itemParent.RCW as Office.AppointmentItem;
					if (parentCal != null)
					{
						isRecurrenceItem = true;
						try
						{
							// If the occurrence is not found, the exception is swallowed and
							// exceptionDate stays null, which leads to the skip below.
							exceptionDate = OutlookFX.GetRecurrenceExceptionDate((Office.AppointmentItem)Item.MAPIItem);
						}
						catch (OutlookFX.RecurrenceItemNotFoundException) {}
					}
				}

				if (isRecurrenceItem && !exceptionDate.HasValue)
				{
					Log.General("Not saving: recurrence item has no exception date");
					return;
				}

				Log.General("Saving item");
				AtxP.AtomicTx(atx =>
				{
					using (ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.Folder> folderW = Item.ParentFolder)
					{
						Microsoft.Office.Interop.Outlook.Folder folder = folderW.RCW;
						// Unlike LoadTargetSources, the view item here is for Item itself, even
						// for an occurrence.
						var vi = ModelAccess.EnsureViewItem(atx, folder, Item);

						List<Guid> connectedSources = ModelAccess.ConnectedSources(atx, vi);
						
						// Get the source controllers that are connected
						IEnumerable<SourceController> ins = connectedSources.Select(id => ControllerManager.GetSourceController(id))
																			.Where(sc => sc != null);
						
						var obs = ObsoleteSources;
						// Union removes duplicates. Example: targets {A,B}, model connections
						// {B,C} and obsolete {C} give {A,B}.
						var theseAllAtOnceSourceControllers = TargetSources.Union(ins).Except(obs);


						// Do for each update
						ItemSavedEventHandler itemSaved = this.lw;
						// With no ItemSaved subscribers no data is updated, but obsolete sources
						// are still disconnected below.
						if (itemSaved != null)
						{
							var handlers2 = from restrictedHandler2 in itemSaved.GetInvocationList()
											select (ItemSavedEventHandler)restrictedHandler2;

							ItemSavedEventArgs args;
							foreach (var sc in theseAllAtOnceSourceControllers)
							{
								Log.Verbose("Updating source: sc={0}", sc);
								args = new ItemSavedEventArgs(sc, atx, vi);

								// we get whatever the old values were, in case we were notified of a partial update
								var oldValues = ModelAccess.EnsureConnectedData(atx, sc.SourceGuid, vi);

								// All handlers write into the same args, so a later handler can
								// overwrite keys set by an earlier one.
								foreach (ItemSavedEventHandler handler in handlers2)
									handler.Invoke(this, args);

								ModelAccess.UpdateData(atx, sc, vi, oldValues, args.Data, args.AttData);
							}
						}

						// not super efficient, but loads less code
						foreach (var sc in obs)
						{
							Log.Verbose("Disconnected source: sc={0}", sc);
							ModelAccess.DisconnectData(atx, sc, vi);
							// Safe to remove while looping, because obs is a snapshot.
							obsoleteSources.Remove(sc);
						}
					}
				});
			}
			catch (Exception ex)
			{
				Log.Critical("Save failed", ex);
			}
		}
		#endregion

		/// <summary>
		/// Keeps the form item so that ShouldCreateForm can match the event to this context.
		/// </summary>
		public RemoteItemContext(AddinModule parent, AddinExpress.OL.ADXOlFormsCollectionItem formItem)
		{
			this.FormItem = formItem;
		}

		/// <summary>
		/// Hooks the item's saves and loads the sources it is (or will be) linked to.
		/// </summary>
		public override void OnContextCreated(Office.Inspector inspector)
		{
			base.OnContextCreated(inspector);
			// The time is recorded before Write is hooked and before LoadTargetSources runs, which
			// may call MarkDirty.
			this.lInitialModificationTime = Item.LastModifiedTime;
			Item.Write += item_Write;
			LoadTargetSources();
		}

		public override void OnContextClosed(Office.Inspector inspector)
		{
			if (Item != null)
			{
				Item.Write -= item_Write;
				// A save posted by item_Write that has not run yet (Save & Close) runs before the item is let go.
				if (this.postPending && this.shouldSave)
					AfterWritePosted();
			}
			base.OnContextClosed(inspector);
		}

		////////////////////////////////////////////////////////////

		[Obsolete]
		public FolderSettings ItemFolderSettings
		{
			get
			{
				using (ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.Folder> folderWrapper = Item.ParentFolder)
				{
					var folder = folderWrapper.RCW;
					var fid = new OutlookId(folder);
					return SettingManager.GetFolderSettings(fid);
				}
			}
		}


		/// <summary>
		/// Applies the same filter as the auto-attach step in LoadTargetSources. It returns an
		/// empty array when the folder has no settings.
		/// </summary>
		public IEnumerable<FolderSourceSettings> AutoAddSources()
		{
			var fs = this.ItemFolderSettings;
			if (fs != null)
			{
				var requiredFlags = FolderSourceSettings.LocalCreateRules.AllowAttach | FolderSourceSettings.LocalCreateRules.AutoAttach;
				return SettingHelper.GetFolderSourceSettings(fs)
					.Where(fss => (fss.LocalCreateRule & requiredFlags) == requiredFlags)
					.ToList();
			}
			return new FolderSourceSettings[0];
		}

		/// <summary>
		/// AllowAttach alone is enough here, so every auto-add source is also listed.
		/// </summary>
		public IEnumerable<FolderSourceSettings> AvailableManualSources()
		{
			var fs = this.ItemFolderSettings;
			if (fs != null)
			{
				var requiredFlags = FolderSourceSettings.LocalCreateRules.AllowAttach;
				return SettingHelper.GetFolderSourceSettings(fs)
					.Where(fss => (fss.LocalCreateRule & requiredFlags) == requiredFlags)
					.ToList();
			}
			return new FolderSourceSettings[0];
		}
		/// <summary>
		/// MarkDirty marks the item as changed in Outlook, so the link reaches the model when the
		/// item is next saved. TargetsChanged fires even when neither set changed.
		/// </summary>
		public void LinkSource(SourceController sc)
		{
			if (sc == null)
				throw new ArgumentNullException("sc");

			bool changed = false;
			if (targetSources.Add(sc))
			{
				changed = true;
			}
			if (this.obsoleteSources.Remove(sc))
			{
				changed = true;
			}

			if (changed)
			{
				Item.MarkDirty();
				AddinModule.Active.InvalidateItemRibbon();
			}
			
			this.FireTargetsChanged();
		}
		
		/// <summary>
		/// The source goes into obsoleteSources, and its data is disconnected on the next deferred
		/// save.
		/// </summary>
		public void UnlinkSource(SourceController sc)
		{
			bool changed = false;
			if (targetSources.Remove(sc))
			{
				changed = true;
			}
			if (this.obsoleteSources.Add(sc))
			{
				changed = true;
			}

			if (changed)
			{
				Item.MarkDirty();
				AddinModule.Active.InvalidateItemRibbon();
			}

			this.FireTargetsChanged();
		}

		[Obsolete("Not used")]
		public void UnlinkAllSources()
		{
			bool changed = false;
			foreach (var sc in this.targetSources)
			{
				if (this.obsoleteSources.Add(sc))
				{
					changed = true;
				}
			}

			// RemoveWhere with an always-true predicate empties the set and returns how many
			// entries it held.
			int removed = this.targetSources.RemoveWhere(sc => true);
			if (removed > 0)
			{
				changed = true;
			}

			if (changed)
			{
				Item.MarkDirty();
				AddinModule.Active.InvalidateItemRibbon();
			}
		}

		/// <summary>
		/// Callers such as ShouldCreateForm and AutoAddSources treat a null result as a folder
		/// without settings.
		/// </summary>
		private FolderSettings GetFolderSettings()
		{
			using (ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.Folder> folderWrapper = Item.ParentFolder)
			{
				var folder = folderWrapper.RCW;
				var fid = new OutlookId(folder);

				return SettingManager.GetFolderSettings(fid);
			}
		}

		//
		// IInspectorFormContext
		//
		private Boolean ShouldCreateForm(AddinExpress.OL.BeforeFormInstanceCreateEventArgs args)
		{
			// The event may reach contexts for other form items. Only the context that owns the
			// item decides.
			if (args.Item != this.FormItem)
				return false;

			var fs = this.GetFolderSettings();
			// The form is created when the folder has at least one source link. FormLoaded then
			// shows it only when the item has targets.
			return fs != null && fs.SourceLinks.Any();
		}

		private Boolean ShouldShowForm()
		{
			return this.TargetSources.Any();
		}

		public void BeforeFormInstanceCreate(AddinExpress.OL.BeforeFormInstanceCreateEventArgs args)
		{
			this.GetFolderSettings();
			AddinModule.Active.InvalidateItemRibbon();
			args.Cancel = !this.ShouldCreateForm(args);
		}

		public Boolean FormLoaded(RemoteItemForm formInstance)
		{
			// The returned value tells the caller whether to show the form.
			this.form = formInstance;
			return this.ShouldShowForm();
		}
	}
}
