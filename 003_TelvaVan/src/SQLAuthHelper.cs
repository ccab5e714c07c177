using System;
using System.Configuration;
using System.IO;

namespace TelvaVan
{
    /// <summary>
    /// SQL Server authentication settings: SQLauth holds the ^SERVER=...^LOGIN=...^PASSWORD=... string
    /// that SqlSelect.InitializeSqlAuth reads, SQLDatabase the database. Without a path they come from
    /// this application's configuration; a server that starts with "/" is the path of the configuration
    /// file (or of the folder whose web.config holds them).
    /// </summary>
    public static class SQLAuthHelper
    {
        public static string GetSQLauthString()
        {
            // An absent setting gives "".
            return ConfigurationManager.AppSettings["SQLauth"] ?? "";
        }

        public static string GetDatabaseString()
        {
            return ConfigurationManager.AppSettings["SQLDatabase"] ?? "";
        }

        /// <summary>
        /// sDatabase is not read. A server that does not start with "/" is itself the auth string.
        /// Otherwise the SQLauth value in that file is used, or "" when it is absent. A null
        /// sServer throws.
        /// </summary>
        public static string GetSQLauthString(string sDatabase, string sServer)
        {
            if (!sServer.StartsWith("/"))
                return sServer;
            return Setting(sServer, "SQLauth");
        }

        public static string GetDatabaseString(string sDatabase, string sServer)
        {
            if (!sServer.StartsWith("/"))
                return sDatabase;
            string lcDB = Setting(sServer, "SQLDatabase");
            // An empty or absent SQLDatabase in the file falls back to the given database.
            return lcDB.Length > 0 ? lcDB : sDatabase;
        }

        public static string GetServerString(string sDatabase, string sServer)
        {
            return GetSQLauthString(sDatabase, sServer);
        }

        private static string Setting(string lcPath, string lcKey)
        {
            // A folder path stands for the web.config inside it.
            if (Directory.Exists(lcPath))
                lcPath = Path.Combine(lcPath, "web.config");
            ExeConfigurationFileMap loMap = new ExeConfigurationFileMap();
            loMap.ExeConfigFilename = lcPath;
            KeyValueConfigurationElement loSetting = ConfigurationManager.OpenMappedExeConfiguration(loMap, ConfigurationUserLevel.None).AppSettings.Settings[lcKey];
            return loSetting == null ? "" : loSetting.Value;
        }
    }
}
