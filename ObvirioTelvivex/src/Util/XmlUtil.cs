/*
 * Converts objects and strings to and from XML by hand: escaping text, reading attributes, and
 * DataContractSerializer round trips as UTF-8 strings or as compact blobs. A blob is three
 * signature bytes, one options byte, then the object as binary or text XML, gzipped on request.
 * DeserializeBlob reads the options byte that SerializeAsBlob wrote to choose decompression and
 * reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Runtime.Serialization;

namespace Obvirio.Telvivex.Util {
	// helper class to smoothly serialize/deserialize by hand
	// (as opposed to implement IXmlSerializable)
	static class XmlUtil {
		/// <summary>
		/// Writing in fragment mode means no root element is needed, and WriteString escapes markup
		/// characters, so "x &lt; y" becomes "x &amp;lt; y".
		/// </summary>
		public static string Escape(string text) {
			StringWriter sw = new StringWriter();
			XmlWriterSettings xws = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment };
			using(XmlWriter xw = XmlWriter.Create(sw, xws)) {
				xw.WriteString(text);
			}
			return sw.ToString();
		}

		public static string Unescape(string text) {
			StringReader stringReader = new StringReader(text);
			XmlReaderSettings xws = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
			using(XmlReader r = XmlReader.Create(stringReader, xws)) {
				// Moves onto the first text node; the input must be a bare escaped fragment such
				// as "a &amp; b", giving "a & b".
				r.Read();
				var t = r.ReadString();
				return t;
			}
		}


		/// <summary>
		/// Returns null when the element or name is null or the attribute is absent, so callers
		/// need only one null check.
		/// </summary>
		public static string AttributeValue(XElement elm, XName name) {
			if(elm != null && name != null) {
				var attr = elm.Attribute(name);
				return attr == null ? null : attr.Value;
			}
			return null;
		}

		public static string Serialize<T>(T obj) where T : class {
			return Serialize(typeof(T), obj);
		}
		public static string Serialize(Type t, object obj) {
			var ms = new MemoryStream();
			var dcs = new DataContractSerializer(t);
			dcs.WriteObject(ms, obj);
			// Decodes as UTF-8 to match the encoding the serializer uses when writing to a stream.
			return new UTF8Encoding().GetString(ms.ToArray());
		}

		public static T Deserialize<T>(string str) where T : class {
			return Deserialize<T>(str, new Type[0]);
		}

		public static T Deserialize<T>(string str, IEnumerable<Type> knownTypes) where T : class {
			// Null or empty input yields null instead of a parse error.
			if(str == null || str.Length == 0)
				return null;
			var dcs = new DataContractSerializer(typeof(T), knownTypes);
			var reader = XmlDictionaryReader.CreateTextReader(new UTF8Encoding().GetBytes(str), XmlDictionaryReaderQuotas.Max);
			return dcs.ReadObject(reader, true) as T;
		}

		/// <summary>
		/// Stored as the single options byte after the signature; changing a value changes how
		/// blobs already stored are read back.
		/// </summary>
		[Flags]
		private enum BlobOptions : byte {
			Deflated = 0x01,
			TextDCS = 0x08,
			BinaryDCS = 0x10,
			TextFriendlyBit = 0x40,
		}
		[Flags]
		public enum SerializeFlags {
			None = 0,
			Deflate = 0x01,
			UseTextWriter = 0x02
		}

		// just a bit more condensed than DCS
		public static byte[] SerializeAsBlob<T>(this T obj, SerializeFlags flags = SerializeFlags.None) where T : class {
			return SerializeAsBlob(typeof(T), obj, flags);
		}

		// just a bit more condensed than DCS
		public static byte[] SerializeAsBlob(Type t, object obj, SerializeFlags flags = SerializeFlags.None) {
			var withDeflate = (flags & SerializeFlags.Deflate) != 0;
			var useTextWriter = (flags & SerializeFlags.UseTextWriter) != 0;

			// Worked value: Deflate with the binary writer gives 0x40|0x10|0x01 = 0x51, and
			// UseTextWriter alone gives 0x40|0x08 = 0x48.
			var opts = BlobOptions.TextFriendlyBit;
			if(useTextWriter)			opts |= BlobOptions.TextDCS;
			else						opts |= BlobOptions.BinaryDCS;
			if(withDeflate)				opts |= BlobOptions.Deflated;

			using(var src = new MemoryStream()) {
				// leaveOpen is true, so disposing the gzip stream flushes its tail without closing
				// src, which is still read afterwards.
				using(Stream dest1 = withDeflate ? (Stream)(new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Compress, true)) : src) {
					using(Stream dest = dest1) {
						var dcs = new DataContractSerializer(t);
						XmlDictionaryWriter textWriter = null;
						try {
							textWriter = useTextWriter
								? XmlDictionaryWriter.CreateTextWriter(dest)
								: XmlDictionaryWriter.CreateBinaryWriter(dest);
							// The header goes to src directly, bypassing compression, so
							// DeserializeBlob can read it uncompressed before deciding how to
							// decode the rest.
							src.Write(BlobSignature, 0, BlobSignature.Length);
							src.WriteByte((byte)opts);
							dcs.WriteObject(textWriter, obj);
						} finally {
							if(textWriter != null) {
								// Closing the XML writer flushes its buffered output into dest
								// before the gzip stream is closed.
								textWriter.Close();
								textWriter = null;
							}
						}
						dest.Close();
						// ToArray still works on a closed MemoryStream, which matters when dest is
						// src itself.
						return src.ToArray();
					}
				}
			}
		}

		private static byte[] BlobSignature = new byte[] { (byte)'B', (byte)'L', (byte)'!' };

		public static T DeserializeBlob<T>(this byte[] src) where T : class {
			return (T)DeserializeBlob(typeof(T), src);
		}

		public static object DeserializeBlob(Type t, byte[] src) {
			if(src == null)
				throw new ArgumentNullException("src");
			// The signature and the options byte are both needed, so input shorter than four bytes
			// is rejected.
			if(src.Length < BlobSignature.Length + 1)
				throw new ArgumentException("src");

			BlobOptions opts;
			using(var msa = new MemoryStream(src)) {
				foreach(var c in BlobSignature)
					if(msa.ReadByte() != c)
						throw new Exception("invalid blob header");
				opts = (BlobOptions)msa.ReadByte();
				var isDeflate = (opts & BlobOptions.Deflated) != 0;

				// decompress if needed
				using(Stream mss = isDeflate ? (Stream)(new System.IO.Compression.GZipStream(msa, System.IO.Compression.CompressionMode.Decompress, true)) : msa) {
					var dcs = new DataContractSerializer(t);
					// Binary is tested first, so a byte with both writer bits set is read as
					// binary; a byte with neither bit set is refused.
					if(((opts & BlobOptions.BinaryDCS) != 0)) {
						var reader = XmlDictionaryReader.CreateBinaryReader(mss, XmlDictionaryReaderQuotas.Max);
						return dcs.ReadObject(reader, true);
					} else if(((opts & BlobOptions.TextDCS) != 0)) {
						var reader = XmlDictionaryReader.CreateTextReader(mss, XmlDictionaryReaderQuotas.Max);
						return dcs.ReadObject(reader, true);
					} else
						throw new Exception("invalid blob options");
				}
			}

		}
	}
}
