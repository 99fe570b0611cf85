// Stand-in for SqlPackage.exe, the SQL Server data-tier (DAC) command line tool, which is not to be had here.
// Only /Action:Publish: it reads the .dacpac, creates or updates the target database through SqlClient
// (Windows login) with the tables of its model, registers the DAC in msdb and prints the publish lines.
namespace SqlPackage
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// Command line entry: /Action:Publish /TargetServerName:x /TargetDatabaseName:y /SourceFile:z [/Properties:Name=Value ...]
    /// </summary>
    public static class Program
    {
        #region Entry

        public static int Main(string[] args)
        {
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var argument in args)
            {
                var separator = argument.IndexOf(':');
                if (!argument.StartsWith("/") || separator < 0)
                {
                    Console.Error.WriteLine("*** '{0}' is not a valid argument.", argument);
                    return 1;
                }

                var name = argument.Substring(1, separator - 1);
                var value = argument.Substring(separator + 1);
                if (string.Equals(name, "Properties", StringComparison.OrdinalIgnoreCase))
                {
                    var equals = value.IndexOf('=');
                    properties[equals < 0 ? value : value.Substring(0, equals)] = equals < 0 ? "" : value.Substring(equals + 1);
                }
                else
                {
                    arguments[name] = value;
                }
            }

            string action;
            // Only Publish is accepted in this stub, while the real SqlPackage also runs other
            // actions, such as Extract, Export, Import, Script and DeployReport.
            if (!arguments.TryGetValue("Action", out action) || !string.Equals(action, "Publish", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("*** The action '{0}' is not supported; only Publish is.", action);
                return 1;
            }

            // Only the long argument names count here. The real tool also accepts short forms such
            // as /a, /sf, /tsn and /tdn, and can take its target from /TargetConnectionString
            // instead.
            foreach (var required in new[] { "TargetServerName", "TargetDatabaseName", "SourceFile" })
            {
                if (!arguments.ContainsKey(required) || string.IsNullOrWhiteSpace(arguments[required]))
                {
                    Console.Error.WriteLine("*** Missing required argument '/{0}'.", required);
                    return 1;
                }
            }

            DacPackage package;
            try
            {
                package = DacPackage.Load(arguments["SourceFile"]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("*** Could not load package from '{0}'.", arguments["SourceFile"]);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            string register;
            // Every other /Properties entry is parsed and then ignored in this stub, whereas the
            // real tool applies its publish properties.
            var registerDataTierApplication = properties.TryGetValue("RegisterDataTierApplication", out register) && string.Equals(register, "True", StringComparison.OrdinalIgnoreCase);

            return Publish(package, arguments["TargetServerName"], arguments["TargetDatabaseName"], registerDataTierApplication);
        }

        #endregion

        #region Publish

        /// <summary>
        /// Creates the database when it is missing, creates each model table that is missing and adds each
        /// missing column to a table that exists, then registers the DAC with its version.
        /// </summary>
        private static int Publish(DacPackage package, string server, string database, bool registerDataTierApplication)
        {
            Console.WriteLine("Publishing to database '{0}' on server '{1}'.", database, server);

            SqlConnection master;
            try
            {
                master = Open(server, "master");
            }
            catch (SqlException ex)
            {
                Console.Error.WriteLine("*** Could not deploy package.");
                Console.Error.WriteLine("Unable to connect to target server '{0}'. Please verify the connection information such as the server name, login credentials, and firewall rules for the target server.", server);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            try
            {
                using (master)
                {
                    Console.WriteLine("Updating database (Start)");

                    if (Convert.ToInt32(Scalar(master, "SELECT COUNT(1) FROM sys.databases WHERE name = @name", "@name", database)) == 0)
                    {
                        Console.WriteLine("Creating {0}...", database);
                        Execute(master, "CREATE DATABASE " + Quote(database));
                    }

                    using (var target = Open(server, database))
                    {
                        // Only tables are deployed, and a table that exists only gains its missing
                        // columns. A real publish deploys every object type in the model and also
                        // alters columns whose definitions differ.
                        foreach (var table in package.Tables)
                        {
                            UpdateTable(target, table);
                        }
                    }

                    if (registerDataTierApplication)
                    {
                        Console.WriteLine("Registering data-tier application '{0}' version {1}...", package.Name, package.Version);
                        Register(master, database, package);
                    }

                    Console.WriteLine("Update complete.");
                    Console.WriteLine("Updating database (Complete)");
                }
            }
            catch (SqlException ex)
            {
                Console.Error.WriteLine("*** Could not deploy package.");
                Console.Error.WriteLine("Error SQL{0}: {1}", ex.Number, ex.Message);
                return 1;
            }

            Console.WriteLine("Successfully published database.");
            return 0;
        }

        private static void UpdateTable(SqlConnection connection, DacTable table)
        {
            var existingColumns = new List<string>();
            using (var command = new SqlCommand("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table", connection))
            {
                command.Parameters.AddWithValue("@schema", table.Schema);
                command.Parameters.AddWithValue("@table", table.Name);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        existingColumns.Add(reader.GetString(0));
                    }
                }
            }

            var tableName = Quote(table.Schema) + "." + Quote(table.Name);
            if (existingColumns.Count == 0)
            {
                Console.WriteLine("Creating {0}...", tableName);
                Execute(connection, string.Format("CREATE TABLE {0} ({1})", tableName, string.Join(", ", table.Columns.Select(c => c.Definition()))));
                return;
            }

            foreach (var column in table.Columns.Where(c => !existingColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Altering {0}...", tableName);
                Execute(connection, string.Format("ALTER TABLE {0} ADD {1}", tableName, column.Definition()));
            }
        }

        /// <summary>
        /// Keeps one row per database in msdb's DAC registry, holding the DAC name and version of its last publish.
        /// </summary>
        private static void Register(SqlConnection connection, string database, DacPackage package)
        {
            var exists = Convert.ToInt32(Scalar(connection, "SELECT COUNT(1) FROM msdb.dbo.sysdac_instances WHERE instance_name = @name", "@name", database)) > 0;

            using (var command = new SqlCommand(exists
                ? "UPDATE msdb.dbo.sysdac_instances SET type_name = @typeName, type_version = @typeVersion, description = @description, date_created = @dateCreated, created_by = SYSTEM_USER WHERE instance_name = @instanceName"
                : "INSERT INTO msdb.dbo.sysdac_instances (instance_name, type_name, type_version, description, date_created, created_by, database_name) VALUES (@instanceName, @typeName, @typeVersion, @description, @dateCreated, SYSTEM_USER, @instanceName)", connection))
            {
                command.Parameters.AddWithValue("@instanceName", database);
                command.Parameters.AddWithValue("@typeName", package.Name);
                command.Parameters.AddWithValue("@typeVersion", package.Version);
                command.Parameters.AddWithValue("@description", package.Description);
                command.Parameters.AddWithValue("@dateCreated", DateTime.Now);
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Sql

        private static SqlConnection Open(string server, string database)
        {
            // Windows authentication is always used here. The real tool also signs in with
            // /TargetUser and /TargetPassword.
            var connection = new SqlConnection(string.Format("Server={0};Database={1};Trusted_Connection=True;", server, database));
            connection.Open();
            return connection;
        }

        private static object Scalar(SqlConnection connection, string query, string parameter, string value)
        {
            using (var command = new SqlCommand(query, connection))
            {
                command.Parameters.AddWithValue(parameter, value);
                return command.ExecuteScalar();
            }
        }

        private static void Execute(SqlConnection connection, string statement)
        {
            using (var command = new SqlCommand(statement, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Names cannot be parameters in DDL, so they are bracketed with any closing bracket doubled.
        /// </summary>
        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        #endregion
    }
}
