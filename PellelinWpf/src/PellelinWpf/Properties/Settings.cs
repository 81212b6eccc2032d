using System.Configuration;

namespace PellelinWpf.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RzxPath
        {
            get { return (string)this["RzxPath"]; }
            set { this["RzxPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("20")]
        public int FrameInterval
        {
            get { return (int)this["FrameInterval"]; }
            set { this["FrameInterval"] = value; }
        }
    }
}
