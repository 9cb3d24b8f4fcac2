/*
 * Static helpers used across the program: database logging into a Log table over OleDb,
 * null-tolerant conversion of database values, AES encryption through Chilkat, zip and FTP
 * transfers, and reading an encrypted license file and an encrypted settings row. The static
 * constructor unlocks the shared Chilkat Global from Globals before any member runs. The license
 * and settings readers decrypt with AESDecrypt and Globals.TALVONIAEncryptionKey. LogAction and
 * ReadAppParams rely on the DBNull and conversion helpers to map empty values to and from NULL.
 */
using Chilkat;
using log4net;
using TALVONIADataModel;
using TALVONIADataModel.talvonia;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;

namespace MiroRio {
    [ComVisible(false)]
    public static class Utils {

        /// <summary>
        /// Only the member name, such as "WARN", reaches the Log table, through Enum.GetName in
        /// LogAction; the numbers are not stored.
        /// </summary>
        public enum LogLevels {
            DEBUG = 10,
            INFO = 20,
            WARN = 30,
            ERROR = 40,
            FATAL = 255,
        }

        /// <summary>
        /// Runs once, before any Utils member is first used, so the shared Chilkat Global is
        /// unlocked before the Crypt2, Zip or Ftp2 objects below are created.
        /// </summary>
        static Utils() {
            MiroRio.Globals.chilkatGlobal.UnlockBundle(MiroRio.Globals.chilkatUnlock);
        }
        /// <summary>
        /// Sets the same keys as Logger.SetParams; the values stay on the calling thread until
        /// overwritten, so a thread that skips this call logs the previous method's names.
        /// </summary>
        public static void SetLogParams(string ClassName, string MethodName) {
            log4net.ThreadContext.Properties["class"] = ClassName;
            log4net.ThreadContext.Properties["method"] = MethodName;
        }

        /// <summary>
        /// Writes one row to the Log table and, when KeepDays is positive, first deletes older
        /// rows, so pruning happens on every call. The connection is opened if needed and closed
        /// afterwards only if this call opened it, which leaves a caller's open connection as it
        /// was. Errors are rethrown unchanged.
        /// </summary>
        public static void LogAction(OleDbConnection DBConn, string SessionID, LogLevels Level, string Operation, string Action, string Message, string Caller = "", string ExtraData = "", int KeepDays = 90) {

            bool bAlreadyOpen = DBConn.State == ConnectionState.Open;
            // An empty session gets a 12-digit stamp (two digits each for year, month, day, hour,
            // minute and second), so calls made in the same second share it.
            if (string.IsNullOrEmpty(SessionID)) {
                SessionID = DateTime.Now.ToString("yyMMddHHmmss");
            }

            try {

                if (DBConn.State != ConnectionState.Open) {
                    DBConn.Open();
                }

                if (KeepDays > 0) {
                    // The cutoff is midnight of the day KeepDays back; for example, 90 removes
                    // rows dated before today minus 90 days, and 0 or a negative value skips the
                    // delete.
                    DateTime dtmLogDate = DateTime.Today.AddDays(-KeepDays);
                    using (OleDbCommand Cmd = new OleDbCommand("DELETE * FROM Log WHERE [LogDate] < @LogDate", DBConn)) {
                        Cmd.Parameters.AddWithValue("@LogDate", DBValueFromDate(dtmLogDate, dtmLogDate, true));
                        Cmd.ExecuteNonQuery();
                    }
                }

                using (OleDbCommand Cmd = new OleDbCommand("INSERT INTO Log ("
                    + "[SessionID]"
                    + ", [LogDate]"
                    + ", [Level]"
                    + ", [Caller]"
                    + ", [Operation]"
                    + ", [Action]"
                    + ", [Message]"
                    + ", [ExtraData])"
                    + " VALUES("
                    + "@SessionID"
                    + ", @LogDate"
                    + ", @Level"
                    + ", @Caller"
                    + ", @Operation"
                    + ", @Action"
                    + ", @Message"
                    + ", @ExtraData)", DBConn)) {

                    // OleDb parameters are matched by position, not by name, so these calls must
                    // stay in the same order as the placeholders in the VALUES list.
                    Cmd.Parameters.AddWithValue("@SessionID", SessionID);
                    Cmd.Parameters.AddWithValue("@LogDate", DBValueFromDate(DateTime.Now, DateTime.Now, true));
                    Cmd.Parameters.AddWithValue("@Level", Enum.GetName(typeof(LogLevels), Level));
                    // Empty optional texts are stored as NULL rather than as empty strings.
                    Cmd.Parameters.AddWithValue("@Caller", DBNullIfNullOrEmpty(Caller));
                    Cmd.Parameters.AddWithValue("@Operation", DBNullIfNullOrEmpty(Operation));
                    Cmd.Parameters.AddWithValue("@Action", DBNullIfNullOrEmpty(Action));
                    Cmd.Parameters.AddWithValue("@Message", DBNullIfNullOrEmpty(Message));
                    Cmd.Parameters.AddWithValue("@ExtraData", DBNullIfNullOrEmpty(ExtraData));
                    Cmd.ExecuteNonQuery();

                }

            }
            catch (Exception) {
                throw;
            }
            finally {
                if (!bAlreadyOpen && DBConn.State != ConnectionState.Closed) {
                    DBConn.Close();
                }
            }

        }

        /// <summary>
        /// Reads a public property by name through reflection; a null object or a null value yields
        /// an empty string. A name with no matching property makes GetProperty return null, so the
        /// GetValue call throws.
        /// </summary>
        public static string GetPropValueString(object obj, string propName) {

            if (obj == null) return string.Empty;

            string res = string.Empty;

            object objProp = obj.GetType().GetProperty(propName).GetValue(obj, null);
            if (objProp != null) {
                // A DateTime is written as two-digit day/month/year, and so is a nullable DateTime
                // that has a value, because it boxes as DateTime; other values use their own
                // ToString.
                if(objProp.GetType() == typeof (DateTime)) {
                    res = ((DateTime)objProp).ToString("dd/MM/yy");
                } else {
                    res = objProp.ToString();
                }
            }

            return res;
        }

        /// <summary>
        /// Encrypts with AES in ECB mode and returns the ciphertext as text in EncodingMode; any
        /// exception yields an empty string, so a caller cannot tell a failure from an empty
        /// result.
        /// </summary>
        public static string AESEncrypt(string ClearValue, string EncryptionKey, string EncodingMode = "hex", Int16 NumBits = 128) {

            try {

                Crypt2 crypt = new Crypt2();
                crypt.CryptAlgorithm = "aes";
                crypt.CipherMode = "ecb";
                crypt.KeyLength = NumBits;
                crypt.PaddingScheme = 0;
                crypt.EncodingMode = EncodingMode;

                string hexKey = string.Empty;
                // kl counts characters of the hex key text, not bytes: 128 bits gives 16.
                int kl = Convert.ToInt32(NumBits / 8);

                // Worked example: key "AB" becomes "4142", which is shorter than 16 characters and
                // is left-padded to "FFFFFFFFFFFF4142"; a longer hex string is cut to its first 16
                // characters.
                hexKey = MiroRio.Utils.CStringToHex(EncryptionKey);
                if (hexKey.Length > kl) {
                    hexKey = hexKey.Substring(0, kl);
                }
                else if (hexKey.Length < kl) {
                    hexKey = new string('F', kl - hexKey.Length) + hexKey;
                }

                // The key text is decoded with the same EncodingMode as the output, so it is read
                // as hex only under the default mode.
                crypt.SetEncodedKey(hexKey, EncodingMode);

                return crypt.EncryptStringENC(ClearValue);

            }
            catch (Exception) {
                return string.Empty;
            }

        }

        /// <summary>
        /// Reverses AESEncrypt. It must get the same key text, NumBits and EncodingMode so that the
        /// derived key matches, and it returns an empty string on any exception.
        /// </summary>
        public static string AESDecrypt(string CryptedValue, string EncryptionKey, string EncodingMode = "hex", Int16 NumBits = 128) {

            try {

                Crypt2 crypt = new Crypt2();
                crypt.CryptAlgorithm = "aes";
                crypt.CipherMode = "ecb";
                crypt.KeyLength = NumBits;
                crypt.PaddingScheme = 0;
                crypt.EncodingMode = EncodingMode;

                string hexKey = string.Empty;
                int kl = Convert.ToInt32(NumBits / 8);

                hexKey = MiroRio.Utils.CStringToHex(EncryptionKey);
                if (hexKey.Length > kl) {
                    hexKey = hexKey.Substring(0, kl);
                }
                else if (hexKey.Length < kl) {
                    hexKey = new string('F', kl - hexKey.Length) + hexKey;
                }

                crypt.SetEncodedKey(hexKey, EncodingMode);

                return crypt.DecryptStringENC(CryptedValue);

            }
            catch (Exception) {
                return string.Empty;
            }


        }

        /// <summary>
        /// Packs MSB into the top 8 bits and LSB into the low 24, capping LSB at 16777215 (all 24
        /// bits set). Example: MSB 2 and LSB 5 give 33554432 + 5 = 33554437. An MSB of 128 or more
        /// sets the sign bit, so the result is negative; a negative LSB is not capped and subtracts
        /// from the shifted MSB.
        /// </summary>
        public static int MakeID(int LSB, byte MSB) {

            if (LSB > 16777215) {
                LSB = 16777215;
            }

            return (MSB << 24) + LSB;

        }

        /// <summary>
        /// Builds a zip from a semicolon-separated list of paths or patterns passed to AppendFiles;
        /// empty entries, such as the one after a trailing ';', are skipped.
        /// </summary>
        public static bool ZipFileCreate(string DstZipFile, string SrcFileList, out string ErrMsg, bool DoRecurse = false) {

            ErrMsg = string.Empty;

            Zip zip = new Zip();
            bool errorHit = false;

            string[] arrFiles = SrcFileList.Split(';');

            try {

                zip.NewZip(DstZipFile);
                foreach (string sfn in arrFiles) {
                    if (!string.IsNullOrEmpty(sfn)) {
                        // A failed append does not stop the loop, but it prevents WriteZip, so no
                        // archive is written and ErrMsg holds the last Chilkat error text.
                        if (!zip.AppendFiles(sfn, DoRecurse)) {
                            errorHit = true;
                        }
                    }
                }

                if (!errorHit) {
                    errorHit = !zip.WriteZip();
                }

                if (errorHit) {
                    ErrMsg = zip.LastErrorText;
                    return false;
                } else {
                    return true;
                }

            }
            catch (Exception ex) {
                ErrMsg = ex.Message;
                return false;
            }
            finally {
                // Runs on every exit, including the early returns.
                zip.CloseZip();
            }

        }

        /// <summary>
        /// Opens an archive and extracts it into DstPath; Unzip returns a negative count on
        /// failure.
        /// </summary>
        public static bool ZipFileExtract(string SrcZipFile, string DstPath, out string ErrMsg, bool DelZip = false) {

            ErrMsg = string.Empty;

            Zip zip = new Zip();

            try {

                if (!zip.OpenZip(SrcZipFile)) {
                    ErrMsg = zip.LastErrorText;
                    return false;
                }

                if (zip.Unzip(DstPath) < 0) {
                    ErrMsg = zip.LastErrorText;
                    return false;
                }

                // The source zip is deleted only after a successful extract, and a failed delete
                // is ignored, so the method still returns true.
                if (DelZip) {
                    try {
                        System.IO.File.Delete(SrcZipFile);
                    }
                    catch (Exception) { }
                }

                return true;

            }
            catch (Exception ex) {
                ErrMsg = ex.Message;
                return false;
            }
            finally {
                zip.CloseZip();
            }

        }

        /// <summary>
        /// Decrypts the file text with the global key, removes an optional "TALVONIA:" prefix and
        /// parses the rest as applicense JSON. Returns null when the file is missing or when any of
        /// these steps throws.
        /// </summary>
        public static applicense ReadAppLicense(string LicenseFile) {

            if (!System.IO.File.Exists(LicenseFile)) {
                return null;
            }

            applicense license = null;

            try {
                string licenseRaw = Utils.AESDecrypt(System.IO.File.ReadAllText(LicenseFile, Encoding.UTF8), Globals.TALVONIAEncryptionKey);
                if (licenseRaw.StartsWith("TALVONIA:")) {
                    licenseRaw = licenseRaw.Substring("TALVONIA:".Length);
                }
                license = JsonConvert.DeserializeObject<applicense>(licenseRaw);
            }
            catch (Exception) { }

            return license;

        }

        /// <summary>
        /// Uploads each non-empty path from a semicolon-separated list into the current remote
        /// directory, changing to ftpPath first unless it is empty. Each file keeps only its file
        /// name on the server; for example, a local C:\out\a.zip becomes a.zip.
        /// </summary>
        public static bool FTPUploadFiles(string ftpHost, string ftpUser, string ftpPassword, string ftpPath, string fileList, out string errmsg) {

            errmsg = string.Empty;
            bool errHit = false;
            bool bConnected = false;

            Chilkat.Ftp2 ftp = new Chilkat.Ftp2();
            ftp.Hostname = ftpHost;
            ftp.Username = ftpUser;
            ftp.Password = ftpPassword;

            try {

                if (!ftp.Connect()) {
                    errmsg = ftp.LastErrorText;
                    return false;
                }

                bConnected = true;

                if (ftpPath != string.Empty) {
                    if (!ftp.ChangeRemoteDir(ftpPath)) {
                        errmsg = ftp.LastErrorText;
                        return false;
                    }
                }

                string[] arrFiles = fileList.Split(';');
                foreach (string fn in arrFiles) {
                    // One failed upload does not stop the rest; the result is false and errmsg
                    // holds the text of the last failure.
                    if (!string.IsNullOrEmpty(fn) && !ftp.PutFile(fn, System.IO.Path.GetFileName(fn))) {
                        errHit = true;
                        errmsg = ftp.LastErrorText;
                    }
                }

                return !errHit;

            }
            catch (Exception ex) {
                errmsg = ex.Message;
                return false;
            }
            finally {
                // Disconnects only after a successful Connect; early returns made after connecting
                // still pass through here.
                if (bConnected) {
                    ftp.Disconnect();
                }
            }

        }

        /// <summary>
        /// Reads TB_Settings from a Jet database file and decrypts six SMTP and FTP columns with
        /// the global key; NULL columns become empty strings before decrypting. Returns null when
        /// the table has no rows or the read fails. Fill opens and closes the connection itself.
        /// </summary>
        public static Dictionary<string, string> ReadAppParams(string SuppDBFile) {

            Dictionary<string, string> results = null;
            DataTable dt = new DataTable();

            try {

                OleDbConnectionStringBuilder csb = new OleDbConnectionStringBuilder();
                csb.Provider = "Microsoft.Jet.OLEDB.4.0";
                csb.DataSource = SuppDBFile;

                using (OleDbConnection DBConn = new OleDbConnection(csb.ConnectionString)) {
                    using (OleDbDataAdapter da = new OleDbDataAdapter("SELECT * FROM TB_Settings", DBConn)) {
                        da.Fill(dt);
                    }
                }

                // Only row 0 is used and extra rows are ignored. If a column is missing, the
                // exception is swallowed after the dictionary was created, so the entries added up
                // to that point are returned.
                if (dt.Rows.Count > 0) {
                    results = new Dictionary<string, string>();
                    results.Add("SmtpHost", AESDecrypt(xToString(dt.Rows[0]["SmtpHost"]), Globals.TALVONIAEncryptionKey));
                    results.Add("SmtpUser", AESDecrypt(xToString(dt.Rows[0]["SmtpUser"]), Globals.TALVONIAEncryptionKey));
                    results.Add("SmtpPwd", AESDecrypt(xToString(dt.Rows[0]["SmtpPwd"]), Globals.TALVONIAEncryptionKey));
                    results.Add("FtpHost", AESDecrypt(xToString(dt.Rows[0]["FtpHost"]), Globals.TALVONIAEncryptionKey));
                    results.Add("FtpUser", AESDecrypt(xToString(dt.Rows[0]["FtpUser"]), Globals.TALVONIAEncryptionKey));
                    results.Add("FtpPwd", AESDecrypt(xToString(dt.Rows[0]["FtpPwd"]), Globals.TALVONIAEncryptionKey));
                }

            } catch (Exception) { }

            return results;

        }

        /// <summary>
        /// Writes each ASCII byte as uppercase hex without zero padding: "AB" gives "4142", but a
        /// tab (9) gives "9", so the output length varies. Characters outside ASCII become '?'
        /// (3F).
        /// </summary>
        public static string CStringToHex(string SrcString) {

            string toret = string.Empty;
            foreach (byte b in Encoding.ASCII.GetBytes(SrcString)) {
                toret += b.ToString("X");
            }
            return toret;

        }

        /// <summary>
        /// Converts a database value to text, treating null and DBNull as empty.
        /// </summary>
        public static string xToString(object sourceObj) {
            if (sourceObj == null) {
                return string.Empty;
            }
            if (sourceObj == DBNull.Value) {
                return string.Empty;
            }
            return sourceObj.ToString();
        }

        /// <summary>
        /// Parses the value's text with the current culture; null, DBNull or text such as "12.5"
        /// yields defValue.
        /// </summary>
        public static int xToInt(object sourceObj, int defValue = 0) {
            if (sourceObj == null) {
                return defValue;
            }
            if (sourceObj == DBNull.Value) {
                return defValue;
            }
            int res = 0;
            if (!int.TryParse(sourceObj.ToString(), out res)) {
                res = defValue;
            }
            return res;
        }
        /// <summary>
        /// bool.TryParse accepts only "True" or "False", in any case, so a numeric 1 or the text
        /// "yes" returns defValue.
        /// </summary>
        public static bool xToBool(object sourceObj, bool defValue = false) {
            if (sourceObj == null) {
                return defValue;
            }
            if (sourceObj == DBNull.Value) {
                return defValue;
            }
            bool res = false;
            if (!bool.TryParse(sourceObj.ToString(), out res)) {
                res = defValue;
            }
            return res;
        }
        /// <summary>
        /// Parses with the current culture, so the decimal separator follows the machine's
        /// settings.
        /// </summary>
        public static decimal xToDecimal(object sourceObj, decimal defValue = 0) {
            if (sourceObj == null) {
                return defValue;
            }
            if (sourceObj == DBNull.Value) {
                return defValue;
            }
            decimal res;
            if (!decimal.TryParse(sourceObj.ToString(), out res)) {
                res = defValue;
            }
            return res;
        }
        /// <summary>
        /// Without defValue, null, DBNull and unparsable text fall back to the fixed date built
        /// below.
        /// </summary>
        public static DateTime xToDate(object sourceObj, DateTime? defValue = null) {
            DateTime defVal = defValue == null ? new DateTime(2000, 1, 1) : defValue.Value;
            if (sourceObj == null || sourceObj == DBNull.Value) {
                return defVal;
            }
            DateTime res;
            if (!DateTime.TryParse(sourceObj.ToString(), out res)) {
                return defVal;
            }
            return res;
        }
        /// <summary>
        /// Turns a date-like value into a DateTime for a database parameter by formatting it and
        /// parsing it back. Null, unparsable text and DateTime.MinValue return defval unchanged, or
        /// DBNull when defval is null.
        /// </summary>
        public static object DBValueFromDate(object src, object defval, bool stripMS = false) {

            if (object.Equals(src, null)) {
                if (defval != null) {
                    return defval;
                }
                return DBNull.Value;
            }

            DateTime myDate = DateTime.MinValue;

            if (!DateTime.TryParse(src.ToString(), out myDate)) {
                myDate = DateTime.MinValue;
            }

            if (myDate == DateTime.MinValue) {
                if (defval != null) {
                    return defval;
                }
                return DBNull.Value;
            }

            if (stripMS) {
                return DateTimeStripMilliseconds(myDate);
            }
            else {
                return myDate;
            }

        }
        /// <summary>
        /// Returns DBNull for null, for DBNull or for a value whose text is empty; whitespace-only
        /// text is kept. Otherwise it returns the text, cut to maxlen when maxlen is positive:
        /// "abcdef" with 4 gives "abcd", and a non-string comes back as text, so 5 becomes "5".
        /// </summary>
        public static object DBNullIfNullOrEmpty(object src, int maxlen = 0) {

            if (src == null) {
                return DBNull.Value;
            }

            if (src == DBNull.Value) {
                return DBNull.Value;
            }

            if (string.IsNullOrEmpty(src.ToString())) {
                return DBNull.Value;
            }

            string retValue = src.ToString();
            if (maxlen > 0 && maxlen < retValue.Length) {
                retValue = retValue.Substring(0, maxlen);
            }

            return retValue;

        }
        /// <summary>
        /// Rebuilds the value from its parts down to seconds, dropping all sub-second ticks; the
        /// result's Kind is Unspecified.
        /// </summary>
        public static DateTime DateTimeStripMilliseconds(DateTime dtmDate) {
            return new DateTime(dtmDate.Year, dtmDate.Month, dtmDate.Day, dtmDate.Hour, dtmDate.Minute, dtmDate.Second);
        }



    }

}
