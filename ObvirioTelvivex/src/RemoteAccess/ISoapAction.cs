/*
 * Describes a SOAP call target: endpoint, endpoint path, action schema and auth realm.
 */
using System;

namespace Obvirio.Telvivex.RemoteAccess
{
    interface ISoapAction
    {
        Uri SoapEndpoint { get; }
        Uri SoapEndpointPath { get; }
        string ActionSchema { get; }
        IAuthRealm AuthRealm { get; }
    }
}
