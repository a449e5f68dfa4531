/*
 * Maps rows of the DataItems_ViewItems table to DataItemViewItem objects, creating one per record
 * and letting it load its own columns; Init does nothing.
 */
using System.Data.SQLite;
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class DataItemViewItemAccess : SimpleTableAccess <DataItemViewItem>
	{
        public DataItemViewItemAccess () : base ("DataItems_ViewItems")
        {
		}

        public override void Init(IDataReader reader)
        {
        }

		public override DataItemViewItem  Create (RecordReader reader)
		{		
			DataItemViewItem obj = new DataItemViewItem ();
			obj.Load (reader, this);
			return obj;
		}
	}
}
