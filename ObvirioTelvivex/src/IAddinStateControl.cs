/*
 * Read-only enabled state with its DisableModes reason, plus a call to resume startup.
 */
namespace Obvirio.Telvivex
{
    interface IAddinStateControl
    {
        bool Enabled { get; }
        Config.DisableModes DisableReason { get; }
        void ResumeStartup();
    }
}
