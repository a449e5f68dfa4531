/*
 * Holds one row of sp_groups: the owning site's OID, a group id and name, and the time and status
 * of the last group fetch.
 */
using System;
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
	public class SpGroup : ObjectBase
	{
		public long SiteOID {
			get { return GetProp<long> ("site_oid", 0); }
			set { SetProp<long> ("site_oid", value); }
		}
		public long GroupId {
			get { return GetProp<long> ("sp_group_id", 0); }
			set { SetProp<long> ("sp_group_id", value); }
		}
		public string GroupName {
			get { return GetProp<string> ("group_name", null); }
			set { SetProp ("group_name", value); }
		}
		public DateTime? LastGroupFetch {
			// This value is stored and read as a DateTime? itself, as produced by reader.DateTime
			// in Load, not as a tick count.
			get { return GetProp<DateTime?> ("last_group_fetch", null); }
			set { SetProp ("last_group_fetch", value); }
		}
		public string LastFetchStatus {
			get { return GetProp<string> ("group_fetch_status", null); }
			set { SetProp ("group_fetch_status", value); }
		}

		public void Load(RecordReader reader)
		{
			OID = reader.Int64 ("group_oid");
			SetProp ("site_oid", reader.Int64("site_oid"));
			SetProp ("sp_group_id", reader.Int64("sp_group_id"));
			SetProp ("group_name", reader.Text("group_name"));
			SetProp ("last_group_fetch", reader.DateTime("last_group_fetch"));
			SetProp ("group_fetch_status", reader.Text("group_fetch_status"));
		}
	}
}
