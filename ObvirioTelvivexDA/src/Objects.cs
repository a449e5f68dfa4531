/*
 * Maps rows of the Sources, ManagedSettings, parents and SchemaUpdates tables to ObjectBase
 * subclasses, whose properties read and write named values through GetProp and SetProp. Each
 * access class passes its table name to the SimpleTableAccess base. Its Create builds an empty
 * object and calls that object's Load, which copies the table's id column into OID and the other
 * columns into named values. Guids are stored differently per table: as a 16-byte blob in Sources,
 * and as braced "B" text in ManagedSettings and SchemaUpdates.
 */
using System;
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class Source : ObjectBase
    {
        public Guid SourceGuid
        {
            get {
                // A missing blob reads as Guid.Empty. A present blob must be exactly 16 bytes, or
                // the Guid constructor throws. The setter stores ToByteArray output, which this
                // constructor reads back in the same byte order.
                var blob = GetProp<byte[]>(_sourceGuid);
                var guid = blob == null ? Guid.Empty : new Guid(blob);
                return guid; 
            }
            set { SetProp(_sourceGuid, value.ToByteArray()); }
        }
        private static readonly string _sourceGuid = "sourceGuid";

        public string Provider
        {
            get { return GetProp<string>("provider"); }
            set { SetProp("provider", value); }
        }

        public string SourceBase
        {
            get { return GetProp<string>("source"); }
            set { SetProp("source", value); }
        }

        public string Identifier
        {
            get { return GetProp<string>("identifier"); }
            set { SetProp("identifier", value); }
        }

        /// <summary>
        /// Load writes the raw blob with SetProp rather than going through SourceGuid, so no
        /// conversion happens on load.
        /// </summary>
        public void Load(RecordReader reader, SourceAccess access)
        {
            OID = reader.Int64("sourceId");
            SetProp(_sourceGuid, reader.Blob(_sourceGuid));
            SetProp("provider", reader.Text("provider"));
            SetProp("source", reader.Text("source"));
            SetProp("identifier", reader.Text("identifier"));
        }
    }

    public class SourceAccess : SimpleTableAccess<Source>
    {
        /// <summary>
        /// The table name given to the base is "Sources".
        /// </summary>
        public SourceAccess()
            : base("Sources") { }

        public override void Init(IDataReader reader)
        {
        }

        public override Source Create(RecordReader reader)
        {
            var source = new Source();
            source.Load(reader, this);
            return source;
        }
    }

    public partial class ManagedSetting : ObjectBase
    {
        public string FolderEntryId
        {
            get { return GetProp<string>(_FolderEntryId); }
            set { SetProp(_FolderEntryId, value); }
        }
        private static readonly string _FolderEntryId = "folderEntryId";
        public Guid? SourceGuid
        {
            get
            {
                // The guid is kept as text in this table, and null means no source is set. The
                // setter writes the "B" form "{xxxxxxxx-...}", which the string constructor parses
                // back. Malformed text throws FormatException, because nothing catches it here.
                var guid = GetProp<string>(_SourceGuid);
                if (guid == null)
                {
                    return null;
                }
                else
                {
                    return new Guid(guid);
                }
            }
            set
            {
                if (value.HasValue)
                {
                    SetProp(_SourceGuid, value.Value.ToString("B"));
                }
                else
                {
                    SetProp(_SourceGuid, (string)null);
                }
            }
        }
        private static readonly string _SourceGuid = "sourceGuid";

        public string SettingType
        {
            get { return GetProp<string>(_SettingType); }
            set { SetProp(_SettingType, value); }
        }
        private static readonly string _SettingType = "settingType";

        public byte[] AppliedSettings
        {
            get { return GetProp<byte[]>(_AppliedSettings); }
            set { SetProp(_AppliedSettings, value); }
        }
        private static readonly string _AppliedSettings = "appliedSettings";

        public byte[] AppliedHash
        {
            get { return GetProp<byte[]>(_AppliedHash); }
            set { SetProp(_AppliedHash, value); }
        }
        private static readonly string _AppliedHash = "appliedHash";

        public byte[] TargetSettings
        {
            get { return GetProp<byte[]>(_TargetSettings); }
            set { SetProp(_TargetSettings, value); }
        }
        private static readonly string _TargetSettings = "targetSettings";

        public byte[] TargetHash
        {
            get { return GetProp<byte[]>(_TargetHash); }
            set { SetProp(_TargetHash, value); }
        }
        private static readonly string _TargetHash = "targetHash";

        public SettingStateFlags Issues
        {
            // The flags are stored as a long, and an absent value reads as 0.
            get { return (SettingStateFlags)GetProp<long>(_SettingState, 0); }
            set { SetProp(_SettingState, (long)value); }
        }
        private static readonly string _SettingState = "settingState";

        /// <summary>
        /// Values go straight into named storage with SetProp, so the text guid is not parsed at
        /// load time.
        /// </summary>
        public void Load(RecordReader reader, ManagedSettingAccess access)
        {
            OID = reader.Int64(_SettingId);
            SetProp(_FolderEntryId, reader.Text(_FolderEntryId));
            SetProp(_SourceGuid, reader.Text(_SourceGuid));
            SetProp(_SettingType, reader.Text(_SettingType));
            SetProp(_AppliedSettings, reader.Blob(_AppliedSettings));
            SetProp(_AppliedHash, reader.Blob(_AppliedHash));
            SetProp(_TargetSettings, reader.Blob(_TargetSettings));
            SetProp(_TargetHash, reader.Blob(_TargetHash));
            SetProp(_SettingState, reader.Int64(_SettingState));
        }
        private static readonly string _SettingId = "settingId";
    }

    public class ManagedSettingAccess : SimpleTableAccess<ManagedSetting>
    {
        public ManagedSettingAccess() : base("ManagedSettings") { }

        public override void Init(IDataReader reader)
        {
        }

        public override ManagedSetting Create(RecordReader reader)
        {
            var setting = new ManagedSetting();
            setting.Load(reader, this);
            return setting;
        }
    }

    public class Parent : ObjectBase
    {
        public long StoreId
        {
            get { return GetProp<long>("storeId"); }
            set { SetProp("storeId", value); }
        }

        public string IdentityKey
        {
            get { return GetProp<string>("identityKey"); }
            set { SetProp("identityKey", value); }
        }

        public string Path
        {
            get { return GetProp<string>("path"); }
            set { SetProp("path", value); }
        }

        public void Load(RecordReader reader, ParentAccess access)
        {
            OID = reader.Int64("parentId");
            StoreId = (int)reader.Int64("storeId");
            IdentityKey = reader.Text("identityKey");
            Path = reader.Text("path");
        }
    }

    public class ParentAccess : SimpleTableAccess<Parent>
    {
        /// <summary>
        /// The table name given to the base is "parents".
        /// </summary>
        public ParentAccess() : base("parents") { }

        public override void Init(IDataReader reader) { }

        public override Parent Create(RecordReader reader)
        {
            var p = new Parent();
            p.Load(reader, this);
            return p;
        }
    }

    public class DbSchemaUpdate : ObjectBase
    {
        public Guid UpdateGuid
        {
            get
            {
                // An absent value defaults to an empty string. new Guid("") throws
                // FormatException, which is caught, so missing or malformed guid text reads as
                // Guid.Empty.
                var _guid = GetProp<string>("guid", "");
                try
                {
                    return new Guid(_guid);
                }
                catch (FormatException)
                {
                    return Guid.Empty;
                }
            }
            set { SetProp("guid", value.ToString("B")); }
        }

        public string Comment
        {
            get { return GetProp<string>("comment"); }
            set { SetProp("comment", value); }
        }

        public void Load(RecordReader reader)
        {
            OID = reader.Int64("updateId");
            SetProp("guid", reader.Text("guid"));
            SetProp("comment", reader.Text("comment"));
        }

        public static string VersionProp = "schema_version";
    }

    internal class DbSchemaUpdateAccess : SimpleTableAccess<DbSchemaUpdate>
    {
        public DbSchemaUpdateAccess() : base("SchemaUpdates") { }

        /// <summary>
        /// Unlike the other Load methods, this one takes no access argument.
        /// </summary>
        public override DbSchemaUpdate Create(RecordReader reader)
        {
            var update = new DbSchemaUpdate();
            update.Load(reader);
            return update;
        }
    }
}
