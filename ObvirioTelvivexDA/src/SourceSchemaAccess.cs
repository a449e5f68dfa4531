/*
 * Binds SourceSchema to the SourceSchemas table, with an empty Init and each row built by
 * SourceSchema.Load.
 */
using System.Data;

namespace Obvirio.Telvivex.DA
{
    public class SourceSchemaAccess : SimpleTableAccess<SourceSchema>
    {
        public SourceSchemaAccess()
            : base("SourceSchemas")
        {
        }

        /// <summary>
        /// Overrides the base hook with the same no-op behaviour.
        /// </summary>
        public override void Init(IDataReader reader)
        {
        }

        public override SourceSchema Create(RecordReader reader)
        {
            SourceSchema obj = new SourceSchema();
            obj.Load(reader, this);
            return obj;
        }
    }
}
