/*
 * Describes a SQL Server database on a server instance, with default data and log paths. It can
 * build a Windows-authenticated connection string from these.
 */
namespace VALRITO.Models.Update.Types
{
    using Abstract;
    using Base;
    using System;

    [Serializable]
    public class Database : BaseType
    {
        public ServerInstance Server { get; set; }
        public string Name { get; set; }
        public bool Update { get; set; }
        public string DefaultPath { get; set; }
        public string DefaultPathLog { get; set; }

        public string GetConnectionString()
        {
            // For Server SERVER1\INSTANCE1 and Name Sales, this gives Data
            // Source=SERVER1\INSTANCE1;Initial Catalog=Sales;Integrated Security=SSPI.
            return String.Format(@"Data Source={0};Initial Catalog={1};Integrated Security=SSPI", Server, Name);
        }

        public Database CleanReturn()
        {
            // The copy keeps only the name, server and paths; Update, Version, Account and
            // Filename are left at their defaults.
            return new Database
            {
                Name = Name,
                Server = Server,
                DefaultPath = DefaultPath,
                DefaultPathLog = DefaultPathLog
            };
        }
    }
}
