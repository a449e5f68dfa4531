/*
 * Holds one lookup row: a source id, a field name, an opaque data blob, the time of the last
 * update and an update period. Times and periods are kept as tick counts under the same column
 * names that Load uses.
 */
using System;
namespace Obvirio.Telvivex.DA
{
    public class LookupValues : ObjectBase
    {
        public long Source {
            get { return GetProp<long>("sourceId", 0); }
            set { SetProp("sourceId", value); }
        }
        public string Field {
            get { return GetProp<string> ("fieldName", null); }
            set { SetProp ("fieldName", value); }
        }
        public byte[] Values {
            get { return GetProp<byte []> ("data", null); }
            set { SetProp ("data", value); }
        }

        public DateTime? LastUpdatedAt {
            get {
                var dt = GetProp<long? >("lastUpdatedAt", null);
                // .Ticks is in UTC, per MSDN, so we have to mark the Kind that way.
                return dt == null ? null : (DateTime?) new DateTime(dt.Value, DateTimeKind.Utc);
            }
            // Converts to UTC before taking ticks, so a local time is stored as its UTC instant;
            // null stores null.
            set { SetProp<long?> ("lastUpdatedAt", value == null ? (long?) null : value.Value.ToUniversalTime().Ticks); }
        }

        public TimeSpan UpdatePeriod {
            // The period is stored as raw ticks, so one hour is stored as 36,000,000,000.
            get { return new TimeSpan(GetProp<long> ("updatePeriod", 0)); }
            set { SetProp ("updatePeriod", value.Ticks); }
        }

        public void Load(RecordReader reader, LookValuesAccess access)
        {
            OID = reader.Int64("lookupId");
            SetProp("sourceId", reader.Int64("sourceId"));
            SetProp("fieldName", reader.Text("fieldName"));
            SetProp<long?>("lastUpdatedAt", reader.Int64("lastUpdatedAt", (long?) null));
            SetProp("updatePeriod", reader.Int64("updatePeriod"));
            SetProp("data", reader.Blob("data"));
        }
    }

}
