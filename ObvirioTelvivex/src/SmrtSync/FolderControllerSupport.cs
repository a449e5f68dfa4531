/*
 * Reads Outlook items of one folder into sync results and writes sync requests back into that
 * folder, working mostly through Redemption. The constructor stores only the folder's ids and
 * default item type, so every batch reopens the folder. FetchData turns each request into a
 * DataFetchResult holding extracted fields, the search key, the last-modified time in UTC,
 * attachment details and per-exception recurrence data. UpdateMaterializedItems creates, updates
 * or deletes items found by record key. It writes data, evidence, categories and recurrence
 * exceptions, then reads the item back. Both batches run through YieldingForEach, where a failing
 * item becomes a result status instead of ending the batch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using MetaOutlook = Microsoft.Office.Interop.Outlook;
using System.Threading;
using Obvirio.Telvivex.DA;
using System.Security.Cryptography;
using System.Diagnostics;
using Obvirio.Telvivex.Util;
using System.Linq;
using Obvirio.Telvivex.OutlookSupport;
using Redemption;
using static Obvirio.Telvivex.OutlookSupport.Props;
using System.IO;


namespace Obvirio.Telvivex.SmrtSync
{
	class FolderControllerSupport
	{
		readonly Util.ILogger log = LogManager.Create(typeof(FolderControllerSupport));
		readonly FolderController folderController;
		readonly OutlookId folderId;
		readonly MetaOutlook.OlItemType defaultItemType;
		readonly OutlookDataSupport ods;

		/// <summary>
		/// These properties read AddinModule.Active on every access, so each call sees whatever
		/// session and context the active add-in holds at that moment.
		/// </summary>
		Util.ILogger Log { get { return log; } }
		MetaOutlook.NameSpace Session { get { return AddinModule.Active.Session; } }
		Redemption.RDOSession RDOSession { get { return AddinModule.Active.RDOSession;} }
		ISyncContext OutlookContext { get { return AddinModule.Active.OutlookContext; } }

		/// <summary>
		/// A new DateTimeUtil is built on each access; it is only used to treat Outlook times as
		/// local before converting them to UTC.
		/// </summary>
		IDateTimeUtil DateTimeUtil { get { return new DateTimeUtil(); } }

		/// <summary>
		/// ClearReminderOnCreate compares against this. A newly created item whose start is more
		/// than this span in the past gets its reminder switched off.
		/// </summary>
		TimeSpan _reminderThreshold = TimeSpan.FromDays(5);
		public TimeSpan ReminderThreshold { get { return _reminderThreshold; } set { _reminderThreshold = value; } }

		/// <summary>
		/// Each slice of YieldingForEach keeps taking items until this much time has passed, then
		/// sleeps for YieldTime. Roughly 20 ms of work alternates with 80 ms of rest.
		/// </summary>
		static readonly TimeSpan MaxWorkTime = TimeSpan.FromMilliseconds(20);
		static readonly TimeSpan YieldTime = TimeSpan.FromMilliseconds(80);

		/// <summary>
		/// Only the entry and store ids are kept, not the COM folder, so later calls reopen the
		/// folder from these ids.
		/// </summary>
		public FolderControllerSupport(MetaOutlook.Folder folder, FolderController fc)
		{
			folderController = fc;
			folderId = new OutlookId(folder.EntryID, folder.StoreID);
			defaultItemType = folder.DefaultItemType;
			ods = new OutlookDataSupport();
		}

		/// <summary>
		/// Copies the input into a queue and hands it to OutlookContext.Send in time-boxed slices,
		/// keeping results in input order. The clock is checked before each item, so a slice always
		/// runs at least one item and a slow item can overrun the limit. Example: with 8 ms per
		/// item, a slice stops after the third item at 24 ms. An empty input returns an empty list
		/// without calling Send.
		/// </summary>
		IList<TOut> YieldingForEach<TIn, TOut>(IEnumerable<TIn> data, Func<TIn, TOut> fun)
		{
			var remaining = new Queue<TIn>(data);
			var results = new List<TOut>();

			while (remaining.Count > 0)
			{
				OutlookContext.Send(() =>
				{
					try
					{
						var sw = new Stopwatch();
						sw.Start();
						while (remaining.Count > 0 && sw.ElapsedMilliseconds < MaxWorkTime.TotalMilliseconds)
						{
							var r = remaining.Dequeue();
							results.Add(fun(r));
						}
					}
					catch (Exception e)
					{
						// An exception from fun is logged and rethrown, so the items still queued
						// are never processed. The fetch and update callers wrap each item in
						// their own try/catch to avoid this.
						Log.Critical(e);
						throw;
					}
				});

				// The sleep happens only while items remain, so the final slice returns without
				// waiting.
				if (remaining.Count > 0)
				{
					Thread.Sleep(YieldTime);
				}
			}

			return results;
		}

		ComUtil.Wrapper<Redemption.RDOMail> GetRDOItem(OutlookId id)
		{
			return OutlookFX.GetRdoItem(RDOSession, id);
		}

		#region Create

		/// <summary>
		/// Adds an item of the folder's default type through a freshly opened folder. The folder
		/// and Items wrappers are disposed on return, and the caller owns the returned wrapper. The
		/// item is not saved here.
		/// </summary>
		public ComUtil.Wrapper<Redemption.RDOMail> CreateNewFolderItem()
		{
			using (var rdoFolder = ComUtil.Transient(RDOSession.GetFolderFromID(folderId.EntryId, folderId.StoreId)))
			using (var rdoItems = ComUtil.Transient(rdoFolder.RCW.Items))
				return ComUtil.Transient(rdoItems.RCW.Add(defaultItemType));
		}

		#endregion
		
		#region Fetch attribute

		public IList<DataFetchResult> FetchData(IEnumerable<DataFetchRequest> requests)
		{
			return YieldingForEach(requests, request => FetchItemData(request));
		}

		/// <summary>
		/// Any failure for one item becomes an Exception result carrying the request, so the rest
		/// of the batch goes on.
		/// </summary>
		DataFetchResult FetchItemData(DataFetchRequest request)
		{
			try
			{
				return _FetchItemData(request);
			}
			catch (Exception e)
			{
				Log.Critical("Failed to extract item data: eid={0}", e, request.ItemId);
				return new DataFetchResult { Status = ResultStatus.Exception, Request = request };
			}
		}

		DataFetchResult _FetchItemData(DataFetchRequest request)
		{
			var id = request.ItemId;
			// Items that are open or modified in Outlook are reported as ItemInUse before the item
			// is even loaded.
			if (OutlookFX.IsModified(id) || OutlookFX.IsOpen(id))
			{
				return new DataFetchResult { Status = ResultStatus.ItemInUse, Request = request };
			}

			using (var rdoItem = GetRDOItem(id))
			{
				var rdo = rdoItem.RCW;
				var recurrences = Enumerable.Empty<DataFetchResult.Recurrence>();
				var rdoAppt = rdo as Redemption.RDOAppointmentItem;
				if (rdoAppt != null && rdoAppt.IsRecurring)
				{
					recurrences = FetchRecurrenceData(rdoAppt,request.ExistingAttachmentItems);
				}
				// The search key is returned as AssocKey. CreateOrUpdateItem writes
				// request.AssocKey into this same property on create, so the value round-trips.
				var assocKey = rdo.get_Fields(PrSearchKey.Dasl).BinaryValueAsByteArray();
				var extractedData = ods.ExtractData(rdo);
				// Outlook's modification time is taken as local time and converted to UTC when the
				// result is built.
				var lastModifiedTime = DateTimeUtil.UnspecifiedAsLocal(rdo.LastModificationTime);
				string uploadAttachmentDetails = ods.ExtractAttachmentData(rdo,request.ExistingAttachmentItems);
				return new DataFetchResult
				{
					Status = ResultStatus.Success,
					Request = request,
					AssocKey = assocKey,
					ExtractedData = extractedData,
					Recurrences = recurrences,
					LastModifiedTime = lastModifiedTime.ToUniversalTime(),
					UploadAttachmentDetails = uploadAttachmentDetails
				};
			}
		}

		/// <summary>
		/// Builds one result per exception entry of a recurring master. A deleted occurrence has no
		/// item of its own, so its data comes from the master with a null item, a null AssocKey, no
		/// attachment details and the master's modification time.
		/// </summary>
		IList<DataFetchResult.Recurrence> FetchRecurrenceData(Redemption.RDOAppointmentItem masterItem, string existingAttachments)
		{
			var recurrences = new List<DataFetchResult.Recurrence>();

			OutlookFX.ForeachExceptionItem(masterItem, (RDOAppointmentItem exceptionItem, RDOException exceptionEntry, Action stop) =>
			{
				var exceptionDate = default(DateTime);
				try
				{
					exceptionDate = ods.GetRealExceptionDate(exceptionItem, masterItem, exceptionEntry);
					if (!exceptionEntry.Deleted)
					{
						var lastModifiedTime = DateTimeUtil.UnspecifiedAsLocal(exceptionItem.LastModificationTime);
						var assocKey = exceptionItem.get_Fields(PrSearchKey.Dasl).BinaryValueAsByteArray();
						var extractedData = ods.ExtractRecurrenceExceptionData(exceptionItem, masterItem, exceptionEntry);
						string uploadAttachmentInfo = ods.ExtractAttachmentData((object)exceptionItem as RDOMail, existingAttachments);

						recurrences.Add(new DataFetchResult.Recurrence
						{
							Status = ResultStatus.Success,
							RecurrenceExceptionDate = exceptionDate.ToUniversalTime(),
							AssocKey = assocKey,
							ExtractedData = extractedData,
							LastModifiedTime = lastModifiedTime.ToUniversalTime(),
							UploadAttachmentDetails = uploadAttachmentInfo
						});
					}
					else
					{
						var lastModifiedTime = DateTimeUtil.UnspecifiedAsLocal(masterItem.LastModificationTime);
						var extractedData = ods.ExtractRecurrenceExceptionData(null, masterItem, exceptionEntry);
						recurrences.Add(new DataFetchResult.Recurrence
						{
							Status = ResultStatus.Success,
							RecurrenceExceptionDate = exceptionDate.ToUniversalTime(),
							AssocKey = null,
							ExtractedData = extractedData,
							LastModifiedTime = lastModifiedTime.ToUniversalTime(),
							UploadAttachmentDetails = null
						});
					}
				}
				catch (Exception e)
				{
					// A failure adds an Exception result for that occurrence only. If
					// GetRealExceptionDate itself threw, the date is still default(DateTime).
					Log.Warning("Failed to extract recurrence information", e);
					recurrences.Add(new DataFetchResult.Recurrence
					{
						Status = ResultStatus.Exception,
						RecurrenceExceptionDate = exceptionDate.ToUniversalTime()
					});
				}
			});

			return recurrences;
		}

		#endregion

		#region Update materialized item

		/// <summary>
		/// Drops existing categories that start with "[PS] - " and adds the mapped ones. Example:
		/// existing {A, [PS] - X} with mapped {[PS] - Y, A} gives {A, [PS] - Y}.
		/// </summary>
		private string UpdateCategories(string categories, IEnumerable<string> mappedCategories)
		{
			var rekappedCategories = (
				from c in OutlookFX.SplitCategories(categories)
				where !c.StartsWith("[PS] - ")
				select c
				).Union(mappedCategories).Distinct();

			return OutlookFX.CombineCategories(rekappedCategories);
		}

		public IList<UpdateResult> UpdateMaterializedItems(IEnumerable<UpdateRequest> requests,
			OutlookFX.RecordKeyCache keyCache)
		{
			// The folder is opened once through the Outlook object model and shared by every
			// record-key lookup in the batch. It is disposed after the batch ends.
			using (var folder = OutlookFX.GetFolder(Session, folderId))
				return YieldingForEach(requests, r => UpdateMaterializedItem(folder.RCW, r,keyCache));
		}

		UpdateResult UpdateMaterializedItem(MetaOutlook.Folder folder, UpdateRequest request, OutlookFX.RecordKeyCache keyCache)
		{
			try
			{
				return _UpdateMaterializedItem(folder, request,keyCache);
			}
			catch (Exception e)
			{
				Log.Critical("Failed to {0} materialized item: recId={1}", e, Enum.GetName(typeof(UpdateAction), request.Action), request.RecordKey.AsHexString());
				return new UpdateResult
				{
					Status = ResultStatus.Exception,
					Request = request
				};
			}
		}

		/// <summary>
		/// Checks keys per action: Create must have no record key but an assoc key, Update needs
		/// both, and Delete needs only a record key. Update and Delete find the item through
		/// keyCache; if it is not found, the result is RecordKeyLookupFailed rather than an
		/// exception.
		/// </summary>
		UpdateResult _UpdateMaterializedItem(MetaOutlook.Folder folder, UpdateRequest request, OutlookFX.RecordKeyCache keyCache)
		{
			switch (request.Action)
			{
				case UpdateAction.Create:
					if (request.RecordKey != null)
						throw new ArgumentException("Has record key");
					if (request.AssocKey == null)
						throw new ArgumentException("Missing assoc key");

					using (var createdItem = CreateNewFolderItem())
						return _UpdateMaterializedItem(request, createdItem.RCW);

				case UpdateAction.Update:
				case UpdateAction.Delete:
					if (request.RecordKey == null)
						throw new Exception("Missing record key");
					if (request.Action == UpdateAction.Update && request.AssocKey == null)
						throw new ArgumentException("Missing assoc key");

					var foundOutlookId = OutlookFX.GetIdFromRecordKey(folder, request.RecordKey, keyCache);
						
					if (foundOutlookId.HasValue)
					{
						var createdOutlookId = foundOutlookId.Value;
						using (var wrappedItem = GetRDOItem(createdOutlookId))
						{
							var rdoItem = wrappedItem.RCW;
							if (rdoItem == null)
								throw new Exception("Failed to find item: id=" + createdOutlookId);

							// Update refuses items that are open or modified, while Delete refuses
							// only open items.
							bool itemInUse = request.Action == UpdateAction.Update
															? OutlookFX.IsOpen(createdOutlookId) || OutlookFX.IsModified(createdOutlookId)
															: OutlookFX.IsOpen(createdOutlookId);

							if (!itemInUse)
							{
								return _UpdateMaterializedItem(request, rdoItem);
							}
							else
							{
								return new UpdateResult
								{
									Status = ResultStatus.ItemInUse,
									Request = request
								};
							}
						}
					}
					else
					{
						return new UpdateResult
						{
							Status = ResultStatus.RecordKeyLookupFailed,
							Request = request
						};
					}
				// UpdateAction.None and any other value end here and become an Exception result in
				// UpdateMaterializedItem.
				default:
					throw new Exception("unexpected action");
			}
		}

		UpdateResult _UpdateMaterializedItem(UpdateRequest request, RDOMail item)
		{
			switch (request.Action)
			{
				case UpdateAction.Create:
				case UpdateAction.Update:
					return CreateOrUpdateItem(request, item);

				case UpdateAction.Delete:
					item.Delete();
					return new UpdateResult
					{
						Status = ResultStatus.Success,
						Request = request
					};

				default:
					throw new Exception("unexpected action");
			}
		}

		/// <summary>
		/// Start comes from appointments and tasks only. Other types keep DateTime.MaxValue, so the
		/// difference is negative and never passes the threshold. Example: with a 5-day threshold,
		/// a start 7 days ago gives true and a start tomorrow gives false.
		/// </summary>
		bool ClearReminderOnCreate(RDOMail item)
		{
			var itemStart = DateTime.MaxValue;
			var now = DateTime.Now;
			RDOAppointmentItem rdoAppointmentItem;
			if ((rdoAppointmentItem = item as RDOAppointmentItem) != null)
			{
				itemStart = rdoAppointmentItem.Start;
			}
			else
			{
				RDOTaskItem rdoTaskItem;
				if ((rdoTaskItem = item as RDOTaskItem) != null)
				{
					itemStart = rdoTaskItem.StartDate;
				}
			}

			return (now - itemStart) > ReminderThreshold;
		}

		/// <summary>
		/// For a kept occurrence, applies data and attachments, may clear the reminder, saves, then
		/// re-extracts fields so the result shows what Outlook stored. For a deleted occurrence, it
		/// deletes the exception item.
		/// </summary>
		UpdateResult.Recurrence ApplyRecurrenceRequest(UpdateRequest.Recurrence request, Redemption.RDOAppointmentItem exceptionItem, bool isNew)
		{
			if (!request.IsDeletedRecurrence)
			{
				ods.ApplyData((RDOMail)exceptionItem, request.OlData);
				ods.ApplyAttachmentData((RDOMail)exceptionItem, request.AttPathNames);

				if (isNew && ClearReminderOnCreate((RDOMail)exceptionItem))
				{
					exceptionItem.ReminderSet = false;
				}

				exceptionItem.Save();
				var lastModifiedTime = DateTimeUtil.UnspecifiedAsLocal(exceptionItem.LastModificationTime);
				var extractedData = ods.ExtractData((RDOMail)exceptionItem);
				return new UpdateResult.Recurrence
				{
					Status = ResultStatus.Success,
					Request = request,
					ModifiedAt = lastModifiedTime.ToUniversalTime(),
					ReExtractedData = extractedData
				};

			}
			else
			{
				
				exceptionItem.Delete();
				return new UpdateResult.Recurrence
				{
					Status = ResultStatus.Success,
					IsDeletedRecurrence = true,
					Request = request
				};
			}
		}

		IEnumerable<UpdateResult.Recurrence> UpdateRecurrenceItems(
			IEnumerable<UpdateRequest.Recurrence> requests,
			Redemption.RDOAppointmentItem masterItem)
		{
			// Request dates are matched by local calendar day. Each request's day is combined with
			// the master's UTC start time of day and converted to local time. Example: master at
			// 23:30 UTC in a UTC+2 zone maps a request for day D to D 23:30 UTC, which is local
			// D+1 01:30, so the key is D+1.
			var utcBaseDate = DateTimeUtil.UnspecifiedAsLocal(masterItem.Start).ToUniversalTime();

			Func<DateTime, DateTime> toLocalizedDate = exDate =>
			{
				var fullExDate = new DateTime(exDate.Year, exDate.Month, exDate.Day,
					utcBaseDate.Hour, utcBaseDate.Minute, utcBaseDate.Second, DateTimeKind.Utc);

				return fullExDate.ToLocalTime().Date;
			};

			// Two requests that map to the same local day make ToDictionary throw, and that
			// exception leaves this method.
			var requestsByDate = requests.ToDictionary(r => toLocalizedDate(r.ExceptionDate), r => r);

			var results = new List<UpdateResult.Recurrence>();
			// First pass goes over exceptions that already exist. Each matched request is removed,
			// so the dictionary ends up holding only dates that still need a new exception. An
			// existing entry without an item is a deleted occurrence and can only take a delete
			// request.
			OutlookFX.ForeachExceptionItem(masterItem, (RDOAppointmentItem exceptionItem, RDOException exceptionEntry, Action stop) =>
			{
				UpdateRequest.Recurrence request = null;
				try
				{
					var realExceptionDate = ods.GetRealExceptionDate(exceptionItem, masterItem, exceptionEntry);
					var newExceptionDate = realExceptionDate.Date;
					if (requestsByDate.TryGetValue(newExceptionDate, out request))
					{
						requestsByDate.Remove(newExceptionDate);

						if (exceptionItem != null)
						{
							results.Add(ApplyRecurrenceRequest(request, exceptionItem, false));
						}
						else
						{
							if (request.IsDeletedRecurrence)
							{
								results.Add(new UpdateResult.Recurrence
								{
									Status = ResultStatus.Success,
									IsDeletedRecurrence = true,
									Request = request
								});
							}
							else
							{
								throw new Exception("Can't apply updates to deleted recurrence item");
							}
						}
					}
					else
					{
						Log.Verbose("Not updating recurrence item: date={0}", realExceptionDate);
					}
				}
				catch (Exception e)
				{
					// request is still null here if the failure came before the dictionary lookup.
					Log.Warning("Failed to update recurrence item", e);

					results.Add(new UpdateResult.Recurrence
					{
						Status = ResultStatus.Exception,
						Request = request
					});
				}
			});
			
			// The keys are copied to a list because the callback removes entries from
			// requestsByDate while WithRecurrenceItems walks these dates.
			var exceptionDates = requestsByDate.Keys.ToList();
			OutlookFX.WithRecurrenceItems(masterItem, exceptionDates, (exceptionItem, lExceptionDay) =>
			{
				UpdateRequest.Recurrence request = null;
				try
				{
					request = requestsByDate[lExceptionDay];
					requestsByDate.Remove(lExceptionDay);
					// Occurrences reached in this second pass did not exist before, so they are
					// treated as new for the reminder rule.
					results.Add(ApplyRecurrenceRequest(request, exceptionItem, true));
				}
				catch (Exception e)
				{
					Log.Warning("Failed to create recurrence item: date={0}", e, lExceptionDay);
					results.Add(new UpdateResult.Recurrence
					{
						Status = ResultStatus.Exception,
						Request = request
					});
				}
			});

			return results;
		}

		/// <summary>
		/// The order matters. Folder source categories are removed, data and attachments are
		/// written, and a Create is saved first so its record key can go into the evidence. Then
		/// evidence and categories are written and the item is saved again. Recurrence exceptions
		/// are written last against the saved master, and the item is read back for the result.
		/// </summary>
		UpdateResult CreateOrUpdateItem(UpdateRequest request, Redemption.RDOMail item)
		{
			/* Update categories */
			var isNewItem = request.Action == UpdateAction.Create;
			var itemCategories = OutlookFX.SplitCategories(item.Categories);
			item.Categories = OutlookFX.CombineCategories(
				itemCategories.Except(folderController.FolderSourceCategoryList));

			/* Write data */
			ods.ApplyData(item, request.OlData);
			ods.ApplyAttachmentData(item, request.AttPathNames);

			if (isNewItem && ClearReminderOnCreate(item))
			{
				item.ReminderSet = false;
			}

			/* Write evidence */
			var evidence = request.Evidence;
			if (request.Action == UpdateAction.Create)
			{
				// The item is saved here because its record key is needed for the evidence.
				// Publishing can fail when an attachment cannot be saved, such as when a referenced stub
				// file is no longer available; rethrowing would make the next upload fail on the same error,
				// so the unsaved item is deleted and reported as an Exception result.
				try
				{
					item.set_Fields(PrSearchKey.Dasl, request.AssocKey);
					item.Save();
					var recordKey = item.get_Fields(PrRecordKey.Dasl).BinaryValueAsByteArray();
					evidence.LocalItem.RecordKey = recordKey;
				}
				catch
				{
					item.Delete();
					return new UpdateResult { Status = ResultStatus.Exception, Request = request };
				}
			}

			// The evidence is encoded only after a Create has filled in LocalItem.RecordKey above.
			var itemEvidenceData = evidence.Encode();
			item.set_Fields(TelvivexEvidence.Dasl, itemEvidenceData);

			var categories = new List<string>(request.Categories);

			var task = item as RDOTaskItem;
			if (task != null)
			{
				var assignedTo = "";
				// If the task has no assigned-to field, TryGetValue sets assignedTo to null.
				request.OlData.TryGetValue(SpFieldNames.Task.AssignedTo, out assignedTo);

				// My-task categories are added only when the trimmed assignee equals the current
				// Redemption user's name.
				if (item.Session.CurrentUser.Name == OutlookDataSupport.TrimmedAssignedTo(assignedTo))
				{
					categories.AddRange(request.MyTaskCategories);
				}
			}

			item.Categories = UpdateCategories(item.Categories, categories);
			item.Save();

			/* Write recurrence exceptions */
			IEnumerable<UpdateResult.Recurrence> recurrencesResults;
			RDOAppointmentItem apptItem;
			// Recurrence exceptions are written only for appointments whose request lists at least
			// one recurrence.
			if ((apptItem = item as RDOAppointmentItem) != null && request.Recurrences.Any())
			{
				recurrencesResults = UpdateRecurrenceItems(request.Recurrences, apptItem);
			}
			else
			{
				recurrencesResults = Enumerable.Empty<UpdateResult.Recurrence>();
			}

			/* Wrap it up */
			var modifiedAt = item.LastModificationTime.ToUniversalTime();
			var reExtractedData = ods.ExtractData(item);
			// GetProps returns values in the order asked, so index 0 is the record key and index 1
			// is the search key.
			object[] fields = item.GetProps(new string[] { PrRecordKey.Dasl, PrSearchKey.Dasl });
			var assocKey = fields.GetValue(1).BinaryValueAsByteArray();
			var recKey = fields.GetValue(0).BinaryValueAsByteArray();
			Log.Verbose("Materialized item {0}: title={1} record={2} time={3}"
				, Enum.GetName(typeof(UpdateAction), request.Action)
				, item.Subject
				, recKey.AsHexString(), modifiedAt.ToString("o"));

			return new UpdateResult
			{
				Status = ResultStatus.Success,
				Request = request,
				Recurrences = recurrencesResults,
				RecordKey = recKey,
				AssocKey = assocKey,
				ModifiedAt = modifiedAt,
				ReExtractedData = reExtractedData
			};
		}
		
		#endregion

		#region Result types

		public enum ResultStatus
		{
			Success,
			Exception,
			ItemInUse,
			RecordKeyLookupFailed
		}

		/// <summary>
		/// None is not accepted by either update path and always ends in an Exception result.
		/// </summary>
		public enum UpdateAction
		{
			None,
			Create,
			Update,
			Delete
		}

		/// <summary>
		/// Encapsulates details required to update or create a materialized item.
		/// Note: readonly within a session.
		/// </summary>
		public class UpdateRequest : IUpdateRequestGeneric
		{
			public ViewItem ViewItem { get; set; }
			public UpdateAction Action;
			public byte[] RecordKey;
			public byte[] AssocKey;
			public IDictionary<string, string> OlData { get; set; }
			public IEnumerable<string> Categories { get; set; }

			public IEnumerable<string> MyTaskCategories { get; set; }

			public string AttPathNames { get; set; }

			public IEnumerable<Recurrence> Recurrences;

			public ItemEvidence Evidence;

			public class Recurrence : IUpdateRequestGeneric
			{
				public ViewItem ViewItem { get; set; }

				/// <summary>
				/// Only the year, month and day of this value are used when matching occurrences.
				/// </summary>
				public DateTime ExceptionDate;

				public IDictionary<string, string> OlData { get; set; }
				public IEnumerable<string> Categories { get; set; }

				public IEnumerable<string> MyTaskCategories { get; set; }

				/// <summary>
				/// When set, the occurrence is removed; OlData and attachments are ignored.
				/// </summary>
				public bool IsDeletedRecurrence;

				public string AttPathNames { get; set; }
			}
		}
		
		/// <summary>
		/// Status tells the caller whether RecordKey, AssocKey, ModifiedAt and ReExtractedData were
		/// filled in; on failures only Request is set.
		/// </summary>
		public class UpdateResult
		{
			public ResultStatus Status { get; set; }
			public UpdateRequest Request { get; set; }
			public IEnumerable<Recurrence> Recurrences { get; set; }
			public byte[] RecordKey { get; set; }
			public byte[] AssocKey { get; set; }
			public DateTime ModifiedAt { get; set; }
			public IDictionary<string, string> ReExtractedData { get; set; }

			public class Recurrence
			{
				public ResultStatus Status { get; set; }
				public UpdateRequest.Recurrence Request { get; set; }
				public DateTime ModifiedAt { get; set; }
				public bool IsDeletedRecurrence { get; set; }
				public IDictionary<string, string> ReExtractedData { get; set; }
			}
		}

		/// <summary>
		/// Encapsulates details required to extract model detals from a materialized item.
		/// Note: readonly within a session.
		/// </summary>
		public class DataFetchRequest
		{
			public OutlookId ItemId;
			public ViewItem ViewItem;
			[Obsolete("This should be pushed out")]
			public string ExistingAttachmentItems;
			public IEnumerable<Recurrence> Recurrences = Enumerable.Empty<Recurrence>();

			public class Recurrence
			{
				public DateTime ExceptionDate;
				public DateTime? OutlookLastModAt;
			}
		}

		public class DataFetchResult : IDataFetchGenericResult
		{
			public DataFetchRequest Request;
			public ResultStatus Status { get; set; }
			public byte[] AssocKey { get; set; }
			DateTime _lastModifiedAt;
			public DateTime LastModifiedTime
			{
				get
				{
					return _lastModifiedAt;
				}
				set
				{
					_lastModifiedAt = value;
				}
			}

			public IDictionary<string, string> ExtractedData { get; set; }
			public string UploadAttachmentDetails { get; set; }
			/// <summary>
			/// Defaults to empty, so non-recurring items never carry a null list.
			/// </summary>
			public IEnumerable<Recurrence> Recurrences = Enumerable.Empty<Recurrence>();

			public class Recurrence : IDataFetchGenericResult
			{
				public DateTime RecurrenceExceptionDate;

				public ResultStatus Status { get; set; }
				public byte[] AssocKey { get; set; }
				public DateTime LastModifiedTime { get; set; }
				public IDictionary<string, string> ExtractedData { get; set; }
				public string UploadAttachmentDetails { get; set; }
			}
		}

		/// <summary>
		/// Shared by a master request and its occurrences, so code that writes data can treat both
		/// alike.
		/// </summary>
		public interface IUpdateRequestGeneric
		{
			ViewItem ViewItem { get; }
			IDictionary<string, string> OlData { get; }
			IEnumerable<String> Categories { get; }
			IEnumerable<String> MyTaskCategories { get; }
			string AttPathNames { get; set; }
		}

		/// <summary>
		/// Shared by item results and occurrence results, so the fields they have in common can be
		/// read the same way.
		/// </summary>
		public interface IDataFetchGenericResult 
		{
			ResultStatus Status { get; }
			byte[] AssocKey { get; }
			DateTime LastModifiedTime { get; }
			IDictionary<string, string> ExtractedData { get; }
			string UploadAttachmentDetails { get; }
		}

		#endregion
	}
}
