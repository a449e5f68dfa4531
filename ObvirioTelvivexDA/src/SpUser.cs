/*
 * Holds one row of sp_users: the OID from user_oid, a numeric user id, a display name and an email
 * address.
 */
using System;

namespace Obvirio.Telvivex.DA
{
	public class SpUser : ObjectBase
	{
		public long UserId {
			get { return GetProp<long> ("sp_user_id", 0); }
			set { SetProp ("sp_user_id", value); }
		}
		public string DisplayName {
			get { return GetProp<string> ("display_name", null); }
			set { SetProp ("display_name", value); }
		}
		public string Email {
			get { return GetProp<string> ("email", null); }
			set { SetProp ("email", value); }
		}

		/// <summary>
		/// Load takes no accessor argument, unlike most loaders here.
		/// </summary>
		public void Load(RecordReader reader)
		{
			OID = reader.Int64 ("user_oid");
			SetProp ("sp_user_id", reader.Int64("sp_user_id"));
			SetProp ("display_name", reader.Text ("display_name"));
            SetProp ("email", reader.Text ("email"));
		}
	}
}
