/*
 * Settable authentication state for a connection (flags, cookies, credentials) and a separate list
 * of named realm Uris.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Obvirio.Telvivex.RemoteAccess
{
    interface IConnAuthCache
    {
        bool AuthenticationRequired { get; set; }
        bool RefusesToAuthenticate { get; set; }
        CookieCollection Cookies { get; set; }
        ICredentials Credentials { get; set; }
    }

    interface IAuthRealm
    {
        /// <summary>
        /// Realms pairs a string key with a Uri; the IEnumerable type does not rule out repeated
        /// keys.
        /// </summary>
        IEnumerable<KeyValuePair<string, Uri>> Realms { get; }
    }
}
