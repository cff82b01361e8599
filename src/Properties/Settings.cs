using System.Configuration;

namespace RallaRix.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // The ECU chosen last, as its ECUHelper.ECUType value.
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int SelectedDevice
        {
            get { return (int)this["SelectedDevice"]; }
            set { this["SelectedDevice"] = value; }
        }
    }
}
