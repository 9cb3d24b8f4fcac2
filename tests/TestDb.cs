/*
 * Builds a throwaway set of SQLite files for one test and offers one-shot helpers to change and
 * query them. The constructor makes a unique folder, applies schema.sql to five files and writes
 * the ini. Exec and Scalar each open a fresh connection, bind the values and close again, so every
 * call sees what earlier calls committed. Dispose removes the folder.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace MiroRio.Tests
{
    /// <summary>
    /// A dive centre's files in a folder of its own: NTLAPP.ini naming DB1, DB2 and DB3, and beside
    /// it NTLLOG.mdb and NTLAPP_EN.mda, each an SQLite file made from db/schema.sql.
    /// </summary>
    public sealed class TestDb : IDisposable
    {
        /// <summary>
        /// A GUID in N format adds 32 hex digits, so instances running side by side don't share a
        /// folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mirorio-" + Guid.NewGuid().ToString("N"));
        public string Ini => Path.Combine(Dir, "NTLAPP.ini");
        public string DB1 => Path.Combine(Dir, "DB1.mdb");
        public string DB2 => Path.Combine(Dir, "DB2.mdb");
        public string Log => Path.Combine(Dir, "NTLLOG.mdb");
        public string AppDb => Path.Combine(Dir, "NTLAPP_EN.mda");

        public TestDb(bool withDB1Key = true)
        {
            Directory.CreateDirectory(Dir);
            // schema.sql is read from the folder of the test assembly, not from the working
            // folder.
            string schema = File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(TestDb).Assembly.Location), "schema.sql"));
            foreach (string f in new[] { DB1, DB2, Path.Combine(Dir, "DB3.mdb"), Log, AppDb })
                Exec(f, schema);
            // With withDB1Key false, the DB1 line is left out of [ApplMain]; NTLLOG.mdb and
            // NTLAPP_EN.mda are never listed in the ini.
            File.WriteAllText(Ini, "[ApplMain]\n" + (withDB1Key ? "DB1=" + DB1 + "\n" : "") + "DB2=" + DB2 + "\nDB3=" + Path.Combine(Dir, "DB3.mdb") + "\n");
        }

        public int Exec(string file, string sql, params object[] values)
        {
            using (SqliteConnection conn = Open(file))
            using (SqliteCommand cmd = Command(conn, sql, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// SQLite integers come back as long, which is why callers expect values such as 1L; a
        /// query with no row gives null.
        /// </summary>
        public object Scalar(string file, string sql, params object[] values)
        {
            using (SqliteConnection conn = Open(file))
            using (SqliteCommand cmd = Command(conn, sql, values))
                return cmd.ExecuteScalar();
        }

        private static SqliteConnection Open(string file)
        {
            SqliteConnection conn = new SqliteConnection("Data Source=" + file);
            conn.Open();
            return conn;
        }

        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            // The parameters carry no names, so they bind to the ? marks in the order given.
            foreach (object v in values)
                cmd.Parameters.Add(new SqliteParameter { Value = v });
            return cmd;
        }

        public void Dispose()
        {
            // An IOException, such as a file still in use, leaves the folder behind instead of
            // failing teardown.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
