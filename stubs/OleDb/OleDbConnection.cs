// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0), which does not run under Mono:
// the Access file named by Data Source is an SQLite database, opened through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal SqliteConnection Inner;

        public OleDbConnection(string connectionString)
        {
            OleDbConnectionStringBuilder csb = new OleDbConnectionStringBuilder();
            csb.ConnectionString = connectionString;
            // As with Jet, a file that does not exist fails to open; nothing creates an empty one.
            Inner = new SqliteConnection("Data Source=" + csb.DataSource + ";FailIfMissing=True");
        }

        public ConnectionState State
        {
            get { return Inner.State; }
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider
        {
            get { return ContainsKey("Provider") ? (string)this["Provider"] : string.Empty; }
            set { this["Provider"] = value; }
        }

        public string DataSource
        {
            get { return ContainsKey("Data Source") ? (string)this["Data Source"] : string.Empty; }
            set { this["Data Source"] = value; }
        }
    }
}
