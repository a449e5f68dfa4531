/*
 * Mutable holder for a connection's authentication state, its cookies and credentials, plus a lock
 * object and a version Guid that starts unique for each instance.
 */
using System;
using System.Net;

namespace Obvirio.Telvivex.RemoteAccess
{
   internal class ConnAuthCache : IConnAuthCache
   {
      internal object            _lock_ = new object();
      internal Guid              _version_ = Guid.NewGuid();
      public bool                AuthenticationRequired {get;set;}
      public bool                RefusesToAuthenticate  {get;set;}
      public CookieCollection    Cookies                {get;set;}
      public ICredentials        Credentials            {get;set;}
   }
}
