/*
 * Reads the cookies that wininet keeps for a URL, including HttpOnly ones, into a CookieContainer
 * for .NET requests. InternetGetCookieEx is called twice: first with no buffer to learn the size,
 * then to fill a buffer of that size. A failed call, a size of zero, or a missing wininet gives an
 * empty container.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Obvirio.Telvivex.RemoteAccess
{
    /// <summary>
    /// Reads the cookies the embedded browser holds for an address, HttpOnly ones included.
    /// </summary>
    class CookieMonster
    {
        /// <summary>
        /// Flag asking wininet to include HttpOnly cookies in the result.
        /// </summary>
        const int INTERNET_COOKIE_HTTPONLY = 0x2000;

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);

        /// <summary>
        /// Without wininet (not Windows) the browser's cookies cannot be read and the result is
        /// empty.
        /// </summary>
        public CookieContainer DoInternetGetCookieEx(string url)
        {
            // An invalid url throws UriFormatException here, before any native call.
            var uri = new Uri(url);
            var container = new CookieContainer();
            string data;
            try
            {
                int size = 0;
                // With a null buffer, the call only writes the required size into size.
                if (!InternetGetCookieEx(url, null, null, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) || size <= 0)
                    return container;
                var buffer = new StringBuilder(size);
                if (!InternetGetCookieEx(url, null, buffer, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                    return container;
                data = buffer.ToString();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return container;
            }
            // Each pair is split at its first '=', so a value that itself contains '=' stays
            // whole. Pairs with no '=' or with an empty name (at <= 0) are skipped.
            foreach (var pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var at = pair.IndexOf('=');
                if (at > 0)
                    container.Add(uri, new Cookie(pair.Substring(0, at).Trim(), pair.Substring(at + 1).Trim(), "/"));
            }
            return container;
        }
    }
}
