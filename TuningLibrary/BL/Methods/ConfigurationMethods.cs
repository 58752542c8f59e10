using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;

namespace TuningLibrary.BL.Methods
{
    /// <summary>
    /// Reads and writes the program's settings in the exe's appSettings.
    /// </summary>
    public static class ConfigurationMethods
    {
        #region Shared Settings
        /// <summary>
        /// Every setting the programs read, with the value a new installation starts with.
        /// </summary>
        private static readonly Dictionary<string, string> SharedSettings = new Dictionary<string, string>
        {
            { "MemoryWarningAccepted", "False" },
            { "MachineName", "" },
            { "TermsAndConditions", "False" },
            { "WindowMaximised", "False" },
            { "WindowWidth", "1280" },
            { "WindowHeight", "800" },
            { "WindowLocationX", "100" },
            { "WindowLocationY", "100" },
            { "LoadingIndicatorColor", "0,122,204" },
            { "BluetoothDevice", "False" },
            { "BluetoothDeviceDelay", "0" },
            { "Language", "English" },
            { "PortalConnectionTimeout", "5000" },
            { "DefaultComPortName", "" },
            { "LockCOMPort", "false" },
            { "MaxPollErrorCount", "3" },
            { "MapPath", "" },
            { "RememberEmailAddress", "" },
            { "FirmwarePath", "" },
            { "PortalURL", "http://127.0.0.1:5080" }
        };
        #endregion

        /// <summary>
        /// The setting's text, or the default of its type when it is missing.
        /// </summary>
        public static string RetrieveSettings(string key, TypeCode typeCode)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (value != null)
            {
                return value;
            }
            if (typeCode == TypeCode.String || typeCode == TypeCode.Empty || typeCode == TypeCode.Object)
            {
                return "";
            }
            if (typeCode == TypeCode.DateTime)
            {
                return default(DateTime).ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(Convert.ChangeType(0, typeCode, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Saves the setting in the exe's appSettings, adding it when missing.
        /// </summary>
        public static void SaveSettings(string key, string value)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            else
            {
                config.AppSettings.Settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
        }

        /// <summary>
        /// Adds every shared setting the configuration lacks; settings already there keep their values.
        /// </summary>
        public static void CreateSharedSettings(Configuration config, int customerCode)
        {
            foreach (KeyValuePair<string, string> setting in SharedSettings)
            {
                if (config.AppSettings.Settings[setting.Key] == null)
                {
                    config.AppSettings.Settings.Add(setting.Key, setting.Value);
                }
            }
        }
    }
}
