/*
 * Turns a sharing URI's query string into a read-only record of site and list details, stripping
 * one escaping pattern from several fields. Extract parses the query, hands the pairs to
 * ExtractFromParts, then stores the source URI; ListUrl is rebuilt from SiteUrl on each read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Obvirio.Telvivex
{
	[Obsolete("This should be dropped in favor of ProtoclUrl/SharingData")]
	internal class StssyncUrl
	{
		public static StssyncUrl Extract(Uri sharingUri)
		{
			if (sharingUri == null)
				throw new ArgumentNullException("sharingUri");

			string query = sharingUri.Query
				?? "";
			NameValueCollection parts = HttpUtility.ParseQueryString(query);
			StssyncUrl url = ExtractFromParts(parts);
			// OriginalUri is set only here, so objects built directly through ExtractFromParts
			// leave it null.
			url.OriginalUri = sharingUri;
			return url;
		}

		public static StssyncUrl ExtractFromParts(NameValueCollection parts)
		{
			// Repeated keys are joined with no separator, and a missing key gives an empty string,
			// so an absent guid makes the Guid constructor throw a FormatException and an absent
			// base-url makes the Uri constructor throw.
			Func<string, string> get = name => string.Join("", parts.GetValues(name) ?? new string[0]);
			
			StssyncUrl url = new StssyncUrl {
				Version = get("ver"),
				FolderType = get("type"),
				CommandName = get("cmd"),
				SiteUrl = new Uri(MendStsValue(get("base-url"))),
				ListGuid = new Guid(get("guid")),
				SiteName = MendStsValue(get("site-name")),
				ListName = MendStsValue(get("list-name")),
				ListRelativePath = MendStsValue(get("list-url")),
				UserId = get("user-id"),
			};

			return url;
		}

		public Uri OriginalUri { get; private set; }
		public string Version { get; private set; }
		public string FolderType { get; private set; }
		public string CommandName { get; private set; }
		public string SiteName { get; private set; }
		public Uri SiteUrl { get; private set; }
		public string ListName { get; private set; }
		public Guid ListGuid { get; private set; }
		public string ListRelativePath { get; private set; }
		public Uri ListUrl
		{
			// Resolution follows Uri rules, so a SiteUrl without a trailing slash has its last
			// segment replaced by the relative path.
			get { return new Uri(this.SiteUrl, this.ListRelativePath); }
		}
		public string UserId { get; private set; }

		public string ToString(string sep)
		{
			string[] names = "SiteName SiteURL ListName ListGuid ListRelativePath UserId".Split(' ');
			object[] values = { this.SiteName, this.SiteUrl, this.ListName, this.ListGuid, this.ListRelativePath, this.UserId };
			IEnumerable<string> parts = Enumerable.Range(0, names.Length).Select(i => names[i] + ":[" + values[i] + "]");
			return string.Join(sep, parts.ToArray());
		}
		
		public override string ToString()
		{
			return ToString(" ");
		}

		/// <summary>
		/// Remove some escaping which the tokeniser applies and that breaks the WL stack (v15.x) which sends sharing URLs.
		/// </summary>
		public static string MendStsValue(string value)
		{
			// A pipe is removed only when the next character is &, backslash, [, ] or another
			// pipe. For example, "a|&b" becomes "a&b", and "||x" becomes "|x".
			const string escapedChar = @"\|(?=[&\\\[\]|])";
			return Regex.Replace(value, escapedChar, "");
		}
	}
}
