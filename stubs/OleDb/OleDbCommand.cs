// Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0): runs the Jet SQL that MiroRio
// writes on SQLite, binding parameters by position as OleDb does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbParameter
    {
        public object Value { get; set; }
    }

    /// <summary>
    /// Parameters bind by position, so their names are not kept.
    /// </summary>
    public class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            OleDbParameter p = new OleDbParameter { Value = value };
            Add(p);
            return p;
        }
    }

    public class OleDbCommand : IDisposable
    {
        private string mSql;
        private OleDbConnection mConnection;
        private SqliteCommand mLast;

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            mSql = cmdText;
            mConnection = connection;
        }

        public int ExecuteNonQuery()
        {
            return Build().ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Build().ExecuteScalar();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Build().ExecuteReader());
        }

        public void Dispose()
        {
            if (mLast != null) mLast.Dispose();
        }

        /// <summary>
        /// The i-th parameter fills the i-th distinct placeholder, "?" or "@name"; a name written
        /// twice in the statement is one placeholder.
        /// </summary>
        internal SqliteCommand Build()
        {
            List<string> names = new List<string>();
            mLast = new SqliteCommand(Translate(mSql, names), mConnection.Inner);
            for (int i = 0; i < names.Count && i < Parameters.Count; i++)
            {
                mLast.Parameters.AddWithValue("@p" + i, Parameters[i].Value ?? DBNull.Value);
            }
            return mLast;
        }

        /// <summary>
        /// Jet SQL into SQLite: "DELETE * FROM", #MM/dd/yyyy# literals (written as SQLite stores
        /// dates), "&amp;" concatenation and @@IDENTITY (the last row's own counter). Placeholders
        /// become @p0, @p1, ... in order of first appearance; string literals stay as they are.
        /// </summary>
        private static string Translate(string sql, List<string> names)
        {
            sql = Regex.Replace(sql, @"DELETE\s+\*\s+FROM", "DELETE FROM", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '#')
                {
                    int end = sql.IndexOf(c, i + 1);
                    if (end < 0) end = sql.Length - 1;
                    string literal = sql.Substring(i, end - i + 1);
                    if (c == '#')
                    {
                        DateTime dt = DateTime.Parse(literal.Trim('#'), CultureInfo.InvariantCulture);
                        literal = "'" + dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                    }
                    sb.Append(literal);
                    i = end;
                }
                else if (c == '&')
                {
                    sb.Append("||");
                }
                else if (c == '?')
                {
                    names.Add(null);
                    sb.Append("@p" + (names.Count - 1));
                }
                else if (c == '@')
                {
                    int end = i + 1;
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_')) end++;
                    string name = sql.Substring(i, end - i).ToUpperInvariant();
                    int k = names.IndexOf(name);
                    if (k < 0)
                    {
                        names.Add(name);
                        k = names.Count - 1;
                    }
                    sb.Append("@p" + k);
                    i = end - 1;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
