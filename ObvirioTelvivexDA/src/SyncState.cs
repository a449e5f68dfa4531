/*
 * Holds one SyncStates row: the OID from syncState_id, a sourceId and the last change token, kept
 * as ObjectBase values and filled from a reader by Load.
 */
using System;

namespace Obvirio.Telvivex.DA
{
    public class SyncState : ObjectBase
    {
        #region Data

        public long SourceId
        {
            // Reads 0 when no source id was set.
            get { return GetProp("sourceId", 0L); }
            set { SetProp("sourceId", value); }
        }

        public string LastChangeToken
        {
            get { return GetProp("lastChangeToken", (String)null); }
            set { SetProp("lastChangeToken", value); }
        }

        #endregion

        #region Crud

        public void Load(RecordReader reader, SyncStateAccess access)
        {
            OID = reader.Int64("syncState_id");
            SetProp("sourceId", reader.Int64("sourceId"));
            SetProp("lastChangeToken", reader.Text("lastChangeToken"));
        }
        #endregion
    }
}
