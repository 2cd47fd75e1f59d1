using System.Configuration;

namespace product.Properties
{
    /// <summary>
    /// The product's own settings, kept by the settings provider in the user's configuration. Any
    /// other name throws SettingsPropertyNotFoundException.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Undefined")]
        public DisplayMode DisplayMode
        {
            get { return (DisplayMode)this["DisplayMode"]; }
            set { this["DisplayMode"] = value; }
        }
    }
}
