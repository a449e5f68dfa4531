/*
 * Holds one SourceSchemas row: a source id, schema bytes and a status flag set, all kept as
 * ObjectBase values; Load copies the columns in from a reader.
 */
using System;

namespace Obvirio.Telvivex.DA
{
    public class SourceSchema : ObjectBase
    {
        public long SourceId
        {
            get { return GetProp("sourceId", 0L); }
            set { SetProp("sourceId", value); }
        }

        public byte[] Schema
        {
            get { return GetProp<byte[]>("schema", null); }
            set { SetProp("schema", value); }
        }

        [Flags]
        public enum SchemaStatus : Int64
        {
            None = 0,
            UpdateRequired = 1,
        }

        public SchemaStatus Status
        {
            // Status is stored as an Int64 so that the GetProp<long> read succeeds; a missing
            // value reads as None.
            get { return (SchemaStatus)GetProp("status", 0L); }
            set { SetProp("status", (Int64)value); }
        }

        public void Load(RecordReader reader, SourceSchemaAccess access)
        {
            OID = reader.Int64("schemaId");
            SetProp("sourceId", reader.Int64("sourceId"));
            SetProp("schema", reader.Blob("schema"));
            SetProp("status", reader.Int64("status"));
        }
    }
}
