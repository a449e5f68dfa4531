/*
 * Binds SpGroupUser to the sp_groups_users table and builds each object from a reader row through
 * SpGroupUser.Load.
 */
namespace Obvirio.Telvivex.DA
{
    public class SpGroupUserAccess : SimpleTableAccess<SpGroupUser>
    {
        public SpGroupUserAccess() : base("sp_groups_users")
        {
        }

        public override SpGroupUser Create(RecordReader reader)
        {
            SpGroupUser obj = new SpGroupUser();
            obj.Load(reader);
            return obj;
        }
    }
}
