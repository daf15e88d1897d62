/*
 * Replacement for System.Data.OleDb.OleDbConnection, which Mono does not implement: it only parses
 * its connection string. Compiled into DeleteSite itself, where it takes the place of Mono's.
 */
using System.Data.Common;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection
    {
        public string ConnectionString { get; set; }

        public string Database
        {
            get { return Part("Initial Catalog"); }
        }

        public string DataSource
        {
            get { return Part("Data Source"); }
        }

        string Part(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object value;
            return builder.TryGetValue(key, out value) ? value.ToString() : "";
        }
    }
}
