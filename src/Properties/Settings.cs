/*
 * Keeps two user-scoped strings, JSON and Version, in the .NET application settings; both are
 * empty until they are set.
 */
using System.Configuration;

namespace com.garnofen.updater.Properties {
	internal sealed class Settings : ApplicationSettingsBase {
		/// <summary>
		/// Synchronized wraps the one shared instance so that calls from several threads are
		/// serialized.
		/// </summary>
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default => defaultInstance;

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string JSON {
			get { return (string)this["JSON"]; }
			set { this["JSON"] = value; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string Version {
			get { return (string)this["Version"]; }
			set { this["Version"] = value; }
		}
	}
}
