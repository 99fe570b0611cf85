/*
 * Stores and reads log agent sources in SQL Server, each optionally paired with one BizTalk log
 * agent row in a second table. Save first upserts the source row, which gives a new source its
 * identity. It then upserts or deletes the BizTalk row for that id, and finally re-reads the pair
 * through GetValue. Both reads share one column layout, which SqlMapToLogAgentSource decodes by
 * ordinal. Each operation opens and closes its own connection, so Save's steps do not run in one
 * transaction.
 */
using VALRITO.Libraries.Common.Sql;
using VALRITO.Models.Update.IM.Config;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace IM.Service.UpdateService.Helpers
{
    public static class LogAgentSourcesHelper
    {
        private const string logAgentSourceMerge =
            @"MERGE [LogAgentSources] LAS USING(SELECT @logAgentSourceId) AS SPS([LogAgentSourceId]) ON LAS.[LogAgentSourceId] = SPS.[LogAgentSourceId]
WHEN MATCHED THEN UPDATE SET LAS.[LogAgentValueId] = @logAgentValueId, LAS.[Name]=@name, LAS.[Description] = @description
WHEN NOT MATCHED THEN INSERT([LogAgentValueId],[Name],[Description],[IsActive],[IsDeleted], [CreatedBy], [Created], [ChangedBy], [Changed]) 
VALUES(@logAgentValueId, @name, @description, 1, 0,  SYSTEM_USER, SYSUTCDATETIME(), SYSTEM_USER, SYSUTCDATETIME());
DECLARE @id INT
SET @id = SCOPE_IDENTITY()
SELECT @id";

        /// <summary>
        /// Upserts the BizTalk agent keyed by its source id. An update also resets IsDeleted to 0
        /// and refreshes the audit columns, so re-saving a deleted agent restores it.
        /// </summary>
        private const string bizTalkLogAgentMerge =
            @"MERGE [BizTalkLogAgents] BLA USING(SELECT @logAgentSourceId) AS SPS([LogAgentSourceId]) ON BLA.[LogAgentSourceId] = SPS.[LogAgentSourceId]
WHEN MATCHED THEN UPDATE SET BLA.[MgmtDatabaseName]=@mgmtDatabaseName,BLA.[MgmtServerName]=@mgmtServerName,BLA.[DTADatabaseName]=@dTADatabaseName,BLA.[DTAServerName]=@dTAServerName,BLA.[SyncEndPointsPollingInterval]=@syncEndPointsPollingInterval,BLA.[SyncEndPointsTracking]=@syncEndPointsTracking,BLA.[CopyTrackedEventsAndDataPollingInterval]=@copyTrackedEventsAndDataPollingInterval,BLA.[MaxNumberOfEvents]=@maxNumberOfEvents,BLA.[MaxNumberOfDataRows]=@maxNumberOfDataRows,BLA.[IsActive]=@isActive,BLA.[IsDeleted]=0, [ChangedBy]=SYSTEM_USER, [Changed]=SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT([LogAgentSourceId],[MgmtDatabaseName],[MgmtServerName],[DTADatabaseName],[DTAServerName],[SyncEndPointsPollingInterval],[SyncEndPointsTracking],[CopyTrackedEventsAndDataPollingInterval],[MaxNumberOfEvents],[MaxNumberOfDataRows],[IsActive],[IsDeleted],[CreatedBy],[Created],[ChangedBy],[Changed]) 
VALUES(@logAgentSourceId, @mgmtDatabaseName, @mgmtServerName, @dTADatabaseName, @dTAServerName, @syncEndPointsPollingInterval, @syncEndPointsTracking, @copyTrackedEventsAndDataPollingInterval, @maxNumberOfEvents, @maxNumberOfDataRows, @isActive, 0, SYSTEM_USER, SYSUTCDATETIME(),SYSTEM_USER,SYSUTCDATETIME());
";

        /// <summary>
        /// The LEFT JOIN still returns the source when it has no BizTalk agent, with every BLA
        /// column NULL. The column order must match the ordinals read in SqlMapToLogAgentSource.
        /// </summary>
        private const string logAgentSourceSelect =
            @"SELECT LAS.[LogAgentSourceId]
,LAS.[LogAgentValueId]
,LAS.[Name]
,LAS.[Description]
,LAS.[IsDeleted] 
,BLA.[BizTalkLogAgentId]
,BLA.[IsActive]
,BLA.[MgmtDatabaseName]
,BLA.[MgmtServerName]
,BLA.[DTADatabaseName]
,BLA.[DTAServerName]
,BLA.[SyncEndPointsPollingInterval]
,BLA.[SyncEndPointsTracking]
,BLA.[CopyTrackedEventsAndDataPollingInterval]
,BLA.[MaxNumberOfEvents]
,BLA.[MaxNumberOfDataRows]
FROM [LogAgentSources] LAS LEFT JOIN [BizTalkLogAgents] BLA ON BLA.[LogAgentSourceId] = LAS.[LogAgentSourceId] WHERE LAS.[LogAgentSourceId] = @logAgentSourceId";


        /// <summary>
        /// Sources that have a BizTalk agent sort first (CASE gives them 0, others 1), then each
        /// group sorts by name.
        /// </summary>
        private const string logAgentSourcesSelect =
            @"SELECT LAS.[LogAgentSourceId]
,LAS.[LogAgentValueId]
,LAS.[Name]
,LAS.[Description]
,LAS.[IsDeleted] 
,BLA.[BizTalkLogAgentId]
,BLA.[IsActive]
,BLA.[MgmtDatabaseName]
,BLA.[MgmtServerName]
,BLA.[DTADatabaseName]
,BLA.[DTAServerName]
,BLA.[SyncEndPointsPollingInterval]
,BLA.[SyncEndPointsTracking]
,BLA.[CopyTrackedEventsAndDataPollingInterval]
,BLA.[MaxNumberOfEvents]
,BLA.[MaxNumberOfDataRows]
FROM [LogAgentSources] LAS LEFT JOIN [BizTalkLogAgents] BLA ON BLA.[LogAgentSourceId] = LAS.[LogAgentSourceId] ORDER BY CASE WHEN BLA.[BizTalkLogAgentId] IS NULL THEN 1 ELSE 0 END, LAS.[Name]";

        /// <summary>
        /// Looks up by the id on the passed object only and returns a new object, or null when no
        /// row matches.
        /// </summary>
        public static LogAgentSource GetValue(string connectionString, LogAgentSource logAgentSource)
        {
            LogAgentSource returnLogAgentSource = null;

            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = LogAgentSourcesHelper.logAgentSourceSelect;
                command.Parameters.Add("@logAgentSourceId", SqlDbType.Int).Value = logAgentSource.LogAgentSourceId;

                try
                {
                    connection.Open();
                    var sqlDataReader = command.ExecuteReader();
                    if (sqlDataReader.HasRows)
                    {
                        // If the join yields several rows, each overwrites the previous one, so
                        // the last row read is returned.
                        while (sqlDataReader.Read())
                            returnLogAgentSource = SqlMapToLogAgentSource(sqlDataReader);
                    }
                    sqlDataReader.Close();
                }
                catch (SqlException)
                {
                    // SQL errors are rethrown unchanged; the finally block still closes the
                    // connection.
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
            return returnLogAgentSource;
        }

        /// <summary>
        /// Returns an empty list, not null, when the table has no rows.
        /// </summary>
        internal static List<LogAgentSource> GetValues(string connectionString)
        {
            List<LogAgentSource> returnLogAgentSources = new List<LogAgentSource>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = LogAgentSourcesHelper.logAgentSourcesSelect;

                try
                {
                    connection.Open();
                    var sqlDataReader = command.ExecuteReader();
                    if (sqlDataReader.HasRows)
                    {
                        while (sqlDataReader.Read())
                        {
                            LogAgentSource logAgentSource = SqlMapToLogAgentSource(sqlDataReader);
                            returnLogAgentSources.Add(logAgentSource);
                        }
                    }
                    sqlDataReader.Close();
                }
                catch (SqlException)
                {
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }

            return returnLogAgentSources;
        }

        /// <summary>
        /// Reads fixed ordinals 0 to 15, so any change to the column lists of either SELECT must be
        /// mirrored here.
        /// </summary>
        private static LogAgentSource SqlMapToLogAgentSource(SqlDataReader reader)
        {
            LogAgentSource returnLogAgentSource = new LogAgentSource()
            {
                LogAgentSourceId = reader.GetInt32(0),
                LogAgentValueId = reader.GetInt64(1),
                Name = reader.GetString(2),
                Description = reader.GetNullOrString(3),
                IsDeleted = reader.GetBoolean(4),
            };

            // Column 5 is the BizTalk agent's own id, which is NULL only when the LEFT JOIN found
            // no agent; only then is BizTalkLogAgent left null.
            if (!reader.IsDBNull(5))
            {
                returnLogAgentSource.BizTalkLogAgent = new BizTalkLogAgent()
                {
                    BizTalkLogAgentId = reader.GetInt32(5),
                    IsActive = reader.GetBoolean(6),
                    MgmtDatabaseName = reader.GetNullOrString(7),
                    MgmtServerName = reader.GetNullOrString(8),
                    DTADatabaseName = reader.GetNullOrString(9),
                    DTAServerName = reader.GetNullOrString(10),
                    SyncEndPointsPollingInterval = reader.GetInt32(11),
                    SyncEndPointsTracking = reader.GetBoolean(12),
                    CopyTrackedEventsAndDataPollingInterval = reader.GetInt32(13),
                    MaxNumberOfEvents = reader.GetInt32(14),
                    MaxNumberOfDataRows = reader.GetInt32(15),
                };
            }

            return returnLogAgentSource;
        }

        public static LogAgentSource Save(string connectionString, LogAgentSource logAgentSource)
        {
            // The source is written first because a new source has no id until this call fills it
            // in, and the BizTalk row needs that id.
            logAgentSource = AddOrUpdateLogAgentSource(connectionString, logAgentSource);

            // A null BizTalkLogAgent on a source that has an id deletes any stored agent row, so
            // omitting the agent clears it.
            if (logAgentSource.BizTalkLogAgent != null)
            {
                AddOrUpdateBizTalkAgent(connectionString, logAgentSource);
            }
            else if (logAgentSource.LogAgentSourceId != null)
            {
                RemoveBizTalkAgent(connectionString, logAgentSource);
            }
            // Re-reading returns the database's view, including defaults that the MERGE set.
            return GetValue(connectionString, logAgentSource);
        }

        /// <summary>
        /// Deletes the agent row outright rather than setting IsDeleted.
        /// </summary>
        private static void RemoveBizTalkAgent(string connectionString, LogAgentSource logAgentSource)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = "DELETE FROM [BizTalkLogAgents] WHERE LogAgentSourceId = @logAgentSourceId";
                command.Parameters.Add("@logAgentSourceId", SqlDbType.Int).Value = logAgentSource.LogAgentSourceId;

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (SqlException)
                {
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Mutates and returns the same object: on insert it receives the new identity.
        /// </summary>
        private static LogAgentSource AddOrUpdateLogAgentSource(string connectionString, LogAgentSource logAgentSource)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = LogAgentSourcesHelper.logAgentSourceMerge;
                // A missing id is sent as -1 so the MERGE matches nothing and takes the insert
                // branch, provided no row has id -1.
                command.Parameters.Add("@logAgentSourceId", SqlDbType.Int).Value = logAgentSource.LogAgentSourceId != null ? (int)logAgentSource.LogAgentSourceId : -1;
                command.Parameters.Add("@logAgentValueId", SqlDbType.BigInt).Value = logAgentSource.LogAgentValueId;
                command.Parameters.Add("@name", SqlDbType.VarChar).Value = logAgentSource.Name;
                // A null description is stored as an empty string rather than NULL.
                command.Parameters.Add("@description", SqlDbType.VarChar).Value = logAgentSource.Description ?? "";

                try
                {
                    connection.Open();
                    // A known id means the MERGE can only update, which yields no new identity, so
                    // the result is not read.
                    if (logAgentSource.LogAgentSourceId != null)
                    {
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        // The scalar is the @id selected after the MERGE; a null result leaves the
                        // id unset.
                        int? value = (int?)command.ExecuteScalar();
                        if (value != null)
                        {
                            logAgentSource.LogAgentSourceId = value;
                        }
                    }
                }
                catch (SqlException)
                {
                    throw;
                }
                finally
                {
                    connection.Close();
                }
            }
            return logAgentSource;
        }

        /// <summary>
        /// Requires LogAgentSourceId to be set already, which Save ensures by calling
        /// AddOrUpdateLogAgentSource first.
        /// </summary>
        private static void AddOrUpdateBizTalkAgent(string connectionString, LogAgentSource logAgentSource)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand())
            {
                command.Connection = connection;
                command.CommandType = CommandType.Text;
                command.CommandText = LogAgentSourcesHelper.bizTalkLogAgentMerge;
                command.Parameters.Add("@logAgentSourceId", SqlDbType.Int).Value = logAgentSource.LogAgentSourceId;
                // The four name parameters are sized to 128 characters.
                command.Parameters.Add("@mgmtDatabaseName", System.Data.SqlDbType.VarChar, 128).Value = logAgentSource.BizTalkLogAgent.MgmtDatabaseName;
                command.Parameters.Add("@mgmtServerName", System.Data.SqlDbType.VarChar, 128).Value = logAgentSource.BizTalkLogAgent.MgmtServerName;
                command.Parameters.Add("@dTADatabaseName", System.Data.SqlDbType.VarChar, 128).Value = logAgentSource.BizTalkLogAgent.DTADatabaseName;
                command.Parameters.Add("@dTAServerName", System.Data.SqlDbType.VarChar, 128).Value = logAgentSource.BizTalkLogAgent.DTAServerName;
                command.Parameters.Add("@syncEndPointsPollingInterval", SqlDbType.Int).Value = logAgentSource.BizTalkLogAgent.SyncEndPointsPollingInterval;
                command.Parameters.Add("@syncEndPointsTracking", SqlDbType.Bit).Value = logAgentSource.BizTalkLogAgent.SyncEndPointsTracking;
                command.Parameters.Add("@copyTrackedEventsAndDataPollingInterval", SqlDbType.Int).Value = logAgentSource.BizTalkLogAgent.CopyTrackedEventsAndDataPollingInterval;
                command.Parameters.Add("@maxNumberOfEvents", SqlDbType.Int).Value = logAgentSource.BizTalkLogAgent.MaxNumberOfEvents;
                command.Parameters.Add("@maxNumberOfDataRows", SqlDbType.Int).Value = logAgentSource.BizTalkLogAgent.MaxNumberOfDataRows;
                command.Parameters.Add("@isActive", SqlDbType.Bit).Value = logAgentSource.BizTalkLogAgent.IsActive;

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (SqlException)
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
