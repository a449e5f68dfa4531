/*
 * Holds one group-to-user link row: its own OID from group_user_oid, plus group_oid and user_oid
 * values that read as 0 when not set.
 */
using System;

namespace Obvirio.Telvivex.DA
{
    public class SpGroupUser : ObjectBase
    {
        public Int64 GroupOID
        {
            get { return GetProp("group_oid", 0L); }
            set { SetProp("group_oid", value); }
        }

        public Int64 UserOID
        {
            get { return GetProp("user_oid", 0L); }
            set { SetProp("user_oid", value); }
        }

        public void Load(RecordReader reader)
        {
            OID = reader.Int64("group_user_oid");
            SetProp("group_oid", reader.Int64("group_oid"));
            SetProp("user_oid", reader.Int64("user_oid"));
        }
    }
}
