/*
 * Extends BinaryWriter and BinaryReader with length-prefixed byte arrays and strings, UTF-8 by
 * default, the length stored as a 7-bit encoded integer, and exposes the 7-bit integer methods as
 * public members. Both override Dispose(bool) with an empty body, so disposing a wrapper leaves
 * the stream open.
 */
using System.Text;
using System.IO;

namespace  Obvirio.Telvivex.Util
{
  internal class StreamUtil
  {
    public class BinaryWriter : System.IO.BinaryWriter
    {
        public BinaryWriter(System.IO.Stream s) : base(s)
        {
        }

        /// <summary>
        /// Seven bits per byte, low bits first, high bit set while more follow: 300 becomes 0xAC
        /// 0x02.
        /// </summary>
        public void Write7BitEncodedInt(int value)
        {
            base.Write7BitEncodedInt(value);
        }

        public void WriteString(string str)
        {
            WriteString(str, Encoding.UTF8);
        }

        public void WriteString(string str, Encoding encoding)
        {
            byte[] array = encoding.GetBytes(str);
            WriteByteArray(array);
        }

        public void WriteByteArray(byte[] data)
        {
            Write7BitEncodedInt(data.Length);
            Write(data);
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class BinaryReader : System.IO.BinaryReader
    {
        public BinaryReader(System.IO.Stream s) : base(s)
        {
        }

        public int Read7BitEncodedInt()
        {
            return base.Read7BitEncodedInt();
        }

        public string ReadString()
        {
            return ReadString(Encoding.UTF8);
        }

        public string ReadString(Encoding encoding)
        {
            var buffer = ReadByteArray();
            return encoding.GetString(buffer);
        }

        public byte[] ReadByteArray()
        {
            int len = Read7BitEncodedInt();
            // ReadBytes returns fewer bytes when the stream ends early, so truncated data decodes
            // short instead of throwing.
            return ReadBytes(len);
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
  }
}
