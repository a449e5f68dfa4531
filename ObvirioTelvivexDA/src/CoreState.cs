/*
 * Holds one row of the CoreState table as a name plus a binary value, kept in ObjectBase
 * properties keyed by the column names.
 */
using System;
using System.Data.SQLite;

namespace Obvirio.Telvivex.DA
{
	public class CoreState : ObjectBase
	{
		private static readonly string _coreStateId	= "coreStateId";
		private static readonly string _name 		= "name";
		private static readonly string _value 		= "value";

		public CoreState ()
		{
		}

		public string Name {
			get { return GetProp<string> (_name, null); }
			set { 
				// Name rejects null on assignment, but Load sets the property directly and skips
				// this check.
				if(value == null)
					throw new ArgumentNullException();

				SetProp <string> (_name, value);
			}
		}

		public byte [] Value 
		{
			get { return GetProp<byte []> (_value, null); }
			set { SetProp<byte []>(_value, value); }
		}

		public void Load(RecordReader reader, CoreStateAccess access)
		{
			OID = reader.Int64 (_coreStateId);
			SetProp(_name, reader.Text (_name));
			SetProp(_value, reader.Blob(_value));
		}
		
	}
}
