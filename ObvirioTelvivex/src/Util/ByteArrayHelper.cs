using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvirio.Telvivex.Util {
	static class ByteArrayHelper {
		public const int GUID_LENGTH = 16;

		/// <summary>
		/// Orders byte by byte, then by length; null sorts before any array.
		/// </summary>
		public static int CompareByteArray(byte[] a, byte[] b) {
			if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
			for (int i = 0; i < Math.Min(a.Length, b.Length); i++) {
				if (a[i] != b[i]) return a[i].CompareTo(b[i]);
			}
			return a.Length.CompareTo(b.Length);
		}

		/// <summary>
		/// Uppercase hex with no separators, the form Outlook uses for entry ids.
		/// </summary>
		public static string AsHexString(this byte[] bytes) {
			return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", "");
		}
	}

	class ByteArrayComparer : IEqualityComparer<byte[]> {
		public bool Equals(byte[] x, byte[] y) {
			return ByteArrayHelper.CompareByteArray(x, y) == 0;
		}

		public int GetHashCode(byte[] obj) {
			return obj == null ? 0 : obj.Aggregate(17, (h, b) => h * 31 + b);
		}
	}
}
