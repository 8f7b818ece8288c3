/*
 * Typed access to the program's two settings through ApplicationSettingsBase, which looks each
 * value up by property name and falls back to the attribute's default.
 */
namespace EditClient.Properties
{
    /// <summary>
    /// The program's settings, read from App.config (EditClient.exe.config); both are off by
    /// default.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that calls from several threads are serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool isSSO
        {
            get { return (bool)this["isSSO"]; }
            set { this["isSSO"] = value; }
        }

        /// <summary>
        /// Application-scoped, so there is no setter and the value changes only in the config file.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSetting()]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool ValidateSSLCertificate
        {
            get { return (bool)this["ValidateSSLCertificate"]; }
        }
    }
}
