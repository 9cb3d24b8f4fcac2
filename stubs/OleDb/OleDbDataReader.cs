// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0): readers and adapters over the
// SQLite results of OleDbCommand.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbDataReader
    {
        private SqliteDataReader mReader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            mReader = reader;
        }

        public bool HasRows
        {
            get { return mReader.HasRows; }
        }

        public bool Read()
        {
            return mReader.Read();
        }

        public object GetValue(int ordinal)
        {
            return mReader.GetValue(ordinal);
        }

        public string GetString(int ordinal)
        {
            return (string)mReader.GetValue(ordinal);
        }

        public byte GetByte(int ordinal)
        {
            return Convert.ToByte(mReader.GetValue(ordinal));
        }

        public void Close()
        {
            mReader.Close();
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private OleDbCommand mCommand;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            mCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
            : this(new OleDbCommand(selectCommandText, selectConnection)) { }

        /// <summary>
        /// Opens a closed connection for the query and closes it again, as a data adapter does.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            using (SqliteDataAdapter da = new SqliteDataAdapter(mCommand.Build()))
            {
                return da.Fill(dataTable);
            }
        }

        public void Dispose()
        {
            mCommand.Dispose();
        }
    }
}
