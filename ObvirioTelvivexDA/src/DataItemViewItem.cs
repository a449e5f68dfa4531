/*
 * Represents one row of DataItems_ViewItems, linking a DataItem to an optional view item under a
 * parent, with a link state, a sync time and state flags. Each property reads and writes
 * ObjectBase storage under the column-name keys below, and Load fills that storage from a record,
 * so getters, setters and Load must use the same keys.
 */
using System;

namespace Obvirio.Telvivex.DA
{
	public partial class DataItemViewItem : ObjectBase
	{
		public DataItemViewItem ()
		{
		}

		public enum LinkStates : int
		{
			NotConnected = 0,
			Connected = 1,
			Disabled = 2,
			NotLinked = NotConnected, Unconnected = NotConnected,
			Enabled = Connected, PrimaryLinked = Connected, Active = Connected
		}

        #region implementation

		/// <summary>
		/// These strings are both the column names Load reads and the property keys; the sync time
		/// uses the key daSyncedAt.
		/// </summary>
		private static readonly string _dvItemId    = "dvItemId";
		private static readonly string _dataItemId  = "dataItemId";
		private static readonly string _viewItemId  = "viewItemId";
		private static readonly string _parentId    = "parentId";
		private static readonly string _linkState   = "linkState";
		private static readonly string _dataItemSyncedAt= "daSyncedAt";
		private static readonly string _state       = "state";



        #endregion

        /// <summary>
        /// Id of DataItem on this side
        /// </summary>
		public long DataItemId {
			get { return GetProp<long> (_dataItemId, 0); }
			set { SetProp<long> (_dataItemId, value); }
		}
        
		/// <summary>
        /// Id of ViewItem on this side
		/// </summary>
		public long? ViewItemId {
			get { return GetProp<long?> (_viewItemId, null); }
			set { SetProp<long?> (_viewItemId, value); }
		}

        /// <summary>
        /// Id of item that is the parent DataItem (not necessarily the same as this DataItem)
        /// </summary>
        public long ParentId {
			get { return GetProp<long> (_parentId, 0); }
			set { SetProp<long> (_parentId, value); }
		}

		public LinkStates LinkState{
			// Stored as a long: a stored 2 reads back as Disabled, and a number outside the enum
			// is cast through unchanged.
			get { return (LinkStates)GetProp<long> (_linkState, 0);}
			set { SetProp<long> (_linkState, (int)value); }
		}

		public DateTime DataItemSyncedAt{
			// Ticks are read back as UTC, so a stored 0 yields DateTime.MinValue rather than null.
			get{var dt = GetProp<long> (_dataItemSyncedAt, 0);
                return new DateTime(dt, DateTimeKind.Utc);
                }
            set { SetProp<long> (_dataItemSyncedAt, value.ToUniversalTime().Ticks); }
		}

		public StateFlags State {
            get { return (StateFlags) GetProp<long> (_state, 0); }
            set { SetProp<long> (_state, (long)value); }
		}

		public void Load(RecordReader reader, DataItemViewItemAccess access)
		{
			OID = reader.Int64(_dvItemId);
			SetProp (_dataItemId, reader.Int64(_dataItemId));
			// ViewItemId is read with a null fallback so it can stay null; the other integer
			// columns use the plain overload.
			SetProp<long?> (_viewItemId, reader.Int64(_viewItemId, (long?) null));
			SetProp (_parentId, reader.Int64(_parentId));
			SetProp (_linkState, reader.Int64(_linkState));
			SetProp (_dataItemSyncedAt, reader.Int64(_dataItemSyncedAt));
			SetProp (_state, reader.Int64(_state));
		}
	}
}
