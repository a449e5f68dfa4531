/*
 * Converts loosely typed values, mostly strings or boxed objects, into nullable numbers, booleans,
 * guids and UTC times, and formats decimals to a fixed number of places. Decimal and float parsing
 * and decimal formatting use the culture given to the constructor, which defaults to invariant.
 * Most methods return null rather than throw when input can't be read, while ReadAsUtc,
 * ReadAsUtcFromLocal and Convert let parse errors escape.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Security.Cryptography;

namespace Obvirio.Telvivex.Util {
    class ParseUtils {
        private readonly CultureInfo culture;

        public ParseUtils() : this(CultureInfo.InvariantCulture) { }
        public ParseUtils(CultureInfo cultureInfo) { this.culture = cultureInfo; }

        /// <summary>
        /// Returns elseValue for null input or for a type with no string converter. Otherwise
        /// ConvertFrom is called without the culture field, and a malformed string throws instead
        /// of falling back.
        /// </summary>
        public T Convert<T>(string value, T elseValue) {
            if (value == null) { return elseValue; }
            var converter = TypeDescriptor.GetConverter(typeof(T));
            if (converter.CanConvertFrom(typeof(string))) {
                return (T)converter.ConvertFrom(value);
            }
            return elseValue;
        }

        public string DecimalToFixed(decimal m, int decimalPlaces, bool zeroPadRight) {
            string format = DecimalToFixedFormat(decimalPlaces, zeroPadRight);
            return m.ToString(format, culture);
        }


        //
        // Give 137.1234556, 0 decimal places, we'd like "137". Given 137.1234556, 3 decimal places, 
        // we'd like "137.123".
        // 
        public static string DecimalToFixedFormat(int decimalPlaces, bool zeroPadRight) {
            string nines = "########################################";
            string zeros = "0000000000000000000000000000000000000000";

            // A negative count gives "0." plus the full run of '#', which keeps the leading zero
            // and shows decimals only when they are non-zero. Zero gives "#", which rounds to an
            // integer and formats the value 0 as an empty string. Otherwise the count is capped at
            // the pad length: 3 with padding gives "#.000", so 1.5 prints as "1.500". Without
            // padding, "#.###" prints 1.5 as "1.5" and 0.5 as ".5".
            if (decimalPlaces < 0) {
                return "0." + nines;
            } else if (decimalPlaces == 0) {
                return "#";
            } else {
                if (zeroPadRight) {
                    return "#." + zeros.Substring(0, Math.Min(decimalPlaces, zeros.Length));
                } else {
                    return "#." + nines.Substring(0, Math.Min(decimalPlaces, nines.Length));
                }
            }
        }

        //
        // Convert a value to decimal by getting its character representation.
        // Return null if conversion failed.
        //

        public decimal? AsDecimal(object v) {
            if (v == null) { return null; }
            return AsDecimal(v.ToString());
        }


        public decimal? AsDecimal(string v) {
            if (v == null) { return null; }
            decimal res;
            // NumberStyles.Any also accepts currency symbols, group separators, exponents and
            // parenthesised negatives for the culture. An empty string fails the parse and returns
            // null.
            if (decimal.TryParse(v, NumberStyles.Any, culture, out res)) {
                return res;
            } else {
                return null;
            }
        }


        public float? AsFloat(object v) {
            if (v == null) { return null; }
            return AsFloat(v.ToString());
        }


        public float? AsFloat(string v) {
            // Unlike AsDecimal, an empty string is rejected before parsing.
            if (String.IsNullOrEmpty(v)) { return null; }
            float res;
            if (float.TryParse(v, NumberStyles.Any, culture, out res)) {
                return res;
            } else {
                return null;
            }
        }


        //
        // Parses a truthy/falsey string into the appropriate type, null if not a boolean.
        // 

        public bool? AsBool(object v) {
            if (v == null) { return null; }
            return AsBool(v.ToString());
        }


        public bool? AsBool(string str) {
            if (str != null) {
                // Matching ignores case, so "TRUE" and "F" are accepted; any other text, such as
                // "yes", gives null.
                str = str.ToLower();
                if (str == "true" || str == "t" || str == "1") {
                    return true;
                } else if (str == "false" || str == "f" || str == "0") {
                    return false;
                }
                return null;
            }
            return null;
        }

        public int? AsInt(object o) {
            if (o == null) { return null; }
            Type type = o.GetType();
            // Boxed int and long go through Convert.ToInt32, which throws OverflowException for a
            // long outside the int range. Other types are parsed from ToString() with the current
            // culture, so "3.5" gives null.
            if (type == typeof(int) || type == typeof(long)) {
                return System.Convert.ToInt32(o);
            }
            int res;
            if (Int32.TryParse(o.ToString(), out res)) {
                return res;
            }
            return null;
        }

        public Guid? AsGuid(object o) {
            if (o == null) { return null; }
            Type type = o.GetType();
            // A byte array must hold exactly 16 bytes, and a string must be in a format the Guid
            // constructor accepts; failures return null. Any other type, including a boxed Guid,
            // also returns null.
            if (type == typeof(byte[])) {
                try {
                    Guid res = new Guid((byte[])o);
                    return res;
                } catch {
                    return null;
                }
            } else if (type == typeof(string)) {
                try {
                    Guid res = new Guid((string)o);
                    return res;
                } catch {
                    return null;
                }
            }
            return null;
        }

        public DateTime ReadAsUtc(string dateStr) {
            // DateTime.Parse uses the current culture and throws on null or unreadable text. A
            // result with no zone information is treated as local time when converted.
            DateTime res = DateTime.Parse(dateStr);
            return res.ToUniversalTime();
        }

        public DateTime? ReadAsUtcSafe(string dateStr) {
            if (dateStr == null) { return null; }
            try {
                DateTime res = DateTime.Parse(dateStr);
                return res.ToUniversalTime();
            } catch (FormatException) {
                return null;
            }
        }

        public DateTime ReadAsUtcFromLocal(string dateStr) {
            DateTime res = DateTime.Parse(dateStr);
            // The parsed clock time is relabelled as UTC without any shift, so a parsed 2:00 stays
            // 2:00.
            return DateTime.SpecifyKind(res, DateTimeKind.Utc);
        }

        /// <summary>
        /// Null gives null, false gives "0" and true gives "1".
        /// </summary>
        public String BoolTo10String(bool? value) {
            if (value == null) { return null; }
            return (value == false) ? "0" : "1";
        }
    }
}
