/*
 * Maps rows of sp_groups to SpGroup objects, filling each from the current record.
 */
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
	public class SpGroupAccess : SimpleTableAccess<SpGroup>
	{
		public SpGroupAccess () : base ("sp_groups")
		{
		}

		public override SpGroup Create (RecordReader reader)
		{		
			SpGroup obj = new SpGroup ();
			obj.Load (reader);
			return obj;
		}
	}
}
