/*
 * Binds one list, identified by web URL and list GUID, to its persisted source record. Init must
 * run inside a transaction before the members that use the source, the sync state or the schema
 * manager, because only Init sets those fields. The class caches the remote schema and raises
 * SchemaChanged only after a schema change commits successfully. It raises ItemsChanged when
 * callers report updated items. Static helpers turn string and byte dictionaries into bytes
 * through the active add-in's serialization manager. Two controllers are equal when their URL and
 * list GUID match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Util;
using Obvirio.Telvivex.Schema.SP;

namespace Obvirio.Telvivex.SmrtSync
{
    internal class SourceController {
        /// <summary>
        /// Handler exceptions caught by the two Fire methods are logged here.
        /// </summary>
        private readonly ILogger Log = LogManager.Create(typeof(SourceController));

        private readonly ModelAccess ModelAccess = new ModelAccess();

        private Uri webUrl;
        private Guid listGuid;

        /// <summary>
        /// Set by Init. Until Init runs, these stay null.
        /// </summary>
        private Source source;
        private SyncState syncState;
        private SourceSchema sourceSchema;
        private SourceSchemaManager ssm;
        /// <summary>
        /// Lazily filled by GetRemoteSchema and cleared by SetRemoteSchema.
        /// </summary>
        private RemoteSchema cachedSchema;

        public event SchemaChangedHandler SchemaChanged;
        
        public event ItemsChangedHandler ItemsChanged;

        /// <summary>
        /// Taken only while copying an event delegate into a local variable. Handlers then run
        /// outside the lock.
        /// </summary>
        private readonly object _eventLock = new object();

        public SourceController(Uri webUrl, Guid listGuid)
        {
            this.webUrl = webUrl;
            this.listGuid = listGuid;
        }

        public long SourceId
        {
            get
            {
                if (source == null)
                {
                    throw new InvalidOperationException("Not initialized");
                }
                return source.OID;
            }
        }

        public Uri WebUrl
        {
            get { return webUrl; }
        }

        public Guid ListId
        {
            get { return listGuid; }
        }

        internal static Guid ComputeSourceGuid(Uri webUrl, Guid listId)
        {
            if (webUrl == null) throw new ArgumentNullException("webUrl");
            if (listId == Guid.Empty) throw new ArgumentNullException("listId");
            var hostPort = webUrl.GetComponents(UriComponents.Host, UriFormat.Unescaped);
            var path = webUrl.GetComponents(UriComponents.Path, UriFormat.Unescaped);
            var hashInput = string.Format("{0}/{1}/{2}",
                hostPort.ToLower(),
                path.TrimEnd('/'),
                listId.ToString("B"));
            var hash = HashUtil.StringSHA1(hashInput);
            return HashUtil.TruncateHashToGuid(hash);
        }

        private Guid ComputeSourceGuid()
        {
            return ComputeSourceGuid(webUrl, listGuid);
        }
        public Guid SourceGuid
        {
            get { return source.SourceGuid; }
        }

        /// <summary>
        /// Init requests a commit because looking up the source and its per-source records through
        /// Ensure may create them.
        /// </summary>
        public void Init(IAtomicTx atx)
        {
            atx.MustCommit();
            var oh = atx.Oh;

            var expectedSourceGuid = ComputeSourceGuid();
            
            source = ModelAccess.EnsureSpSource(atx, expectedSourceGuid, webUrl, listGuid);

            long srcId = source.OID;
            // The sync state and schema records are keyed by the source's OID, so each source has
            // its own.
            syncState = oh.Ensure(new SyncState { SourceId = srcId }, new SyncState { SourceId = srcId });
            sourceSchema = oh.Ensure(new SourceSchema { SourceId = srcId }, new SourceSchema { SourceId = srcId });

            ssm = new SourceSchemaManager(srcId);
            ssm.EnsureSchema(atx, true);
        }

        public class SchemaChangedEventArgs
        {
            public RemoteSchema OldSchema;
            public RemoteSchema NewSchema;
        }

        public class ItemsChangedEventArgs
        {
            public IList<long> ModifiedDataItems;
        }

        public delegate void SchemaChangedHandler(SourceController sender, SchemaChangedEventArgs args);

        public delegate void ItemsChangedHandler(SourceController sender, ItemsChangedEventArgs args);

        /// <summary>
        /// Both lists should be treated as read-only
        /// </summary>
        private void FireSchemaChanged(RemoteSchema oldSchema, RemoteSchema newSchema)
        {
            // If any handler throws, later handlers in the invocation list do not run. The
            // exception is logged as critical and not rethrown.
            try
            {
                SchemaChangedHandler e;
                lock (_eventLock) {
                    e = SchemaChanged;
                }
                if (e != null)
                {
                    var eargs = new SchemaChangedEventArgs
                    {
                        OldSchema = oldSchema,
                        NewSchema = newSchema,
                    };
                    e(this, eargs);
                }
            }
            catch (Exception ex)
            {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Modified data items list should be treated like a read-only IList
        /// </summary>
        private void FireItemsChanged(IList<long> updatedIds)
        {
            try
            {
                ItemsChangedHandler e;
                lock (_eventLock)
                {
                    e = ItemsChanged;
                }
                if (e != null)
                {
                    var eargs = new ItemsChangedEventArgs
                    {
                        ModifiedDataItems = updatedIds ?? new List<long>()
                    };
                    e(this, eargs);
                }
            }
            catch (Exception ex)
            {
                Log.Critical(ex);
            }
        }

        /// <summary>
        /// Only raises ItemsChanged. Nothing is stored.
        /// </summary>
        public void MarkDataItemsUpdated(IList<long> updatedIds)
        {
            FireItemsChanged(updatedIds);
        }

        private static SerializationManager SerializationManager
        {
            // Resolved from the active add-in module on every access.
            get { return AddinModule.Active.SerializationManager; }
        }

        /// <summary>
        /// Values are boxed to object so that one Serialize overload serves both string data and
        /// byte-array signatures.
        /// </summary>
        public static byte[] SerializeData(IAtomicTx atx, IDictionary<string, string> data)
        {
            return SerializationManager.Serialize(atx,
                data.ToDictionary(p => p.Key, p => (object)p.Value));
        }

        public static byte[] SerializeManifestSig(IAtomicTx atx, IDictionary<string, byte[]> data)
        {
            return SerializationManager.Serialize(atx,
                data.ToDictionary(p => p.Key, p => (object)p.Value));
        }

        /// <summary>
        /// A null blob yields a new empty dictionary instead of an exception.
        /// </summary>
        public static IDictionary<string, string> DeserializeData(byte[] data)
        {
            if (data == null)
            {
                return new Dictionary<string, string>();
            }
            return SerializationManager.Deserialize(data);
        }

        public static IDictionary<string, byte[]> DeserializeManifestSig(byte[] data)
        {
            if (data == null)
            {
                return new Dictionary<string, byte[]>();
            }
            return SerializationManager.DeserializeManifestSig(data);
        }

        public string GetLastChangeToken(IAtomicTx atx)
        {
            // Returns the in-memory value loaded by Init or last stored by SetLastChangeToken.
            return syncState.LastChangeToken;
        }

        public void SetLastChangeToken(IAtomicTx atx, string changeToken)
        {
            // The in-memory copy changes before the update is written and the commit is requested.
            syncState.LastChangeToken = changeToken;
            atx.Oh.Update(syncState);
            atx.MustCommit();
        }

        public RemoteSchema GetRemoteSchema(IAtomicTx atx)
        {
            // A null result from the manager is not cached, so the next call asks again.
            return cachedSchema ?? (cachedSchema = ssm.GetSchema(atx));
        }

        public void SetRemoteSchema(IAtomicTx atx, RemoteSchema schema)
        {
            // The old schema is read first, possibly from the store, so that it can be handed to
            // listeners.
            var currentSchema = GetRemoteSchema(atx);
            // Clearing the cache makes the next GetRemoteSchema reload the stored value.
            cachedSchema = null; // flush cached value

            ssm.SetSchema(atx, schema);
            // SchemaChanged fires only from the commit callback and only on success. Listeners
            // therefore never see a schema whose transaction failed.
            atx.MustCommit(args =>
            {
                if (args.Success)
                {
                    FireSchemaChanged(currentSchema, schema);
                }
            });
        }

        public void MarkSchemaForUpdate(IAtomicTx atx, bool val)
        {
            ssm.MarkSchemaUpdateRequired(atx, val);
        }

        public bool IsSchemaUpdateRequired(IAtomicTx atx)
        {
            return ssm.IsSchemaUpdateRequired(atx);
        }

        public override string ToString()
        {
            // Formats as the URL, a colon and the list GUID in braces.
            return WebUrl + @":" + ListId.ToString("B");
        }

        private bool Equals(SourceController other)
        {
            // Uri's == operator compares values, so two Uri instances for the same address are
            // equal.
            return webUrl == other.webUrl &&
                   listGuid == other.listGuid;
        }

        public override bool Equals(object obj)
        {
            var compObj = obj as SourceController;
            if (compObj == null)
                return false;
            return Equals(compObj);
        }

        public override int GetHashCode()
        {
            // Built from the same two fields that Equals compares, so equal controllers get equal
            // hash codes.
            return webUrl.GetHashCode() ^ listGuid.GetHashCode();
        }

        /// <summary>
        /// Returns a list of the ontology tag children of the "Category" column in this SP connection
        /// </summary>
        public List<string> GetCategoryFieldSchema(IAtomicTx atx)
        {
            RemoteSchema schema = this.GetRemoteSchema(atx);
            // Lists other than events lists get null rather than an empty list.
            if (schema.BaseType != RemoteSchema.RemoteBaseType.EventsList)
                return null;
            // Looks up the calendar Category column as a choice field and returns that schema's
            // own Options list.
            ItemSchema.Choice fieldItemSchema = schema.GetItemSchema(SpFieldNames.Calendar.Category) as ItemSchema.Choice;
            return fieldItemSchema.Options;
        }
    }
}
