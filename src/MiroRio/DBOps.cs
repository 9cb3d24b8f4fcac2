/*
 * Runs a cleanup pass on an Access database found through an INI file. CleanupDB reads the
 * database path, opens an OLE DB connection and reads the DCID from TB_Settings. It then deletes
 * stale CLIENTI rows carrying another DCID, stamps rows without a DCID with this one, and removes
 * TB_CC rows with no description. The constructor only stores values; the database is touched only
 * inside CleanupDB, which closes the connection on exit and reports failures as -1 with
 * LastErrorTech set.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using log4net;
using System.IO;
using TALVONIADataModel;
using Newtonsoft.Json.Linq;

namespace MiroRio
{
    [ComVisible(false)]
    public class DBOps : BaseClass
    {
        private OleDbConnection _ConnDB1;
        private OleDbConnection _ConnDBLog;
        /// <summary>
        /// {DBPath} is replaced with a file path before the string is used.
        /// </summary>
        private string _cns = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={DBPath};";
        private string _DBPassword = string.Empty;

        private string mComputerName = string.Empty;
        private string mUserAgent = string.Empty;
        private string mCaller = "MiroRio";

        /// <summary>
        /// Stays at 0 if TB_Settings returns no row, so the queries below then compare against 0.
        /// </summary>
        private byte mDCID = 0;
        private ILog mLogger;
        
        private string mTALVONIAAppIniFile = string.Empty;

        private string mSessionID = string.Empty;

        private string mLockFile = string.Empty;

        public DBOps(string TALVONIAAppIniFile, ILog Logger, string ComputerName = "", string UserAgent = "", string DBPassword = "", string Caller = "")
        {
            mLogger = Logger;
            mTALVONIAAppIniFile = TALVONIAAppIniFile;
            mComputerName = ComputerName;
            mUserAgent = UserAgent;
            mCaller = Caller;
            _DBPassword = DBPassword;
        }

        public int CleanupDB()
        {
            DataTable dt = new DataTable();

            string query = string.Empty;
            int retValue = 0;

            OleDbCommand cmd;

            try
            {
                IniFile ini = new IniFile(this.mTALVONIAAppIniFile);
                string path = ini.Read("DB1", "ApplMain");

                if (String.IsNullOrEmpty(path))
                {
                    LastErrorTech = "DB1 key not found";
                    return -1;
                }

                // The password clause is appended only when a password was given. For example,
                // password pw and path X.mdb give Provider=Microsoft.Jet.OLEDB.4.0;Data
                // Source=X.mdb;Jet OLEDB:Database Password=pw;.
                string cns = (_cns + (_DBPassword != string.Empty ? "Jet OLEDB:Database Password=" + _DBPassword + ";" : "")).Replace("{DBPath}", path);

                _ConnDB1 = new OleDbConnection(cns);
                // The log connection points to NTLLOG.mdb beside the INI file and gets no password
                // clause.
                _ConnDBLog = new OleDbConnection(_cns.Replace("{DBPath}", System.IO.Path.Combine(System.IO.Path.GetDirectoryName(mTALVONIAAppIniFile), "NTLLOG.mdb")));

                mLockFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), "TALVONIAComData.lock");

                // Connect to TALVONIA-PRO
                if (_ConnDB1.State != ConnectionState.Open)
                    _ConnDB1.Open();

                // Get DCID
                cmd = new OleDbCommand("SELECT DCID FROM TB_Settings", _ConnDB1);

                Object dcid = cmd.ExecuteScalar();
                // ExecuteScalar returns null when there is no row. A DBNull value, or a value
                // above 255, makes Convert.ToByte throw, which ends in the catch.
                if (dcid != null)
                    mDCID = Convert.ToByte(dcid);

                // Get old locked guests
                query = "SELECT C.ID FROM CLIENTI AS C INNER JOIN CLIENTICK AS CK ON C.rifcheckin = CK.ID WHERE C.DCID <> {0} And C.dtedit=#01/01/1111# And CK.dtout < #{1}#";
                // The date is formatted as MM/dd/yyyy in invariant culture because Jet reads #...#
                // literals in US order. The query selects guests whose check-out is before
                // yesterday.
                using (OleDbDataAdapter da = new OleDbDataAdapter(string.Format(query, mDCID, DateTime.Today.AddDays(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)), this._ConnDB1))
                {
                    da.Fill(dt);
                }
                
                // Clean
                cmd = new OleDbCommand("DELETE * FROM CLIENTI WHERE ID=@ID", _ConnDB1);
                // A single command is reused for every ID, and only the value changes. OLE DB
                // binds parameters by position, so Parameters[0] is @ID.
                cmd.Parameters.AddWithValue("@ID", 0);
                foreach (DataRow dr in dt.Rows)
                {
                    cmd.Parameters[0].Value = Convert.ToInt32(dr[0]);
                    // Adds the rows deleted for each ID, so the result counts removed guests.
                    retValue += cmd.ExecuteNonQuery();
                }

                // Delete old locked guests not checked in
                query = "DELETE * FROM CLIENTI AS C WHERE C.DCID <> {0} And C.dtedit=#01/01/1111# And C.ischeckedin=False";
                cmd = new OleDbCommand(string.Format(query, mDCID), _ConnDB1);
                // Needs no join: it removes rows of other DCIDs with the same dtedit value that
                // were never checked in, and adds them to the count.
                retValue += cmd.ExecuteNonQuery();

                // Cleanup
                cmd = new OleDbCommand(string.Format("UPDATE CLIENTI SET DCID={0} WHERE DCID IS NULL", mDCID), _ConnDB1);
                // Rows updated here and the TB_CC deletions below are not added to retValue.
                cmd.ExecuteNonQuery();

                cmd = new OleDbCommand("DELETE * FROM TB_CC WHERE [descr] IS NULL OR [descr] = ''", _ConnDB1);
                cmd.ExecuteNonQuery();

                return retValue;
            }
            catch (Exception ex)
            {
                LastErrorTech = ex.Message;
                return -1;
            }
            finally
            {
                // Runs on every exit, including both -1 returns. The null check covers the
                // missing-key return on a first call, before any connection exists.
                if (_ConnDB1 != null && _ConnDB1.State != ConnectionState.Closed)
                    _ConnDB1.Close();
            }
        }
    }
}
