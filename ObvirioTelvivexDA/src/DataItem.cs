using System;

namespace Obvirio.Telvivex.DA
{
    /// <summary>
    /// Contains information about records across client and server dbs
    /// </summary>
    public class DataItem : ObjectBase
	{
		public DataItem ()
		{
		}

        // Guid for the source
        private static string _dataItemId	= "dataItemId";
        private static string _sourceGuid	= "sourceGuid";

        // remote item values - available after first upsync
        private static string _remoteId		= "remoteId";
		private static string _remoteData	= "remoteData";
        private static string _remoteVer	= "remoteVer";

        // local item values - can be updated - version driven by PlistManager
        private static string _localData	= "localData";
        private static string _localVer		= "localVer";

        // sync stats: sync time, ops performed
        private static string _lastDownsyncAt	= "lastDownsyncAt";
        private static string _lastUpsyncAt     = "lastUpsyncAt";
        private static string _actions			= "actions";
        private static string _issues			= "issues";
        private static string _syncInfo			= "syncInfo";

        // the master data item for this data item
        private static string _masterItem       = "masterItemId";
        
        // exception date, UTC, normalized to 00:00:00 yyyy-MM-dd
        private static string _exceptionDate    = "exceptionDate";

        // attachments array
        private static string _attachmentsInfo  = "attachmentsInfo";
        private static string _attUpsyncData    = "attUpsyncData";
        private static string _attDownsyncData	= "attDownsyncData";
  
        /// <summary>
		/// Action flags
		/// </summary>
		[Flags]
        public enum ActionFlags : long
		{
			UpdateLocal  = 0x1,
            CreateRemote = 0x2,
            UpdateRemote = 0x4,
            DeleteRemote = 0x8,
            Insert = UpdateLocal, CreateLocalItem = UpdateLocal,
            Create = CreateRemote,
            Update = UpdateRemote, UpdateRemoteItem = UpdateRemote,
            Delete = DeleteRemote, DeleteRemoteItem = DeleteRemote,
            /// <summary>
            /// Fetch the server copy. A bit of its own: the downsync sweep marks every item still
            /// flagged with it deleted.
            /// </summary>
            Download = 0x10,
        }

		/// <summary>
		/// Issues flags, low byte.
        /// 
        /// Erroneous conditions - when a property of the PList is unexpected - 
        /// remote object vanished, PList corrupt, stuff changed out from underneath us.
		/// </summary>
		[Flags]
        public enum IssueFlags : long
		{
			ItemMissing		= 0x0001,
            ItemDeleted     = 0x0002,
            /// <summary>
            /// A data item is subsidiary to a master item, but the master item cannot
            /// be found. Recover by making this item a master item, or by enticing the 
            /// master item back into the fold. Must be done manually.
            /// </summary>
            MissingMasterDataItem   = 0x0004,

            /// <summary>
            /// (unimplemented)
            /// An update has not been processed - the new data could be slurped by checking
            /// some kind of FP of the data - data FP, fingerprint of the data, to decide whether
            /// to add it or trash it. Data should be processed on app startup but could also be
            /// done with a different user preference.
            /// </summary>
            UnseenData      = 0x0100,

            /// <summary>
            /// (unimplemented)
            /// Data has been updated locally as well as remotely. We need to decide what
            /// level of conflict it is and decide what to do about it.
            /// </summary>
            ConflictingData = 0x0200,
            OptimisticFail  = 0x0400,
            /// <summary>
            /// Masks the conflict group: UnseenData, ConflictingData and OptimisticFail.
            /// </summary>
            DataConflictMask= 0xFF00,

            /// <summary>
            /// These failure bits sit above both the low-byte errors and the 0xFF00 conflict range,
            /// so the groups can be masked apart.
            /// </summary>
            UpsyncFailed    = 0x01000000,
            DownsyncFailed  = 0x02000000,
            MissingItem = ItemMissing, Deleted = ItemDeleted, DownsyncFailure = DownsyncFailed,
            DataConflict = ConflictingData, VersionConflict = OptimisticFail, Conflicts = DataConflictMask,
            CannotAdd = ItemMissing | ItemDeleted,
            CannotUpdate = ItemMissing | ItemDeleted | MissingMasterDataItem
		}

		/// <summary>
		/// Guid for the source
		/// </summary>
		/// <value>
		/// The source GUI.
		/// </value>
        public Guid SourceGuid
        {
            get { 
                // Throws if sourceGuid was never set or is not 16 bytes long.
                var blob = GetProp<byte[]>(_sourceGuid, null);
                return new Guid(blob); 
            }
            set {
                var blob = value.ToByteArray();
                SetProp<byte[]>(_sourceGuid, blob);
            }
        }


		/// <summary>
		/// Id for the remote item
		/// </summary>
		/// <value>
		/// The remote item identifier.
		/// </value>
        public long RemoteItemId
        {
            // A null remoteId, meaning the item was never upsynced, reads as 0. Because of that, 0
            // cannot be told apart from "no remote item".
            get { return GetProp<long? > (_remoteId, null) ?? 0; }
            // The value is stored as long? only so that it matches the nullable column. Setting 0
            // stores 0, not null.
            set { SetProp <long?> (_remoteId, value); }
        }

        /// <summary>
        /// The remote PropertyList in serialized from. This is saved for display purposes, 
        /// only to assist debugging. No behaviors depend on it. 
        /// 
        /// We save the raw bytes because there are
        /// characteristics of different services (like Evernote) that we support, but
        /// do not reproduce exactly. Sending the bytes back instead of the serialized
        /// version ensures that we are sending a lossless copy. So we save the bytes
        /// exactly as we received them, and send up exactly what we were holding onto.
        /// </summary>
        public byte [] RemoteData
        {
            get { return GetProp<byte[]>(_remoteData, null); }
            set { SetProp<byte[]>(_remoteData, value); }
        }
        /// <summary>
        /// Version of the remote item data
        /// </summary>
        /// <value>
        /// The remote version.
        /// </value>
        public long RemoteVersion
        {
            get { return GetProp<long> (_remoteVer, 0); }
            set { SetProp <long> (_remoteVer, value); }
        }

   
        /// <summary>
        /// Local data must be a PList. It can be serialized in any way supported, 
        /// as long as we can use one of the ReaderFactory classes to deserialize it.
        /// We save the local data because the remote provider may not be available
        /// at all times - so we want to be able to see and update it regardless.
        /// </summary>
        /// <value>
        /// The local data.
        /// </value>
        public byte [] LocalData
        {
            get { return GetProp<byte [] >(_localData, null); }
            set { SetProp<byte []> (_localData, value); }
        }
        /// <summary>
        /// Version of the local copy of the item
        /// </summary>
        /// <value>
        /// The local version.
        /// </value>
        public long LocalVersion
        {
            get { return GetProp<long> (_localVer, 0); }
            set { SetProp <long> (_localVer, value); }
        }

		/// <summary>
		/// Last time of downsync
		/// </summary>
		/// <value>
		/// The last downsync time.
		/// </value>
        public DateTime? LastDownsyncAt 
        { 
            get 
            { 
                var val = GetProp <long>(_lastDownsyncAt, 0);
                // Zero or a negative value means "never synced". A null value is stored as 0.
                if(val <= 0)
                    return null;
                return new DateTime(val, DateTimeKind.Utc ); 
            }

            // A local time is converted to UTC first, so reading it back gives the same instant
            // with Kind Utc.
            set { SetProp <long> (_lastDownsyncAt, value.HasValue ? value.Value.ToUniversalTime().Ticks : 0); }
        }

		/// <summary>
		/// Last time of upsync
		/// </summary>
		/// <value>
		/// The last upsync time.
		/// </value>
        public DateTime LastUpsyncAt 
        {
            get { 
                var val = GetProp<long> (_lastUpsyncAt, 0);
                // Unlike LastDownsyncAt, an unset value is not mapped to null. It reads as
                // DateTime.MinValue with Kind Utc.
                return new DateTime (val, DateTimeKind.Utc);
            }
            set { SetProp <long> (_lastUpsyncAt, value.ToUniversalTime().Ticks); }
        }

		/// <summary>
		/// Actions to perform, pending the next sync
		/// </summary>
		/// <value>
		/// The actions.
		/// </value>
        public ActionFlags Actions
        {
            // The stored long is cast directly, so combined flags such as
            // CreateRemote|UpdateRemote (6) are kept.
            get { return (ActionFlags) GetProp<long>( _actions, 0 ); }
            set { SetProp <long> (_actions, (long) value); }
        }

		/// <summary>
		/// Gets or sets the issues state - i.e. any problems that may have occurred
		/// during the last sync.
		/// </summary>
		/// <value>
		/// The issues.
		/// </value>
        public IssueFlags Issues
        {
            get { return (IssueFlags) GetProp<long> (_issues, 0); }
            set { SetProp <long> (_issues, (long) value); }
        }        
        
		/// <summary>
		/// Id of the master data item that this one depends on
		/// </summary>
		/// <value>
		/// The master data item identifier.
		/// </value>
        public long? MasterDataItemId
        {
            get { return GetProp<long?> (_masterItem, null); }
            set { SetProp <long?> (_masterItem, value); }
        }

        /// <summary>
        /// Gets or sets the exception date. If this data item is a subsidiary item, the exception
        /// date is the UTC date of the slave. For instance, if the slave record occurs on April 1
        /// at 7pm EDT, then the date is UTC April 2, 2012, which exceeds the normal master-slave
        /// distancing of +/- 24 hours.
        /// 
        /// We look for master-slave relationships only within a given daily range, +/- a day or so
        /// to make the resolution easy and the comparisons efficient.
        /// </summary>
        /// <value>
        /// The exception date.
        /// </value>
        public DateTime? ExceptionDate
        { 
            // Ticks of zero or less mean no exception date.
            get {
                var val = GetProp <long> (_exceptionDate, 0);
                if(val <= 0)
                    return null;
                return new DateTime (val, DateTimeKind.Utc ); 
            }
            set {
                if(value != null)
                {
                    var dt = value.Value;
                    // Only UTC values are accepted, because truncating a local time would give a
                    // different UTC day.
                    if(dt.Kind != DateTimeKind.Utc)
                        throw new ArgumentException("not UTC");
                    // The time of day is dropped. For example, 2012-04-02 23:30Z is stored as
                    // 2012-04-02 00:00Z.
                    var dt2 = new DateTime (dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Utc);
                    SetProp <long> (_exceptionDate, dt2.Ticks);
                }
                else
                {
                    SetProp<long> (_exceptionDate, 0);
                }
            }
        }

        /// <summary>
        /// Gets or sets the attachment array. This exists in parallel with the remote
        /// item. This stands in for full attachment processing, allowing users to see
        /// basic information about attached files, size, type, etc.
        /// </summary>
        /// <value>
        /// The attachments info, serialized.
        /// </value>
        public string AttachmentsInfo
        {
            // Unlike the other properties, this uses the literal key, which has the same value as
            // _attachmentsInfo.
            get { return GetProp<string> ("attachmentsInfo", null); }
            set { SetProp <string> ("attachmentsInfo", value); }
        }
		
		/// <summary>
		/// The desired downsync attachment data - 
        /// 
        /// Serialized as a PList text string and then converted to a string as 
        /// serialized by AttachmentSyncAccess.DeserializeList 
        /// </summary>
		/// <value>
		/// The incoming attachment data.
		/// </value>
		public string AttDownSyncData
		{
			get { return GetProp<string> (_attDownsyncData, null); }
            set { SetProp<string> (_attDownsyncData, value); }
		}

        /// <summary>
        /// The desired upsync attachment data - 
        /// 
        /// Serialized as a PList text string and then converted to a string as 
        /// serialized by AttachmentSyncAccess.DeserializeList 
        /// </summary>
		/// <value>
		/// The incoming attachment data.
		/// </value>
		public string AttUpsyncData
		{
			get { return GetProp<string> (_attUpsyncData, null); }
            set { SetProp<string> (_attUpsyncData, value); }
		}


        public void Load(RecordReader reader, DataItemAccess access)
        {
            OID = reader.Int64(_dataItemId);
            SetProp<byte[]> (_sourceGuid, reader.Blob(_sourceGuid));
            // remoteId and masterItemId are the only nullable columns here, so they are read with
            // a null default.
            SetProp<long?> (_remoteId, reader.Int64(_remoteId, (long?) null));
            SetProp<byte[]> (_remoteData, reader.Blob(_remoteData));
            SetProp<long> (_remoteVer, reader.Int64(_remoteVer));
            SetProp<byte[]> (_localData, reader.Blob(_localData));
            SetProp<long> (_localVer, reader.Int64(_localVer));
            SetProp<long> (_lastDownsyncAt, reader.Int64(_lastDownsyncAt));
            SetProp<long> (_lastUpsyncAt, reader.Int64(_lastUpsyncAt));
            SetProp<long> (_actions, reader.Int64(_actions));
            SetProp<long> (_issues, reader.Int64(_issues));
            SetProp<long?> (_masterItem, reader.Int64(_masterItem, (long?) null));
            SetProp<long> (_exceptionDate, reader.Int64(_exceptionDate));
            SetProp<string> (_attachmentsInfo, reader.Text(_attachmentsInfo));
            SetProp<string> (_attUpsyncData, reader.Text(_attUpsyncData));
            SetProp<string> (_attDownsyncData, reader.Text(_attDownsyncData));
        }
    }
}
