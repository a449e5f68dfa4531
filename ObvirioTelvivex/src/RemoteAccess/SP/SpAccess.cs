/*
 * Shared XML namespaces for the SharePoint SOAP and directory services, plus list template numbers
 * looked up by name when working with lists.
 */
using System.Xml.Linq;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
	class SpAccess
	{
		public static XNamespace SharePointSoapNamespace = "http://schemas.microsoft.com/sharepoint/soap/";
		public static XNamespace DirectoryNamespace = "http://schemas.microsoft.com/sharepoint/soap/directory/";

		public static class TemplateIds
		{
			public static int Contact = 105;
			public static int Event = 106;
			public static int Task = 107;
			public static int ProjectTasks = 150;
		}
	}
}
