namespace IM.Libraries.Model.Config
{
    using System;

    /// <summary>
    /// An IMLog database listed in the [LogTables] of IMConfig, with the period it logs.
    /// </summary>
    public class LogDatabase
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
