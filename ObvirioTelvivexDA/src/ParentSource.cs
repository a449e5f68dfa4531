using System;

namespace Obvirio.Telvivex.DA
{
    /// <summary>
    /// A row of Parents_Sources, linking a parent id to a source GUID, with an active marker and
    /// pending plugin actions.
    /// </summary>
    public class ParentSource : ObjectBase
	{
        private static readonly string _parentId 	= "parentId";
        private static readonly string _sourceGuid	= "sourceGuid"; // Guid for the source
        private static readonly string _isActive	= "isActive";   // 1 for only one row of a given id
        private static readonly string _actions		= "actions";	// actions to be performed

        /// <summary>
        /// These are internal flags that tell the underlying plugin how to do what's
        /// been asked for.
        ///
        /// In theory, this should move to the individual plugin, which would then be
        /// responsible for persistence.
        /// </summary>
        [Flags]
        public enum Action : long
        {
            /// <summary>
            /// Performing a sync requires all materialized items to be obtained, if possible.
            /// When we assign a source library to a parent, this is the flag that tells the
            /// parent to get the library items.
            /// </summary>
            RefreshAllMaterializedItems = 0x1,
            ForceRewrite = RefreshAllMaterializedItems,
        }
		public ParentSource()
		{
		}

		public long ParentId 
		{
			get { return GetProp<long>(_parentId, 0); }
			set { SetProp<long>(_parentId, value); }
		}

        /// <summary>
        /// The Guid constructor throws if the blob is null or is not 16 bytes long. A row always
        /// needs sourceGuid set before this is read.
        /// </summary>
        public Guid SourceGuid
        {
            get
            {
                byte[] blob = GetProp<byte[]>(_sourceGuid, null);
                return new Guid(blob);
            }
            set
            {
                // Guid.ToByteArray uses the mixed-endian layout, so the blob can only be read back
                // through new Guid(byte[]), not compared as a text GUID.
                var blob = value.ToByteArray();
                SetProp<byte[]>(_sourceGuid, blob);
            }
        }
        /// <summary>
        /// Only one row of a given ParentId may be active at any given time. Up til now
        /// that has always meant that new rows must deactivate all the others. This flag
        /// is an association, not a per-row value, but it *is* the best place to keep track
        /// of the state, which is why it's here.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Any nonzero stored value counts as active.
                var num = GetProp<long>(_isActive, 0);
                return num != 0;
            }
            set
            {
                long num = value ? 1 : 0;
                SetProp<long>(_isActive, num);
            }
        }

        /// <summary>
        /// Internal plugin flags that get set when the Parent is assigned a new source library.
        /// The flags are polled, set to zero, and perform their actions in a given subsequent sync.
        /// </summary>
        public Action Actions
        {
            // Unknown bits are kept through the cast, so flags added later survive a round trip.
            get { return (Action) GetProp<long>(_actions, 0); }
            set { SetProp<long>(_actions, (long)value); }
        }  
        
		public void Load (RecordReader reader, ParentSourceAccess access)
		{
			OID = reader.Int64("parentSourceId");
            SetProp<long>(_parentId, reader.Int64(_parentId));
            SetProp<byte[]> (_sourceGuid, reader.Blob(_sourceGuid));
            SetProp<long>(_isActive, reader.Int64(_isActive));
            SetProp<long> (_actions, reader.Int64(_actions));
		}
		
	}
}
