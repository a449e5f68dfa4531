/*
 * Serializes a string-keyed dictionary of null, string or byte-array values into a compact binary
 * form that refers to keys by small integer ids instead of their text. Ids come from a key
 * registry, so a stream can only be read by an instance holding the same key-to-id map. Each
 * stream ends with a 16-bit XOR checksum of the key hashes seeded with checksumEntropy, which the
 * reader checks after the last value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Obvirio.Telvivex.Util
{
   internal class KeyValueSerializer
   {
      /// <summary>
      /// Tags 0 and 1 are fixed; strings and blobs write 2 × byteCount plus their offset, so
      /// strings get even tags from 20 and blobs odd tags from 21, and parity tells them apart when
      /// reading.
      /// </summary>
      enum SerializedTypes
      {
         Null        = 0,
         EmptyString = 1,
         StringOffset= 20,
         BlobOffset  = 21,
      }

      /// <summary>
      /// keyMap and idMap are kept as inverses of each other; RegisterKey and the constructor
      /// update both.
      /// </summary>
      readonly IDictionary<string, int>    keyMap = new Dictionary<string, int>();

      readonly IDictionary<int, string >   idMap  = new Dictionary<int, string>();

      short                                checksumEntropy;

      /// <summary>
      /// Highest id handed out so far; ids start at 1 because 0 ends the lists in the stream.
      /// </summary>
      int                                  lastId;

      public KeyValueSerializer(short checksumEntropy)
      {
         this.checksumEntropy = checksumEntropy;
      }

      public KeyValueSerializer(short checksumEntropy, IDictionary<string, int> existingKeys)
      :  this(checksumEntropy, -1, existingKeys)
      {
      }

      KeyValueSerializer(short checksumEntropy, int lastId, IDictionary<string, int> existingKeys)
      {
          if(existingKeys == null) {
             throw new ArgumentException("existingKeys");
          }
          //----
          if(lastId < 0) {
             // e.g. existing ids 3 and 7 give lastId 7, so the next registered key gets 8; an
             // empty map starts at 0.
             lastId = existingKeys.Count > 0 ? existingKeys.Values.Max() : 0;
          }
          //----
          if(existingKeys.Any(x => string.IsNullOrEmpty(x.Key) || !(x.Value > 0))) {
             throw new ArgumentException("existingKeys invalid");
          }
          //----
          this.checksumEntropy = checksumEntropy;
          this.lastId = lastId;
          this.keyMap = new Dictionary<string,int>(existingKeys);
          this.idMap  = keyMap.ToDictionary(p => p.Value, p => p.Key);
      }
      public int ChecksumEntropy {
         get {
             return checksumEntropy;
         }
      }
      public Dictionary<string, int> KeyMap {
         get {
             // Returns a copy, so callers cannot change the registry through it.
             return new Dictionary<string, int>(keyMap);
         }
      }
      public int LastId {
         get {
             return lastId;
         }
      }
      public int RegisterKey(string key)
      {
         if(string.IsNullOrEmpty(key)) {
            throw new ArgumentException("key");
         }

         if(keyMap.ContainsKey(key)) {
            // An already known key yields 0 rather than its id; SerializeToStream reads the id
            // back from keyMap instead.
            return 0;
         }

         int    nextId     = ++lastId;
         keyMap[key]       = nextId;
         idMap[nextId]     = key;
         return lastId;
      }

      //----
      public void SerializeToStream(Stream stream, IDictionary<string, object> data, bool autoRegister, out bool registeredKey)
      {
         registeredKey = false;

         // The checksum is order-independent because it only XORs key hashes; only its low 16 bits
         // are stored.
         int checksum = checksumEntropy;
         using(var writer = new StreamUtil.BinaryWriter(stream))
         {
            // This leading 0 is read and discarded by DeserializeFromStream.
            writer.Write7BitEncodedInt(0);  //---- null id term the KeyTable list
            foreach (var p in data)
            {
               var key    = p.Key;
               var value  = p.Value;

               int id;
               if(!keyMap.TryGetValue(key, out id)) {
                  if(autoRegister) {
                     RegisterKey(key);
                     id            = keyMap[key];
                     registeredKey = true;
                  } else {
                     // Without autoRegister an unknown key fails the whole write, after earlier
                     // entries were already written to the stream.
                     throw new SerializationException(string.Format("Key not registered: key='{0}'", key));
                  }
               }

               checksum ^= key.GetHashCode();
               writer.Write7BitEncodedInt(id);
               WriteValue(writer, value);
            }

            writer.Write7BitEncodedInt(0);  //---- null id term the value list
            writer.Write((short) (checksum & 0xFFFF));
         }
      }

      //----
      public byte[] Serialize(IDictionary<string, object> data, bool autoRegister, out bool registeredKey)
      {
         using(var stream = new MemoryStream()) {
            SerializeToStream(stream, data, autoRegister, out registeredKey);
            // MemoryStream.ToArray still returns the contents after Close.
            stream.Close();
            return stream.ToArray();
         }
      }

      //----
      public IDictionary<string, object> DeserializeFromStream(Stream stream)
      {
         if(stream == null) {
            throw new ArgumentNullException("stream");
         }
         var data     = new Dictionary<string, object>();
         int checksum = checksumEntropy;
         using(var reader = new StreamUtil.BinaryReader(stream))
         {
            int nullId = reader.Read7BitEncodedInt();

            int id;
            // Reads id-value pairs until id 0; a repeated id overwrites the earlier value, and an
            // id missing from idMap aborts the read.
            while((id = reader.Read7BitEncodedInt()) != 0) {
               string key;
               if(idMap.TryGetValue(id, out key)) {
                  checksum    ^= key.GetHashCode();
                  data[key]    = ReadValue(reader);
               } else {
                  throw new SerializationException(string.Format("Unregistered id, data corrupt: id='{0}'", id));
               }
            }

            var expChecksum = reader.ReadInt16();
            // Both sides are masked because ReadInt16 sign-extends, e.g. a stored 0xFFFF reads
            // back as -1 and masks to 0xFFFF to match.
            if((checksum & 0xFFFF) != (expChecksum & 0xFFFF)) {
               throw new SerializationException(string.Format("Checksum wrong: expected='{0}' found='{1}'", checksum & 0xFFFF, expChecksum & 0xFFFF));
            }
         }
         return data;
      }

      //----
      public IDictionary<string, object> Deserialize(byte[] data)
      {
         if(data == null) {
            throw new ArgumentNullException("data");
         }
         using(var stream = new MemoryStream(data)) {
            return DeserializeFromStream(stream);
         }
      }

      //----
      void WriteValue(StreamUtil.BinaryWriter writer, object value)
      {
         if(value == null) {
            writer.Write7BitEncodedInt((int) SerializedTypes.Null);
            return;
         }

         if(value is string)  {
            var svalue = value as string;

            // An empty string uses fixed tag 1 and writes no bytes.
            if(svalue == "") {
               writer.Write7BitEncodedInt((int) SerializedTypes.EmptyString);
               return;
            }

            var bytes    = Encoding.UTF8.GetBytes(svalue);
            int bareSize = 2 * bytes.Length;
            // e.g. "abc" is 3 UTF-8 bytes, giving tag 2 × 3 + 20 = 26 followed by the 3 bytes.
            var size     = bareSize + (int) SerializedTypes.StringOffset;   //---- padd
            //----
            writer.Write7BitEncodedInt(size);
            writer.Write(bytes);
            return;
         }

         if(value is byte[]) {
            var bvalue   = value as byte[];
            var bytes    = bvalue as byte[];
            int bareSize = 2 * bytes.Length;
            // e.g. a 3-byte array gives tag 27; an empty array gives 21 and reads back as an empty
            // array, not null.
            var size     = bareSize + (int) SerializedTypes.BlobOffset;   //---- padd
            //----
            writer.Write7BitEncodedInt(size);
            writer.Write(bytes);
            return;
         }
         // Any other value type, such as an int, is rejected.
         throw new SerializationException(string.Format("Unsupported type: {0}", value.GetType().Name)); 
      }

      //----
      object ReadValue(StreamUtil.BinaryReader reader) 
      {
         var  idSize = reader.Read7BitEncodedInt();

         //---- arbitrary serialized value following
         if(idSize >= (int) SerializedTypes.StringOffset) {
            // Even tags are strings and odd tags blobs: tag 26 reads (26 − 20) / 2 = 3 bytes as
            // UTF-8, tag 27 reads (27 − 21) / 2 = 3 raw bytes.
            if(idSize % 2 == 0) {   //---- ASSUMPTION: 2-byte chars
               var     bareSize = (idSize - (int) SerializedTypes.StringOffset) / 2;
               byte[]  bytes    = reader.ReadBytes(bareSize);
               return  Encoding.UTF8.GetString(bytes); 
            }  
            else {
               var     bareSize = (idSize - (int) SerializedTypes.BlobOffset) / 2;
               byte[]  bytes    = reader.ReadBytes(bareSize);
               return  bytes;
            }
         }

         //---- fixed type
         switch(idSize) {
            case (int) SerializedTypes.Null         : return null;
            case (int) SerializedTypes.EmptyString  : return "";
            //---- default
            default:
               // Tags 2 through 19 are never written and are treated as corrupt data.
               throw new SerializationException(string.Format("Invalid type encountered: type='{0}'", idSize)); 
         }
      }
   }
}
