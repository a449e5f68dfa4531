/*
 * Holds the address of a remote site, web and list behind three interfaces, one per level of
 * target. Callers build it through the static factories, each of which rejects a null web, or a
 * null site where one is required. Consumers read ServiceUrl for the endpoint and TargetList for
 * the list reference.
 */
namespace Obvirio.Telvivex.RemoteAccess.SP {
	using System;

	internal class ConnectionInfo : IListConnectionInfo, IWebConnectionInfo, ISiteConnectionInfo {
		public Uri SiteUrl { get; set; }
		public Uri WebUrl { get; set; }

		public static ISiteConnectionInfo SiteInfo(Uri site) {
			if (site == null) {
				throw new ArgumentNullException("site");
			}
			return new ConnectionInfo { SiteUrl = site };
		}

		public static IWebConnectionInfo WebInfo(Uri site, Uri web) {
			if (web == null) {
				throw new ArgumentNullException("web");
			}
			return new ConnectionInfo { SiteUrl = site, WebUrl = web };
		}

		public static IListConnectionInfo ListInfo(Uri site, Uri web, Guid listGuid) {
			if (site == null) {
				throw new ArgumentException("site");
			}
			if (web == null) {
				throw new ArgumentNullException("web");
			}
			return new ConnectionInfo { SiteUrl = site, WebUrl = web, listGuid = listGuid };
		}

		/// <summary>
		/// With SiteUrl left null, ServiceUrl is the web URL and IsWebBound is true.
		/// </summary>
		public static IListConnectionInfo ListInfoWithoutSite(Uri web, Guid listId) {
			if (web == null) {
				throw new ArgumentNullException("web");
			}
			return new ConnectionInfo { WebUrl = web, listGuid = listId };
		}

		protected ConnectionInfo() {
		}

		[Obsolete("Use factory instead")]
		public ConnectionInfo(Uri siteUrl, Uri webUrl, Guid listGuid) {
			SiteUrl = siteUrl;
			WebUrl = webUrl;
			this.listGuid = listGuid;
		}

		/// <summary>
		/// Prefers the web URL, so an instance from SiteInfo, which has no web, uses its site URL.
		/// </summary>
		public Uri ServiceUrl { get { return WebUrl ?? SiteUrl; } }

		public bool IsWebBound { get { return WebUrl != null; } }

		private Guid listGuid;
		private string listName;
		/// <summary>
		/// Falls back to the list GUID in "B" format, 32 hex digits in hyphenated groups inside
		/// braces, when no list name is held.
		/// </summary>
		public string TargetList {
			get {
				if (listName != null) {
					return listName;
				}
				return listGuid.ToString("B");
			}
		}
	}
}
