namespace IM.Libraries.Sql.DacPackageDeployer
{
    using System;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using IM.Libraries.Utils;

    /// <summary>
    /// Deploys a .dacpac with the SqlPackage.exe of this machine. SqlPackage creates a new database in the
    /// server's default folders, so a database that does not exist yet is first created here with its data
    /// and log files in the folders of the DatabaseConfiguration; the publish then fills it.
    /// </summary>
    public class IMConfigDeployer
    {
        #region Public Methods

        /// <summary>
        /// Creates the database when it is missing and publishes the dacpac to it, registered as a
        /// data-tier application.
        /// </summary>
        /// <param name="name">Name of the database</param>
        /// <param name="server">The SQL Server (instance) of the database</param>
        /// <param name="dacpacPath">Absolute path of the .dacpac</param>
        /// <param name="configuration">Folders of the data and log files of a new database</param>
        /// <returns>The command line run, followed by SqlPackage's output and its exit code</returns>
        public string DeployWithSqlPackage(string name, string server, string dacpacPath, DatabaseConfiguration configuration)
        {
            var pathToSqlPackage = IMDatabase.FindSqlPackage("localhost", 200);
            if (string.IsNullOrWhiteSpace(pathToSqlPackage))
            {
                throw new Exception("Could not find SqlPackage");
            }

            CreateDatabase(name, server, configuration);

            string arguments = string.Format(
                "/Action:Publish " +
                "/TargetDatabaseName:\"{0}\" " +
                "/TargetServerName:\"{1}\" " +
                "/SourceFile:\"{2}\" " +
                "/Properties:RegisterDataTierApplication=True " +
                "/Properties:BlockOnPossibleDataLoss=False " +
                "/Properties:BlockWhenDriftDetected=False", EscapeQuotes(name), EscapeQuotes(server), EscapeQuotes(dacpacPath));

            string output = "\"" + pathToSqlPackage + "\" " + arguments + Environment.NewLine;

            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(pathToSqlPackage, arguments)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                process.Start();

                // Standard error is read alongside, so neither stream can fill up and stall the tool.
                var error = process.StandardError.ReadToEndAsync();
                output += process.StandardOutput.ReadToEnd();
                output += error.Result;

                process.WaitForExit();
                output += string.Format("Exit code: {0}", process.ExitCode);
            }

            return output;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// CREATE DATABASE with the data file in DefaultPath and the log file in DefaultPathLog; a blank one
        /// takes the server's default folder for that file. Nothing is done when the database exists.
        /// </summary>
        private static void CreateDatabase(string name, string server, DatabaseConfiguration configuration)
        {
            using (var connection = new SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", server)))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                    {
                        return;
                    }
                }

                var dataPath = string.IsNullOrWhiteSpace(configuration.DefaultPath) ? ServerProperty(connection, "SELECT SERVERPROPERTY('InstanceDefaultDataPath')") : configuration.DefaultPath;
                var logPath = string.IsNullOrWhiteSpace(configuration.DefaultPathLog) ? ServerProperty(connection, "SELECT SERVERPROPERTY('InstanceDefaultLogPath')") : configuration.DefaultPathLog;

                // CREATE DATABASE takes no parameters, so the names and file names are written into the
                // statement, quoted.
                var statement = string.Format(
                    "CREATE DATABASE {0} ON PRIMARY (NAME = {0}, FILENAME = {1}) LOG ON (NAME = {2}, FILENAME = {3})",
                    QuoteName(name),
                    QuoteString(Path.Combine(dataPath, name + ".mdf")),
                    QuoteName(name + "_log"),
                    QuoteString(Path.Combine(logPath, name + "_log.ldf")));

                using (var command = new SqlCommand(statement, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private static string ServerProperty(SqlConnection connection, string query)
        {
            using (var command = new SqlCommand(query, connection))
            {
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string QuoteString(string value)
        {
            return "N'" + value.Replace("'", "''") + "'";
        }

        private static string EscapeQuotes(string value)
        {
            return value == null ? value : value.Replace("\"", "\\\"");
        }

        #endregion
    }
}
