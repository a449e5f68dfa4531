/*
 * Identifies an Outlook record by its record key bytes, an optional parent id and an optional
 * recurrence exception date, with value equality over all three. The main constructor rejects a
 * null key and converts the exception date to UTC. As a result, equality, hashing and the log text
 * all see the same instant whichever kind of DateTime the caller passed.
 */
using System;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.OutlookSupport {
    struct OutlookRecId : IEquatable<OutlookRecId> {
        /// <summary>
        /// Builds a fresh DateTimeUtil on every access; only ToString reads it.
        /// </summary>
        Obvirio.Telvivex.Util.IDateTimeUtil DateTimeUtil { get { return new DateTimeUtil(); } }

        public Byte[] RecordKey { get; private set; }
        public OutlookId? Parent { get; private set; }
        public DateTime? RecurrenceExceptionDate { get; private set; }

        public OutlookRecId(
            byte[] recordKey,
            OutlookId? parent,
            DateTime? utcExceptionDate
            ) : this() {
            if ( recordKey == null ) { throw new ArgumentNullException("recordKey"); }
            this.RecordKey = recordKey;
            this.Parent = parent;
            if ( utcExceptionDate.HasValue ) { 
                // ToUniversalTime leaves a Utc value unchanged and converts a Local or Unspecified
                // one from local time, so a local 10:00 and its UTC equivalent store the same
                // ticks and compare equal.
                this.RecurrenceExceptionDate = utcExceptionDate.Value.ToUniversalTime();
            } else {
                this.RecurrenceExceptionDate = null;
            }
        }

        public OutlookRecId(byte[] recordKey)
            : this(recordKey, null, null) {
        }

        public OutlookRecId(byte[] recordKey, DateTime? utcExceptionDate)
            : this(recordKey, null, utcExceptionDate) {
        }

        public static bool operator ==(OutlookRecId me, OutlookRecId other) {
            // Keys match when CompareByteArray returns zero, so two distinct arrays with the same
            // bytes count as equal; the date and parent use lifted nullable equality, where two
            // nulls are equal.
            return Obvirio.Telvivex.Util.ByteArrayHelper.CompareByteArray(me.RecordKey, other.RecordKey) == 0
                && me.RecurrenceExceptionDate == other.RecurrenceExceptionDate
                && me.Parent == other.Parent;
        }

        public static bool operator !=(OutlookRecId me, OutlookRecId other) {
            return !(me == other);
        }

        // Equals method is for IEquatable
        public bool Equals(OutlookRecId other) {
            return this == other;
        }

        public override bool Equals(object obj) {
            if ( obj == null ) { return false; }
            try {
                // Null gives false; casting another type throws InvalidCastException, which becomes
                // false; a boxed OutlookRecId unboxes and compares.
                var other = (OutlookRecId)obj;
                return this.Equals(other);
            } catch ( InvalidCastException ) {
                return false;
            }
        }

        public override int GetHashCode() {
            // Hashes the same three parts that == compares, rendered as text, so ids that are
            // equal under == give equal hash codes.
            var hashableString = String.Format("{0}:{1}:{2}",
                RecordKey.AsHexString(),
                RecurrenceExceptionDate,
                Parent);
            return hashableString.GetHashCode();
        }

        public override string ToString() {
            // abbreviated to keep in log msg
            var recordKey = this.RecordKey.AsHexString();
            var exceptionDate = DateTimeUtil.ToShortIso8601(RecurrenceExceptionDate) ?? "x";
            return String.Format("<Id={0}:{1}>", recordKey.TakeRightmost(12), exceptionDate);
        }
    }
}
