using System.Configuration;

namespace DynaFlexFWUpdate.Properties
{
    /// <summary>
    /// The loader's settings, read from the app's config (userSettings).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool LogToFile
        {
            get { return (bool)this["LogToFile"]; }
            set { this["LogToFile"] = value; }
        }
    }
}
