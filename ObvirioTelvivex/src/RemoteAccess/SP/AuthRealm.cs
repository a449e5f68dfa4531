/*
 * Describes an authentication scope built from a site, web or list connection. Its Realms property
 * lists the site and web URLs that are set, each keyed by its string form.
 */
using System;
using System.Collections.Generic;

namespace Obvirio.Telvivex.RemoteAccess.SP
{
	internal class AuthRealm : IAuthRealm
	{
		#region IRealm Members

		public Uri SiteUrl { get; private set; }
		public Uri WebUrl { get; private set; }
		public String ListName { get; private set; }

		#endregion

		/// <summary>
		/// The three factories differ only in how many parts they copy: a site connection gives a
		/// site URL only, a web connection adds the web URL, and a list connection adds the target
		/// list name as well.
		/// </summary>
		public static AuthRealm CreateRealm(ISiteConnectionInfo siteConn)
		{
			return new AuthRealm(siteConn.SiteUrl, null, null);
		}

		public static AuthRealm CreateRealm(IWebConnectionInfo webConn)
		{
			return new AuthRealm(webConn.SiteUrl, webConn.WebUrl, null);
		}

		public static AuthRealm CreateRealm(IListConnectionInfo listConn)
		{
			return new AuthRealm(listConn.SiteUrl, listConn.WebUrl, listConn.TargetList);
		}

		public AuthRealm(Uri siteUrl, Uri webUrl, String listName)
		{
			// At least one of the two URLs must be set. The list name may be null and never
			// appears in Realms.
			if (siteUrl == null && webUrl == null)
				throw new ArgumentException("no service URL");

			this.SiteUrl = siteUrl;
			this.WebUrl = webUrl;
			this.ListName = listName;
		}

		#region IRealm Members

		public IEnumerable<KeyValuePair<String, Uri>> Realms
		{
			get
			{
				// Realms builds a new list on every read, with the site before the web. If both
				// URLs are equal, two identical entries are returned.
				var realms = new List<KeyValuePair<String, Uri>>();
				if (this.SiteUrl != null)
				{
					realms.Add(new KeyValuePair<String, Uri>(this.SiteUrl.ToString(), this.SiteUrl));
				}
				if (this.WebUrl != null)
				{
					realms.Add(new KeyValuePair<String, Uri>(this.WebUrl.ToString(), this.WebUrl));
				}

				return realms;
			}
		}
		#endregion
	}
}
