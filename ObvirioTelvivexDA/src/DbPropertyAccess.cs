/*
 * Binds DbProperty to the Properties table and builds each object from the current reader row
 * through DbProperty.Load.
 */
namespace Obvirio.Telvivex.DA
{
    internal class DbPropertyAccess : SimpleTableAccess<DbProperty>
    {
        public DbPropertyAccess() : base("Properties")
        {}

        public override DbProperty Create(RecordReader reader)
        {
            DbProperty prop = new DbProperty();
            prop.Load(reader);
            return prop;
        }
    }
}
