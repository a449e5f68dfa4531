/*
 * Maps sp_users rows to SpUser objects, and extends deletion so that a user's group memberships go
 * too.
 */
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
	public class SpUserAccess : SimpleTableAccess<SpUser>
	{
		public SpUserAccess () : base ("sp_users")
		{
		}

		public override SpUser Create (RecordReader reader)
		{		
			SpUser obj = new SpUser ();
			obj.Load (reader);
			return obj;
		}

		public override void Delete (SpUser obj, LiteOh oh)
		{
			// Membership rows matching this user's OID are deleted before the user row itself.
			var existing = oh.Find<SpGroupUser> (new SpGroupUser () { UserOID = obj.OID });

			foreach (var item in existing) {
				oh.Delete<SpGroupUser> (item);
			}

			base.Delete (obj, oh);
		}
	}
}
