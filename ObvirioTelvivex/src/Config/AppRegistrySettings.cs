/*
 * Reads settings from a user registry key and a system registry key, and writes back only the
 * subset a user may change. For most values the user key wins, the system key is the fallback, and
 * 0 or an empty string is used when neither has one. Save writes only the four properties with
 * public setters, so values with protected setters change only through Load.
 */
using System.Diagnostics;
using Obvirio.Telvivex.Util;
using Microsoft.Win32;

namespace Obvirio.Telvivex.Config
{
	class AppRegistrySettings : RegistryAccess.IRegistryLoader
	{
		private static class Keys
		{
			public const string AdministrativeDisable = "DisableWhenOverride";
			public const string DisableWhen = "DisableWhen";
			public const string ActivationKey = "ActivationKey";
			public const string ActivationModes = "ActivationModes";
			public const string ActivationUrl = "ActivationUrl";
			public const string SuppressedActivationModes = "SuppressedActivationModes";
			public const string LogLevel = "LogLevel";
			public const string LogFile = "LogFile";
		}

		private readonly Util.RegistryHelper registryHelper = new Util.RegistryHelper();
		private Util.RegistryHelper RegistryHelper { get { return registryHelper; } }

		/// <summary>
		/// Effective modes are the bitwise OR of both sources, so a local setting can add modes but
		/// cannot clear an administrative one; e.g. administrative 0x1 with local 0x2 gives 0x3.
		/// </summary>
		public DisableModes DisableWhen { get { return AdministrativeDisableWhen | LocalDisableWhen; } }
		public DisableModes AdministrativeDisableWhen { protected set; get; }
		public DisableModes LocalDisableWhen { set; get; }
		public string ActivationKey { protected set; get; }
		public ActivationModes ActivationModes { protected set; get; }
		public string ActivationUrl { protected set; get; }
		public ActivationModes SuppressedActivationModes { set; get; }
		public SourceLevels LogLevel { set; get; }
		public string LogFile { set; get; }


		public void Load(RegistryKey user, RegistryKey system)
		{
			// Local disable modes, suppressed activation modes and the log file come from the user
			// key only, so a system value never applies to them.
			LocalDisableWhen = (DisableModes)(RegistryHelper.ReadDword(user, Keys.DisableWhen) ?? 0);
			// Order is user value, then system value, then 0; the activation key, modes, URL and
			// log level use the same chain.
			AdministrativeDisableWhen =
				(DisableModes)(RegistryHelper.ReadDword(user, Keys.AdministrativeDisable) ?? RegistryHelper.ReadDword(system, Keys.AdministrativeDisable) ?? 0);
			ActivationKey = RegistryHelper.ReadString(user, Keys.ActivationKey) ?? RegistryHelper.ReadString(system, Keys.ActivationKey) ?? "";
			ActivationModes =
				(ActivationModes)(RegistryHelper.ReadDword(user, Keys.ActivationModes) ?? RegistryHelper.ReadDword(system, Keys.ActivationModes) ?? 0);
			ActivationUrl = RegistryHelper.ReadString(user, Keys.ActivationUrl) ?? RegistryHelper.ReadString(system, Keys.ActivationUrl) ?? "";
			SuppressedActivationModes = (ActivationModes)(RegistryHelper.ReadDword(user, Keys.SuppressedActivationModes) ?? 0);
			// A missing log level becomes 0, which SourceLevels names Off.
			LogLevel =
				(SourceLevels)(RegistryHelper.ReadDword(user, Keys.LogLevel) ?? RegistryHelper.ReadDword(system, Keys.LogLevel) ?? 0);
			LogFile = RegistryHelper.ReadString(user, Keys.LogFile) ?? "";
		}
		/// <summary>
		/// Nothing is written to the system key, and AdministrativeDisableWhen, ActivationKey,
		/// ActivationModes and ActivationUrl are left as stored.
		/// </summary>
		public void Save(RegistryKey user, RegistryKey system)
		{
			RegistryHelper.WriteDword(user, Keys.DisableWhen, (int)LocalDisableWhen);
			RegistryHelper.WriteDword(user, Keys.SuppressedActivationModes, (int)SuppressedActivationModes);
			RegistryHelper.WriteDword(user, Keys.LogLevel, (int)LogLevel);
			RegistryHelper.WriteString(user, Keys.LogFile, LogFile);
		}

	}
}
