// A stand-in for Microsoft SQL Server: the session state, result sets and errors passed between the TDS
// layer and the Engine.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// State of one client connection.
    /// </summary>
    public class Session
    {
        public string Database { get; set; }
        public string LoginName { get; set; }
    }

    public class Column
    {
        public string Name { get; set; }
        public string DeclaredType { get; set; }
    }

    public class ResultSet
    {
        public List<Column> Columns { get; } = new List<Column>();
        public List<object[]> Rows { get; } = new List<object[]>();
    }

    /// <summary>
    /// What one statement gave: a result set, or the number of rows it touched (-1 for none).
    /// </summary>
    public class Outcome
    {
        public ResultSet Result { get; set; }
        public long RowCount { get; set; } = -1;
    }

    /// <summary>
    /// An error as SQL Server words it: number, message, severity class and state.
    /// </summary>
    public class SqlServerException : Exception
    {
        public SqlServerException(int number, string message, int severity = 16, int state = 1)
            : base(message)
        {
            Number = number;
            Class = (byte)severity;
            State = (byte)state;
            LineNumber = 1;
        }

        public int Number { get; }
        public byte Class { get; }
        public byte State { get; }
        public string Procedure { get; set; }
        public int LineNumber { get; set; }
    }
}
