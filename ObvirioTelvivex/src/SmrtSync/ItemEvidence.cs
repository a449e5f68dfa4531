/*
 * Converts an item's evidence, meaning one local link plus any number of remote links, to and from
 * a compact binary blob. The blob starts with a fixed three-byte preamble, a version byte that
 * must be 1 and a 7-bit-encoded options value that must be zero. Tagged records follow, each
 * starting with one tag byte, and an end tag closes the blob. Decode reads tags in a loop and
 * hands each record to the matching nested Deserialize. Encode writes the header, the local link,
 * the remote links in list order and then the end tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StreamUtil = Obvirio.Telvivex.Util.StreamUtil;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Decoded version of the item evidence (wrapper) that is stored on the LocalItems table
    /// </summary>
    internal partial class ItemEvidence
    {
        /// <summary>
        /// Decode compares the blob's first three bytes exactly with these, and Encode writes them
        /// first.
        /// </summary>
        private static readonly byte[] EvidencePreamble = new byte[] {0x45, 0x56, 0x24};

        /// <summary>
        /// Only None is defined, and Decode rejects any other value.
        /// </summary>
        [Flags]
        private enum EvidenceOptions
        {
            None = 0,
        }

        /// <summary>
        /// Each tag is a single bit. Decode tests the LocalLink bit before the RemoteLink bit, so a
        /// byte with both bits set (48) is read as a local link. Only the exact value 64 ends the
        /// record loop.
        /// </summary>
        private enum LinkTags : byte
        {
            LocalLink = (1 << 4),
            RemoteLink = (1 << 5),
            EndOfStreamTag = (1 << 6),
        }

        /// <summary>
        /// A link to a local item
        /// </summary>
        public class LocalLink : IEvidence
        {
            [Flags]
            public enum LocalLinkFlags
            {
                CreatedLocally = 1,
            }

            public LocalLinkFlags ItemFlags;

            /// <summary>
            /// A null key is written as an empty array, and an empty array is read back as null, so
            /// null round-trips.
            /// </summary>
            public byte[] RecordKey;
            
            /// <summary>
            /// The caller has already consumed the tag byte. This method only checks the bit, then
            /// reads the flags varint followed by the key array.
            /// </summary>
            public static LocalLink Deserialize(int tag, StreamUtil.BinaryReader reader)
            {
                if ((tag & (int) LinkTags.LocalLink) == 0)
                {
                    throw new InvalidDataException("Invalid tag");
                }
                var flags = (LocalLinkFlags) reader.Read7BitEncodedInt();
                var localKey = reader.ReadByteArray();

                var obj = new LocalLink
                              {
                                  ItemFlags = flags,
                                  RecordKey = localKey.Length > 0 ? localKey : null
                              };
                return obj;
            }

            /// <summary>
            /// Writes its own tag byte, then the same fields in the order Deserialize reads them.
            /// </summary>
            public void Serialize(StreamUtil.BinaryWriter writer)
            {
                writer.Write((byte) LinkTags.LocalLink);
                writer.Write7BitEncodedInt((int) ItemFlags);
                writer.WriteByteArray(RecordKey ?? new byte[0]);
            }
        }

        /// <summary>
        /// A remote link to an item from a source 
        /// </summary>
        public class RemoteLink : IEvidence
        {
            [Flags]
            public enum RemoteLinkFlags {
                None = 0,
                Connected = 1
            }

            public Guid SourceGuid; // serialized as 16-byte guid
            public int RemoteId;
            public RemoteLinkFlags LinkFlags;

            public bool IsConnected
            {
                get { return ((LinkFlags & RemoteLinkFlags.Connected) != 0); }
                set
                {
                    // Sets or clears only bit 1 and keeps the other bits. For example, LinkFlags 0
                    // set true gives 1, and 1 set false gives 0.
                    LinkFlags = (RemoteLinkFlags) (value ? (int) LinkFlags | 1 : (int) LinkFlags & ~1);
                }
            }

            /// <summary>
            /// Field order is 16 GUID bytes, then the RemoteId varint, then the flags varint, which
            /// mirrors Serialize.
            /// </summary>
            public static RemoteLink Deserialize(int tag, StreamUtil.BinaryReader reader)
            {
                if ((tag & (int) LinkTags.RemoteLink) == 0) throw new InvalidDataException("Invalid tag");
                var bytegu = reader.ReadBytes(16);
                var id = reader.Read7BitEncodedInt();
                var flags = (RemoteLinkFlags) reader.Read7BitEncodedInt();
                var obj = new RemoteLink
                              {
                                  SourceGuid = new Guid(bytegu),
                                  RemoteId = id,
                                  LinkFlags = flags
                              };
                return obj;
            }

            public void Serialize(StreamUtil.BinaryWriter writer)
            {
                writer.Write((byte) LinkTags.RemoteLink);
                writer.Write(SourceGuid.ToByteArray());
                writer.Write7BitEncodedInt(RemoteId);
                writer.Write7BitEncodedInt((int) LinkFlags);
            }
        }

        private readonly LocalLink localItem;
        private readonly IList<RemoteLink> remoteItems;

        public LocalLink LocalItem { get { return localItem; } }

        public IEnumerable<RemoteLink> RemoteItems { get { return remoteItems; } }

        public ItemEvidence(LocalLink itemLink, IEnumerable<RemoteLink> remoteLinks)
        {
            if (itemLink == null) throw new ArgumentNullException("itemLink");
            if (remoteLinks == null) throw new ArgumentNullException("remoteLinks");
            localItem = itemLink;
            // ToList copies the links, so later changes to the caller's sequence do not change
            // this evidence.
            remoteItems = remoteLinks.ToList();
        }

        /// <summary>
        /// Throws InvalidDataException on a wrong preamble, version or options value, on an unknown
        /// tag, on trailing bytes after the end tag, or when there is no local link.
        /// </summary>
        public static ItemEvidence Decode(byte[] encoded)
        {
            LocalLink localLink = null;
            var remoteLinks = new List<RemoteLink>();

            using (var rms = new MemoryStream(encoded))
            using (var reader = new StreamUtil.BinaryReader(rms))
            {
                byte[] thisPreamble = reader.ReadBytes(EvidencePreamble.Length);
                if (!thisPreamble.SequenceEqual(EvidencePreamble)) {
                    throw new InvalidDataException("Incorrect or missing preamble");
                }

                // Header
                byte version = reader.ReadByte();
                // Encode always writes version 1, so only that value is accepted.
                if (version != 1)
                {
                    throw new InvalidDataException("Invalid version");
                }

                // This is currently the options byte (as an int)
                var options = (EvidenceOptions)reader.Read7BitEncodedInt();
                if (options != EvidenceOptions.None)
                {
                    throw new InvalidDataException("Invalid option");
                }

                // Parse payload
                int tag;
                // If more than one local-link record appears, each one replaces the previous, so
                // the last one wins. Remote links are kept in stream order.
                while ((tag = reader.ReadByte()) != (int)LinkTags.EndOfStreamTag) {
                    if ((tag & (int) LinkTags.LocalLink) != 0) {
                        localLink = LocalLink.Deserialize(tag, reader);
                    }
                    else if ((tag & (int) LinkTags.RemoteLink) != 0) {
                        remoteLinks.Add(RemoteLink.Deserialize(tag, reader));
                    }
                    else {
                        throw new InvalidDataException("Unexpected tag");
                    }
                }

                // Rejects any data that follows the end tag.
                if (reader.PeekChar() != -1) {
                    throw new InvalidDataException("Not at end of stream"); // probably not neccesary, but is a bug if it's the case.
                }
            }

            // A blob without a local-link record still parses this far, but it cannot build an
            // ItemEvidence, because the constructor requires a local link.
            if (localLink == null) throw new InvalidDataException("No local item");

            return new ItemEvidence(localLink, remoteLinks);
        }

        /// <summary>
        /// With no remote links, the header takes five bytes: three preamble bytes, 0x01 and a
        /// single 0x00 for the zero options varint. The local-link record and the end byte 64
        /// follow.
        /// </summary>
        public byte[] Encode()
        {
            using (var ms = new MemoryStream())
            {
                // The writer is disposed before ToArray runs, so everything it wrote is in the
                // stream when the bytes are copied out.
                using (StreamUtil.BinaryWriter writer = new StreamUtil.BinaryWriter(ms))
                {
                    // Header
                    writer.Write(EvidencePreamble);
                    writer.Write((byte)1); // Version
                    writer.Write7BitEncodedInt((int)EvidenceOptions.None); // Options

                    // Payload
                    LocalItem.Serialize(writer);
                    foreach (RemoteLink link in RemoteItems)
                    {
                        link.Serialize(writer);
                    }
                    // Decode stops at this byte. Without it, Decode would read past the end of the
                    // data.
                    writer.Write((byte)LinkTags.EndOfStreamTag);
                }
                return ms.ToArray();
            }
        }
    }
}
