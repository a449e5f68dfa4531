using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.Schema.SP;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.SmrtSync
{
    class DataNormalizer
    {
        private ILogger Log = LogManager.Create(typeof(DataNormalizer));
        private readonly ParseUtils parseUtils = new ParseUtils();

        private int SecondsInDay = 24 * 60 * 60;
        /// <summary>
        /// This is one minute short of a full day, the duration a one-day all-day event has on the
        /// server.
        /// </summary>
        private int SecondsInLastSpDay = (24 * 60 * 60) - 60;
        private static string Iso8601WithoutTimezone = @"yyyy-MM-ddTHH:mm:ss";

        private ParseUtils ParseUtils
        {
            get { return parseUtils; }
        }

        private string NormalizeTaskStatus_FromServer(ItemSchema.Choice choice, string value)
        {
            {
                // The choices must be multiples or additions of the Outlook enumeration.
                // {olTaskNotStarted,olTaskInProgress,olTaskComplete,olTaskDeferred,olTaskWaiting}
                int index = choice.Options.FindIndex(p => p == value);
                if (index < 0)
                {
                    Log.Warning("Index for {0} not found in choices", null, value);
                }

                // The position in the remote choice list selects the status, so the list order
                // must match these cases. A value missing from the list (index -1) becomes
                // NotStarted after the warning is logged.
                OlTaskStatus newValue = new Func<int, OlTaskStatus>(i =>
                {
                    switch (index)
                    {
                        case 0: return OlTaskStatus.olTaskNotStarted;
                        case 1: return OlTaskStatus.olTaskInProgress;
                        case 2: return OlTaskStatus.olTaskComplete;
                        case 3: return OlTaskStatus.olTaskDeferred;
                        case 4: return OlTaskStatus.olTaskWaiting;
                        default: return OlTaskStatus.olTaskNotStarted;
                    }
                })(index);
                return Enum.GetName(typeof(OlTaskStatus), newValue);
            }
        }

        private string NormalizeTaskStatus_ForUpload(ItemSchema.Choice choice, string value)
        {
            OlTaskStatus currentValue = OlTaskStatus.olTaskNotStarted;
            try
            {
                // Enum.Parse also accepts numeric strings and undefined numbers. Those reach the
                // switch below and map to -1.
                currentValue = (OlTaskStatus)Enum.Parse(typeof(OlTaskStatus), value);
            }
            catch (Exception)
            {
                // ignore bad parses, don't need to do anything 
            }
            // The upload side has to mirror the index table in NormalizeTaskStatus_FromServer.
            // Deferred is index 3 and Waiting is index 4, the same order as the download switch.
            // An unknown status gives -1, which falls through to the first option.
            int index = new Func<OlTaskStatus, int>(st => st switch
            {
                OlTaskStatus.olTaskNotStarted => 0,
                OlTaskStatus.olTaskInProgress => 1,
                OlTaskStatus.olTaskComplete => 2,
                OlTaskStatus.olTaskWaiting => 4,
                OlTaskStatus.olTaskDeferred => 3,
                _ => -1
            })(currentValue);
            if (index >= 0 && index < choice.Options.Count)
            {
                return choice.Options[index];
            }
            else
            {
                Log.Warning("Index for {0} not found in choices", null, value);
                // If the choice list is shorter than the mapped index, the first option is sent.
                // An empty list sends an empty string.
                return (choice.Options.Count > 0) ? choice.Options[0] : "";
            }
        }

        private string NormalizeTaskPriority_FromServer(ItemSchema.Choice choice, string value)
        {
            {
                // Choices MUST be THREE.
                // The order of the options is meaningful. Under this scheme,
                // "(1) High" will be translated to OlImportance.olImportanceHigh;
                // "(2) Medium" to OlImportance.olImportanceNormal -- because
                // the choice is at index one (1), which is where we expect
                // OlImportanceNormal to be; and (3) Low to OlImportance.olImportanceLow.
                // For reference, the mapping in Outlook is:
                // {olLow: 0, olImportanceNormal: 1, olImportanceHigh: 2}
                // In SharePoint, this same scheme is: {(1) High, (2) Normal, (3) Low}
                int index = choice.Options.FindIndex(p => p == value);
                if (index < 0)
                {
                    Log.Warning("Index for {0} not found in choices", null, value);
                }
                // Remote options are ordered High, Normal, Low. This is the reverse of the numeric
                // OlImportance values, so the mapping goes by position, not by value. An unknown
                // option maps to Normal.
                OlImportance newValue = new Func<int, OlImportance>(i =>
                {
                    switch (index)
                    {
                        case 0: return OlImportance.olImportanceHigh;
                        case 1: return OlImportance.olImportanceNormal;
                        case 2: return OlImportance.olImportanceLow;
                        default: return OlImportance.olImportanceNormal;
                    }
                })(index);
                return Enum.GetName(typeof(OlImportance), newValue);
            }

        }

        private string NormalizeTaskPriority_ForUpload(ItemSchema.Choice choice, string value)
        {
            OlImportance parseValue = OlImportance.olImportanceNormal;
            try
            {
                parseValue = (OlImportance)Enum.Parse(typeof(OlImportance), value);
            }
            catch (Exception) {
                // pass
            }

            // Any OlImportance outside the three known values maps to index 1 (Normal). An
            // unparsable input string has already defaulted to Normal above.
            int index = new Func<OlImportance, int>(pt => pt switch
            {
                OlImportance.olImportanceHigh => 0,
                OlImportance.olImportanceNormal => 1,
                OlImportance.olImportanceLow => 2,
                _ => 1
            })(parseValue);

            if (index >= 0 && index < choice.Options.Count)
            {
                return choice.Options[index];
            }
            else
            {
                Log.Warning("Index for {0} not found in choices", null, value);
                return (choice.Options.Count > 0) ? choice.Options[0] : "";
            }
        }

        public IDictionary<string, string> NormalizeFromServer(RemoteSchema schema, IDictionary<string, string> data)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            // Case of all-day is different! Insteald of usinng Load Server Local Time for everything, Remote Server Values
            // for these objects are in UTC always and can be converted to TimeZone-relative value safely.
            // All-day events (compared to Datetime events) interpret the Date in local and send to SP in UTC
            // ... in SP UTC = All EVents are created as originating in Looks TimeZone. 
            bool isAllDayEvent = data.ContainsKey(SpFieldNames.Calendar.IsAllDayEvent) ? ParseUtils.AsBool(data[SpFieldNames.Calendar.IsAllDayEvent]) ?? false : false;

            foreach (KeyValuePair<string, string> item in data)
            {
                string key = item.Key;
                string value = item.Value;
                // Keys with no schema entry leave itemSchema null and fall through to the key-name
                // checks or the plain copy.
                ItemSchema itemSchema = schema.ItemSchemas.FirstOrDefault(s => s.InternalName == key);
                if (itemSchema is ItemSchema.DateTime)
                {
                    DateTime valueAsDt = ParseUtils.ReadAsUtc(value);
                    if (isAllDayEvent)
                    {
                        // Extract UTC, then convert to Local time, strip off time, and translate back to UTC at midnight
                        // The resulting date is in Local Time interpretation
                        if (key == SpFieldNames.Calendar.EventDate)
                        {
                            // The UTC value is relabelled as Local without shifting the clock. So
                            // the calendar date the server stored is the date kept, and the result
                            // is local midnight of that date converted to UTC.
                            DateTime localDt = DateTime.SpecifyKind(valueAsDt, DateTimeKind.Local);
                            valueAsDt = new DateTime(localDt.Year, localDt.Month, localDt.Day, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
                        }
                        else if (key == SpFieldNames.Calendar.EndDate)
                        {
                            // The remote end date of an all-day event is the last minute of its
                            // final day. Adding one day before truncating to midnight turns that
                            // into the next day's midnight, so the local end falls on an exclusive
                            // day boundary.
                            DateTime localDt = DateTime.SpecifyKind(valueAsDt, DateTimeKind.Local).AddDays(1);
                            valueAsDt = new DateTime(localDt.Year, localDt.Month, localDt.Day, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
                        }
                    }
                    // Values serialized to comply with xsd:datetime, ISO 8601:2004
                    value = valueAsDt.ToString("o");
                    ret.Add(key, value);
                }
                else if (itemSchema is ItemSchema.Boolean)
                {
                    // Unparsable booleans become an empty string, not "0".
                    value = ParseUtils.BoolTo10String(ParseUtils.AsBool(value)) ?? "";
                    ret.Add(key, value);
                }
                else if (itemSchema is ItemSchema.Note && (itemSchema as ItemSchema.Note).RichText)
                {
                    // Pass through SP rich text
                    ret.Add(key, value);
                }
                else if (key == SpFieldNames.Task.Status)
                {
                    // If the Status field is not a choice column, the value passes through
                    // unchanged.
                    if (schema.ItemSchemas.FirstOrDefault(s => s.InternalName == key) is ItemSchema.Choice status)
                    {
                        value = NormalizeTaskStatus_FromServer(status, value);
                    }

                    ret.Add(key, value);
                }
                else if (key == SpFieldNames.Task.Priority)
                {
                    if (schema.ItemSchemas.FirstOrDefault(s => s.InternalName == key) is ItemSchema.Choice priority)
                    {
                        value = NormalizeTaskPriority_FromServer(priority, value);
                    }
                    ret.Add(key, value);
                }
                else if (key == SpFieldNames.Calendar.Description)
                {
                    ret.Add(key, value);
                }
                else if (key == SpFieldNames.Calendar.Duration)
                {
                    if (isAllDayEvent)
                    {
                        // Duration = 23 hrs + 59 min
                        int upDuration = ParseUtils.AsInt(value) ?? SecondsInLastSpDay;
                        // Rounds the remote all-day duration up to whole days. A one-day event
                        // arrives as 86340 (23 h 59 min); (86340 + 60) / 86400 = 1, so 86400 is
                        // returned. A three-day event arrives as 259140, and (259140 + 60) / 86400
                        // = 3, giving 259200.
                        int upDays = (upDuration + 60) / SecondsInDay;
                        int outValue = upDays * SecondsInDay;
                        ret.Add(key, $"{outValue}");
                    }
                    else
                    {
                        ret.Add(key, value);
                    }
                }
                else
                {
                    ret.Add(key, value);
                }
            }
            // Remote server can be missing some values
            if (schema.BaseType == RemoteSchema.RemoteBaseType.TasksList)
            {
                if (!ret.TryGetValue(SpFieldNames.Task.PercentComplete, out _))
                {
                    ret[SpFieldNames.Task.PercentComplete] = "";
                }
            }

            return ret;
        }

        public IEnumerable<TransmitField> NormalizeForUpload(RemoteSchema schema, IDictionary<string, string> data)
        {
            // Case of all-day is different! Instead of using Local Site Time for everything, Remote Server Values
            // for these objects are in UTC always and can be converted to TimeZone-relative value safely.
            // All-day events (compared to Datetime events) interpret the Date in local and sent to SP in UTC
            // ... in SP UTC = All EVents are created as originating in Looks TimeZone. 
            // 
            // this check depends on the IsAllDayEvent Property firing before other data
            // properties -- which should be the case in the order that the TransmitCalendarToRemote constructs 
            // the Rows Dictionary.
            bool isAllDayEvent = data.ContainsKey(SpFieldNames.Calendar.IsAllDayEvent) ? ParseUtils.AsBool(data[SpFieldNames.Calendar.IsAllDayEvent]) ?? false : false;
            // A series master is found by its EventType value. This changes only how EndDate is
            // handled below.
            var isMasterEvent = data.ContainsKey(SpFieldNames.Calendar.EventType) && data[SpFieldNames.Calendar.EventType] == SpFieldNames.Calendar.EventTypes.Master;
            // ToDictionary throws if two schema entries share an InternalName.
            var schemaMap = schema.ItemSchemas.ToDictionary(s => s.InternalName, s => s);
            foreach (KeyValuePair<string, string> pair in data)
            {
                string key = pair.Key;
                string value = pair.Value;
                schemaMap.TryGetValue(key, out ItemSchema itemSchema);
                if (itemSchema is ItemSchema.DateTime)
                {
                    if (isAllDayEvent)
                    {
                        // Have to submit both parts after we load it
                        // Value are stored as UTC but we take them as Local and eliminate the offset
                        DateTime valueAsDt = ParseUtils.ReadAsUtc(value).ToLocalTime();
                        if (key == SpFieldNames.Calendar.EventDate)
                        {
                            // "T00:00:00" - Start at first second of day
                            DateTime startDt = new DateTime(valueAsDt.Year, valueAsDt.Month, valueAsDt.Day, 0, 0, 0);
                            value = startDt.ToString(Iso8601WithoutTimezone);
                        }
                        // For the master event of a series, the end date is sent unchanged, not as
                        // last-minute-of-day.
                        if ((!isMasterEvent) && key == SpFieldNames.Calendar.EndDate)
                        {
                            // "T00:00:00 -1min" Last minute of the previous day
                            DateTime startDt = new DateTime(valueAsDt.Year, valueAsDt.Month, valueAsDt.Day, 0, 0, 0);
                            // The end date is sent as one minute before the local midnight that
                            // ends the event. This undoes the one-day shift made on download, so
                            // 2024-03-05 00:00 local is sent as 2024-03-04T23:59:00.
                            DateTime endDt = startDt.AddMinutes(-1);
                            value = endDt.ToString(Iso8601WithoutTimezone);
                        }
                    }
                }
                else if (itemSchema is ItemSchema.Boolean)
                {
                    // Booleans are sent as "1" or "0". An unparsable value is sent as an empty
                    // string.
                    value = ParseUtils.BoolTo10String(ParseUtils.AsBool(value)) ?? "";
                }
                else if (itemSchema is ItemSchema.Note && (itemSchema as ItemSchema.Note).RichText)
                {
                    // NoOp
                }
                else if (key == SpFieldNames.Task.Status)
                {
                    if (itemSchema is ItemSchema.Choice status)
                    {
                        value = NormalizeTaskStatus_ForUpload(status, value);
                    }
                }
                else if (key == SpFieldNames.Task.Priority)
                {
                    if (itemSchema is ItemSchema.Choice priority)
                    {
                        value = NormalizeTaskPriority_ForUpload(priority, value);
                    }
                }
                else if (key == SpFieldNames.Contact.FullName)
                {
                }
                else if (key == SpFieldNames.Calendar.Duration)
                {
                    // For All-day events, whole days in seconds are sent as the days
                    // minus one, plus the last SharePoint day (23 hrs + 59 min).
                    if (isAllDayEvent)
                    {
                        int upValue = ParseUtils.AsInt(value) ?? SecondsInDay;
                        int downDays = upValue / SecondsInDay; // truncated-should all be nice integer days though
                        // This is the inverse of the download rounding. 86400 sends 0 days plus
                        // 86340, and 259200 sends 2 days plus 86340, which is 259140. Zero or a
                        // missing value still sends 86340 because the day count is clamped at
                        // zero.
                        int downValue = (Math.Max(downDays - 1, 0) * SecondsInDay) + SecondsInLastSpDay;
                        value = $"{downValue}";
                    }
                }
                // Do not transmit ID or owshiddenversion fields.
                // Hidden version gets Populated after save & requests that it's in the input produce SP Service Errors.
                // This is why we use schema to check for field eligibility for upload
                // Calculated fields are not eligible
                if (key != "ID" &&
                    key != "owshiddenversion" &&
                    !(itemSchema is ItemSchema.Calculated))
                    yield return new TransmitField(key, pair.Value, value);
            }
        }
        /// <summary>
        /// Pairs a field's original local value with the value to be sent. BypassFilter stays false
        /// unless the four-argument constructor is used.
        /// </summary>
        public class TransmitField
        {
            public string FieldName;
            public bool BypassFilter;
            public string Local;
            public string Remote;

            public TransmitField(string name, string local, string remote)
            {
                FieldName = name;
                Local = local;
                Remote = remote;
            }

            public TransmitField(string name, string local, string remote, bool bypass)
            {
                FieldName = name;
                Local = local;
                Remote = remote;
                this.BypassFilter = bypass;
            }
        }
    }
}
