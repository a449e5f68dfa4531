/*
 * Normalises DateTime kinds and formats nullable dates as compact ISO 8601 strings. The formatter
 * drops seconds and fractions when they are zero. It writes the offset from the value's Kind:
 * local, UTC or none.
 */
using System;
using System.Globalization;

namespace Obvirio.Telvivex.Util
{
    internal class DateTimeUtil : IDateTimeUtil
    {
        /// <summary>
        /// Relabels an Unspecified value as Local without shifting its clock time; a Local value
        /// passes through, and a UTC value throws ArgumentException.
        /// </summary>
        public DateTime UnspecifiedAsLocal(DateTime unspecified)
        {
            var kind = unspecified.Kind;
            switch (kind) {
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(unspecified, DateTimeKind.Local);
                case DateTimeKind.Local:
                    return unspecified;
                default:
                    throw new ArgumentException("invalid date-kind: " + kind);
            }
        }

        public DateTime? ToUtc(DateTime? date)
        {
            // ToUniversalTime treats an Unspecified value as local time; a null input stays null.
            return date.HasValue ? date.Value.ToUniversalTime() : (DateTime?)null;
        }

        public string ToShortIso8601(DateTime? dateTime)
        {
            if (!dateTime.HasValue) {
                return null;
            }
            var value = dateTime.Value;

            string format1 = "yyyy-MM-dd";
            string format2;
            string format3;
            
            // A Local value gets its offset written as zzz, such as +09:00, and a UTC value gets
            // Z.
            if (value.Kind == DateTimeKind.Local) {
                // UTC offset
                format3 = "zzz";
            }
            else if (value.Kind == DateTimeKind.Utc) {
                // UTC offset: Z for UTC
                format3 = "Z";
            }
            else {
                // UTC offset omit
                format3 = "";
            }

            // Example: a UTC value at 09:30:00.000 ends in T09:30Z, and at 09:30:15.000 it ends in
            // T09:30:15Z.
            if (value.Second == 0 && value.Millisecond == 0) {
                // omit Second and fractional Second when second and fractional second == 0
                format2 = "HH:mm";
            } else if (value.Millisecond == 0) {
                // Millisecond == 0, but Second != 0, thus omit fractional Second
                format2 = "HH:mm:ss";
            }
            else {
                // Any nonzero millisecond prints all seven fraction digits; ticks below one
                // millisecond are not checked, so a value with zero milliseconds takes a shorter
                // format and loses them.
                format2 = "HH:mm:ss.fffffff";
            }
            var format = format1 + "T" + format2 + format3;
            // Invariant culture keeps the ':' time separator and the digits the same whatever the
            // user's culture.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
