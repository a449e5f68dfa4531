using System;
using System.Net;

namespace Obvirio.Telvivex.RemoteAccess
{
    /// <summary>
    /// Follows the redirects of a page to the address it finally loads from.
    /// </summary>
    class UrlResolver
    {
        /// <summary>
        /// An address that cannot be fetched is returned as given.
        /// </summary>
        public Uri Resolve(Uri url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = true;
                using (var response = request.GetResponse())
                {
                    return response.ResponseUri;
                }
            }
            catch (WebException)
            {
                return url;
            }
        }
    }
}
