/*
 * Sends HTTP GET and SOAP POST requests to remote resources, and retries when the server answers
 * 401 or 403 so that a subscriber can supply credentials. Each public request method passes a
 * setup callback and a response parser to RequestWrapper. RequestWrapper gets a shared
 * ConnAuthCache through the GetAuthCache event, builds the request from the cache's cookies and
 * credentials, and raises GetCredentials on an auth failure. Both events need handlers, and a
 * missing handler throws InvalidOperationException. The cache's lock and version Guid coordinate
 * callers that share a cache: only a caller whose version snapshot still matches raises
 * GetCredentials, and the others just retry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obvirio.Telvivex.RemoteAccess
{
    internal class ConnAgent
    {
        /// <summary>
        /// The returned cache is shared state for every request on the resource. If the handler
        /// returns null, RequestWrapper falls back to a new, empty cache for that call.
        /// </summary>
        public delegate ConnAuthCache GetAuthCacheHandler(ConnAgent sender, GetCredentialCacheEventArgs args);

        public delegate void GetCredentialsHandler(ConnAgent sender, GetCredentialsEventArgs args);

        /// <summary>
        /// Turns the parsed response document of a successful POST into the caller's result.
        /// </summary>
        public delegate T SoapHandler<T>(XDocument response);

        /// <summary>
        /// Uri is the address actually requested. The whole Resource also reaches the event
        /// handlers through their args.
        /// </summary>
        public class Resource
        {
            public Uri Uri;
            public Uri BaseUri;
            public IAuthRealm AuthRealm;
        }

        public class GetCredentialCacheEventArgs
        {
            public Resource Resource;
        }

        public class GetCredentialsEventArgs
        {
            /// <summary>
            /// Flags, so HTTPAuth is the union of the three HTTP schemes. RequestWrapper itself
            /// only ever assigns NTLM or Basic.
            /// </summary>
            [Flags]
            public enum AuthTypes
            {
                Unknown = 0,
                None = Unknown,
                Basic = 1,
                Digest = 2,
                NTLM = 4,
                HTTPAuth = Basic | Digest | NTLM
            }

            public Resource Resource;
            public AuthTypes AuthType;
            public string HttpAuthRealm;
            public Uri LoginPortal;
            /// <summary>
            /// Counts from 1 and is at most 3, because a fourth pass through RequestWrapper throws
            /// before it raises the event.
            /// </summary>
            public int AttemptNumber;
            public IConnAuthCache CredentialCache;
            /// <summary>
            /// A handler sets RefusesToAuthenticate to mark the cache as refusing from now on. A
            /// handler sets NoClientAuthChange to report that it changed nothing, which makes
            /// RequestWrapper throw InvalidAuthException.
            /// </summary>
            public bool RefusesToAuthenticate;
            public bool NoClientAuthChange;
        }

        /// <summary>
        /// Thrown when the GetCredentials handler reports that it made no change to the
        /// credentials.
        /// </summary>
        public class InvalidAuthException : WebException
        {
            public InvalidAuthException(string resource) 
                : base(String.Format("Client authentication invalid: resource={0}", resource))
            {}
        }

        /// <summary>
        /// Thrown before a request is sent once the cache is marked as both needing authentication
        /// and refusing it.
        /// </summary>
        public class ClientRefusesAuthException : WebException
        {
            public ClientRefusesAuthException(string resource) 
                : base(String.Format("Client refused to authenticate: resource={0}", resource))
            {}
        }

        public event GetCredentialsHandler GetCredentials;
        public event GetAuthCacheHandler GetAuthCache;

        /// <summary>
        /// Serializes calls to the GetAuthCache handler across threads that share this agent.
        /// </summary>
        private readonly object _instanceLock = new object();

        #region Port of RDCONNMGR code

        /// <summary>
        /// setup receives the request stream only for POST and receives null otherwise. success
        /// runs only on a 200 OK response, and the response stream is disposed after it returns. A
        /// 401 or 403 loops back for another attempt, and any other failure propagates.
        /// </summary>
        private T RequestWrapper<T>
        (
        Resource resource,
        string verb,
        Action<HttpWebRequest, Stream> setup,
        Func<HttpWebResponse, Stream, T> success
        )
        {
            ConnAuthCache cache;
            lock (_instanceLock)
                cache = FireGetCredentialCache(new GetCredentialCacheEventArgs { Resource=resource});

            // A cache made here is not shared with other calls through GetAuthCache.
            if (cache == null)
                cache = new ConnAuthCache();

            int attempt = 0;
            // no exception, or exception filtering techniques are available in this version of C#
            while (true)
            {
                Guid version;
                HttpWebRequest http;
                lock (cache._lock_)
                {
                    // This snapshot is compared again after a 401 or 403, to tell whether another
                    // caller changed the cache in the meantime.
                    version = cache._version_;
                    if (cache.AuthenticationRequired && cache.RefusesToAuthenticate)
                        throw new ClientRefusesAuthException(resource.Uri.GetLeftPart(UriPartial.Path));


                    // The counter covers every pass, including passes caused by another thread's
                    // change. Three 401 answers in a row make the fourth pass throw "Too many
                    // failed attempts".
                    attempt++;
                    // dumb thread safety:  if modified credentails, we try again
                    if (attempt > 3)
                        throw new Exception("Too many failed attempts");


                    http = WebRequest.Create(resource.Uri) as HttpWebRequest;
                    http.Method = verb;
                    // Cookies from the cache are copied into a fresh container scoped to the
                    // requested URI on each attempt.
                    if (cache.Cookies != null)
                    {
                        http.CookieContainer = new CookieContainer();
                        foreach (Cookie cookie in cache.Cookies)
                            http.CookieContainer.Add(resource.Uri, cookie);
                    }
                    // Without cached credentials, the default network credentials of the process
                    // identity are sent.
                    if (cache.Credentials != null)
                        http.Credentials = cache.Credentials;
                    else
                        http.Credentials = CredentialCache.DefaultNetworkCredentials;

                    // Disposing the request stream after setup completes the POST body before
                    // GetResponse is called.
                    if (verb == "POST")
                    {
                        using (Stream s = http.GetRequestStream())
                        {
                            setup(http, s);
                        }
                    }
                    else
                    {
                        setup(http, null);
                    }
                }
                    
                // The request goes out after the cache lock is released, so other threads are not
                // blocked during network I/O.
                try
                {
                    using (var res = (HttpWebResponse)http.GetResponse())
                    {
                        if (res.StatusCode == HttpStatusCode.OK)
                        {
                            using (var responseStream = res.GetResponseStream())
                                return success(res, responseStream);
                        }
                        // This exception carries no Response, so the catch below rethrows it
                        // unchanged.
                        throw new WebException(string.Format("Invalid request: {0}: {1}", res.StatusCode, 
                                              res.StatusDescription));
                    }
                }
                catch (WebException e)
                {

                    var response = e.Response as HttpWebResponse;
                    // Failures with no HTTP response, such as connection or DNS errors, propagate
                    // as they are.
                    if (response == null)
                        throw;

                    if (response.StatusCode == HttpStatusCode.Unauthorized
                        || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        lock (cache._lock_)
                        {
                            
                            // A changed version means another caller already updated the cache.
                            // This caller skips the handler and retries with the new state.
                            if (version == cache._version_)
                            {
                                cache.AuthenticationRequired = true;

                                if (!cache.RefusesToAuthenticate)
                                {
                                    var args = new GetCredentialsEventArgs 
                                    {   
                                        Resource = resource, 
                                        AttemptNumber = attempt, 
                                        CredentialCache = cache 
                                    };

                                    // NTLM is checked first, so a header that offers both NTLM and
                                    // Basic selects NTLM. The whole header text is passed on as
                                    // HttpAuthRealm.
                                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                                    {
                                        // web server
                                        var authHdr = response.GetResponseHeader("WWW-Authenticate");

                                        if (authHdr == null)
                                            throw;

                                        if (authHdr.Contains("NTLM"))
                                            args.AuthType = GetCredentialsEventArgs.AuthTypes.NTLM;
                                        else if (authHdr.Contains("Basic"))
                                        {
                                            // Basic credentials are only sent over https. For
                                            // plain http the call throws instead of asking for
                                            // them.
                                            if (http.RequestUri.Scheme != "https")
                                                throw new Exception("Refusing to use Basic Authentication for HTTP");
                                            args.AuthType = GetCredentialsEventArgs.AuthTypes.Basic;
                                        }
                                        else
                                            throw new Exception("Only NTLM and Basic Authentications are supported");
                                        args.HttpAuthRealm = authHdr;
                                    }
                                    else if (response.StatusCode == HttpStatusCode.Forbidden)
                                    {
                                        // probably sharepoint forms
                                        var loginUrl = response.GetResponseHeader("X-Forms_Based_Auth_Required");
                                        // A 403 without the forms login header is a plain refusal
                                        // and is rethrown.
                                        if (string.IsNullOrEmpty(loginUrl))
                                            throw;

                                        var loginUri = new Uri(loginUrl);
                                        var resolver = new UrlResolver();
                                        // The login address from the header is resolved into the
                                        // portal that the handler is told about.
                                        args.LoginPortal = resolver.Resolve(loginUri);
                                    }

                                    // The handler updates the shared cache in place, for example
                                    // its credentials or cookies, and the next pass reads those
                                    // changes.
                                    FireGetCredentials(args);
                                    if (args.RefusesToAuthenticate)
                                    {
                                        // AuthenticationRequired is already true, so this flag
                                        // makes the next pass throw ClientRefusesAuthException.
                                        cache.RefusesToAuthenticate = true;

                                        // Expire all old references to this structure
                                        // so something else handles the retry.
                                        //
                                        // This effectively clears all auth state of the attached cache
                                        cache._version_ = Guid.NewGuid();
                                    }
                                    else if (args.NoClientAuthChange)
                                        throw new InvalidAuthException(resource.Uri.GetLeftPart(UriPartial.Path));
                                }
                            }
                        }

                        // Closing the error response releases the connection before the retry.
                        response.Close();
                        continue;
                    }     
                    // Any other error status is rethrown to the caller.
                    throw;
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the response body as text, decoded by StreamReader's default UTF-8 with
        /// byte-order-mark detection.
        /// </summary>
        public string GetResource(Resource resource)
        {
            return RequestWrapper
            (
                resource,
                "GET", (request, s) =>
                {
                    request.ContentType = "text/html; charset=\"UTF-8\"";
                },
                (response, responseStream) =>
                {
                    using (var s = new StreamReader(responseStream))
                        return s.ReadToEnd();
                }
            );
        }

        /// <summary>
        /// Returns the raw response bytes. It copies them in 4096-byte chunks until Read returns 0,
        /// and the final zero-length write adds nothing.
        /// </summary>
        public byte[] GetResource2(Resource resource)
        {
            return RequestWrapper
            (
                resource,
                "GET", (request, s) =>
                {
                    request.ContentType = "text/html; charset=\"UTF-8\"";
                },
                (response, responseStream) =>
                {
                    byte[] buffer = new byte[4096];
                    using(MemoryStream ms = new MemoryStream())
                    {
                        int read;
                        do
                        {
                            read = responseStream.Read(buffer, 0, buffer.Length);
                            ms.Write(buffer, 0, read);
                        } while (read != 0);

                        return ms.ToArray();
                    }
                }
            );
               
        }

        /// <summary>
        /// Written by hand because XElement.ToString omits the XML declaration.
        /// </summary>
        const string SoapPreamble = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        /// <summary>
        /// Builds the Resource from the SOAP action's endpoint and realm, and sends the action name
        /// in the SOAPAction header.
        /// </summary>
        public T PostSoap<T>(ISoapAction soapAction, XElement data, SoapHandler<T> handler)
        {
            Resource resource = new Resource
            {
                Uri = soapAction.SoapEndpoint,
                BaseUri = soapAction.SoapEndpointPath,
                AuthRealm = soapAction.AuthRealm
            };
            return RequestWrapper
            (
                resource,
                "POST", (request, s) =>
                {
                    request.ContentType = "text/xml; charset=\"UTF-8\"";
                    request.Headers.Add("SOAPAction", soapAction.ActionSchema);

                    // Disposing the writer flushes the body into the request stream before
                    // RequestWrapper closes that stream.
                    using (StreamWriter writer = new StreamWriter(s, Encoding.UTF8))
                    {
                        XElement bodyContent = WrapEnvelope(data);
                        writer.Write(SoapPreamble);
                        writer.Write(bodyContent.ToString(SaveOptions.DisableFormatting));
                    }
                },
                (response, stream) =>
                {
                    // The whole response is loaded into an XDocument before the handler sees it.
                    var reader = XmlReader.Create(stream);
                    var doc = XDocument.Load(reader);
                    return handler(doc);

                }
            );
        }

        /// <summary>
        /// A handler is required. Without one the request fails before anything is sent.
        /// </summary>
        private ConnAuthCache FireGetCredentialCache(GetCredentialCacheEventArgs args)
        {
            GetAuthCacheHandler handler = GetAuthCache;
            if (handler != null)
                return handler(this, args);

            throw new InvalidOperationException("Missing GetCredentialCache handler");
        }

        private void FireGetCredentials(GetCredentialsEventArgs args)
        {
            GetCredentialsHandler creds = GetCredentials;
            if (creds != null)
                creds(this, args);
            else
                throw new InvalidOperationException("Missing GetCredentials handler");
        }

        /// <summary>
        /// Returns the input unchanged when its first child element is named Envelope in no
        /// namespace. A child in the SOAP envelope namespace does not match. Example:
        /// &lt;Req&gt;&lt;Envelope/&gt;&lt;/Req&gt; is returned unchanged, while &lt;GetList/&gt;
        /// becomes Envelope(Header, Body(GetList)) in the SOAP namespace.
        /// </summary>
        XElement WrapEnvelope(XElement bodyContent)
        {
            if (bodyContent.HasElements
                && bodyContent.Elements().First().Name == "Envelope")
            {
                return bodyContent;
            }
            var ns = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
            XElement actual = new XElement
            (
                ns + "Envelope",
                new XElement(ns + "Header"),
                new XElement(ns + "Body", bodyContent)
            );
            return actual;
        }
    }
}
