using System;
using System.Runtime.InteropServices;

namespace Obvirio.Telvivex.Util {
	/// <summary>
	/// Ownership of COM objects: only real COM objects are released; any other object is left to
	/// the garbage collector.
	/// </summary>
	public static class ComUtil {
		public sealed class Wrapper<T> : IDisposable where T : class {
			public Wrapper(T rcw) { RCW = rcw; }

			/// <summary>May be null, e.g. when a lookup failed.</summary>
			public T RCW { get; private set; }

			/// <summary>Hands the object out; Dispose then releases nothing.</summary>
			public T DetachRCW() {
				var rcw = RCW;
				RCW = null;
				return rcw;
			}

			public void Dispose() {
				var rcw = DetachRCW();
				ComRelease(ref rcw);
			}
		}

		public static Wrapper<T> Transient<T>(this T rcw) where T : class {
			return new Wrapper<T>(rcw);
		}

		public static void ComRelease<T>(ref T o) where T : class {
			if (o != null && Marshal.IsComObject(o)) {
				Marshal.ReleaseComObject(o);
			}
			o = null;
		}
	}
}
