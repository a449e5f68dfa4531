using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.OutlookSupport;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Serializes and deserializes messages with a key map to reduce redundant strings
    /// </summary>
    /// <remarks>
    /// This class differs from <see cref="Obvirio.Telvivex.Util.KeyValueSerializer"/> in that it
    /// persists the key map in the DAS KVS table.
    /// </remarks>
    internal class SerializationManager
    {
        private ILogger Log = LogManager.Create( typeof( SerializationManager ) );

        // Checksum entropy for substituted keys
        private const Int16 KvsChecksumEntropy             = 22431;

        // Key to use for storing serialization manager's data
        private const string CoreDataKvsKeyMap = "KVS.KeyMap";

        // Instance KVS
        private readonly KeyValueSerializer kvs;

        /// <summary>
        /// Create a new SerializationManager object.
        /// </summary>
        /// <param name="atx">Transaction against source's store object.</param>
        public SerializationManager( IAtomicTx atx )
        {
            // Any failure reading the stored key map is logged and swallowed; the manager then
            // starts with an empty map instead.
            try
            {
                // Restore key map if one already exists
                DA.CoreState serState = atx.Oh.FindFirst( new DA.CoreState() { Name = CoreDataKvsKeyMap } );
                if ( serState != null && serState.Value != null )
                {
                    SerializationInfo serInfo = XmlUtil.DeserializeBlob<SerializationInfo>( serState.Value );
                    this.kvs = new KeyValueSerializer( KvsChecksumEntropy, serInfo.KeyMap );
                }
            }
            catch ( Exception ex )
            {   // Just eat exceptions here
                Log.Warning( "Failed to load serialization info", ex );
            }

            // Worst case initialize a new empty sort state
            // Best case we create a new shared one if nothing exists
            if ( this.kvs == null )
            {
                Log.General("Creating new serialization info");
                // With an empty map, the first Serialize call that reports a change stores the map
                // under KVS.KeyMap.
                this.kvs = new KeyValueSerializer( KvsChecksumEntropy, new Dictionary<string, int>() );
            }
        }

        /// <summary>
        /// Create a new SerializationManager object from supplied state.
        /// </summary>
        /// <param name="kvsData">Previously serialized serialization info.</param>
        public SerializationManager( byte[] kvsData )
        {
            // Unlike the transaction constructor, this one lets deserialization errors propagate
            // instead of falling back to an empty map.
            if ( kvsData == null )
            {
                throw new ArgumentNullException( "kvsData" );
            }

            SerializationInfo serInfo = XmlUtil.DeserializeBlob<SerializationInfo>( kvsData );
            this.kvs = new KeyValueSerializer( KvsChecksumEntropy, serInfo.KeyMap );
        }

        /// <summary>
        /// Serializes a message to a byte array.
        /// </summary>
        /// <param name="atx">Transaction for source.</param>
        /// <param name="data">Data to serialize.</param>
        /// <returns>Serialized message data.</returns>
        /// <remarks>
        /// <para>Only fields with non-null values will be serialized.</para>
        /// <para>Fields with empty strings will be serialized.</para>
        /// </remarks>
        public byte[] Serialize( IAtomicTx atx, IDictionary<string, object> data )
        {
            using ( MemoryStream ms = new MemoryStream() )
            using ( Util.StreamUtil.BinaryWriter bw = new Util.StreamUtil.BinaryWriter( ms ) )
            {
                // Every message starts with a 7-bit encoded options header; BasicKVS is 1, so the
                // header is the single byte 0x01.
                bw.Write7BitEncodedInt( (int)SerializedOptions.BasicKVS );
                // Flushed before kvs writes to ms directly, so the header bytes come before the
                // payload.
                bw.Flush();

                Boolean isChanged;
                kvs.SerializeToStream( ms, data, true, out isChanged );

                // If message was changed, we need to persist key map
                if ( isChanged )
                {
                    // Saved in the same transaction as the message, so the stored map stays in
                    // step with the messages written through it.
                    SerializationInfo serInfo = new SerializationInfo { KeyMap = kvs.KeyMap };
                    
                    DA.CoreState serState = atx.Oh.Ensure( new DA.CoreState() { Name = CoreDataKvsKeyMap } );
                    serState.Value = XmlUtil.SerializeAsBlob( serInfo, XmlUtil.SerializeFlags.Deflate );
                    atx.Oh.Update(serState);

                    atx.MustCommit();
                }

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Deserializes a message.
        /// </summary>
        /// <param name="data">Serialized message data.</param>
        /// <returns>Message object.</returns>
        private IDictionary<string, object> DeserializeGeneric( byte[] data )
        {
            if ( data == null )
            {
                throw new ArgumentNullException( "data" );
            }

            using ( MemoryStream ms = new MemoryStream( data ) )
            {
                using ( Util.StreamUtil.BinaryReader br = new Util.StreamUtil.BinaryReader( ms ) )
                {
                    // A header without the BasicKVS bit is only logged; decoding continues with
                    // the key map regardless.
                    SerializedOptions ops = (SerializedOptions)br.Read7BitEncodedInt();
                    if ( ( ops & SerializedOptions.BasicKVS ) != SerializedOptions.BasicKVS )
                    {
                        Log.Warning( "Invalid serialization: options='{0}'", null, ops );
                    }

                    return kvs.DeserializeFromStream( ms );
                }
            }
        }

        public IDictionary<string, string> Deserialize( byte[] data )
        {
            // Values are converted with ToString; null stays null, and a byte[] value becomes the
            // text "System.Byte[]".
            return DeserializeGeneric( data ).ToDictionary( p => p.Key, p => ( p.Value == null ) ? null : p.Value.ToString() );
        }

        public IDictionary<string, string> DeserializeSafe( byte[] data )
        {
            // Null input yields an empty dictionary rather than the ArgumentNullException from
            // DeserializeGeneric.
            if ( data == null )
            {
                return new Dictionary<string, string>();
            }
            return Deserialize( data );
        }


        public IDictionary<string, byte[]> DeserializeManifestSig( byte[] data )
        {
             // Entries whose value is neither null nor byte[] are dropped; null values are kept as
             // null.
             return DeserializeGeneric( data ).Where( p => ( p.Value == null || p.Value is byte[] )).ToDictionary( p => p.Key, p => p.Value as byte[] ); 
        }


        /// <summary>
        /// Serialization information saved in core files table.
        /// </summary>
        [DataContract( Name = "SerializationManager.SerializationInfo", Namespace = "https://www.sync-vendor.example" )]
        private class SerializationInfo
        {
            /// <summary>
            /// Stored key map blobs are matched by this member name and the contract name above.
            /// </summary>
            [DataMember( Name = "KeyMap" )]
            public Dictionary<string, int>          KeyMap      = new Dictionary<string, int>();
        }

        /// <summary>
        /// Available options for serialization
        /// </summary>
        [Flags]
        private enum SerializedOptions 
        {
            /// <summary>
            /// Bit flags read from the message header; Serialize writes only BasicKVS.
            /// </summary>
            BasicKVS    = 0x1,
            Deflate     = 0x2
        };
    }
}
