namespace VALRITO.Libraries.Common.Sql
{
    using System.Data;

    public static class DataReaderExtensions
    {
        /// <summary>
        /// The column's string, or null where it holds NULL.
        /// </summary>
        public static string GetNullOrString(this IDataRecord record, int index)
        {
            return record.IsDBNull(index) ? null : record.GetString(index);
        }
    }
}
