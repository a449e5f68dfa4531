/*
 * Maps rows of the Parents_Sources table to ParentSource objects; Create constructs each one and
 * calls its Load with this accessor.
 */
using System.Data.SQLite;
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class ParentSourceAccess : SimpleTableAccess <ParentSource>
	{
        public ParentSourceAccess() : base("Parents_Sources") { }
        public override void Init(IDataReader reader)
        {
        }

        public override ParentSource Create(RecordReader reader)
		{		
			var obj = new ParentSource ();
			obj.Load (reader, this);
			return obj;
		}
	}
}
