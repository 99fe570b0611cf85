// A stand-in for Microsoft SQL Server: the data folder. master.sqlite keeps the server catalog
// (sys_databases, sys_servers, sys_server_properties), msdb.sqlite the DAC registry (sysdac_instances), and every other
// database is one SQLite file named after it.
namespace SqlServer
{
    using System;
    using System.Globalization;
    using System.IO;
    using Mono.Data.Sqlite;

    public class Storage
    {
        private readonly object gate = new object();

        public Storage(string dataFolder)
        {
            DataFolder = dataFolder;
            Directory.CreateDirectory(Path.Combine(dataFolder, "data"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "log"));
            using (var connection = Open(FileOf("master")))
            {
                // Catalog views such as sys.databases are ordinary SQLite tables here, with
                // underscores in their names and only the columns listed, unlike SQL Server's much
                // wider system views.
                Run(connection, @"CREATE TABLE IF NOT EXISTS sys_databases (database_id INTEGER PRIMARY KEY AUTOINCREMENT, name nvarchar(128) COLLATE NOCASE NOT NULL UNIQUE, create_date datetime NOT NULL, collation_name nvarchar(128), state_desc nvarchar(60), recovery_model_desc nvarchar(60), compatibility_level tinyint);
CREATE TABLE IF NOT EXISTS sys_servers (server_id INTEGER PRIMARY KEY, name nvarchar(128) COLLATE NOCASE NOT NULL UNIQUE, product nvarchar(128), provider nvarchar(128), data_source nvarchar(4000), is_linked bit NOT NULL, is_remote_login_enabled bit NOT NULL, is_rpc_out_enabled bit NOT NULL, is_data_access_enabled bit NOT NULL, modify_date datetime);
CREATE TABLE IF NOT EXISTS sys_server_properties (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, value nvarchar(4000));");
                foreach (var name in new[] { "master", "tempdb", "model", "msdb" })
                {
                    Run(connection, "INSERT OR IGNORE INTO sys_databases (name, create_date, collation_name, state_desc, recovery_model_desc, compatibility_level) VALUES (@name, @date, 'SQL_Latin1_General_CP1_CI_AS', 'ONLINE', 'SIMPLE', 150)", "@name", name, "@date", Now());
                }

                Run(connection, "INSERT OR IGNORE INTO sys_servers (server_id, name, product, provider, data_source, is_linked, is_remote_login_enabled, is_rpc_out_enabled, is_data_access_enabled, modify_date) VALUES (0, @name, 'SQL Server', 'SQLNCLI', @name, 0, 1, 1, 0, @date)", "@name", Environment.MachineName, "@date", Now());
                SetDefaultProperty(connection, "ProductVersion", Environment.GetEnvironmentVariable("SQLSERVER_PRODUCT_VERSION") ?? "15.0.2000.5");
                SetDefaultProperty(connection, "ProductLevel", "RTM");
                SetDefaultProperty(connection, "Edition", "Developer Edition (64-bit)");
                SetDefaultProperty(connection, "MachineName", Environment.MachineName);
                SetDefaultProperty(connection, "ServerName", Environment.MachineName);
                SetDefaultProperty(connection, "Collation", "SQL_Latin1_General_CP1_CI_AS");
                SetDefaultProperty(connection, "InstanceDefaultDataPath", Path.Combine(dataFolder, "data") + Path.DirectorySeparatorChar);
                SetDefaultProperty(connection, "InstanceDefaultLogPath", Path.Combine(dataFolder, "log") + Path.DirectorySeparatorChar);
            }

            using (var connection = Open(FileOf("msdb")))
            {
                Run(connection, "CREATE TABLE IF NOT EXISTS sysdac_instances (instance_id uniqueidentifier COLLATE NOCASE NOT NULL DEFAULT (lower(hex(randomblob(16)))), instance_name nvarchar(128) COLLATE NOCASE NOT NULL PRIMARY KEY, type_name nvarchar(128) COLLATE NOCASE NOT NULL, type_version nvarchar(64) NOT NULL, description nvarchar(4000), type_stream varbinary(-1), date_created datetime NOT NULL, created_by nvarchar(128), database_name nvarchar(128) COLLATE NOCASE)");
            }
        }

        public string DataFolder { get; }

        public static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public string FileOf(string database)
        {
            var name = database.ToLowerInvariant();
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }

            return Path.Combine(DataFolder, name + ".sqlite");
        }

        /// <summary>
        /// The file of a database listed in sys_databases, or null when there is no such database.
        /// </summary>
        public string DatabaseFile(string database)
        {
            var name = DatabaseName(database);
            return name == null ? null : FileOf(name);
        }

        /// <summary>
        /// The name as sys_databases spells it, or null.
        /// </summary>
        public string DatabaseName(string database)
        {
            using (var connection = Open(FileOf("master")))
            using (var command = new SqliteCommand("SELECT name FROM sys_databases WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", database);
                return command.ExecuteScalar() as string;
            }
        }

        public void CreateDatabase(string database)
        {
            lock (gate)
            {
                if (DatabaseName(database) != null)
                {
                    throw new SqlServerException(1801, string.Format("Database '{0}' already exists. Choose a different database name.", database));
                }

                var file = FileOf(database);
                // A leftover file of that name is deleted and replaced, unlike SQL Server, which
                // refuses to create a database when its file already exists.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }

                using (var connection = Open(FileOf("master")))
                {
                    Run(connection, "INSERT INTO sys_databases (name, create_date, collation_name, state_desc, recovery_model_desc, compatibility_level) VALUES (@name, @date, 'SQL_Latin1_General_CP1_CI_AS', 'ONLINE', 'FULL', 150)", "@name", database, "@date", Now());
                }

                // The new database starts as an empty SQLite file holding only sys_procedures, not
                // as a copy of model as in SQL Server.
                Open(file).Dispose();
            }
        }

        public void DropDatabase(string database)
        {
            lock (gate)
            {
                var name = DatabaseName(database);
                if (name == null)
                {
                    throw new SqlServerException(3701, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", database));
                }

                if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "msdb", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "model", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "tempdb", StringComparison.OrdinalIgnoreCase))
                {
                    throw new SqlServerException(3708, string.Format("Cannot drop the database '{0}' because it is a system database.", name));
                }

                using (var connection = Open(FileOf("master")))
                {
                    Run(connection, "DELETE FROM sys_databases WHERE name = @name", "@name", name);
                }

                // Nothing checks whether sessions still use the database: pools are cleared and
                // the file deleted, whereas SQL Server refuses to drop a database that is in use.
                SqliteConnection.ClearAllPools();
                File.Delete(FileOf(name));
            }
        }

        public static SqliteConnection Open(string file)
        {
            var connection = new SqliteConnection("Data Source=" + file + ";Version=3;DefaultTimeout=30");
            connection.Open();
            using (var command = new SqliteCommand("PRAGMA busy_timeout = 30000; CREATE TABLE IF NOT EXISTS sys_procedures (name nvarchar(128) COLLATE NOCASE PRIMARY KEY, parameters nvarchar(-1), definition nvarchar(-1), create_date datetime)", connection))
            {
                command.ExecuteNonQuery();
            }

            return connection;
        }

        private static void SetDefaultProperty(SqliteConnection connection, string name, string value)
        {
            Run(connection, "INSERT OR IGNORE INTO sys_server_properties (name, value) VALUES (@name, @value)", "@name", name, "@value", value);
        }

        private static void Run(SqliteConnection connection, string sql, params object[] parameters)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i + 1 < parameters.Length; i += 2)
                {
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                }

                command.ExecuteNonQuery();
            }
        }
    }
}
