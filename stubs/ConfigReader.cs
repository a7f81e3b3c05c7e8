// Stand-in for the outside ConfigReader library: reads the host program's own configuration file
// (appSettings and connectionStrings) through System.Configuration.
using System.Configuration;

namespace ConfigReader
{
    public static class ConfigReader
    {
        /// <summary>Returns the appSettings value for the key, or "" when it is absent.</summary>
        public static string fnReadWebConfigData(string strKey, string strSiteName)
        {
            return ConfigurationManager.AppSettings[strKey] ?? "";
        }

        /// <summary>Returns the named connection string, or "" when it is absent.</summary>
        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings objSettings = ConfigurationManager.ConnectionStrings[strName];
            return objSettings == null ? "" : objSettings.ConnectionString;
        }
    }
}
