// Stand-in for the maker's library (TuningLibrary): the program's settings, in its config file's appSettings.
using System;
using System.Configuration;
using System.Globalization;

namespace TuningLibrary.BL.Methods
{
    public static class ConfigurationMethods
    {
        /// <summary>The setting's text; a missing key gives the TypeCode's default as text.</summary>
        public static string RetrieveSettings(string name, TypeCode typeCode)
        {
            string value = ConfigurationManager.AppSettings[name];
            if (value != null)
            {
                return value;
            }
            return typeCode == TypeCode.String ? "" : Convert.ToString(Convert.ChangeType(0, typeCode, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the setting to the program's config file, so the next start reads it.</summary>
        public static void SaveSettings(string name, string value)
        {
            lock (typeof(ConfigurationMethods))
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[name] == null)
                {
                    config.AppSettings.Settings.Add(name, value);
                }
                else
                {
                    config.AppSettings.Settings[name].Value = value;
                }
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
