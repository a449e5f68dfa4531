/*
 * Binds Store to the stores table and builds each object from a reader row through Store.Load;
 * Init does nothing.
 */
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class StoreAccess : SimpleTableAccess<Store>
    {
        public StoreAccess() : base("stores")
        {}

        public override void Init(IDataReader reader)
        {
            // none
        }

        public override Store Create(RecordReader reader)
        {
            Store obj = new Store();
            obj.Load(reader, this);
            return obj;
        }
    }
}
