// Stand-in for Lanralin.Misc: reads the host's app config.
#region

using System.Configuration;

#endregion

namespace Lanralin.Misc
{
    public static class Misc
    {
        public static int GetAppConfigInt(string section, string key, int defaultValue)
        {
            ClientSettingsSection settings = ConfigurationManager.GetSection(section) as ClientSettingsSection;
            SettingElement setting = settings == null ? null : settings.Settings.Get(key);
            int value;
            return setting != null && int.TryParse(setting.Value.ValueXml.InnerText, out value) ? value : defaultValue;
        }
    }
}
