using System.Collections.Generic;
using Xunit;

namespace NationalInstruments.Skyline.NoSqlDatabase.Tests
{
    public class DatabaseConnectionInfoTests
    {
        [Fact]
        public void CustomConnectionStringIsReturnedUnchangedAndNamesTheDatabase()
        {
            var info = new DatabaseConnectionInfo();
            var section = new Dictionary<string, string>
            {
                ["Mongo.CustomConnectionString"] = "mongodb://a:b@db.example:1/records?ssl=true",
                ["Mongo.Host"] = "ignored",
            };

            Assert.Equal("mongodb://a:b@db.example:1/records?ssl=true", info.BuildMongoConnectionString(section, "u", "p", "admin", null));
            Assert.Equal("records", info.Database);

            section["Mongo.CustomConnectionString"] = "mongodb://db.example:1";
            info.BuildMongoConnectionString(section, "u", "p", "admin", null);
            Assert.Equal("admin", info.Database);
        }

        [Fact]
        public void BuiltConnectionStringTakesDefaultsAndEncodesCredentials()
        {
            var info = new DatabaseConnectionInfo();

            Assert.Equal(
                "mongodb://db%40service:p%3Ass@localhost:27018/admin?ssl=false",
                info.BuildMongoConnectionString(new Dictionary<string, string>(), "db@service", "p:ss", "admin", null));

            var section = new Dictionary<string, string>
            {
                ["Mongo.Host"] = "db.example",
                ["Mongo.Port"] = "0",
                ["Mongo.Database"] = "records",
                ["Mongo.UseTls"] = "True",
            };
            Assert.Equal("mongodb://u:p@db.example:27018/records?ssl=true", info.BuildMongoConnectionString(section, "u", "p", "admin", null));

            section["Mongo.Password"] = string.Empty;
            Assert.Null(info.BuildMongoConnectionString(section, "u", "p", "admin", null));
        }
    }
}
