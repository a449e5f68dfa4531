/*
 * Queries SharePoint SOAP web services through a ConnAgent. It resolves the site collection URL
 * and GUID for a web, lists a web's lists filtered by server template, and walks the tree of
 * sub-webs. Each public method builds a SoapAction and a request body, posts them with
 * agent.PostSoap, and passes a handler. The handler parses the response XDocument with XPath,
 * using the sp prefix declared by SpXml. GetWebCollection recurses into each sub-web, sleeping
 * before every call, and logs and skips sub-webs whose requests fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Threading;

using Obvirio.Telvivex.Util;

using t = System.Threading.Tasks;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
    class SiteAccess
    {
        private const int WebCollectionWaitTime = 1000;
        private const int ListCollectionWaitTime = 1000;
        private const int ListSearchWaitTime = 1000;

        /// <summary>
        /// Every request goes through this agent, so the constructor rejects null.
        /// </summary>
        private readonly ConnAgent agent;
        private ILogger Log { get { return log; } }
        private readonly ILogger log = LogManager.Create(typeof(SiteAccess));


        public SiteAccess(ConnAgent connAgent)
        {
            if (connAgent == null) throw new ArgumentNullException("connAgent");
            agent = connAgent;
        }


        /// <summary>
        /// Immutable once built; the setters are private.
        /// </summary>
        public class SiteInfo
        {
            public Uri SiteUrl { get; private set; }
            public Guid SiteGuid { get; private set; }

            public SiteInfo(Uri siteUrl, Guid siteGuid)
            {
                SiteUrl = siteUrl;
                SiteGuid = siteGuid;
            }
        }

        #region GetSiteInfo
        public SiteInfo GetSiteInfo(Uri webUrl)
        {
            // http://msdn.microsoft.com/en-us/library/ee962913.aspx
            // NOTE: Returns Site url (e.g. http://server/).
            // NOTE: Also returns GUID (site collection?)

            SoapAction action = new SoapAction(webUrl, "SiteData", "GetSiteUrl");
            XElement body = GetSiteInfoRequest(webUrl);
            // PostSoap returns whatever the handler builds from the response document.
            return agent.PostSoap<SiteInfo>(action, body, xml => GetSiteInfoHandler(xml));
        }

        private XElement GetSiteInfoRequest(Uri url)
        {
            XNamespace ns = SpXml.SharePointSoapNamespace;
            // Request body is GetSiteUrl containing a Url element with the web URL, both in the
            // SharePoint SOAP namespace.
            return new XElement(ns + "GetSiteUrl",
                        new XElement(ns + "Url", url.ToString())
                    );
        }

        private SiteInfo GetSiteInfoHandler(XDocument xml)
        {
            // Declare required namespaces to query response document
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());

            // The // axis finds the response element at any depth, so the SOAP envelope around it
            // need not be matched.
            XElement response = xml.XPathSelectElement("//sp:GetSiteUrlResponse", ns);
            if (response != null)
            {
                // A missing siteUrl or siteId child throws NullReferenceException on Value, and a
                // malformed value throws from the Uri or Guid constructor.
                string url = response.XPathSelectElement("sp:siteUrl", ns).Value;
                string id = response.XPathSelectElement("sp:siteId", ns).Value;

                return new SiteInfo(new Uri(url), new Guid(id));
            }
            else
            {
                throw new Exception("Missing 'GetSiteUrlResponse' element");
            }
        }
        #endregion // GetSiteInfo


        /// <summary>
        /// The two URLs come from the web connection, and the ID and name come from the List
        /// element's ID and Title attributes.
        /// </summary>
        public class ListInfo
        {
            public Uri SiteUrl;
            public Uri WebUrl;
            public string ListId;
            public string ListName;
            [Obsolete("Technical debt.")]
            public bool HasConnection;
        }

        public class GetListCollectionOptions
        {
            /// <summary>
            /// Empty by default, and the handler keeps only lists whose ServerTemplate is in this
            /// set, so default options yield no lists.
            /// </summary>
            public IEnumerable<string> BaseTypes = Enumerable.Empty<string>();   // Filters matching list types (eg. discussion, task, generic, events, etc.)
        }

        public IList<ListInfo> GetListCollection(IWebConnectionInfo webConn, GetListCollectionOptions options)
        {
            XNamespace ns = SpAccess.SharePointSoapNamespace;
            SoapAction action = new SoapAction(webConn, "Lists", "GetListCollection");
            XElement body = new XElement(ns + "GetListCollection");

            return agent.PostSoap<List<ListInfo>>(action, body, xml => GetListCollection_Handler(xml, webConn, options).ToList());
        }

        private IEnumerable<ListInfo> GetListCollection_Handler(XDocument xml, IWebConnectionInfo webConn, GetListCollectionOptions options)
        {
            // Declare required namespaces to query response document
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());
            var result = new List<ListInfo>();

            // Respose xml doc: <sp:GetListCollectionResponse><sp:GetListCollectionResult><sp:Lists>
            foreach (XElement list in xml.XPathSelectElements("//sp:List", ns))
            {
                // A List with no ServerTemplate attribute casts to null, which matches only if
                // BaseTypes contains null.
                string type = (string)list.Attribute("ServerTemplate");
                if (options.BaseTypes.Contains(type))
                {
                    // If a matching List lacks an ID or Title attribute, this throws
                    // NullReferenceException.
                    result.Add(new ListInfo {
                        SiteUrl = webConn.SiteUrl,
                        WebUrl = webConn.WebUrl,
                        ListId = list.Attribute("ID").Value,
                        ListName = list.Attribute("Title").Value
                    });
                }
            }

            return result;
        }


        public IList<Uri> GetWebCollection(IWebConnectionInfo webConn, TimeSpan delay)
        {
            // The result starts with this web, then each sub-web's own recursive result in
            // response order; if A lists B and C, and B lists D, the result is A, B, D, C.
            var result = new List<Uri> { webConn.WebUrl };
            XNamespace ns = SpAccess.SharePointSoapNamespace;
            SoapAction action = new SoapAction(webConn, "Webs", "GetWebCollection");
            XElement body = new XElement(ns + "GetWebCollection");

            // A failure in this request is not caught here and reaches the caller; only the
            // recursive sub-web calls below are guarded.
            var subWebUrls = agent.PostSoap<List<Uri>>(action, body, xml => GetWebCollectionHandler(xml).ToList());
            foreach (Uri url in subWebUrls)
            {
                var subWebConfig = ConnectionInfo.WebInfo(webConn.SiteUrl, url);
                try
                {
                    // Sleeps before every sub-web request, so a tree with n sub-webs waits at
                    // least n times the delay in total.
                    Thread.Sleep(delay);
                    IList<Uri> subUrls = GetWebCollection(subWebConfig, delay);
                    result.AddRange(subUrls);
                }
                catch(Exception ex)
                {
                    // A failing sub-web is dropped together with its whole subtree, and the loop
                    // goes on with the next one.
                    Log.Warning("Could not get WebCollection: url={0}", ex, url);
                    // Move on
                }
            }

            return result;
        }

        private IEnumerable<Uri> GetWebCollectionHandler(XDocument xml)
        {
            // Declare required namespaces to query response document
            XmlNamespaceManager ns = SpXml.DeclareNamespaces(new NameTable());

            // Respose xml doc: <sp:GetWebCollectionResponse><sp:GetWebCollectionResult><sp:Webs><sp:Web Url="Subsite URL">
            foreach (XElement web in xml.XPathSelectElements("//sp:Web", ns))
            {
                // A Web element without Url gives a null string, so new Uri throws; being an
                // iterator, this happens while ToList enumerates inside the PostSoap handler.
                yield return new Uri((string) web.Attribute("Url"));
            }
        }
    }
}
