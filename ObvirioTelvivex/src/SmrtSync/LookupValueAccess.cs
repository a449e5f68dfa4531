using System;
using System.Collections.Generic;
using System.Linq;
using Obvirio.Telvivex.DA;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.SmrtSync
{
    /// <summary>
    /// Keeps the values of lookup columns in the LookupValues table: one row per lookup list and
    /// shown field, under the Sources row of the lookup list at its site.
    /// </summary>
    internal class LookupValueAccess
    {
        public static readonly TimeSpan UpdatePeriod = TimeSpan.FromDays(1);

        public enum UpdateStatus
        {
            Good,
            Stale,
            Missing,
        }

        /// <summary>
        /// A lookup value set: the list (a GUID string) and the field shown from it. The web is
        /// informational only, as readers do not know it.
        /// </summary>
        public class ValueSetId
        {
            public ValueSetId(string siteUrl, string webUrl, string listName, string fieldName)
            {
                SiteUrl = siteUrl;
                WebUrl = webUrl;
                ListName = listName;
                FieldName = fieldName;
            }

            public string SiteUrl { get; private set; }
            public string WebUrl { get; private set; }
            public string ListName { get; private set; }
            public string FieldName { get; private set; }
        }

        public UpdateStatus GetStatus(IAtomicTx atx, Uri siteUrl, ValueSetId vs)
        {
            var row = Find(atx, siteUrl, vs);
            if (row == null || row.LastUpdatedAt == null) return UpdateStatus.Missing;
            return DateTime.UtcNow - row.LastUpdatedAt.Value > row.UpdatePeriod ? UpdateStatus.Stale : UpdateStatus.Good;
        }

        /// <summary>
        /// Item id to shown value, as last stored; empty when nothing is stored yet.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetValues(IAtomicTx atx, Uri siteUrl, ValueSetId vs)
        {
            var row = Find(atx, siteUrl, vs);
            if (row == null || row.Values == null) return new KeyValuePair<string, string>[0];
            var flat = XmlUtil.DeserializeBlob<string[]>(row.Values);
            return Enumerable.Range(0, flat.Length / 2)
                .Select(i => new KeyValuePair<string, string>(flat[2 * i], flat[2 * i + 1]))
                .ToList();
        }

        public void SetValues(IAtomicTx atx, Uri siteUrl, ValueSetId vs, IEnumerable<KeyValuePair<string, string>> values)
        {
            var site = Site(siteUrl, vs);
            var listGuid = new Guid(vs.ListName);
            var source = new ModelAccess().EnsureSpSource(atx, SourceController.ComputeSourceGuid(site, listGuid), site, listGuid);
            var row = atx.Oh.Ensure(new LookupValues { Source = source.OID, Field = vs.FieldName });
            row.Values = XmlUtil.SerializeAsBlob(values.SelectMany(kv => new[] { kv.Key, kv.Value }).ToArray(), XmlUtil.SerializeFlags.Deflate);
            row.LastUpdatedAt = DateTime.UtcNow;
            row.UpdatePeriod = UpdatePeriod;
            atx.Oh.Update(row);
            atx.MustCommit();
        }

        private static Uri Site(Uri siteUrl, ValueSetId vs)
        {
            return vs.SiteUrl != null ? new Uri(vs.SiteUrl) : siteUrl;
        }

        private static LookupValues Find(IAtomicTx atx, Uri siteUrl, ValueSetId vs)
        {
            // A list that is not named by its GUID (e.g. "Self") has no stored values.
            Guid listGuid;
            if (!Guid.TryParse(vs.ListName, out listGuid))
                return null;
            var sourceGuid = SourceController.ComputeSourceGuid(Site(siteUrl, vs), listGuid);
            var source = atx.Oh.FindSingle(new Source { SourceGuid = sourceGuid });
            return source == null ? null : atx.Oh.FindSingle(new LookupValues { Source = source.OID, Field = vs.FieldName });
        }
    }
}
