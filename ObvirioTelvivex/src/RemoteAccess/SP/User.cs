namespace Obvirio.Telvivex.RemoteAccess.SP
{
    /// <summary>
    /// A site user, as GetUserCollectionFromSite lists it.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
