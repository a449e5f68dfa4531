/*
 * List connection info: web and site URLs plus the name of a target list.
 */
namespace Obvirio.Telvivex.RemoteAccess.SP
{
    interface IListConnectionInfo : IWebConnectionInfo, ISiteConnectionInfo
    {
        string TargetList { get; }
    }
}
