/*
 * Typed readers for the appSettings and connectionStrings sections of the application config. Each
 * reader returns the supplied default when the key is missing, and every reader except GetBoolean
 * also returns it when the value can't be parsed.
 */
using System;
using System.Configuration;
using System.Linq;


namespace ServiceUtilities
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Any value that is present but not in the list gives false, not the default. For example,
        /// "Yes" gives true, while "enabled" or an empty string gives false; defaultValue is used
        /// only when the key is missing.
        /// </summary>
        public static bool GetBoolean(string paramName, bool defaultValue)
        {
            string[] trueValues = { "on", "yes", "true", "1", "y" };
            string stringValue = ConfigurationManager.AppSettings[paramName];
            return stringValue != null 
                ? trueValues.Any(t => stringValue.Equals(t, StringComparison.OrdinalIgnoreCase))
                : defaultValue;
        }

        /// <summary>
        /// Parsing ignores case and also accepts numeric strings. A failed parse, or a T that is
        /// not an enum type, makes Enum.Parse throw, which is caught so the default is returned.
        /// </summary>
        public static T GetEnum<T>(string paramName, T defaultValue) where T : struct
        {
            string enumValue = ConfigurationManager.AppSettings[paramName];
            if (enumValue != null)
            {
                try
                {
                    return (T)Enum.Parse(typeof(T), enumValue, true);
                }
                catch
                {
                }
            }
            return defaultValue;
        }

        public static string GetString(string paramName, string defaultValue)
        {
            string stringValue = ConfigurationManager.AppSettings[paramName];
            return stringValue ?? defaultValue;
        }
        
        /// <summary>
        /// A missing name returns null, unless throwIfMissing asks for a
        /// ConfigurationErrorsException instead.
        /// </summary>
        public static string GetConnectionString(string paramName, bool throwIfMissing = false)
        {
            var connectionString = ConfigurationManager.ConnectionStrings[paramName];
            if (connectionString != null)
            {
                return connectionString.ConnectionString;
            }
            if (throwIfMissing)
            {
                throw new ConfigurationErrorsException(string.Format("'{0}' has not been set", paramName));
            }
            return null;
        }
        
        /// <summary>
        /// Values such as "12a", or numbers outside the Int32 range, fail TryParse and give the
        /// default.
        /// </summary>
        public static int GetInt32(string paramName, int defaultValue)
        {
            string stringValue = ConfigurationManager.AppSettings[paramName];
            int value;
            return stringValue != null && int.TryParse(stringValue, out value)
                ? value
                : defaultValue;
        }

        public static long GetInt64(string paramName, long defaultValue)
        {
            string stringValue = ConfigurationManager.AppSettings[paramName];
            long value;
            return stringValue != null && long.TryParse(stringValue, out value)
                ? value
                : defaultValue;
        }

    }
}
