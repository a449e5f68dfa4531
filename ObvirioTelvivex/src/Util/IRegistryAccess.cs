/*
 * Load and save through an IRegistryLoader; Load returns a loader of the same type it was given.
 */
using System.Security.Permissions;

using Obvirio.Telvivex.Config;
using Obvirio.Telvivex.Util;

namespace Obvirio.Telvivex.Util
{
    interface IRegistryAccess
    {
        T Load<T>(T loader) where T : RegistryAccess.IRegistryLoader;
        void Save<T>(T loader) where T : RegistryAccess.IRegistryLoader;
    }
}
