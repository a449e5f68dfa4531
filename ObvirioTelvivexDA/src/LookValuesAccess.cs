/*
 * Connects the LookupValues table to LookupValues objects: Create builds one per record and passes
 * itself to that object's Load.
 */
using System.Data.SQLite;
using System.Data;

namespace Obvirio.Telvivex.DA
{
	public class LookValuesAccess : SimpleTableAccess <LookupValues>
	{
		public LookValuesAccess (): base ("LookupValues")
        {
		}

        public override void Init(IDataReader reader)
        {
        }

		public override LookupValues  Create (RecordReader reader)
		{		
			LookupValues obj = new LookupValues ();
			obj.Load (reader, this);
			return obj;
		}
	}
}
