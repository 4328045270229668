/*
 * Exposes the launcher's five application-scoped settings through one shared Default instance.
 * Each getter casts the stored value, which comes from the config file or, when the file omits the
 * setting, from its DefaultSettingValue.
 */
using System.Configuration;

namespace DallaRo.Properties
{
	/// <summary>
	/// The launcher's settings, read from the applicationSettings section of DallaRo.exe.config.
	/// </summary>
	sealed class Settings : ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the instance so that threads reading settings go through one
		/// thread-safe copy.
		/// </summary>
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		[ApplicationScopedSetting, DefaultSettingValue("8181")]
		public int LocalWebSocketPort => (int)this[nameof(LocalWebSocketPort)];

		[ApplicationScopedSetting, DefaultSettingValue("8182")]
		public int EchoWebSocketPort => (int)this[nameof(EchoWebSocketPort)];

		[ApplicationScopedSetting, DefaultSettingValue("MQPlayer.exe")]
		public string LaunchExe => (string)this[nameof(LaunchExe)];

		/// <summary>
		/// This is empty by default; LaunchTests writes a GUID here, which then shows up as
		/// clientId in the settings JSON.
		/// </summary>
		[ApplicationScopedSetting, DefaultSettingValue("")]
		public string PritavelClientId => (string)this[nameof(PritavelClientId)];

		[ApplicationScopedSetting, DefaultSettingValue("%ProgramData%/DallaRo/Assets")]
		public string AssetsFolderPath => (string)this[nameof(AssetsFolderPath)];
	}
}
