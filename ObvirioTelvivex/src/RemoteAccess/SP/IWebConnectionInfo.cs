/*
 * Adds a settable web URL to site connection info.
 */
using System;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
    interface IWebConnectionInfo : ISiteConnectionInfo
    {
        Uri WebUrl { get; set; }
    }
}
