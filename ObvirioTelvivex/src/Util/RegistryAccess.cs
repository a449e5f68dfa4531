/*
 * Opens the per-user and machine-wide registry keys under the product's base path, runs a loader's
 * Load or Save against them, and disposes both keys afterwards. Load returns the same loader, so
 * Load(new AppRegistrySettings()) yields the filled settings object.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Obvirio.Telvivex.Util
{
	class RegistryAccess : IRegistryAccess
	{
		public interface IRegistryLoader
		{
			/// <summary>Reads information from the registry into settings data</summary>
			/// <param name="user">Key for HKCU\Software\.[Company]\[Product]</param>
			/// <param name="system">Key for HKLM\Software\.[Company]\[Product]</param>
			void Load(RegistryKey user, RegistryKey system);
			/// <summary>Writes settings data to the registry</summary>
			/// <param name="user">Key for HKCU\Software\.[Company]\[Product]</param>
			/// <param name="system">Key for HKLM\Software\.[Company]\[Product]</param>
			void Save(RegistryKey user, RegistryKey system);
		}


		public T Load<T>(T loader) where T : IRegistryLoader
		{
			WithOpenKeys(loader.Load);
			return loader;
		}

		public void Save<T>(T loader) where T : IRegistryLoader
		{
			WithOpenKeys(loader.Save);
		}

		private readonly RegistryHelper registryHelper = new RegistryHelper();
		private RegistryHelper RegistryHelper { get { return registryHelper; } }

		private RegistryKey EnsureUserSoftwareRegKey()
		{
			var software = Registry.CurrentUser.OpenSubKey("Software", writable: true);
			return RegistryHelper.EnsurePath(software, Resources.BaseRegistryPath);
		}
		private RegistryKey EnsureSystemSoftwareRegKey()
		{
			var software = Registry.LocalMachine.OpenSubKey("Software", writable: false);
			return RegistryHelper.OpenPath(software, Resources.BaseRegistryPath);
		}
		/// <summary>
		/// The user key is reached through a writable Software key, and the system key through a
		/// read-only one. Any exception while opening the system key is swallowed. A null system
		/// key is replaced by the user key, so a loader's system fallback then rereads user values.
		/// Both keys are disposed when the action returns, so a loader must not keep them.
		/// </summary>
		private void WithOpenKeys(Action<RegistryKey, RegistryKey> action)
		{
			RegistryKey user = null;
			RegistryKey system = null;
			user = EnsureUserSoftwareRegKey();
			try
			{
				system = EnsureSystemSoftwareRegKey();
			}
			catch { }
			using (user)
			using (system)
			{
				action(user, system ?? user);
			}
		}

	}
}
