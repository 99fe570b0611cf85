namespace IM.Libraries.Sql.DacPackageDeployer
{
    /// <summary>
    /// Where a new database keeps its files on the SQL Server machine. A blank path means the server's
    /// default folder for that kind of file.
    /// </summary>
    public class DatabaseConfiguration
    {
        /// <summary>
        /// Folder of the data file (.mdf).
        /// </summary>
        public string DefaultPath { get; set; }

        /// <summary>
        /// Folder of the log file (.ldf).
        /// </summary>
        public string DefaultPathLog { get; set; }
    }
}
