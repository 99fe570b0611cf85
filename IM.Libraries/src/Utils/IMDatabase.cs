namespace IM.Libraries.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Models.Generic.Artifacts;

    /// <summary>
    /// Queries on the SQL Server that holds the IMConfig and IMLog databases: the server's catalog
    /// (sys.databases, sys.servers, SERVERPROPERTY) and the data-tier application registry in msdb.
    /// </summary>
    public static partial class IMDatabase
    {
        #region Public Static Methods

        /// <summary>
        /// The version and properties of a database on a server. The version is the one registered for
        /// the database in the DAC registry of msdb, null when it is not registered there. The connection
        /// keeps the login settings of connectionString and goes to the given server.
        /// </summary>
        /// <param name="connectionString">A connection string whose login settings are used</param>
        /// <param name="server">The server of the database</param>
        /// <param name="name">The name of the database</param>
        /// <returns>The version and properties of the database</returns>
        public static Information Information(string connectionString, string server, string name)
        {
            var information = new Information { Type = ArtifactType.Database, Properties = new Dictionary<string, string>() };

            using (var connection = new SqlConnection(GetConnectionString(connectionString, server, "master")))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT [create_date], [collation_name], [state_desc], [recovery_model_desc], [compatibility_level] FROM sys.databases WHERE [name] = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new Exception(string.Format("The database '{0}' does not exist on server '{1}'", name, server));
                        }

                        information.Properties.Add("Created", reader.GetDateTime(0).ToFormatedDateTime("sv-SE"));
                        information.Properties.Add("Collation", Convert.ToString(reader.GetValue(1)));
                        information.Properties.Add("State", Convert.ToString(reader.GetValue(2)));
                        information.Properties.Add("Recovery model", Convert.ToString(reader.GetValue(3)));
                        information.Properties.Add("Compatibility level", Convert.ToString(reader.GetValue(4)));
                    }
                }

                using (var command = new SqlCommand("SELECT [type_name], [type_version], [description], [date_created] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name] = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            information.Version = reader.GetString(1);
                            information.Properties.Add("Data-tier application", reader.GetString(0));
                            information.Properties.Add("Description", Convert.ToString(reader.GetValue(2)));
                            information.Properties.Add("Registered", reader.GetDateTime(3).ToFormatedDateTime("sv-SE"));
                        }
                    }
                }
            }

            return information;
        }

        /// <summary>
        /// The names of the linked servers of a server (sys.servers), read with Windows authentication.
        /// </summary>
        /// <param name="server">The server, e.g. "localhost" or "SQL1\INST1"</param>
        /// <returns>The names of its linked servers</returns>
        public static List<string> GetLinkedServers(string server)
        {
            var linkedServers = new List<string>();

            using (var connection = new SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", server)))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT [name] FROM sys.servers WHERE [is_linked] = @isLinked", connection))
                {
                    command.Parameters.AddWithValue("@isLinked", true);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            linkedServers.Add(reader.GetString(0));
                        }
                    }
                }
            }

            return linkedServers;
        }

        /// <summary>
        /// The product version of the server, e.g. "15.0.2000.5"; an empty string when the server does not
        /// tell it.
        /// </summary>
        /// <param name="connectionString">A connection string to the server</param>
        /// <returns>SERVERPROPERTY('ProductVersion')</returns>
        public static string GetSqlServerVersion(string connectionString)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT SERVERPROPERTY(@property)", connection))
                {
                    command.Parameters.AddWithValue("@property", "ProductVersion");
                    return Convert.ToString(command.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Drops a database, with Windows authentication. A database name cannot be a parameter of
        /// DROP DATABASE, so it is bracketed with any closing bracket doubled.
        /// </summary>
        /// <param name="name">The name of the database</param>
        /// <param name="server">The server of the database</param>
        public static void Delete(string name, string server)
        {
            using (var connection = new SqlConnection(string.Format("Server={0};Database=master;Trusted_Connection=True;", server)))
            {
                connection.Open();

                using (var command = new SqlCommand(string.Format("DROP DATABASE [{0}]", name.Replace("]", "]]")), connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The version of the data-tier application registered for a database in the DAC registry of
        /// msdb; 0.0 when none is registered, so that any package version counts as newer.
        /// </summary>
        /// <param name="connectionString">A connection string whose login settings are used</param>
        /// <param name="server">The server of the database</param>
        /// <param name="name">The name of the database</param>
        /// <returns>The registered version</returns>
        public static System.Version GetVersionOfDeployedDacPac(string connectionString, string server, string name)
        {
            using (var connection = new SqlConnection(GetConnectionString(connectionString, server, "master")))
            {
                connection.Open();

                using (var command = new SqlCommand("SELECT [type_version] FROM [msdb].[dbo].[sysdac_instances] WHERE [database_name] = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", name);
                    var version = command.ExecuteScalar();
                    return version == null || version is DBNull ? new System.Version(0, 0) : System.Version.Parse(version.ToString());
                }
            }
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// connectionString with another server and database.
        /// </summary>
        private static string GetConnectionString(string connectionString, string server, string database)
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            builder.DataSource = server;
            builder.InitialCatalog = database;
            return builder.ConnectionString;
        }

        #endregion
    }
}
