/*
 * Turns a configuration section into a MongoDB connection string and records which database name
 * to use. A non-empty custom connection string is returned as given. Otherwise the string is
 * assembled from individual keys with defaults, and null is returned when any required part ends
 * up empty. Callers read Database after the call.
 */
using System.Collections.Generic;
using System.Net;
using MongoDB.Driver.Core.Configuration;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.NoSqlDatabase
{
    internal class DatabaseConnectionInfo
    {
        /// <summary>
        /// Set as a side effect of every BuildMongoConnectionString call, even one that returns
        /// null.
        /// </summary>
        public string Database { get; private set; }

        public string BuildMongoConnectionString(
            Dictionary<string, string> section,
            string defaultUser,
            string defaultPassword,
            string defaultDatabase,
            ITraceLogger traceLogger)
        {
            string conn = ConfigurationManagerService.GetValue(
                section,
                "Mongo.CustomConnectionString",
                string.Empty);

            if (!string.IsNullOrEmpty(conn))
            {
                // Parsed only to read the database name from its path; the caller's original text
                // is what gets returned.
                var cs = new ConnectionString(conn);
                Database = string.IsNullOrEmpty(cs.DatabaseName)
                    ? defaultDatabase
                    : cs.DatabaseName;

                return conn;
            }

            Database = ConfigurationManagerService.GetValue(
                section,
                "Mongo.Database",
                defaultDatabase);

            string user = ConfigurationManagerService.GetValue(
                section,
                "Mongo.User",
                defaultUser);

            string host = ConfigurationManagerService.GetValue(
                section,
                "Mongo.Host",
                "localhost");

            string port = ConfigurationManagerService.GetValue(
                section,
                "Mongo.Port",
                "27018");

            // A configured port of "0" is treated as unset and falls back to 27018.
            port = port != "0" ? port : "27018";

            // A missing or unparseable Mongo.UseTls value leaves useTls false, which produces
            // ssl=false.
            bool.TryParse(
                ConfigurationManagerService.GetValue(
                    section,
                    "Mongo.UseTls",
                    string.Empty),
                out bool useTls);

            string password = ConfigurationManagerService.GetValue(
                section,
                "Mongo.Password",
                defaultPassword);

            if (string.IsNullOrEmpty(host) ||
                string.IsNullOrEmpty(port) ||
                string.IsNullOrEmpty(user) ||
                string.IsNullOrEmpty(password) ||
                string.IsNullOrEmpty(Database))
            {
                traceLogger?.Error("Invalid database configuration.");
                return null;
            }

            // User and password are URL-encoded so reserved characters survive in the authority
            // part; for example user "db svc" and password "a@b" become "db+svc:a%40b". Host, port
            // and database are inserted as read.
            return $"mongodb://{WebUtility.UrlEncode(user)}:{WebUtility.UrlEncode(password)}@{host}:{port}/{Database}?ssl={(useTls ? "true" : "false")}";
        }
    }
}
