/*
 * Builds the endpoint for one SharePoint web service call. The service URL of a site, web or list
 * connection, or a bare web URL, is extended to its _vti_bin .asmx file with the operation in the
 * query. That endpoint is paired with the SOAP action name and an authentication realm for the
 * same connection.
 */
using System;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
	class SoapAction : ISoapAction
	{
		static readonly string DefaultSpNamespace = SpAccess.SharePointSoapNamespace.NamespaceName;

		public Uri SoapEndpoint { get; private set; }

		public Uri SoapEndpointPath { get; private set; }

		public string ActionSchema { get; private set; }

		public IAuthRealm AuthRealm { get; private set; }


		Uri BuildVtiResource(Uri baseUri, string baseAsmx, string action)
		{
			// Example: a base ending in /site with asmx Lists and action GetList gives
			// …/site/_vti_bin/Lists.asmx?op=GetList; the slash is ensured first so _vti_bin
			// becomes its own segment.
			string b = string.Format("{0}_vti_bin/{1}.asmx?op={2}",
				AddUriSlash(baseUri),
				baseAsmx,
				action);
			return new Uri(b);
		}

		Uri AddUriSlash(Uri baseUri) {
			string uriString = baseUri.ToString();
			if(!uriString.EndsWith("/")) {
				return new Uri(uriString = uriString + "/");
			}
			else {
				return baseUri;
			}
		}


		/// <summary>
		/// Without a full action the name is the SharePoint SOAP namespace, which ends in a slash,
		/// followed directly by the action.
		/// </summary>
		public SoapAction(ISiteConnectionInfo siteConn, string baseAsmx, string action) : this(siteConn, baseAsmx, action, DefaultSpNamespace + action) {}
		public SoapAction(ISiteConnectionInfo siteConn, string baseAsmx, string action, string fullAction)
		{
			SoapEndpoint = BuildVtiResource(siteConn.ServiceUrl, baseAsmx, action);
			SoapEndpointPath = AddUriSlash(siteConn.ServiceUrl);
			ActionSchema = fullAction;

			AuthRealm = RemoteAccess.SP.AuthRealm.CreateRealm(siteConn);
		}

		public SoapAction(IWebConnectionInfo webConn, string baseAsmx, string action) : this(webConn, baseAsmx, action, DefaultSpNamespace + action) {}
		public SoapAction(IWebConnectionInfo webConn, string baseAsmx, string action, string fullAction)
		{
			SoapEndpoint = BuildVtiResource(webConn.ServiceUrl, baseAsmx, action);
			SoapEndpointPath = AddUriSlash(webConn.ServiceUrl);
			ActionSchema = fullAction;

			AuthRealm = RemoteAccess.SP.AuthRealm.CreateRealm(webConn);
		}

		public SoapAction(IListConnectionInfo listConn, string baseAsmx, string action) : this(listConn, baseAsmx, action, DefaultSpNamespace + action) {}
		public SoapAction(IListConnectionInfo listConn, string baseAsmx, string action, string fullAction)
		{
			SoapEndpoint = BuildVtiResource(listConn.ServiceUrl, baseAsmx, action);
			SoapEndpointPath = AddUriSlash(listConn.ServiceUrl);
			ActionSchema = fullAction;

			AuthRealm = RemoteAccess.SP.AuthRealm.CreateRealm(listConn);
		}

		
		public SoapAction(System.Uri webUrl, string baseAsmx, string action)
		{
			SoapEndpoint = BuildVtiResource(webUrl, baseAsmx, action);
			SoapEndpointPath = AddUriSlash(webUrl);
			ActionSchema = DefaultSpNamespace + action;

			// A bare URL has no connection info, so the realm is built from the URL alone with the
			// other two arguments null.
			AuthRealm = new AuthRealm(null, webUrl, null);
		}

	}
}
