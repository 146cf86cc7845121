/*
 * Read-only application-scoped settings, served through one synchronized shared instance. Each
 * property looks its value up by name and falls back to its DefaultSettingValue.
 */
namespace Syncit.Properties
{
    /// <summary>
    /// Branding settings (App.config can override them).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Gallerel")]
        public string CompanyName
        {
            // The indexer key is looked up as a settings property name, so it must match the
            // property name exactly.
            get { return (string)this["CompanyName"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("bridafen")]
        public string ProductName
        {
            // ProductName also names the single-instance mutex in StartSyncit. Changing it lets a
            // new instance run beside one started under the old name.
            get { return (string)this["ProductName"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("DesktopEdit")]
        public string BridafenEditProductName
        {
            get { return (string)this["BridafenEditProductName"]; }
        }

        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("Gallerel bridafen")]
        public string FullProductName
        {
            get { return (string)this["FullProductName"]; }
        }
    }
}
