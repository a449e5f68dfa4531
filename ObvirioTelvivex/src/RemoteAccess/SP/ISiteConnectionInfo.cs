/*
 * Site URL and service URL of a site connection.
 */
using System;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
    interface ISiteConnectionInfo
    {
        Uri SiteUrl { get; }
        Uri ServiceUrl { get; }
    }
}
