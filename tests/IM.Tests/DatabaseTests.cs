/*
 * Exercises the service's database, system-parameter and log-agent operations end to end. Each
 * test instance creates two suffixed databases on localhost through direct SqlClient calls and
 * builds the four tables of ConfigTables in the first one. The tests then post request bodies
 * through the shared ServiceFixture and check the status codes, the answered data, or rows read
 * back with Sql. Dispose drops any linked servers a test recorded in _linkedServers, removes the
 * sysdac_instances row registered for the config database, and deletes both databases, ignoring
 * failures so that one failed step does not stop the rest. Tests in the "Service" collection share
 * one fixture, and xUnit runs them one after another.
 */
namespace IM.Tests
{
    using IM.Libraries.Utils;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Net;
    using VALRITO.Models.Update.IM.Config;
    using VALRITO.Models.Update.Types;
    using Xunit;

    /// <summary>
    /// The database, system-parameter and log-agent operations, with the SQL Server stand-in on localhost
    /// (see the README). Each test gets its own IMConfig database holding the tables the helpers read and
    /// write, and its own IMLog database.
    /// </summary>
    [Collection("Service")]
    public class DatabaseTests : IDisposable
    {
        #region Setup

        /// <summary>
        /// The schema the service reads and writes, created in each new config database. The four
        /// CREATE TABLE statements go to the server as one batch, without separators between them.
        /// </summary>
        private const string ConfigTables = @"CREATE TABLE [dbo].[SystemParameters] ([Key] varchar(255) NOT NULL PRIMARY KEY, [Value] varchar(max) NULL, [DataType] varchar(255) NOT NULL, [Description] varchar(max) NOT NULL, [CreatedBy] nvarchar(128) NOT NULL, [Created] datetime2 NOT NULL, [ChangedBy] nvarchar(128) NOT NULL, [Changed] datetime2 NOT NULL)
CREATE TABLE [dbo].[LogTables] ([LogTableId] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Server] varchar(255) NOT NULL, [Database] varchar(255) NOT NULL, [StartDate] datetime NOT NULL, [EndDate] datetime NULL)
CREATE TABLE [dbo].[LogAgentSources] ([LogAgentSourceId] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [LogAgentValueId] bigint NOT NULL, [Name] varchar(255) NOT NULL, [Description] varchar(max) NULL, [IsActive] bit NOT NULL, [IsDeleted] bit NOT NULL, [CreatedBy] nvarchar(128) NOT NULL, [Created] datetime2 NOT NULL, [ChangedBy] nvarchar(128) NOT NULL, [Changed] datetime2 NOT NULL)
CREATE TABLE [dbo].[BizTalkLogAgents] ([BizTalkLogAgentId] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [LogAgentSourceId] int NOT NULL, [MgmtDatabaseName] varchar(128) NULL, [MgmtServerName] varchar(128) NULL, [DTADatabaseName] varchar(128) NULL, [DTAServerName] varchar(128) NULL, [SyncEndPointsPollingInterval] int NOT NULL, [SyncEndPointsTracking] bit NOT NULL, [CopyTrackedEventsAndDataPollingInterval] int NOT NULL, [MaxNumberOfEvents] int NOT NULL, [MaxNumberOfDataRows] int NOT NULL, [IsActive] bit NOT NULL, [IsDeleted] bit NOT NULL, [CreatedBy] nvarchar(128) NOT NULL, [Created] datetime2 NOT NULL, [ChangedBy] nvarchar(128) NOT NULL, [Changed] datetime2 NOT NULL)";

        private readonly ServiceFixture _fixture;
        /// <summary>
        /// Eight hex characters of a fresh GUID, appended to every database, linked-server and
        /// folder name the instance creates so that names from different tests never clash, e.g.
        /// "ImTestConfig" + "3f2a9c01".
        /// </summary>
        private readonly string _suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _config;
        private readonly string _log;
        /// <summary>
        /// Linked servers a test asks the service to add. They belong to the whole server and
        /// outlive the test databases, so Dispose drops each one.
        /// </summary>
        private readonly List<string> _linkedServers = new List<string>();

        public DatabaseTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            _config = "ImTestConfig" + _suffix;
            _log = "ImTestLog" + _suffix;
            // Created from master. The name is concatenated into the statement because CREATE
            // DATABASE takes no parameter for its name; the suffix holds only hex digits.
            Sql("master", "CREATE DATABASE [" + _config + "]");
            Sql("master", "CREATE DATABASE [" + _log + "]");
            // Must come after the CREATE DATABASE, because the connection string names the new
            // database as its initial catalog.
            Sql(_config, ConfigTables);
        }

        public void Dispose()
        {
            foreach (var server in _linkedServers)
            {
                // TrySql swallows SqlException, so a server the test never got to add does not
                // stop the remaining cleanup.
                TrySql("master", "EXEC sp_dropserver @server", "@server", server);
            }

            // Removes the DAC registration that the DatabaseAllInformations test inserts. When
            // there is none, the DELETE affects no rows.
            TrySql("master", "DELETE FROM msdb.dbo.sysdac_instances WHERE database_name = @name", "@name", _config);
            // Each database is deleted in its own try block, so a failure on the config database
            // still lets the log database be removed.
            foreach (var name in new[] { _config, _log })
            {
                try
                {
                    IMDatabase.Delete(name, "localhost");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a new request body on every read, so a test that changes one instance does not
        /// affect later uses.
        /// </summary>
        private Database Config
        {
            get { return new Database { Server = "localhost", Name = _config }; }
        }

        /// <summary>
        /// Runs a statement on the stand-in with Windows authentication; parameters are name, value pairs.
        /// </summary>
        private static object Sql(string database, string statement, params object[] parameters)
        {
            // Parameters are read in pairs from index 0. With an odd count, the last element is
            // skipped by the i + 1 < Length check. A null value is sent as DBNull.Value, because
            // AddWithValue with a null value leaves the parameter unsupplied.
            using (var connection = new SqlConnection(string.Format("Server=localhost;Database={0};Trusted_Connection=True;", database)))
            using (var command = new SqlCommand(statement, connection))
            {
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
                }

                connection.Open();
                // Returns the first column of the first row, or null when the statement yields no
                // rows. This lets tests read COUNT(1), SERVERPROPERTY or a single column directly.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Same as Sql, but only SqlException is ignored. It is used for setup and cleanup steps
        /// whose target may not exist; other exception types still propagate.
        /// </summary>
        private static void TrySql(string database, string statement, params object[] parameters)
        {
            try
            {
                Sql(database, statement, parameters);
            }
            catch (SqlException)
            {
            }
        }

        /// <summary>
        /// Turns the Data of each answered collection item into a JToken, so tests can index fields
        /// by name. The service's order is kept.
        /// </summary>
        private static List<JToken> Items(ApiResult result)
        {
            return result.Body.Collection.Items.Select(i => JToken.FromObject(i.Data)).ToList();
        }

        /// <summary>
        /// Stores a String-typed parameter in the config database and asserts success. The
        /// description is built from the key so that SystemParametersGetAll can check it.
        /// </summary>
        private void SetParameter(string key, string value)
        {
            var result = _fixture.Post("SystemParametersSet", new SystemParameter { Key = key, Value = value, DataType = "String", Description = "About " + key, Database = Config });
            Assert.Equal(HttpStatusCode.OK, result.Status);
        }

        #endregion

        #region Database

        [Fact]
        public void DatabaseTestConnection_AnswersTrue()
        {
            // The connection test is given only Server; Name stays unset.
            var result = _fixture.Post("DatabaseTestConnection", new Database { Server = "localhost" });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(result.Data<bool>());
        }

        [Theory]
        [InlineData("DatabaseExists", true)]
        [InlineData("DatabaseAllInformations", true)]
        [InlineData("DatabaseExists", false)]
        [InlineData("DatabaseTestConnection", false)]
        [InlineData("DatabaseServerVersion", false)]
        [InlineData("DatabaseCheckRequirements", false)]
        public void MissingServerOrName_AnswersBadRequest(string operation, bool withServer)
        {
            // With withServer true only Server is set, otherwise only Name, so each row leaves out
            // one of the two values its operation needs.
            var database = withServer ? new Database { Server = "localhost" } : new Database { Name = _config };

            Assert.Equal(HttpStatusCode.BadRequest, _fixture.Post(operation, database).Status);
        }

        [Fact]
        public void DatabaseExists_FalseThenTrueOnceCreated()
        {
            // A name new to this instance, so the database cannot exist before the CREATE below.
            var name = "ImTestExists" + _suffix;
            var database = new Database { Server = "localhost", Name = name };

            Assert.False(_fixture.Post("DatabaseExists", database).Data<bool>());
            Sql("master", "CREATE DATABASE [" + name + "]");
            try
            {
                Assert.True(_fixture.Post("DatabaseExists", database).Data<bool>());
            }
            finally
            {
                // Dropped in finally so a failed assertion does not leave the database behind.
                // Dispose does not know about this one.
                IMDatabase.Delete(name, "localhost");
            }
        }

        [Theory]
        [InlineData("DatabaseDefaultDataPath", "InstanceDefaultDataPath")]
        [InlineData("DatabaseDefaultLogPath", "InstanceDefaultLogPath")]
        [InlineData("DatabaseServerVersion", "ProductVersion")]
        public void ServerProperty_AnswersTheServersValue(string operation, string property)
        {
            var result = _fixture.Post(operation, new Database { Server = "localhost" });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.False(string.IsNullOrEmpty(result.Data<string>()));
            // The answer must equal SERVERPROPERTY read directly over SqlClient. Assert.Equal on
            // object and string passes only when the scalar is that same string.
            Assert.Equal(Sql("master", "SELECT SERVERPROPERTY(@property)", "@property", property), result.Data<string>());
        }

        [Fact]
        public void DatabaseDefaultPathExists_TellsFoldersOfThisMachine()
        {
            // Built from the suffix but never created, so this folder is missing.
            var missing = Path.Combine(Path.GetTempPath(), "im-missing-" + _suffix);

            Assert.True(_fixture.Post("DatabaseDefaultPathExists", new Database { Server = "localhost", DefaultPath = Path.GetTempPath() }).Data<bool>());
            Assert.False(_fixture.Post("DatabaseDefaultPathExists", new Database { Server = "localhost", DefaultPath = missing }).Data<bool>());
            // DefaultPathLog is checked when DefaultPath is blank.
            Assert.True(_fixture.Post("DatabaseDefaultPathExists", new Database { Server = "localhost", DefaultPath = " ", DefaultPathLog = Path.GetTempPath() }).Data<bool>());
            // With neither DefaultPath nor DefaultPathLog given, the operation answers BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, _fixture.Post("DatabaseDefaultPathExists", new Database { Server = "localhost" }).Status);
        }

        [Fact]
        public void SqlServerPath_ListsSubfolders_OfThePathOrOfItsParent()
        {
            var folder = Path.Combine(Path.GetTempPath(), "im-paths-" + _suffix);
            // Two subfolders to be listed. The answered values are sorted before comparing, so the
            // service's order does not matter.
            Directory.CreateDirectory(Path.Combine(folder, "Alpha"));
            Directory.CreateDirectory(Path.Combine(folder, "Beta"));
            try
            {
                var expected = new[] { Path.Combine(folder, "Alpha"), Path.Combine(folder, "Beta") };
                // Each item's Value holds the full path of a subfolder.
                var listed = Items(_fixture.Post("SqlServerPath", new { Server = "localhost", Path = folder })).Select(i => (string)i["Value"]);
                Assert.Equal(expected, listed.OrderBy(v => v));

                // A folder that does not exist lists the folders of its parent.
                var fromParent = Items(_fixture.Post("SqlServerPath", new { Server = "localhost", Path = Path.Combine(folder, "Gamma") })).Select(i => (string)i["Value"]);
                Assert.Equal(expected, fromParent.OrderBy(v => v));
            }
            finally
            {
                // Removes the folder tree recursively, even when an assertion above fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DatabaseCheckRequirements_NotFoundUntilSetLinkedServerLocalhost()
        {
            // Drops any linked server named localhost so that the check starts from NotFound. The
            // linked server belongs to the whole server; the PackageTests constructor adds it
            // again when it is missing.
            TrySql("master", "EXEC sp_dropserver @server", "@server", "localhost");

            var before = _fixture.Post("DatabaseCheckRequirements", new Database { Server = "localhost" });
            Assert.Equal(HttpStatusCode.NotFound, before.Status);
            // The NotFound answer quotes the missing server's name.
            Assert.Contains("'localhost'", before.Raw);

            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseSetLinkedServerLocalhost", new Database { Server = "localhost" }).Status);
            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseCheckRequirements", new Database { Server = "localhost" }).Status);
            // The added linked server must allow RPC out. The bit column reads back as a boxed
            // bool, so it equals true.
            Assert.Equal(true, Sql("master", "SELECT is_rpc_out_enabled FROM sys.servers WHERE name = @name", "@name", "localhost"));

            // Adding it again is refused by the server.
            Assert.Equal(HttpStatusCode.InternalServerError, _fixture.Post("DatabaseSetLinkedServerLocalhost", new Database { Server = "localhost" }).Status);
        }

        [Fact]
        public void DatabaseCheckRequirementsBizTalk_NotFoundUntilSetLinkedServerBizTalk()
        {
            var dta = "ImDta" + _suffix;
            var mgmt = "ImMgmt" + _suffix;
            // Recorded before anything is added, so Dispose drops them even if an assertion fails
            // midway.
            _linkedServers.AddRange(new[] { dta, mgmt });
            SetParameter("BizTalkDTAServerName", dta);
            SetParameter("BizTalkMGMTServerName", mgmt);

            var before = _fixture.Post("DatabaseCheckRequirementsBizTalk", Config);
            Assert.Equal(HttpStatusCode.NotFound, before.Status);
            // The NotFound answer names the missing DTA server.
            Assert.Contains(dta, before.Raw);

            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseSetLinkedServerBizTalk", Config).Status);
            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseCheckRequirementsBizTalk", Config).Status);
        }

        [Fact]
        public void DatabaseSetLinkedServerBizTalk_SameServerForDtaAndMgmt_AddsItOnce()
        {
            var server = "ImBizTalk" + _suffix;
            _linkedServers.Add(server);
            SetParameter("BizTalkDTAServerName", server);
            // The MGMT name differs from the DTA name only in case. The count of 1 below shows the
            // service adds the linked server once for both.
            SetParameter("BizTalkMGMTServerName", server.ToUpperInvariant());

            Assert.Equal(HttpStatusCode.OK, _fixture.Post("DatabaseSetLinkedServerBizTalk", Config).Status);
            // COUNT returns int, so the scalar equals the boxed 1.
            Assert.Equal(1, Sql("master", "SELECT COUNT(1) FROM sys.servers WHERE name = @name", "@name", server));
        }

        [Fact]
        public void DatabaseAllInformations_ListsIMConfigAndEachIMLogDatabaseWithItsRole()
        {
            // Version 4.3.0.52 and later check log databases with the cnfg_LogDatabases procedures.
            Sql("master", "INSERT INTO msdb.dbo.sysdac_instances (instance_name, type_name, type_version, description, date_created, created_by, database_name) VALUES (@name, 'IMConfig', '4.3.0.52', '', @date, SYSTEM_USER, @name)", "@name", _config, "@date", DateTime.Now);
            // Minimal procedures of the expected signature. The availability check raises a
            // severity-16 error when the named database is missing, and the consistency check
            // returns a count.
            Sql(_config, "CREATE PROCEDURE [dbo].[cnfg_LogDatabases_CheckAvailability] @serverName nvarchar(128), @databaseName nvarchar(128), @domainUser nvarchar(256) AS IF NOT EXISTS (SELECT 1 FROM sys.databases WHERE name = @databaseName) RAISERROR('Log database %s is not available', 16, 1, @databaseName)");
            Sql(_config, "CREATE PROCEDURE [dbo].[cnfg_LogDatabases_CheckConsistency] @serverName nvarchar(128), @databaseName nvarchar(128), @domainUser nvarchar(256) AS SELECT COUNT(1) FROM sys.databases WHERE name = @databaseName");
            const string insert = "INSERT INTO [LogTables] ([Server], [Database], [StartDate], [EndDate]) VALUES ('localhost', @database, @start, @end)";
            // Three LogTables rows: an open and a closed entry for the same log database, expected
            // back as Active and Archive, and an open entry for a database that is never created.
            Sql(_config, insert, "@database", _log, "@start", new DateTime(2020, 1, 1), "@end", null);
            Sql(_config, insert, "@database", _log, "@start", new DateTime(2019, 1, 1), "@end", new DateTime(2019, 12, 31));
            Sql(_config, insert, "@database", "ImTestGone" + _suffix, "@start", new DateTime(2021, 1, 1), "@end", null);

            var result = _fixture.Post("DatabaseAllInformations", Config);

            Assert.Equal(HttpStatusCode.OK, result.Status);
            var items = Items(result);
            // One IMConfig item followed by one item per LogTables row: 1 + 3 = 4.
            Assert.Equal(4, items.Count);
            Assert.Equal("IMConfig", (string)items[0]["Artifact"]["Name"]);
            Assert.Equal("4.3.0.52", (string)items[0]["Information"]["Version"]);
            // Picks the two rows of the created log database by finding its name in the Uri.
            var logs = items.Skip(1).Where(i => ((string)i["Artifact"]["Uri"]).Contains(_log)).ToList();
            Assert.All(logs, i => Assert.Equal("IMLog", (string)i["Artifact"]["Name"]));
            Assert.All(logs, i => Assert.Equal("OK", (string)i["Information"]["Properties"]["Database status"]));
            Assert.Equal(new[] { "Active", "Archive" }, logs.Select(i => (string)i["Information"]["Properties"]["Database role"]).OrderBy(r => r));
            // The row whose database was never created is reported with IsAlive false.
            Assert.False((bool)items.Single(i => ((string)i["Artifact"]["Uri"]).Contains("ImTestGone")).SelectToken("IsAlive"));
        }

        #endregion

        #region SystemParameters

        [Fact]
        public void SystemParametersSet_ThenGet_AnswersTheValue()
        {
            SetParameter("ImTestKey", "First");
            // Key is the table's primary key, so the second Set must update the existing row. Get
            // then answers the newer value.
            SetParameter("ImTestKey", "Second");

            var result = _fixture.Post("SystemParametersGet", new SystemParameter { Key = "ImTestKey", Database = Config });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.Equal("Second", result.Data<string>());
        }

        [Fact]
        public void SystemParametersSet_WithoutValue_StoresNull()
        {
            SetParameter("ImTestKey", "First");
            SetParameter("ImTestKey", null);

            // ExecuteScalar yields DBNull for a NULL column; "as string" turns that into null.
            Assert.Null(Sql(_config, "SELECT [Value] FROM [SystemParameters] WHERE [Key] = @key", "@key", "ImTestKey") as string);
            Assert.Null(_fixture.Post("SystemParametersGet", new SystemParameter { Key = "ImTestKey", Database = Config }).Data<string>());
        }

        [Fact]
        public void SystemParametersGetAll_ListsValueDataTypeAndDescription()
        {
            SetParameter("ImTestKey", "Value1");

            var items = Items(_fixture.Post("SystemParametersGetAll", Config));

            // Every test has its own config database, so the one parameter set here is the only
            // row.
            var item = Assert.Single(items);
            Assert.Equal("ImTestKey", (string)item["Key"]);
            Assert.Equal("Value1", (string)item["Value"]);
            Assert.Equal("String", (string)item["DataType"]);
            Assert.Equal("About ImTestKey", (string)item["Description"]);
        }

        #endregion

        #region LogAgentSources

        /// <summary>
        /// A source with a full agent. LogAgentValueId 5000000000 is above the int maximum of
        /// 2147483647, so the round trip checks that the bigint column keeps every digit.
        /// </summary>
        private LogAgentSource NewSource(string name)
        {
            return new LogAgentSource
            {
                Name = name,
                Description = "Source " + name,
                LogAgentValueId = 5000000000L,
                Database = Config,
                BizTalkLogAgent = new BizTalkLogAgent { IsActive = true, MgmtServerName = "mgmt", MgmtDatabaseName = "BizTalkMgmtDb", DTAServerName = "dta", DTADatabaseName = "BizTalkDTADb", SyncEndPointsPollingInterval = 60, SyncEndPointsTracking = true, CopyTrackedEventsAndDataPollingInterval = 30, MaxNumberOfEvents = 100, MaxNumberOfDataRows = 200 },
            };
        }

        [Fact]
        public void LogAgentSourceSet_NewSourceWithAgent_AnswersItWithItsNewId()
        {
            var result = _fixture.Post("LogAgentSourceSet", NewSource("Alpha"));

            Assert.Equal(HttpStatusCode.OK, result.Status);
            var saved = result.Data<LogAgentSource>();
            // A new source comes back with the id assigned on insert.
            Assert.NotNull(saved.LogAgentSourceId);
            Assert.Equal(5000000000L, saved.LogAgentValueId);
            Assert.Equal("Source Alpha", saved.Description);
            Assert.Equal("BizTalkDTADb", saved.BizTalkLogAgent.DTADatabaseName);
            Assert.Equal(200, saved.BizTalkLogAgent.MaxNumberOfDataRows);
            Assert.True(saved.BizTalkLogAgent.SyncEndPointsTracking);
        }

        [Fact]
        public void LogAgentSourceSet_WithoutAgent_DeletesTheAgentRow()
        {
            var saved = _fixture.Post("LogAgentSourceSet", NewSource("Alpha")).Data<LogAgentSource>();
            saved.BizTalkLogAgent = null;
            saved.Name = "Renamed";
            saved.Database = Config;

            // Posting the answered source back with its id updates that row instead of inserting a
            // new one.
            var result = _fixture.Post("LogAgentSourceSet", saved).Data<LogAgentSource>();

            Assert.Equal(saved.LogAgentSourceId, result.LogAgentSourceId);
            Assert.Equal("Renamed", result.Name);
            Assert.Null(result.BizTalkLogAgent);
            // The agent row is deleted from the table, not just detached from the source.
            Assert.Equal(0, Sql(_config, "SELECT COUNT(1) FROM [BizTalkLogAgents]"));
        }

        [Fact]
        public void LogAgentSourceGet_AnswersTheSourceOfTheId()
        {
            var saved = _fixture.Post("LogAgentSourceSet", NewSource("Alpha")).Data<LogAgentSource>();

            var result = _fixture.Post("LogAgentSourceGet", new LogAgentSource { LogAgentSourceId = saved.LogAgentSourceId, Database = Config });

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.Equal("Alpha", result.Data<LogAgentSource>().Name);
            // Without a LogAgentSourceId, Get answers BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, _fixture.Post("LogAgentSourceGet", new LogAgentSource { Database = Config }).Status);
        }

        [Fact]
        public void LogAgentSourcesGetAll_ListsSourcesWithAgentFirst()
        {
            var withoutAgent = NewSource("Aardvark");
            withoutAgent.BizTalkLogAgent = null;
            _fixture.Post("LogAgentSourceSet", withoutAgent);
            // Aardvark is saved first and sorts first by name.
            _fixture.Post("LogAgentSourceSet", NewSource("Zebra"));

            var names = Items(_fixture.Post("LogAgentSourcesGetAll", Config)).Select(i => (string)i["Name"]);

            // Zebra still comes first, which shows that sources with an agent are listed before
            // sources without one.
            Assert.Equal(new[] { "Zebra", "Aardvark" }, names);
        }

        #endregion
    }
}
