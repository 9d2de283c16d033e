/*
 * Holds typed accessors over the program's configuration settings through one shared, synchronized
 * instance. The version and the two server addresses are application-scoped and have getters only,
 * while NeedsConsuming is user-scoped and settable. Each setting falls back to its attribute
 * default when the configuration holds no value.
 */
namespace ZenvoRio.Properties
{
    /// <summary>
    /// The program's settings, read from App.config: the installed version, the coupon ids that
    /// still need consuming, and the addresses of the update server and the service API.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Every caller shares this one wrapped instance. A value written through its indexer, as
        /// the test setup does for both addresses, is what the getters below return afterwards.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int Version
        {
            get { return ((int)(this["Version"])); }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NeedsConsuming
        {
            get { return ((string)(this["NeedsConsuming"])); }
            set { this["NeedsConsuming"] = value; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://updates.example/")]
        public string UpdateUrl
        {
            get { return ((string)(this["UpdateUrl"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://service-api.example/velvefen/api.php")]
        public string ApiUrl
        {
            get { return ((string)(this["ApiUrl"])); }
        }
    }
}
