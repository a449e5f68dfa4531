using System;
using System.Runtime.InteropServices;

namespace Obvirio.Telvivex.Util {
	class WindowUtil {
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Only Windows has user32; elsewhere the window is left where it is.
		/// </summary>
		public void BringWindowToFront(IntPtr handle) {
			if (handle != IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT) {
				SetForegroundWindow(handle);
			}
		}
	}
}
