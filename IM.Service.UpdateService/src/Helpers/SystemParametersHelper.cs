/*
 * Reads and writes rows of a SystemParameters table on SQL Server with plain ADO.NET: GetValue
 * reads one value by key, GetValues reads every row into SystemParameter objects, and Save inserts
 * or updates one row by key in a single MERGE. Each method opens its own connection from the given
 * connection string, runs one parameterized command and closes the connection in a finally block,
 * so the methods share no state and need no call order. SQL errors are caught only to be rethrown,
 * so callers see the original SqlException.
 */
using VALRITO.Libraries.Common.Sql;
using VALRITO.Models.Update.IM.Config;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace IM.Service.UpdateService.Helpers
{
    /// <summary>
    /// Static and stateless; the connection string passed to each method decides which database is
    /// used.
    /// </summary>
    public static class SystemParametersHelper
    {
        /// <summary>
        /// Upsert keyed on [Key]: for an existing key only Value and the Changed stamps are
        /// rewritten, so DataType, Description and the Created stamps keep their first values; for
        /// a new key all columns are inserted, with Created and Changed both set to the current SQL
        /// login and UTC time.
        /// </summary>
        private const string systemParameterMerge = @"MERGE [SystemParameters] SP USING(SELECT @key) AS SPS([Key]) ON SP.[Key] = SPS.[Key]
WHEN MATCHED THEN UPDATE SET SP.[Value] = @value, [ChangedBy]=SYSTEM_USER, [Changed]=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT([Key], [Value], [DataType], [Description], [CreatedBy], [Created], [ChangedBy], [Changed]) 
VALUES(@key, @value, @dataType, @description, SYSTEM_USER, SYSUTCDATETIME(),SYSTEM_USER,SYSUTCDATETIME());";

        private const string systemParameterSelect = @"SELECT [Value] FROM [SystemParameters] WHERE [Key] = @key";

        private const string systemParametersSelect = @"SELECT [Key], [Value], [DataType], [Description] FROM [SystemParameters]";

        /// <summary>
        /// Returns the value of the given system parameter. If it does not exist it returns null.
        /// </summary>
        /// <param name="connectionString">Database connection.</param>
        /// <param name="systemParameter">The system parameter.</param>
        /// <returns>Returns the value of the given system parameter. If it does not exist it returns null.</returns>
        public static string GetValue(string connectionString, SystemParameter systemParameter)
        {
            // Stays null when no row matches the key.
            string result = null;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;
                    command.CommandText = systemParameterSelect;
                    command.Parameters.Add("@key", SqlDbType.VarChar, 255).Value = systemParameter.Key;

                    try
                    {
                        connection.Open();
                        var reader = command.ExecuteReader();
                        if (reader.HasRows)
                        {
                            // If several rows share the key, each one overwrites result, so the
                            // last row read wins.
                            while (reader.Read())
                            {
                                result = reader.GetNullOrString(0);
                            }
                        }
                        reader.Close();
                    }
                    catch (SqlException e)
                    {
                        // A bare throw keeps the original stack trace, and the finally block still
                        // closes the connection as the exception leaves.
                        throw;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a new list on every call; when the table has no rows the list is empty, never
        /// null.
        /// </summary>
        internal static List<SystemParameter> GetValues(string connectionString)
        {
            List<SystemParameter> result = new List<SystemParameter>();

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;
                    command.CommandText = systemParametersSelect;

                    try
                    {
                        connection.Open();
                        var reader = command.ExecuteReader();
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                SystemParameter systemParameter = new SystemParameter();
                                // GetString throws on a database NULL, so one row with a NULL Key,
                                // DataType or Description makes the whole call fail; only Value is
                                // read through GetNullOrString.
                                systemParameter.Key = reader.GetString(0);
                                systemParameter.Value = reader.GetNullOrString(1);
                                systemParameter.DataType = reader.GetString(2);
                                systemParameter.Description = reader.GetString(3);

                                result.Add(systemParameter);
                            }
                        }
                        reader.Close();
                    }
                    catch (SqlException e)
                    {
                        throw;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Save a given value to a system parameter
        /// </summary>
        /// <param name="connectionString">Database connection.</param>
        /// <param name="systemParameter">The system parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public static void Save(string connectionString, SystemParameter systemParameter, string value)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandType = CommandType.Text;
                    command.CommandText = systemParameterMerge;
                    command.Parameters.Add("@key", SqlDbType.VarChar, 255).Value = systemParameter.Key;
                    // No size is given, so the parameter length is taken from the string sent; a
                    // null value is sent as NULL.
                    command.Parameters.Add("@value", SqlDbType.VarChar).Value = (object)value ?? System.DBNull.Value;
                    // DataType and Description reach the table only through the INSERT branch of
                    // the MERGE, so they are ignored when the key already exists.
                    command.Parameters.Add("@dataType", SqlDbType.VarChar, 255).Value = (object)systemParameter.DataType ?? System.DBNull.Value;
                    command.Parameters.Add("@description", SqlDbType.VarChar).Value = (object)systemParameter.Description ?? System.DBNull.Value;

                    try
                    {
                        connection.Open();
                        // The affected-row count is discarded, so Save gives no sign of whether it
                        // inserted or updated.
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException e)
                    {
                        throw;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
        }
    }
}
