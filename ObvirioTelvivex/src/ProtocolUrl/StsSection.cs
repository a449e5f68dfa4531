using System;
using System.Linq;

namespace Obvirio.Telvivex.ProtocolUrl
{
    // sts:// section of a sharing link
    internal class StsSection : ISharingSection
    {
        #region ISharingSection Members

        public string Version { get; internal set; }
        public string FolderType { get; internal set; }

        #endregion

        public string CommandName { get; internal set; }

        public string SiteName { get; internal set; }

        public Uri SiteUrl { get; internal set; }

        public string ListName { get; internal set; }

        public Guid ListGuid { get; internal set; }

        // server relative URL
        public Uri ListRelativePath { get; internal set; }

        public string UserId { get; internal set; }

        public Uri ListUrl
        {
            get { return new Uri(SiteUrl, ListRelativePath); }
        }

        // specify separator pattern between fields
        public string ToString(string sep)
        {
            var names = new[] { "SiteName", "SiteURL", "ListName", "ListGuid", "ListRelativePath", "UserId" };
            var values = new object[] { SiteName, SiteUrl, ListName, ListGuid, ListRelativePath, UserId };
            // Names and values pair by index, so both arrays must keep the same order; a null
            // value prints as empty brackets, as in UserId:[].
            var fields = Enumerable.Range(0, names.Length).Select(i => names[i] + ":[" + values[i] + "]");
            return string.Join(sep, fields.ToArray());
        }

        public override string ToString()
        {
            return ToString(" ");
        }
    }
}
