/*
 * Converts Outlook tasks, appointments and contacts, reached through Redemption RDO objects, to
 * and from string dictionaries keyed by the SpFieldNames and DataFieldNames constants, and builds
 * and applies attachment change lists. ExtractData resolves an item to its master or
 * recurrence-exception form and then picks a per-type extractor by runtime type. ApplyData picks a
 * per-type applier the same way, and most fields are written only when their key is present. Dates
 * leave as round-trip "o" strings in UTC, with OutlookNoneDate mapped to null and back. Attachment
 * changes travel as a ";#"-separated string of name/action pairs, written by ExtractAttachmentData
 * and read by ApplyAttachmentData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;
using ComUtil = Obvirio.Telvivex.Util.ComUtil;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Redemption;
using SubSystems.HR;
using Props = Obvirio.Telvivex.OutlookSupport.Props;

namespace Obvirio.Telvivex.SmrtSync
{
	/// <summary>
	/// Keeps no per-item state; the RDO session and Outlook application are read from
	/// AddinModule.Active on every access, so calls depend on that instance being set.
	/// </summary>
	internal class OutlookDataSupport
	{
		/// <summary>
		/// Sentinel for an unset Outlook date: ExtractLocalTimeDate turns it into null, and
		/// NormalizeDateToLocal returns it for empty text, so a missing date round-trips.
		/// </summary>
		public static DateTime OutlookNoneDate = new DateTime(1420062624000000000L);

		private readonly ILogger log = LogManager.Create(typeof (OutlookDataSupport));

		private ILogger Log
		{
			get { return log; }
		}

		private RDOSession RDOSession
		{
			get { return AddinModule.Active.RDOSession; }
		}

		/// <summary>
		/// Assigned in the constructor; used to convert exception dates to UTC and to read
		/// Unspecified times as local.
		/// </summary>
		private IDateTimeUtil DateTimeUtil { get; set; }

		private readonly ParseUtils parseUtils = new ParseUtils();
		
		private ParseUtils ParseUtils
		{
			get { return parseUtils; }
		}

		private readonly AttachmentSupport AttachmentSupport = new AttachmentSupport();

		private Outlook.Application OutlookApp
		{
			get { return AddinModule.Active.OutlookApp; }
		}

		public OutlookDataSupport()
		{
			DateTimeUtil = new DateTimeUtil();
		}

		/// <summary>
		/// Null or empty RTF yields "" without creating the converter; otherwise HrsConvertBuffer
		/// runs with mode 2, the counterpart of mode 1 in ConvertSpMarkupToRtf.
		/// </summary>
		private string ConvertRtfToSpMarkup(string rtf)
		{
			if (string.IsNullOrEmpty(rtf))
			{
				return "";
			}

			var converter = new Hrn();
			return converter.HrsConvertBuffer(rtf, 2);
		}

		/// <summary>
		/// Unlike the other direction, null throws; the appliers in this class pass value ?? "" so
		/// an empty string reaches the converter instead.
		/// </summary>
		private string ConvertSpMarkupToRtf(string html)
		{
			if (html == null)
			{
				throw new ArgumentNullException("html");
			}
			var converter = new Hrn();
			return converter.HrsConvertBuffer(html, 1);
		}

		/// <summary>
		/// The sentinel yields null, so the key is present with no value; other dates go through
		/// ToUniversalTime, which treats an Unspecified kind as local, e.g. local 09:00 in a UTC+2
		/// zone is written as 07:00 with a trailing Z.
		/// </summary>
		private string ExtractLocalTimeDate(DateTime date)
		{
			if (date == OutlookNoneDate)
			{
				return null;
			}
			return date.ToUniversalTime().ToString("o");
		}

		/// <summary>
		/// Inverse of ExtractLocalTimeDate: empty text maps back to OutlookNoneDate, anything else
		/// is parsed as UTC and shifted to local time for the RDO date properties.
		/// </summary>
		private DateTime NormalizeDateToLocal(string str)
		{
			if (string.IsNullOrEmpty(str))
				return OutlookNoneDate;
			return ParseUtils.ReadAsUtc(str).ToLocalTime();
		}

		/// <summary>
		/// Outlook holds whole percents, so 45 is passed as the decimal 0.45; a null result from
		/// DecimalToFixed becomes "".
		/// </summary>
		private string ExtractPercent(int percent)
		{
			return parseUtils.DecimalToFixed(new decimal(percent) / new decimal(100), -1, false) ?? "";
		}

		/// <summary>
		/// With exactly one ";#" the text after it is returned, e.g. "7;#Name" gives "Name"; with
		/// more separators the first segment is returned, and null, empty or separator-free text
		/// passes through unchanged.
		/// </summary>
		[Obsolete("Not good, not here.")]
		public static string TrimmedAssignedTo(string value)
		{
			if (string.IsNullOrEmpty(value) || !value.Contains(";#")) return value;

			var split = value.Split(new[] {";#"}, StringSplitOptions.None);
			return split.Length != 2 ? split[0] : split[1];
		}

		/// <summary>
		/// Reverse of ExtractPercent: the parsed fraction is scaled by 100, clamped to 0..100 and
		/// truncated, so "0.455" gives 45 and "1.5" gives 100; unparsable text gives null.
		/// </summary>
		private int? NormalizePercent(string str)
		{
			var result = ParseUtils.AsFloat(str);
			if (result != null)
			{
				return (int) Math.Max(0, Math.Min(100, result.Value*100));
			}
			return null;
		}

		/// <summary>
		/// The OutlookId carries the exception date from GetRecurrenceExceptionDate, converted to
		/// UTC, so GetRdoItemW can open one occurrence rather than the series; the cast to
		/// AppointmentItem yields null for other item kinds. The wrapper is disposed when the using
		/// block ends.
		/// </summary>
		public Dictionary<string, string> ExtractData(IOutlookItem item)
		{
			var exceptionDate = OutlookFX.GetRecurrenceExceptionDate(item.MAPIItem as AppointmentItem);
			var id = new OutlookId(item.EntryID, item.StoreID, DateTimeUtil.ToUtc(exceptionDate));
			using (var itemW = OutlookFX.GetRdoItemW(RDOSession, id))
			{
				if (!itemW.IsException)
				{
					return ExtractData(itemW.MasterItem);
				}
				return ExtractRecurrenceExceptionData((RDOAppointmentItem) itemW.ExceptionItem, (RDOAppointmentItem) itemW.MasterItem, itemW.Exception);
			}
		}

		/// <summary>
		/// Types are tested in the order task, appointment, contact; any other RDOMail throws
		/// InvalidOperationException.
		/// </summary>
		public Dictionary<string, string> ExtractData(RDOMail item)
		{
			var task = item as RDOTaskItem;
			if (task != null)
			{
				return ExtractTaskData(task);
			}
			var appt = item as RDOAppointmentItem;
			if (appt != null)
			{
				return ExtractApptData(appt);
			}
			var contact = item as RDOContactItem;
			if (contact != null)
			{
				return ExtractContactData(contact);
			}
			throw new InvalidOperationException("Unsupported item type");
		}

		private Dictionary<string, string> ExtractTaskData(RDOTaskItem item)
		{
			// Importance and Status are sent as Outlook enum member names so ApplyTaskData can
			// read them back with Enum.Parse; unset start and due dates become null.
			var data = new Dictionary<string, string>
			{
				{DataFieldNames.Common.Categories, item.Categories},
				{SpFieldNames.Task.Subject, item.Subject},
				{SpFieldNames.Task.Description, ConvertRtfToSpMarkup(item.RTFBody)},
				{SpFieldNames.Task.Priority, Enum.GetName(typeof (Outlook.OlImportance), item.Importance)},
				{SpFieldNames.Task.Status, Enum.GetName(typeof (Outlook.OlTaskStatus), item.Status)},
				{SpFieldNames.Task.StartDate, ExtractLocalTimeDate(item.StartDate)},
				{SpFieldNames.Task.DueDate, ExtractLocalTimeDate(item.DueDate)},
				{SpFieldNames.Task.PercentComplete, ExtractPercent(item.PercentComplete)},
				{SpFieldNames.Task.Mileage, item.Mileage},
				{SpFieldNames.Task.BillingInformation, item.BillingInformation},
			};
			return data;
		}

		private Dictionary<string, string> ExtractApptData(RDOAppointmentItem item)
		{
			// StartUTC and EndUTC already hold UTC, so the kind is only relabelled, not shifted,
			// before formatting.
			Func<DateTime, string> dateToISODate = (date) => DateTime.SpecifyKind(date, DateTimeKind.Utc).ToString("o");

			// Categories goes out under two keys; on apply, Category is merged into the list
			// rather than replacing it. Duration in minutes is sent as seconds, e.g. 45 becomes
			// "2700".
			var data = new Dictionary<string, string> {
				{DataFieldNames.Common.Categories, item.Categories},
				{SpFieldNames.Calendar.Title, item.Subject},
				{SpFieldNames.Calendar.Location, (!string.IsNullOrEmpty(item.Location) ? item.Location : null)},
				{SpFieldNames.Calendar.Description, ConvertRtfToSpMarkup(item.RTFBody)},
				{SpFieldNames.Calendar.EventDate,  dateToISODate(item.StartUTC)},
				{SpFieldNames.Calendar.EndDate, dateToISODate(item.EndUTC) },
				{SpFieldNames.Calendar.IsAllDayEvent, ParseUtils.BoolTo10String(item.AllDayEvent)},
				{SpFieldNames.Calendar.Category, item.Categories},
				{SpFieldNames.Calendar.Duration, (item.Duration * 60).ToString() },
			};
			// For a recurring master, EndDate is overwritten with the end date RecurrenceParser
			// returns alongside the pattern XML, and the Master event type marks the record for
			// ApplyApptData.
			if (item.IsRecurring)
			{
				var parser = new RecurrenceParser();
				DateTime endDate;
				var pattern = parser.GetRecurrencePatternXmlAndEndDate(item, out endDate);
				data[SpFieldNames.Calendar.IsRecurrence] = ParseUtils.BoolTo10String(true);
				data[SpFieldNames.Calendar.EventType] = SpFieldNames.Calendar.EventTypes.Master;
				data[SpFieldNames.Calendar.EndDate] = dateToISODate(endDate);
				data[SpFieldNames.Calendar.RecurrenceData] = pattern;
			}
			return data;
		}

		private Dictionary<string, string> ExtractContactData(RDOContactItem item)
		{
			// Only the first email slot and the business address fields are exported; Notes
			// carries the body converted like the other item types.
			var data = new Dictionary<string, string> {
				{DataFieldNames.Common.Categories, item.Categories},
				{SpFieldNames.Contact.LastName, item.LastName},
				{SpFieldNames.Contact.FirstName, item.FirstName},
				{SpFieldNames.Contact.FullName, item.FullName},
				{SpFieldNames.Contact.EmailAddress, item.Email1Address},
				{SpFieldNames.Contact.Company, item.CompanyName},
				{SpFieldNames.Contact.JobTitle, item.JobTitle},
				{SpFieldNames.Contact.HomePhone, item.HomeTelephoneNumber},
				{SpFieldNames.Contact.MobilePhone, item.MobileTelephoneNumber},
				{SpFieldNames.Contact.WorkPhone, item.BusinessTelephoneNumber},
				{SpFieldNames.Contact.WorkFaxNumber, item.BusinessFaxNumber},
				{SpFieldNames.Contact.WorkAddress, item.BusinessAddressStreet},
				{SpFieldNames.Contact.WorkCity, item.BusinessAddressCity},
				{SpFieldNames.Contact.WorkProvince, item.BusinessAddressState},
				{SpFieldNames.Contact.WorkCountry, item.BusinessAddressCountry},
				{SpFieldNames.Contact.WorkZip, item.BusinessAddressPostalCode},
				{SpFieldNames.Contact.Notes, ConvertRtfToSpMarkup(item.RTFBody)},
			};
			return data;
		}

		/// <summary>
		/// Keeps the calendar day of the exception and takes the time of day from the master start,
		/// e.g. a master starting 14:30 and an original date at 00:00 give that day at 14:30; the
		/// result keeps the exception value's Kind.
		/// </summary>
		private static DateTime CombineExceptionTime(DateTime lMasterStartDate, DateTime lExceptionDate)
		{
			var e0 = lExceptionDate;
			var e1 = e0.Date;
			var e2 = e1.AddMilliseconds(lMasterStartDate.TimeOfDay.TotalMilliseconds);
			return e2;
		}

		/// <summary>
		/// For a deleted occurrence the original date is rebuilt with the master's time of day,
		/// both read as local; otherwise OriginalDate is relabelled as local unchanged.
		/// exceptionItem is not read here.
		/// </summary>
		public DateTime GetRealExceptionDate(RDOAppointmentItem exceptionItem, RDOAppointmentItem masterItem, RDOException exceptionEntry)
		{
			if (exceptionEntry != null && exceptionEntry.Deleted)
			{
				return CombineExceptionTime(DateTimeUtil.UnspecifiedAsLocal(masterItem.Start), DateTimeUtil.UnspecifiedAsLocal(exceptionEntry.OriginalDate));
			}
			return DateTime.SpecifyKind(exceptionEntry.OriginalDate, DateTimeKind.Local);
		}

		/// <summary>
		/// Produces one of two records: Deleted, built from the master alone because a removed
		/// occurrence has no item of its own, or Modified, built from the exception item. Both
		/// carry RecurrenceExceptionDate, which identifies the occurrence within the series.
		/// </summary>
		public Dictionary<string, string> ExtractRecurrenceExceptionData(RDOAppointmentItem exceptionItem, RDOAppointmentItem masterItem, RDOException exceptionEntry)
		{
			// These inputs are local times, so they are converted to UTC, unlike the relabelling
			// in ExtractApptData.
			Func<DateTime, string> dateToIsoDate = (local) => local.ToUniversalTime().ToString("o");

			var realExceptionDate = GetRealExceptionDate(exceptionItem, masterItem, exceptionEntry);
			if (exceptionEntry != null && exceptionEntry.Deleted)
			{
				var start = realExceptionDate;
				// The span of a deleted occurrence is the master duration in minutes from the
				// rebuilt start.
				var end = realExceptionDate.AddMinutes(masterItem.Duration);

				// All-day events send the bare date labelled UTC without shifting, e.g. local
				// 00:00 in a UTC+2 zone stays on the same day at 00:00Z instead of 22:00Z the day
				// before; timed events are converted normally.
				var exceptionDateForRemootServer = masterItem.AllDayEvent ? DateTime.SpecifyKind(realExceptionDate.Date, DateTimeKind.Utc) : realExceptionDate.ToUniversalTime();

				return new Dictionary<string, string> {
					{SpFieldNames.Calendar.IsRecurrence, ParseUtils.BoolTo10String(true)},
					{SpFieldNames.Calendar.EventType, SpFieldNames.Calendar.EventTypes.Deleted},
					{SpFieldNames.Calendar.RecurrenceExceptionDate, exceptionDateForRemootServer.ToString("o")},
					{SpFieldNames.Calendar.Title, "Deleted: " + masterItem.Subject},
					{SpFieldNames.Calendar.EventDate, dateToIsoDate(start)},
					{SpFieldNames.Calendar.EndDate, dateToIsoDate(end)},
					{SpFieldNames.Calendar.IsAllDayEvent, ParseUtils.BoolTo10String(masterItem.AllDayEvent) },
				};
			}
			// A Modified record needs the exception item's own body, times and categories, so a
			// missing item stops here.
			if (exceptionItem == null)
			{
				throw new InvalidOperationException("exceptionItem is null");
			}
			// Converted through MarkupConverter to HTML rather than through ConvertRtfToSpMarkup,
			// which the other bodies use.
			var description = MarkupConverter.RtfToHtmlConverter.ConvertRtfToHtml(exceptionItem.RTFBody);
			// The end is derived from the exception's duration in minutes, e.g. a 10:00 start and
			// 90 minutes give 11:30.
			var eventStart = DateTimeUtil.UnspecifiedAsLocal(exceptionItem.Start);
			var eventEnd = eventStart.AddMinutes(exceptionItem.Duration);
			// The date format follows the master's all-day flag, while IsAllDayEvent below reports
			// the exception's own flag.
			var exceptionDate = masterItem.AllDayEvent ? DateTime.SpecifyKind(realExceptionDate.Date, DateTimeKind.Utc) : realExceptionDate.ToUniversalTime();
			var data = new Dictionary<string, string> {
				{SpFieldNames.Calendar.IsRecurrence, ParseUtils.BoolTo10String(true)},
				{SpFieldNames.Calendar.EventType, SpFieldNames.Calendar.EventTypes.Modified},
				{SpFieldNames.Calendar.RecurrenceExceptionDate, exceptionDate.ToString("o")},
				{SpFieldNames.Calendar.EventDate, dateToIsoDate(eventStart)},
				{SpFieldNames.Calendar.EndDate, dateToIsoDate(eventEnd)},
				{SpFieldNames.Calendar.IsAllDayEvent, ParseUtils.BoolTo10String(exceptionItem.AllDayEvent)},
				{DataFieldNames.Common.Categories, exceptionItem.Categories},
				{SpFieldNames.Calendar.Duration, (exceptionItem.Duration*60).ToString()},
			};
			// add exception info
			if (exceptionEntry.OverrideSubject)
			{
				data[SpFieldNames.Calendar.Title] = exceptionEntry.ModifiedSubject;
			}
			if (exceptionEntry.OverrideLocation)
			{
				data[SpFieldNames.Calendar.Location] = exceptionEntry.ModifiedLocation;
			}
			data[SpFieldNames.Calendar.Description] = description;
			return data;
		}

		/// <summary>
		/// A null item throws; dispatch mirrors ExtractData(RDOMail), with unsupported types
		/// raising NotImplementedException.
		/// </summary>
		public void ApplyData(RDOMail item, IDictionary<string, string> data)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			var task = item as RDOTaskItem;
			if (task != null)
			{
				ApplyTaskData(task, data);
				return;
			}
			var appt = item as RDOAppointmentItem;
			if (appt != null)
			{
				ApplyApptData(appt, data);
				return;
			}
			var contact = item as RDOContactItem;
			if (contact != null)
			{
				ApplyContactData(contact, data);
				return;
			}
			throw new NotImplementedException();
		}

		/// <summary>
		/// Absent keys leave the item unchanged, except AssignedTo, whose absence clears the
		/// assigned-to property. Priority and Status must parse as Outlook enum names or numbers,
		/// otherwise Enum.Parse throws.
		/// </summary>
		public void ApplyTaskData(RDOTaskItem item, IDictionary<string, string> data)
		{
			string value;
			if (data.TryGetValue(SpFieldNames.Task.Subject, out value))
			{
				item.Subject = value;
			}
			if (data.TryGetValue(SpFieldNames.Task.Description, out value))
			{
				item.RTFBody = ConvertSpMarkupToRtf(value ?? "");
			}
			if (data.TryGetValue(SpFieldNames.Task.Priority, out value))
			{
				item.Importance = (int) Enum.Parse(typeof (Outlook.OlImportance), value);
			}
			if (data.TryGetValue(SpFieldNames.Task.StartDate, out value))
			{
				item.StartDate = NormalizeDateToLocal(value);
			}
			if (data.TryGetValue(SpFieldNames.Task.DueDate, out value))
			{
				item.DueDate = NormalizeDateToLocal(value);
			}
			if (data.TryGetValue(SpFieldNames.Task.Status, out value))
			{
				item.Status = (rdoTaskStatus) Enum.Parse(typeof (Outlook.OlTaskStatus), value);
				// Completing a task sets FlagStatus to 1; any other status resets a flag of 1 to 0
				// and leaves other flag values alone.
				if (item.Status == rdoTaskStatus.olTaskComplete)
				{
					item.FlagStatus = 1;
				}
				else if (item.FlagStatus == 1)
				{
					item.FlagStatus = 0;
				}
			}
			if (data.TryGetValue(SpFieldNames.Task.PercentComplete, out value))
			{
				// Unparsable text falls back to 0 percent.
				item.PercentComplete = NormalizePercent(value) ?? 0;
			}
			if (data.TryGetValue(SpFieldNames.Task.AssignedTo, out value))
			{
				// Written by its DASL name through Fields, keeping only the part TrimmedAssignedTo
				// returns.
				item.Fields[Props.PS_Assigned_To.Dasl] = TrimmedAssignedTo(value);
			}
			else
			{
				item.Fields[Props.PS_Assigned_To.Dasl] = "";
			}
			if (data.TryGetValue(SpFieldNames.Task.Mileage, out value))
			{
				item.Mileage = value;
			}
			if (data.TryGetValue(SpFieldNames.Task.BillingInformation, out value))
			{
				item.BillingInformation = value;
			}
		}

		/// <summary>
		/// Common fields go first so StartUTC and EndUTC are set before the recurrence pattern is
		/// edited. Only a Master event type with non-empty RecurrenceData changes the pattern; a
		/// Master without it is logged as critical.
		/// </summary>
		private void ApplyApptData(RDOAppointmentItem item, IDictionary<string, string> data)
		{
			ApplyAppointmentCommonData(item, data);
			string value;
			if (data.TryGetValue(SpFieldNames.Calendar.EventType, out value) && value == SpFieldNames.Calendar.EventTypes.Master)
			{
				// recurrence
				string recurrenceData;
				if (data.TryGetValue(SpFieldNames.Calendar.RecurrenceData, out recurrenceData) && !string.IsNullOrEmpty(recurrenceData))
				{
					// The pattern COM object is wrapped by ComUtil.Transient and released when the
					// using block ends.
					using (var w = ComUtil.Transient(item.GetRecurrencePattern()))
					{
						var recurrencePattern = w.RCW;
						string duration;
						if (data.TryGetValue(SpFieldNames.Calendar.Duration, out duration))
						{
							recurrencePattern.Duration = Convert.ToInt32(duration)/60;	// seconds -> minutes
						}
						// The duration is settled before the end time so EndTime can be derived
						// from it.
						if (recurrencePattern.Duration <= 0)
						{
							// some servers don't give a recurrence duration, and now outlook is fine with a 0 but android's calendar is not
							recurrencePattern.Duration = 30;
							recurrencePattern.EndTime = recurrencePattern.StartTime.AddMinutes(recurrencePattern.Duration);
						}
						else if (recurrencePattern.EndTime <= recurrencePattern.StartTime)
						{
							// An end not after the start is recomputed, e.g. start 10:00 with 45
							// minutes gives 10:45.
							recurrencePattern.EndTime = recurrencePattern.StartTime.AddMinutes(recurrencePattern.Duration);
						}
						var parser = new RecurrenceParser();
						// The parsed recurrence rules are applied last, on top of the duration and
						// times set above.
						parser.ParseRecurrenceIntoPattern(recurrenceData, recurrencePattern);
					}
				}
				else
				{
					Log.Critical("Recurrence pattern is missing");
				}
			}
		}

		/// <summary>
		/// Duration in seconds takes precedence over EndDate: a positive duration sets EndUTC from
		/// the new StartUTC, e.g. 2700 after 09:00Z gives 09:45Z, and EndDate is read only when
		/// Duration is missing, unparsable or not positive.
		/// </summary>
		private void ApplyAppointmentCommonData(RDOAppointmentItem item, IDictionary<string, string> data)
		{
			string value;
			if (data.TryGetValue(DataFieldNames.Common.Categories, out value))
			{
				item.Categories = value ?? "";
			}
			if (data.TryGetValue(SpFieldNames.Calendar.Title, out value))
			{
				item.Subject = value;
			}
			if (data.TryGetValue(SpFieldNames.Calendar.Location, out value))
			{
				item.Location = value;
			}
			if (data.TryGetValue(SpFieldNames.Calendar.Description, out value))
			{
				item.RTFBody = ConvertSpMarkupToRtf(value ?? "");
			}
			if (data.TryGetValue(SpFieldNames.Calendar.EventDate, out value))
			{
				// Set before the duration step, which reads StartUTC back.
				item.StartUTC = ParseUtils.ReadAsUtc(value);
			}
			bool hasDuration = false;
			int duration;
			if (data.TryGetValue(SpFieldNames.Calendar.Duration, out value))
			{
				duration = ParseUtils.AsInt(value) ?? 0;
				if (duration > 0)
				{
					item.EndUTC = item.StartUTC.AddSeconds(duration);
					hasDuration = true;
				}
			}
			if (!hasDuration && data.TryGetValue(SpFieldNames.Calendar.EndDate, out value))
			{
				item.EndUTC = ParseUtils.ReadAsUtc(value);
			}
			if (data.TryGetValue(SpFieldNames.Calendar.IsAllDayEvent, out value))
			{
				item.AllDayEvent = ParseUtils.AsBool(value) ?? false;
			}
			if (data.TryGetValue(SpFieldNames.Calendar.Category, out value))
			{
				// Runs after Categories so the merge sees the newly written list; Category is
				// added to the existing entries without duplicates instead of replacing them.
				var categories = item.Categories.SplitCategories().Union(new[] {value}).Distinct();
				item.Categories = categories.CombineCategories();
			}
		}

		/// <summary>
		/// Creates an object-model contact through the Outlook application, wrapped so the COM
		/// reference is released on dispose; ApplyContactData deletes the item after use.
		/// </summary>
		ComUtil.Wrapper<Microsoft.Office.Interop.Outlook.ContactItem> GetDummyContactItem()
		{
			return ComUtil.Transient((Microsoft.Office.Interop.Outlook.ContactItem)OutlookApp.CreateItem(OlItemType.olContactItem));
		}

		/// <summary>
		/// A non-blank full name is split into title, first, middle, last and suffix by a temporary
		/// contact, then non-empty LastName and FirstName override those parts. Without a full
		/// name, LastName and FirstName are copied as given, empty or null included.
		/// </summary>
		private void ApplyContactData(RDOContactItem item, IDictionary<string, string> data)
		{
			string value;
			if (data.TryGetValue(DataFieldNames.Common.Categories, out value))
			{
				item.Categories = value ?? "";
			}
			string fullName;
			if (data.TryGetValue(SpFieldNames.Contact.FullName, out fullName) && !StringUtil.IsNullOrBlank(fullName))
			{
				// the smart LastName and FirstName properties
				// we need to do this because these aren't
				// accessible through RDO, so we'll crack out
				// a fake dummy one for this purpose
				using (var w = GetDummyContactItem()) {
					var dummyC = w.RCW;
					try {
						dummyC.FullName = fullName;
						item.Title = dummyC.Title;
						item.FirstName = dummyC.FirstName;
						item.MiddleName = dummyC.MiddleName;
						item.LastName = dummyC.LastName;
						item.Suffix = dummyC.Suffix;
					} finally {
						// Deleted in finally so the temporary contact is removed even when a
						// property copy throws.
						dummyC.Delete();
					}
				}
				// otherwise override if we got it
				if (data.TryGetValue(SpFieldNames.Contact.LastName, out value) && !String.IsNullOrEmpty(value))
				{
					item.LastName = value;
				}
				if (data.TryGetValue(SpFieldNames.Contact.FirstName, out value) && !String.IsNullOrEmpty(value))
				{
					item.FirstName = value;
				}

			} else
			{
				if (data.TryGetValue(SpFieldNames.Contact.LastName, out value))
				{
					item.LastName = value;
				}
				if (data.TryGetValue(SpFieldNames.Contact.FirstName, out value))
				{
					item.FirstName = value;
				}
			}
			if (data.TryGetValue(SpFieldNames.Contact.EmailAddress, out value))
			{
				item.Email1Address = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.Company, out value))
			{
				item.CompanyName = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.JobTitle, out value))
			{
				item.JobTitle = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.HomePhone, out value))
			{
				item.HomeTelephoneNumber = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.MobilePhone, out value))
			{
				item.MobileTelephoneNumber = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkPhone, out value))
			{
				item.BusinessTelephoneNumber = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkFaxNumber, out value))
			{
				item.BusinessFaxNumber = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkAddress, out value))
			{
				item.BusinessAddressStreet = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkCity, out value))
			{
				item.BusinessAddressCity = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkProvince, out value))
			{
				item.BusinessAddressState = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkCountry, out value))
			{
				item.BusinessAddressCountry = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.WorkZip, out value))
			{
				item.BusinessAddressPostalCode = value;
			}
			if (data.TryGetValue(SpFieldNames.Contact.Notes, out value))
			{
				item.RTFBody = ConvertSpMarkupToRtf(value ?? "");
			}
		}

		/// <summary>
		/// Reads the string ExtractAttachmentData builds: path/action pairs split on ";#", e.g.
		/// "t/a.pdf;#add;#b.doc;#delete;#" gives four entries because empty ones are dropped. Each
		/// pair deletes the first attachment named like the path's file name, and "add" then
		/// attaches the file at that path by value, so an add replaces a same-named attachment.
		/// </summary>
		internal void ApplyAttachmentData(RDOMail item, string data)
		{
			if (string.IsNullOrEmpty(data)) return;

			if (!(item is RDOTaskItem) && !(item is RDOAppointmentItem) && !(item is RDOContactItem))
			{
				throw new NotImplementedException();
			}
			var split = data.Split(new[] {";#"}, StringSplitOptions.RemoveEmptyEntries);
			if (split.Length == 0) return;
			for (var i = 0; i < split.Length; i += 2)
			{
				var fileName = Path.GetFileName(split[i]);

				// RDO attachment collections are 1-based; the break means one same-named
				// attachment is removed per pair.
				for (var j = 1; j <= item.Attachments.Count; j++)
				{
					var att = item.Attachments[j];
					if (att != null && att.DisplayName == fileName)
					{
						att.Delete();
						break;
					}
				}
				if (split[i + 1] == "add")
				{
					item.Attachments.Add(split[i], OlAttachmentType.olByValue);
				}
			}
		}
		/// <summary>
		/// Compares attachments with the stored list by display name: an unlisted attachment is
		/// added, one whose checksum differs is both deleted and added, and a listed name with no
		/// attachment is deleted. Deletes are written before adds, each followed by ";#action;#".
		/// </summary>
		internal string ExtractAttachmentData(RDOMail item, string strExistingAtts)
		{
			if (!(item is RDOTaskItem) && !(item is RDOAppointmentItem) && !(item is RDOContactItem))
			{
				throw new NotImplementedException();
			}
			var attsToRet = string.Empty;
			var siteAttachments = DataSync.ParseStoredAttachmentData(strExistingAtts);
			var lstAddAttaches = new List<RDOAttachment>();
			var lstDeleteAttaches = new List<string>();

			for (var j = 1; j <= item.Attachments.Count; j++)
			{
				var att = item.Attachments[j];
				if (att != null)
				{
					var attFound = false;
					foreach (DataSync.AttachmentInfo siteAttInfo in siteAttachments)
					{
						if (att.DisplayName == siteAttInfo.Name)
						{
							attFound = true;
							// Computing the checksum writes the attachment to the temp directory,
							// so each name match costs a file save.
							var strOutlookCheckSum = GetOutlookItemAttachmentCheckSum(att);
							if (strOutlookCheckSum != siteAttInfo.Checksum)
							{
								lstDeleteAttaches.Add(att.DisplayName);
								lstAddAttaches.Add(att);
							}
							break;
						}
					}
					if (!attFound)
					{
						lstAddAttaches.Add(att);
					}
				}
			}
			// Second pass finds stored names that no longer have a matching attachment.
			foreach (DataSync.AttachmentInfo siteAttInfo in siteAttachments)
			{
				var attFound = false;
				for (var j = 1; j <= item.Attachments.Count; j++)
				{
					var att = item.Attachments[j];
					if (att != null)
					{
						if (att.DisplayName == siteAttInfo.Name)
						{
							attFound = true;
							break;
						}
					}
				}
				if (!attFound)
				{
					lstDeleteAttaches.Add(siteAttInfo.Name);
				}
			}
			// Deletes use display names while adds use the full saved path; ApplyAttachmentData
			// reduces both to a file name for matching.
			foreach (var name in lstDeleteAttaches)
			{
				attsToRet += name;
				attsToRet += ";#delete;#";
			}
			foreach (var attach in lstAddAttaches)
			{
				var fileName = SaveOutlookAttachment(attach);
				attsToRet += fileName;
				attsToRet += ";#add;#";
			}
			return attsToRet;
		}

		/// <summary>
		/// Saves into the DataSync temp directory under the attachment's file name, keeping only
		/// its last path segment, and returns the full path written.
		/// </summary>
		private string SaveOutlookAttachment(RDOAttachment info)
		{
			var tempDir = DataSync.GetTempDirectory();
			var fileName = Path.Combine(tempDir, Path.GetFileName(info.FileName));
			info.SaveAsFile(fileName);
			return fileName;
		}

		/// <summary>
		/// The checksum is taken over the saved copy by AttachmentSupport.GetFileChecksum and
		/// compared as a string with the stored one.
		/// </summary>
		private string GetOutlookItemAttachmentCheckSum(RDOAttachment att)
		{
			var tempFile = SaveOutlookAttachment(att);
			var checkSum = AttachmentSupport.GetFileChecksum(tempFile);
			return checkSum;
		}
	}
}
