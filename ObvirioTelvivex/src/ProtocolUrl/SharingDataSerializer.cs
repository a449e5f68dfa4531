/*
 * Turns sharing links into SharingData and back. An stssync link becomes a single StsSection. A
 * propersync link carries a protobuf NativeData in its data query value, written as base64url,
 * plus an optional note value. Serialize writes only the native form, so SharingData read from an
 * stssync link serializes to a propersync link with no sections.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using ProtoBuf;

namespace Obvirio.Telvivex.ProtocolUrl
{
    /// <summary>
    /// Reads stssync:// links, and reads and writes the add-in's own sharing link,
    /// propersync://share/?data=..., whose data value is the protobuf NativeData in base64url.
    /// </summary>
    class SharingDataSerializer
    {
        public const string NativeScheme = "propersync";
        const string DataKey = "data";
        const string NoteKey = "note";

        /// <summary>
        /// Only native sections can be carried; any other section is left out.
        /// </summary>
        public Uri Serialize(SharingData data)
        {
            var native = new NativeData { Sections = data.Sections.OfType<NativeSection>().ToList() };
            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                Serializer.Serialize(stream, native);
                bytes = stream.ToArray();
            }
            // Base64url drops the padding and maps '+' to '-' and '/' to '_'. For example,
            // "ab+/Yw==" becomes "ab-_Yw", which needs no escaping in a query.
            var encoded = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var link = NativeScheme + "://share/?" + DataKey + "=" + encoded;
            // The note is escaped because it is free text, while the data value holds only
            // letters, digits, '-' and '_'.
            if (data.NoteTag != null)
                link += "&" + NoteKey + "=" + Uri.EscapeDataString(data.NoteTag);
            return new Uri(link);
        }

        /// <summary>
        /// Throws for any other kind of link, or for a link whose data cannot be read.
        /// </summary>
        public SharingData Deserialize(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");
            if (uri.Scheme.Equals("stssync", StringComparison.OrdinalIgnoreCase))
            {
#pragma warning disable 618
                var sts = StssyncUrl.Extract(uri);
#pragma warning restore 618
                var section = new StsSection
                {
                    Version = sts.Version,
                    FolderType = sts.FolderType,
                    CommandName = sts.CommandName,
                    SiteName = sts.SiteName,
                    SiteUrl = sts.SiteUrl,
                    ListName = sts.ListName,
                    ListGuid = sts.ListGuid,
                    ListRelativePath = new Uri(sts.ListRelativePath, UriKind.Relative),
                    UserId = sts.UserId,
                };
                return new SharingData { OriginalUri = uri, Sections = new ISharingSection[] { section } };
            }
            if (uri.Scheme.Equals(NativeScheme, StringComparison.OrdinalIgnoreCase))
            {
                // ParseQueryString decodes the query, and indexing gives null for an absent key.
                var query = HttpUtility.ParseQueryString(uri.Query);
                var encoded = query[DataKey];
                if (string.IsNullOrEmpty(encoded))
                    throw new FormatException("No sharing data in link");
                // Undoes the base64url mapping. The padding then restores the length to a multiple
                // of four: 6 characters get (4 - 6 % 4) % 4 = 2 '=' signs, while 8 characters get
                // none. Characters outside base64 make FromBase64String throw a FormatException.
                encoded = encoded.Replace('-', '+').Replace('_', '/');
                var bytes = Convert.FromBase64String(encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '='));
                NativeData native;
                using (var stream = new MemoryStream(bytes))
                {
                    native = Serializer.Deserialize<NativeData>(stream);
                }
                // A null Sections after reading becomes an empty list.
                return new SharingData
                {
                    OriginalUri = uri,
                    NoteTag = query[NoteKey],
                    Sections = (native.Sections ?? new NativeSection[0]).Cast<ISharingSection>().ToList(),
                };
            }
            // Every scheme other than stssync and propersync ends here, including http.
            throw new ArgumentException("Not a sharing link: " + uri.Scheme, "uri");
        }
    }
}
