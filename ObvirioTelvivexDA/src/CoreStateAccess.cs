/*
 * Maps rows of the CoreState table to CoreState objects; Create builds an empty object and has it
 * fill itself from the current record.
 */
using System.Data.SQLite;
using System.Data;

namespace Obvirio.Telvivex.DA
{
	public class CoreStateAccess : SimpleTableAccess<CoreState>
	{
		public CoreStateAccess () : base ("CoreState")
		{
		}

        public override void Init(IDataReader reader)
        {
        }

        public override CoreState Create(RecordReader reader)
		{		
			CoreState obj = new CoreState ();
			obj.Load (reader, this);
			return obj;
		}
	}
}
