/*
 * Static helpers that inspect, check and deploy a configuration database and its log databases on
 * SQL Server for the update service. Several public entry points run a private query method either
 * directly or inside an impersonation scope for database.Account when one is set, so the trusted
 * connections they open are made within that scope. GetAllInformation reads the config database,
 * then the LogTables rows, and probes each log database through stored procedures whose names
 * depend on the config version. Deployment either launches SqlPackage as a child process or hands
 * the work to IMConfigDeployer, and success is judged from marker text in the captured output. The
 * linked server helpers compare server names ignoring case and add missing ones through
 * sp_addlinkedserver.
 */
namespace IM.Service.UpdateService.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Security.Principal;
    using System.Threading;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Common.Windows.Security;
    using VALRITO.Libraries.Service.Loggers;
    using VALRITO.Models.Generic.Artifacts;
    using VALRITO.Models.Generic.Base.Windows;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.Types;
    using IM.Libraries.Model.Config;
    using IM.Libraries.Sql.DacPackageDeployer;
    using IM.Libraries.Utils;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Models.Update.Base;
    using Environment = System.Environment;

    public static class DatabaseHelper
    {
        /// <summary>
        /// Returns the config database entry followed by one entry per LogTables row. With an
        /// account, the whole read, including every log database probe, runs inside one
        /// impersonation scope that is disposed when the using block exits.
        /// </summary>
        public static List<ArtifactInformation> GetAllInformation(Database database)
        {
            if (database.Account == null)
            {
                return QueryAllInformation(database);
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    return QueryAllInformation(database);
                }
            }
        }

        /// <summary>
        /// Builds the list in the order the query returns log databases. The IMConfig entry is
        /// always first and marked alive, and a failure reading it escapes to the caller. A failure
        /// on any one log database is caught and only marks that entry as not alive.
        /// </summary>
        private static List<ArtifactInformation> QueryAllInformation(Database database)
        {
            var result = new List<ArtifactInformation>();

            var imconfigArtifactInformation = new ArtifactInformation();

            // Information is read through the config connection string, naming the config
            // database's own server and name; the same call is reused below for each log database.
            var information = IMDatabase.Information(database.GetConnectionString(), database.Server, database.Name);
            imconfigArtifactInformation.Information = new Information();
            imconfigArtifactInformation.Information.Type = ArtifactType.Database;
            imconfigArtifactInformation.Information.Version = information.Version;
            imconfigArtifactInformation.Information.Properties = information.Properties;
            imconfigArtifactInformation.IsAlive = true;

            imconfigArtifactInformation.Artifact = new Artifact();
            imconfigArtifactInformation.Artifact.Name = (ArtifactName)"IMConfig";
            imconfigArtifactInformation.Artifact.Uri = database.GetConnectionString();
            imconfigArtifactInformation.IsAlive = true;

            result.Add(imconfigArtifactInformation);

            var logDatabases = GetLogDatabases(database);

            foreach (var logTable in logDatabases)
            {
                var artifactInformation = new ArtifactInformation();
                artifactInformation.Artifact = new Artifact();
                artifactInformation.Artifact.Name = (ArtifactName)"IMLog";
                // The Uri is a connection string built from the row's server and database only, so
                // it is set even when the probe later fails.
                artifactInformation.Artifact.Uri = new Database() { Server = logTable.Server, Name = logTable.Database }.GetConnectionString();
                try
                {
                    // The config version read above picks which stored procedure family
                    // IsAvailable calls; when it returns false the entry stays in the list with no
                    // Information.
                    artifactInformation.IsAlive = DatabaseHelper.IsAvailable(database, logTable.Server, logTable.Database, imconfigArtifactInformation.Information.Version);

                    if (artifactInformation.IsAlive)
                    {
                        artifactInformation.Information = new Information();
                        information = IMDatabase.Information(database.GetConnectionString(), logTable.Server, logTable.Database);
                        artifactInformation.Information.Type = ArtifactType.Database;
                        artifactInformation.Information.Version = information.Version;
                        artifactInformation.Information.Properties = information.Properties;

                        var utcNow = DateTime.UtcNow;
                        // Dates are compared with DateTime.UtcNow. For example, a start last month
                        // with an EndDate of MaxValue (NULL in the table) gives Active, an end in
                        // the past gives Archive, and a start in the future gives Upcoming active.
                        if (logTable.EndDate < utcNow)
                            artifactInformation.Information.Properties.Add("Database role", "Archive");
                        else if (logTable.StartDate > utcNow)
                            artifactInformation.Information.Properties.Add("Database role", "Upcoming active");
                        else if (logTable.StartDate <= utcNow && logTable.EndDate >= utcNow)
                            artifactInformation.Information.Properties.Add("Database role", "Active");
                        else
                            artifactInformation.Information.Properties.Add("Database role", "unknown");

                        // An open-ended row (EndDate mapped to DateTime.MaxValue) prints an empty
                        // end, so a start-only row reads as the start followed by ' - '. Both
                        // dates are converted to local time before ToFormatedDateTime is called
                        // with sv-SE.
                        artifactInformation.Information.Properties.Add("Start - End date", string.Format("{0} - {1}", logTable.StartDate.ToLocalTime().ToFormatedDateTime("sv-SE"), logTable.EndDate == DateTime.MaxValue ? "" : logTable.EndDate.ToLocalTime().ToFormatedDateTime("sv-SE")));

                        string errorText;
                        // The consistency check's exception message, if any, becomes the status
                        // text, so a failing procedure still leaves the entry alive with an Error
                        // status.
                        var status = DatabaseHelper.CheckConsistency(database, logTable.Server, logTable.Database, out errorText, imconfigArtifactInformation.Information.Version);
                        if (status)
                            artifactInformation.Information.Properties.Add("Database status", "OK");
                        else
                            artifactInformation.Information.Properties.Add("Database status", string.Format("Error : '{0}'", errorText));

                        artifactInformation.IsAlive = true;
                    }
                }
                catch
                {
                    // Any exception in the block above, including from the role or status steps,
                    // marks the entry not alive, but it is still added below, possibly with
                    // partial Information.
                    artifactInformation.IsAlive = false;
                }
                result.Add(artifactInformation);
            }

            return result;
        }

        /// <summary>
        /// Reports whether the availability procedure, run on the config database for the given log
        /// server and database, completes without an exception. Its result set is not read, so only
        /// success or failure counts, and any exception yields false.
        /// </summary>
        private static bool IsAvailable(Database database, string server, string name, string imConfigVersion)
        {
            try
            {
                // if imconfig version is 4.3.52 or more use stored procedure 'cnfg_LogDatabases_CheckAvailability'
                // else use 'cnfg_LogTables_CheckAvailability'
                string storedProcedureName;
                System.Version version;
                if (System.Version.TryParse(imConfigVersion, out version) && version >= new System.Version(4, 3, 0, 52))
                {
                    storedProcedureName = "cnfg_LogDatabases_CheckAvailability";
                }
                else
                {
                    storedProcedureName = "cnfg_LogTables_CheckAvailability";
                }

                // The connection targets the config database, not the log database; the log
                // database is only named through the parameters.
                using (var connection = new SqlConnection(database.GetConnectionString()))
                {
                    connection.Open();

                    using (var command = new SqlCommand(storedProcedureName, connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@serverName", server);
                        command.Parameters.AddWithValue("@databaseName", name);
                        // domainUser is passed as an empty string here and in CheckConsistency.
                        command.Parameters.AddWithValue("@domainUser", "");
                        command.ExecuteNonQuery();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same procedure selection and parameters as IsAvailable, but keeps the exception
        /// message in errorText so the caller can show it; errorText is an empty string on success.
        /// </summary>
        private static bool CheckConsistency(Database database, string server, string name, out string errorText, string imConfigVersion)
        {
            try
            {
                // if imconfig version is 4.3.52 or more use stored procedure 'cnfg_LogDatabases_CheckConsistency'
                // else use 'cnfg_LogTables_CheckConsistency'
                string storedProcedureName;
                System.Version version;
                if (System.Version.TryParse(imConfigVersion, out version) && version >= new System.Version(4, 3, 0, 52))
                {
                    storedProcedureName = "cnfg_LogDatabases_CheckConsistency";
                }
                else
                {
                    storedProcedureName = "cnfg_LogTables_CheckConsistency";
                }

                using (var connection = new SqlConnection(database.GetConnectionString()))
                {
                    connection.Open();

                    using (var command = new SqlCommand(storedProcedureName, connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@serverName", server);
                        command.Parameters.AddWithValue("@databaseName", name);
                        command.Parameters.AddWithValue("@domainUser", "");
                        command.ExecuteNonQuery();
                    }
                }

                errorText = "";
                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads every LogTables row from the config database. Connection or read errors propagate
        /// out of QueryAllInformation, because this call sits outside the per-entry try.
        /// </summary>
        private static List<LogDatabase> GetLogDatabases(Database database)
        {
            // Sorts rows with a NULL EndDate first, then the rest by EndDate, newest first. For
            // example, rows ending at T1 before T2, plus one open row, come out as the open row,
            // then T2, then T1.
            const string query = "SELECT [Server], [Database], [StartDate], [EndDate] FROM [LogTables] ORDER BY (CASE WHEN [EndDate] IS NULL THEN 0 ELSE 1 END), [EndDate] DESC";

            var logDatabases = new List<LogDatabase>();

            using (var connection = new SqlConnection(database.GetConnectionString()))
            {
                connection.Open();

                using (var command = new SqlCommand(query, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A NULL EndDate becomes DateTime.MaxValue, which later reads as
                            // open-ended for both the role and the date text. Server, Database and
                            // StartDate are read as non-null, so a NULL in them throws from
                            // GetString or GetDateTime.
                            logDatabases.Add(new LogDatabase()
                            {
                                Server = reader.GetString(0),
                                Database = reader.GetString(1),
                                StartDate = reader.GetDateTime(2),
                                EndDate = reader.IsDBNull(3) ? DateTime.MaxValue : reader.GetDateTime(3)
                            });
                        }
                    }
                }
            }

            return logDatabases;
        }

        /// <summary>
        /// Returns true once a connection to master opens. It never returns false, because a failed
        /// open throws out of QueryTestConnection to the caller.
        /// </summary>
        public static bool TestConnection(Database database)
        {
            if (database.Account == null)
            {
                QueryTestConnection(database);
                return true;
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    QueryTestConnection(database);
                    return true;
                }
            }
        }

        private static void QueryTestConnection(Database database)
        {
            // Connects to master on database.Server with Windows authentication, so it tests only
            // the server and the current identity, not database.Name or the database's own
            // connection string.
            using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
            {
                connection.Open();
                connection.Close();
            }
        }

        /// <summary>
        /// Returns the server's default data file folder, read within the account's impersonation
        /// scope when one is set; DefaultLogPath below does the same for the log folder.
        /// </summary>
        public static string DefaultDataPath(Database database)
        {
            if (database.Account == null)
            {
                return QueryDefaultPath(database, "InstanceDefaultDataPath");
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    return QueryDefaultPath(database, "InstanceDefaultDataPath");
                }
            }
        }

        public static string DefaultLogPath(Database database)
        {
            if (database.Account == null)
            {
                return QueryDefaultPath(database, "InstanceDefaultLogPath");
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    return QueryDefaultPath(database, "InstanceDefaultLogPath");
                }
            }
        }

        /// <summary>
        /// The property name is placed into the SQL text directly, and the callers in this class
        /// only pass InstanceDefaultDataPath or InstanceDefaultLogPath. A NULL property value comes
        /// back as an empty string, since DBNull converts to an empty string through ToString.
        /// </summary>
        private static string QueryDefaultPath(Database database, string name)
        {
            string value;
            using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
            {
                connection.Open();

                using (var command = new System.Data.SqlClient.SqlCommand(string.Format("SELECT SERVERPROPERTY('{0}')", name), connection))
                {
                    value = command.ExecuteScalar().ToString();
                }

                connection.Close();
            }

            return value;
        }

        /// <summary>
        /// Lists the server's fixed drives through xp_fixeddrives on master, using the current
        /// identity with no impersonation.
        /// </summary>
        internal static List<AutocompleteInformation> GetFixedDrives(Database database, ref IServiceSettings settings)
        {
            var drives = new List<AutocompleteInformation>();

            using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
            {
                connection.Open();

                // A procedure's result set cannot be selected from directly, so the rows are
                // captured into a table variable with INSERT EXEC and then selected.
                using (var command = new System.Data.SqlClient.SqlCommand(@"DECLARE @fileTable as table([Drive] varchar(32), [Free] bigint)
INSERT @fileTable EXEC master..xp_fixeddrives
SELECT [Drive], [Free] FROM @fileTable", connection))
                {
                    var reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var drive = new AutocompleteInformation();
                            // Drive letters come back bare, so ':\' is appended; for example, C
                            // becomes C:\.
                            drive.Value = reader.GetString(0) + @":\";
                            // The free column is divided by 1024 to show GB, so 51200 prints as
                            // 50.00 GB.
                            drive.Description = string.Format(@"Drive type: Fixed
Available space: {0:0.00} GB", reader.GetInt64(1) / 1024.0);
                            drives.Add(drive);
                        }
                    }
                }

                connection.Close();
            }

            return drives;
        }

        /// <summary>
        /// Lists the immediate subfolders of DefaultPath, or of DefaultPathLog when DefaultPath is
        /// blank, as the SQL Server service on database.Server sees them.
        /// </summary>
        internal static List<AutocompleteInformation> GetDirectories(Database database, ref IServiceSettings settings)
        {
            var directories = new List<AutocompleteInformation>();

            using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
            {
                connection.Open();

                // xp_dirtree with depth 1 and a file flag of 0 returns only the first level of
                // folders, captured through a table variable like the drive list.
                using (var command = new System.Data.SqlClient.SqlCommand(@"DECLARE @fileTable as table([Name] varchar(256), Depth int)
INSERT @fileTable EXEC xp_dirtree @path, 1, 0
SELECT [Name] FROM @fileTable", connection))
                {
                    command.Parameters.AddWithValue("@path", string.IsNullOrWhiteSpace(database.DefaultPath) ? database.DefaultPathLog : database.DefaultPath);

                    var reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var name = reader.GetString(0);
                            var directory = new AutocompleteInformation();

                            // Each name is joined to the same base path chosen for the query; for
                            // example, base D:\Data and name Backup give D:\Data\Backup.
                            directory.Value = System.IO.Path.Combine(string.IsNullOrWhiteSpace(database.DefaultPath) ? database.DefaultPathLog : database.DefaultPath, name);
                            directory.Description = string.Format(@"");
                            directories.Add(directory);
                        }
                    }
                }

                connection.Close();
            }

            return directories;
        }

        /// <summary>
        /// Logs the path it is about to check, chosen the same way as the query (DefaultPath unless
        /// blank, else DefaultPathLog). It then runs QueryPathExists directly or within the
        /// account's impersonation scope, logging the identity in effect.
        /// </summary>
        internal static bool PathExists(Database database, ref IServiceSettings settings)
        {
            var l4nl = new Log4NetLogger(ref settings);

            if (!string.IsNullOrWhiteSpace(database.DefaultPath))
                l4nl.LogDebug(string.Format("Check if DefaultPath '{0}' exists on server '{1}'", database.DefaultPath, database.Server), null);
            else
                l4nl.LogDebug(string.Format("Check if DefaultPathLog '{0}' exists on server '{1}'", database.DefaultPathLog, database.Server), null);

            bool exists;
            if (database.Account == null)
            {
                exists = QueryPathExists(database);
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    l4nl.LogDebug("Running impersonation user: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, null);
                    exists = QueryPathExists(database);
                }
            }

            return exists;
        }

        /// <summary>
        /// Any failure returns false rather than throwing, including an empty result whose null
        /// scalar cannot be converted.
        /// </summary>
        private static bool QueryPathExists(Database database)
        {
            try
            {
                int value = 0;
                using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
                {
                    connection.Open();

                    // xp_fileexist returns three flags and only the directory flag is kept, so a
                    // path that names a file rather than a folder reads as missing.
                    using (var command = new System.Data.SqlClient.SqlCommand(@"DECLARE @fileTable as table(FileExists int, DirExist int, ParentDirExists int)
INSERT @fileTable EXEC[master].[dbo].[xp_fileexist] @path
SELECT DirExist FROM @fileTable", connection))
                    {
                        command.Parameters.AddWithValue("@path", string.IsNullOrWhiteSpace(database.DefaultPath) ? database.DefaultPathLog : database.DefaultPath);

                        int.TryParse(command.ExecuteScalar().ToString(), out value);
                    }

                    connection.Close();
                }

                // A value that does not parse stays 0, so only a directory flag of exactly 1
                // counts as existing.
                return value == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks sys.databases on database.Server for database.Name. Unlike QueryPathExists,
        /// connection or query errors are not caught and reach the caller.
        /// </summary>
        public static bool Exists(Database database, ref IServiceSettings settings)
        {
            var l4nl = new Log4NetLogger(ref settings);

            l4nl.LogDebug(string.Format("Check if database '{0}' exists on server '{1}'", database.Name, database.Server), null);

            bool exists;
            if (database.Account == null)
            {
                exists = QueryExists(database);
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    l4nl.LogDebug("Running impersonation user: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, null);
                    exists = QueryExists(database);
                }
            }

            return exists;
        }

        private static bool QueryExists(Database database)
        {
            int value = 0;
            using (var connection = new System.Data.SqlClient.SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", database.Server)))
            {
                connection.Open();

                // COUNT always yields exactly one row, so ExecuteScalar has a value to parse; any
                // count of 1 or more means the database exists.
                using (var command = new System.Data.SqlClient.SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", database.Name);

                    int.TryParse(command.ExecuteScalar().ToString(), out value);
                }

                connection.Close();
            }

            return value >= 1;
        }

        public static System.Version GetVersionOfDeployedDacPac(Database database, Log4NetLogger l4nl)
        {
            if (database.Account == null)
            {
                return IMDatabase.GetVersionOfDeployedDacPac(database.GetConnectionString(), database.Server, database.Name);
            }
            else
            {
                // Unlike the other impersonated calls, this one asks for the
                // LOGON32_LOGON_NEW_CREDENTIALS logon type. Under it, Windows uses the given
                // credentials for outbound network connections while local access keeps the
                // caller's identity.
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password, Impersonation.LogonTypes.LOGON32_LOGON_NEW_CREDENTIALS))
                {
                    l4nl.LogDebug("Running impersonation user: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, null);
                    return IMDatabase.GetVersionOfDeployedDacPac(database.GetConnectionString(), database.Server, database.Name);
                }
            }
        }

        /// <summary>
        /// Picks the route from the folder settings. When both DefaultPath and DefaultPathLog are
        /// blank, SqlPackage is started directly and the account's credentials go to the child
        /// process; otherwise IMConfigDeployer gets the paths and runs within the account's
        /// impersonation scope. Returns true only when the output holds both success markers.
        /// </summary>
        public static bool DeployDatabase(Database database, string dacpacPath, out string output, Log4NetLogger l4nl)
        {
            l4nl.LogDebug(string.Format("Start deploy of database '{0}' on server '{1}'", database.Name, database.Server.ToString()), null);

            if (string.IsNullOrWhiteSpace(database.DefaultPath) && string.IsNullOrWhiteSpace(database.DefaultPathLog))
            {
                var pathToSqlPackage = IMDatabase.FindSqlPackage("localhost", 200);
                // A missing SqlPackage throws instead of returning false.
                if (string.IsNullOrWhiteSpace(pathToSqlPackage))
                    throw new Exception("Could not find SqlPackage");

                if (database.Account != null)
                {
                    // The password is copied character by character into a SecureString for
                    // ProcessStartInfo. It is disposed once DeployWithSqlPackage returns, which
                    // happens only after the child process has exited.
                    using (var password = new SecureString())
                    {
                        foreach (var character in database.Account.Password.ToString())
                            password.AppendChar(character);

                        l4nl.LogDebug(string.Format("Start deploy of database with account '{0}'", database.Account.Name), null);
                        // extraProperties is left empty, so only the fixed publish properties
                        // apply.
                        output = DeployWithSqlPackage(pathToSqlPackage, database.Name, database.Server, dacpacPath, "", database.Account.Name, password);
                    }
                }
                else
                {
                    output = DeployWithSqlPackage(pathToSqlPackage, database.Name, database.Server, dacpacPath, "", null, null);
                }
            }
            else
            {
                var deployer = new IMConfigDeployer();
                // Only the two folder paths are carried into the deployer's configuration.
                var configuration = new DatabaseConfiguration() { DefaultPath = database.DefaultPath, DefaultPathLog = database.DefaultPathLog };

                if (database.Account == null)
                {
                    output = deployer.DeployWithSqlPackage(database.Name, database.Server, dacpacPath, configuration);
                }
                else
                {
                    using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                    {
                        l4nl.LogDebug("Running impersonation user: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, null);
                        output = deployer.DeployWithSqlPackage(database.Name, database.Server, dacpacPath, configuration);
                    }
                }
            }

            // Both markers must appear; for example, output with 'Successfully published database'
            // but no 'Updating database (Complete)' returns false.
            return output.Contains("Updating database (Complete)") && output.Contains("Successfully published database");
        }

        /// <summary>
        /// Deploys a database using the dacpac in PathToDacPac to the server specified in TargetDatabaseName.
        /// if TargetDatabaseName is not an existing database, a new one will be created. The command will fail if TargetDatabaseName exists 
        /// and  it has a different database schema than the one that will be deployed.
        /// For an idempotent update use Sql Server Data Tools http://msdn.microsoft.com/en-us/library/hh272678.aspx?f=255&MSPPError=-2147217396
        /// </summary>
        /// <param name="pathToSqlPackage">Absolute path to a particular SqlPackage.exe version</param>
        /// <param name="targetDatabaseName">Name of the database to deploy the .dacpac</param>
        /// <param name="targetServerName">Name of the target database server where target database resides or will be deployed to</param>
        /// <param name="pathToDacPac">the absolute path of the .dacpac</param>
        /// <param name="extraProperties">Extra properties that you want to append to the sqlpackage command</param>
        /// <returns>the full text of the executed command followed by its output</returns>
        public static string DeployWithSqlPackage(string pathToSqlPackage, string targetDatabaseName, string targetServerName, string pathToDacPac, string extraProperties = "", DomainUser domainUser = null, SecureString password = null)
        {
            // The three values are quoted, and EscapeQuotes escapes any quotes inside them so each
            // stays one argument. extraProperties is appended verbatim after the fixed properties,
            // which stop the publish from blocking on possible data loss or detected drift.
            string arguments = string.Format(
                "/Action:Publish " +
                "/TargetDatabaseName:\"{0}\" " +
                "/TargetServerName:\"{1}\"  " +
                "/SourceFile:\"{2}\" " +
                "/Properties:RegisterDataTierApplication=True " +
                "/Properties:BlockOnPossibleDataLoss=False " +
                "/Properties:BlockWhenDriftDetected=False " + extraProperties, EscapeQuotes(targetDatabaseName), EscapeQuotes(targetServerName), EscapeQuotes(pathToDacPac));

            // cmdText is only echoed at the top of the returned output; the process itself starts
            // from FileName and Arguments.
            string cmdText = "\"" + pathToSqlPackage + "\" " + arguments;

            string output = cmdText + Environment.NewLine;

            using (Process process = new Process())
            {
                process.StartInfo.FileName = pathToSqlPackage;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false both for the stream redirection and for starting
                // the process under other credentials.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardError = true;

                // Credentials are used only when both the user and the password are given. A blank
                // GetDomain() becomes '.', which Windows reads as the local machine, so the user
                // logs on as a local account.
                if (domainUser != null && password != null)
                {
                    if (string.IsNullOrWhiteSpace(domainUser.GetDomain()))
                        process.StartInfo.Domain = ".";
                    else
                        process.StartInfo.Domain = domainUser.GetDomain();
                    process.StartInfo.UserName = domainUser.GetUser();
                    process.StartInfo.Password = password;
                }

                process.EnableRaisingEvents = true;

                process.Start();
                // stderr is read on its own task while stdout is drained, so that a full stderr
                // pipe cannot block the process; its text follows the output.
                System.Threading.Tasks.Task<string> error = System.Threading.Tasks.Task.Run(() =>
                {
                    string text = "";
                    while (process.StandardError.EndOfStream == false)
                    {
                        text += process.StandardError.ReadLine() + Environment.NewLine;
                    }
                    return text;
                });
                Thread.Sleep(500);

                // Reading stdout to its end blocks until the child closes the stream. error.Result
                // then waits for the stderr task, so the stderr text comes after all stdout lines.
                while (process.StandardOutput.EndOfStream == false)
                {
                    output += process.StandardOutput.ReadLine() + Environment.NewLine;
                }
                output += error.Result;

                // WaitForExit with no timeout returns only after exit, so a line such as 'Exit
                // code: 0' is appended last, with no trailing newline.
                process.WaitForExit();
                if (process.HasExited)
                {
                    output += string.Format("Exit code: {0}", process.ExitCode);
                }
            }

            return output;
        }

        /// <summary>
        /// Puts a backslash before each double quote, so ab"c becomes ab\"c. Null passes through
        /// unchanged and then formats as empty in the argument string.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            return value == null ? value : value.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Reads the BizTalk DTA and MGMT server names from the config database's system parameters
        /// and checks each against the linked servers of database.Server, ignoring case. The DTA
        /// name is checked first, so when both are missing only the DTA name is reported; the name
        /// is empty when both exist. No impersonation is applied here.
        /// </summary>
        public static bool IsRequirementsFulfilledBizTalk(Database database, out string checkForLinkedServer)
        {
            // Get linked servers from Database
            var bizTalkDTAserver = SystemParametersHelper.GetValue(database.GetConnectionString(), new VALRITO.Models.Update.IM.Config.SystemParameter() { Key = "BizTalkDTAServerName" });
            var bizTalkMGMTServer = SystemParametersHelper.GetValue(database.GetConnectionString(), new VALRITO.Models.Update.IM.Config.SystemParameter() { Key = "BizTalkMGMTServerName" });
            var linkedServers = IMDatabase.GetLinkedServers(database.Server);

            if (!linkedServers.Any(ls => string.Compare(ls, bizTalkDTAserver, true) == 0))
            {
                checkForLinkedServer = bizTalkDTAserver;
                return false;
            }

            if (!linkedServers.Any(ls => string.Compare(ls, bizTalkMGMTServer, true) == 0))
            {
                checkForLinkedServer = bizTalkMGMTServer;
                return false;
            }

            checkForLinkedServer = string.Empty;
            return true;
        }

        /// <summary>
        /// Checks for the loopback linked server, within the account's impersonation scope when one
        /// is set.
        /// </summary>
        public static bool IsRequirementsFulfilled(Database database, out string checkForLinkedServer, Log4NetLogger l4nl)
        {
            if (database.Account == null)
            {
                return QueryRequirementsFulfilled(database.Server, out checkForLinkedServer);
            }
            else
            {
                using (Impersonation.WithAccountv2(database.Account.Name, database.Account.Password))
                {
                    l4nl.LogDebug("Running impersonation user: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name, null);
                    return QueryRequirementsFulfilled(database.Server, out checkForLinkedServer);
                }
            }
        }

        private static bool QueryRequirementsFulfilled(ServerInstance server, out string checkForLinkedServer)
        {
            // The expected name is localhost, plus the instance when GetInstance() is not blank,
            // so instance PROD gives localhost\PROD. The name is returned through
            // checkForLinkedServer whether or not it is found.
            if (!string.IsNullOrWhiteSpace(server.GetInstance()))
                checkForLinkedServer = string.Format(@"localhost\{0}", server.GetInstance());
            else
                checkForLinkedServer = "localhost";

            // Copied to a local because an out parameter cannot be captured by the lambda below.
            var linkedServer = checkForLinkedServer;
            var linkedServers = IMDatabase.GetLinkedServers(server);
            return linkedServers.Any(ls => string.Compare(ls, linkedServer, true) == 0);
        }

        /// <summary>
        /// Adds addLinkedServer as a SQL Server linked server on database.Server and turns on rpc
        /// and rpc out for it, connecting to master with integrated security. The name is bound as
        /// a parameter from addLinkedServer's string form.
        /// </summary>
        public static void SetLinkedServer(Database database, ServerInstance addLinkedServer)
        {
            const string connectionStringTemplate = @"Data Source={0};Initial Catalog={1};Integrated Security=SSPI";
            var connectionString = string.Format(connectionStringTemplate, database.Server, "master");

            // These two texts, with the name inlined, are never executed; they only fill the error
            // message so an administrator can run the same steps by hand.
            var addlinkedServerQuery = string.Format(@"EXEC sp_addlinkedserver @server = N'{0}', @srvproduct=N'SQL Server';", addLinkedServer);  // for linked server
            var queryString = string.Format(@"EXEC sp_serveroption '{0}', 'rpc', true;
EXEC sp_serveroption '{0}', 'rpc out', true; ", addLinkedServer);

            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(@"EXEC sp_addlinkedserver @server = @linkedServer, @srvproduct=N'SQL Server';", connection))
                    {
                        command.Parameters.AddWithValue("@linkedServer", string.Format("{0}", addLinkedServer));
                        command.ExecuteNonQuery();
                    }

                    using (SqlCommand command = new SqlCommand(@"EXEC sp_serveroption @linkedServer, 'rpc', true;
EXEC sp_serveroption @linkedServer, 'rpc out', true; ", connection))
                    {
                        command.Parameters.AddWithValue("@linkedServer", string.Format("{0}", addLinkedServer));
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (SqlException se)
            {
                // Error 15247, the permission failure this message addresses, is wrapped with the
                // server name and the manual commands, keeping the SqlException as the inner
                // exception. Any other SqlException is rethrown unchanged with its stack trace.
                if (se.Number == 15247)
                {
                    throw new Exception(string.Format("Could not add linked server '{0}' on server '{1}'\r\nAdd needed permissions to user or add the server manually using the following commands \r\n<pre>{2}\r\n{3}</pre>", addLinkedServer, database.Server, addlinkedServerQuery, queryString), se);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Adds the DTA and MGMT linked servers when missing. The list is read once before any add,
        /// so the later MGMT check still sees the old list. When Strings.Compare reports that MGMT
        /// matches DTA, MGMT is skipped, which stops the same server being added twice.
        /// </summary>
        internal static void SetLinkedServerBizTalk(Database database)
        {
            var bizTalkDTAserver = SystemParametersHelper.GetValue(database.GetConnectionString(), new VALRITO.Models.Update.IM.Config.SystemParameter() { Key = "BizTalkDTAServerName" });
            var bizTalkMGMTServer = SystemParametersHelper.GetValue(database.GetConnectionString(), new VALRITO.Models.Update.IM.Config.SystemParameter() { Key = "BizTalkMGMTServerName" });
            var linkedServers = IMDatabase.GetLinkedServers(database.Server);

            if (!linkedServers.Any(ls => string.Compare(ls, bizTalkDTAserver, true) == 0))
            {
                SetLinkedServer(database, bizTalkDTAserver);
            }

            if (!Strings.Compare(bizTalkDTAserver, bizTalkMGMTServer))
            {
                if (!linkedServers.Any(ls => string.Compare(ls, bizTalkMGMTServer, true) == 0))
                {
                    SetLinkedServer(database, bizTalkMGMTServer);
                }
            }
        }
    }
}
