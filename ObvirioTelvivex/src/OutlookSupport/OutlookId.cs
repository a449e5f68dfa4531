/*
 * Identifies an Outlook item by entry ID and store ID, optionally narrowed to one occurrence of a
 * recurring item by an exception date. Byte-array IDs go through AsHexString, and the shorter
 * constructors chain down to the three-argument one, so every instance is built there. Equality
 * and hashing use only EntryId and RecurrenceExceptionDate: two ids that differ only in StoreId
 * compare equal. WithRecurrenceException returns a new value and leaves the receiver unchanged.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MarkupConverter;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.OutlookSupport
{
    [Serializable]
    public struct OutlookId : IEquatable<OutlookId>
    {
        public string EntryId { get; private set; }
        public string StoreId { get; private set; }

        DateTime? _exceptionDate;
        public DateTime? RecurrenceExceptionDate
        {
            get { return _exceptionDate; }
            private set 
            {
                _exceptionDate = value;
            }
        }
        /// <summary>
        /// The call to this() zero-initialises the struct so the auto-properties can be assigned in
        /// the body.
        /// </summary>
        public OutlookId(string entryId, string storeId, DateTime? exceptionDate)
            : this()
        {
            EntryId = entryId;
            StoreId=storeId;
            RecurrenceExceptionDate = exceptionDate;
        }

        public OutlookId(byte [] entryId, string storeId, DateTime? recurrenceDate)
            : this(entryId.AsHexString(), storeId, recurrenceDate)
        { }

        public OutlookId(Folder _folder)
            : this(_folder.EntryID, _folder.StoreID) { }
            
        public OutlookId(string entryId): this(entryId, null) { }
        public OutlookId(string entryId, string storeId): this(entryId,storeId, null) { }
        public OutlookId(byte [] entryId, string storeId): this(entryId.AsHexString(),storeId, null) { }
  

        /// <summary>
        /// Example: a Local 10:00 date in a UTC+2 zone is stored as 08:00 UTC. An Unspecified Kind
        /// is rejected because ToUniversalTime would have to guess its zone. An id that already has
        /// a date throws instead of being replaced.
        /// </summary>
        public OutlookId WithRecurrenceException (DateTime exceptionDate) {
            if (RecurrenceExceptionDate.HasValue)
                throw new Exception("already has exception date");

            if (exceptionDate.Kind != DateTimeKind.Local && exceptionDate.Kind != DateTimeKind.Utc)
                throw new ArgumentException("invalid date-kind");

            return new OutlookId(EntryId, StoreId, exceptionDate.ToUniversalTime());
        }

        /// <summary>
        /// StoreId is not compared. A null exception date equals only another null date.
        /// </summary>
        public static bool operator ==(OutlookId me, OutlookId other)  {
            if(me.EntryId!=other.EntryId)
                return false;

            return me.RecurrenceExceptionDate == other.RecurrenceExceptionDate;
        }

        public static bool operator !=(OutlookId me, OutlookId other)  {
            return ! (me == other);
        }
        #region IEquatable<OutlookId> Members

        public bool Equals(OutlookId other)
        {
            return this == other;
        }

        #endregion


        public override bool Equals(object obj) {
            try {
                // A null argument gives false; a non-OutlookId argument makes the unboxing cast
                // throw InvalidCastException, which gives false.
                if (obj == null)
                    return false;
                return Equals((OutlookId) obj);
            }
            catch (InvalidCastException) {
                return false;
            }
        }

        /// <summary>
        /// Formats the same two fields that == compares, so ids that are equal always get the same
        /// hash.
        /// </summary>
        public override int GetHashCode() {
            return string.Format("{0}:{1}", EntryId, RecurrenceExceptionDate).GetHashCode();
        }

        /// <summary>
        /// A default-constructed id has a null EntryId, so it is shown as "[No ID]". A missing
        /// exception date prints as "x", and a present one uses the round-trip "o" format.
        /// </summary>
        public override string ToString() {
            return string.Format("<ID={0}:{1}>", (EntryId ?? "[No ID]").TakeRightmost(12), 
                                                 RecurrenceExceptionDate.HasValue ? RecurrenceExceptionDate.Value.ToString("o") : "x");  
        }

    }



}
