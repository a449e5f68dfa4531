/*
 * Holds the SharePoint SOAP namespace as an XNamespace for LINQ to XML. It also builds an
 * XmlNamespaceManager that binds short prefixes to the SharePoint, rowset and web part namespaces
 * for prefixed XPath queries.
 */
using System.Xml.Linq;
using System.Xml;
using System.Data.SqlClient;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.RemoteAccess.SP {
	class SpXml {
		static public XNamespace SharePointSoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";


		/// <summary>
		/// The manager must share the name table of the document being queried. The sp prefix maps
		/// to the same URI as SharePointSoapNamespace.
		/// </summary>
		static public XmlNamespaceManager DeclareNamespaces(XmlNameTable nameTable) {
			var nsman = new XmlNamespaceManager(nameTable);
			nsman.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
			nsman.AddNamespace("z", "#RowsetSchema");
			nsman.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
			nsman.AddNamespace("y", "http://schemas.microsoft.com/sharepoint/soap/ois");
			nsman.AddNamespace("w", "http://schemas.microsoft.com/WebPart/v2");
			nsman.AddNamespace("d", "http://schemas.microsoft.com/sharepoint/soap/directory/");
			return nsman;
		}
	}
}
