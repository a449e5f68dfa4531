/*
 * Hashes strings with SHA-1 over their UTF-8 bytes, and turns a hash of any length into a Guid by
 * truncating or zero-padding it to GUID_LENGTH bytes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Obvirio.Telvivex.Util {
    class HashUtil {

        public static byte[] StringSHA1(string str) {
            var strBytes = System.Text.Encoding.UTF8.GetBytes(str);
            using ( var hasher = System.Security.Cryptography.SHA1.Create() ) {
                return hasher.ComputeHash(strBytes);
            }
        }

        public static Guid TruncateHashToGuid(Byte[] hash) {
            if ( hash == null ) { throw new ArgumentNullException("hash"); }
            Byte[] guidBytes = hash;
            // A 20-byte SHA-1 hash keeps only its first GUID_LENGTH bytes; a shorter array is
            // copied in and the rest stays zero.
            if ( guidBytes.Length != ByteArrayHelper.GUID_LENGTH ) {
                guidBytes = new byte[ByteArrayHelper.GUID_LENGTH];
                Array.Copy(hash, guidBytes, Math.Min(hash.Length, ByteArrayHelper.GUID_LENGTH));
            }
            return new Guid(guidBytes);
        }
    }
}
