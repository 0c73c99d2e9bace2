using System;
using System.Globalization;
using System.IO;

namespace CSHelpers
{
    public enum LogLevel
    {
        Verbose,
        Warning,
        Error
    }

    /// <summary>
    /// The setup's log: timestamped lines appended to a file in the temp folder.
    /// </summary>
    public static class Logging
    {
        private static string logFile = Path.Combine(Path.GetTempPath(), "ReportingSetup.log");

        /// <summary>
        /// The product's settings key under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static string RegistryKey { get; private set; }

        public static void SetLoggingOptions(string fileName, string registryKey)
        {
            logFile = Path.Combine(Path.GetTempPath(), fileName);
            RegistryKey = registryKey;
        }

        public static void LogEx(LogLevel level, int category, int id, string text, params object[] args)
        {
            LogEx(level, true, category, id, text, args);
        }

        /// <summary>
        /// Writes text, formatted with args when there are any, as one line. Logging never fails
        /// the caller.
        /// </summary>
        public static void LogEx(LogLevel level, bool timestamp, int category, int id, string text, params object[] args)
        {
            try
            {
                string message = text;
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        message = string.Format(CultureInfo.InvariantCulture, text, args);
                    }
                    catch (FormatException)
                    {
                    }
                }
                string prefix = timestamp ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ", CultureInfo.InvariantCulture) : "";
                File.AppendAllText(logFile, string.Format("{0}[{1}] [0x{2:x}:{3}] {4}{5}", prefix, level, category, id, message, Environment.NewLine));
            }
            catch (Exception)
            {
            }
        }
    }
}
