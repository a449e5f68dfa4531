/*
 * Binds DataItem to the DataItems table; Create makes a fresh DataItem per record and lets its
 * Load copy each column.
 */
using System.Data;

namespace Obvirio.Telvivex.DA
{
	public class DataItemAccess : SimpleTableAccess <DataItem>
	{
		public DataItemAccess () : base ("DataItems")
		{
		}

        public override void Init(IDataReader reader)
        {
        }

		public override DataItem  Create (RecordReader reader)
		{		
		    var pl = new DataItem ();
            pl.Load (reader, this);
			return pl;
		}
	}
}
