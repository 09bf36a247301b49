using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.FixUp.Commons
{
    /// <summary>
    /// Reads key columns that are bigint in some PACS schema versions and int in others.
    /// </summary>
    public static class SqlDataReaderUtil
    {
        public static long GetInt64or32(SqlDataReader reader, int column)
        {
            if (reader.GetFieldType(column) == typeof(long))
                return reader.GetInt64(column);
            return reader.GetInt32(column);
        }
    }
}
