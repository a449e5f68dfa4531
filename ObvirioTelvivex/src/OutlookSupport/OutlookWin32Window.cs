/*
 * Wraps an Outlook window object as an IWin32Window by reading its Caption through late-bound
 * reflection and looking up a native window handle with that caption via user32 FindWindow.
 */
using System;

using System.Reflection;
using System.Windows.Forms;

namespace Obvirio.Telvivex.OutlookSupport
{
    class OutlookWin32Window : IWin32Window
    {
        readonly IntPtr windowHandle = IntPtr.Zero;
        public IntPtr Handle { get { return windowHandle; } }

        public OutlookWin32Window(object windowObject)
        {
            Type winType = windowObject.GetType();
            string caption = winType.InvokeMember("Caption",
                BindingFlags.GetProperty, null,
                windowObject, null).ToString();
            // FindWindow matches on both window class and caption; when no window matches it
            // returns zero, leaving Handle at IntPtr.Zero.
            windowHandle = Native.FindWindow("rctrl_renwnd32\0", caption);
        }

        static class Native
        {
            [System.Runtime.InteropServices.DllImport("user32",
                EntryPoint = "FindWindow")]
            public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        }
    }
}
