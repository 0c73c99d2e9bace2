using Microsoft.Win32;

namespace CSHelpers
{
    public static class StaticLogic
    {
        /// <summary>
        /// The SQL Server instance saved in the product's settings, else defaultValue.
        /// </summary>
        public static string GetRASReportingDBInstance(string valueName, string defaultValue)
        {
            return ReadSetting(valueName) ?? defaultValue;
        }

        /// <summary>
        /// A value of the product's settings key (Logging.RegistryKey), or null when it is missing.
        /// </summary>
        internal static string ReadSetting(string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Logging.RegistryKey))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }
    }
}
