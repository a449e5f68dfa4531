/*
 * Binds SyncState to the SyncStates table with a no-op Init and builds each object from the reader
 * row through SyncState.Load.
 */
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class SyncStateAccess : SimpleTableAccess<SyncState>
    {
        public SyncStateAccess()
            : base("SyncStates")
        {}

        public override void Init(IDataReader reader)
        {
            // none
        }
        public override SyncState Create(RecordReader reader)
        {
            SyncState t = new SyncState();
            t.Load(reader, this);
            return t;
        }
    }
}
