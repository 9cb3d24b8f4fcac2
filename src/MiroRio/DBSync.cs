/*
 * Keeps a local Jet OLE DB application database in step with a web API: it pulls guest checkins
 * and their documents into the local tables and pushes local dive logs back. ExecSync drives one
 * run. It reads the settings row, checks the API and license, and takes a counter-based lock in a
 * second database. It then calls GetCheckins (which calls SaveCheckin and SaveCheckinDoc for each
 * record) and PostDivelogs, and writes the new last-sync time only when both succeed. Three
 * connections are shared state: the main data database, the lock database and a log database. Each
 * method reopens the connections it needs and closes them in finally blocks, so callers never rely
 * on a connection staying open between steps.
 */
using System;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TALVONIADataModel;
using TALVONIADataModel.api;
using log4net;
using BO;

namespace MiroRio
{
    /// <summary>
    /// Synchronize NTL applications with external (web) DBs
    /// </summary>
    [ComVisible(false)]
    public class DBSync : BaseClass
    {
        /// <summary>
        /// Main application database named by the DB1 key; holds settings, clients, checkins and
        /// documents.
        /// </summary>
        private OleDbConnection mDB;
        /// <summary>
        /// Database named by the DB2 key; its Prefs.RunningCount column serves as the cross-process
        /// sync lock read by CanSync and cleared by ReleaseSync.
        /// </summary>
        private OleDbConnection mDBCom;
        /// <summary>
        /// Log database NTLLOG.mdb beside the ini file, opened without a password and written
        /// through Utils.LogAction.
        /// </summary>
        private OleDbConnection mDBLog;
        /// <summary>
        /// Created fresh in every ExecSync run after settings are read, so GetCheckins,
        /// PostDivelogs and BackupDB must only run after ExecSync has built it.
        /// </summary>
        private APIClient _client;
        private bool _settingsOk = false;
        private bool _classIsInit = false;
        /// <summary>
        /// When true, a newly created checkin also becomes the client's open checkin (rifcheckin
        /// plus ischeckedin) in SaveCheckin; it comes from the WSAPI_OpenCheckin XML preference.
        /// </summary>
        private bool mAPIOpenCheckin = false;
        /// <summary>
        /// Data-centre id passed to Utils.MakeID to turn raw identity values into final record ids;
        /// read from the DCID settings column, with 0 when absent.
        /// </summary>
        private byte mDCID = 0;

        /// <summary>
        /// Folder for downloaded checkin documents, under the main database's folder;
        /// SaveCheckinDoc refuses any file name that resolves outside it.
        /// </summary>
        private string mDBXFilesPath = String.Empty;
        private string mNTLAppIniFile = String.Empty;
        private string mAPIEndpoint = String.Empty;
        private string mAPIUsername = String.Empty;
        private string mAPIPassword = String.Empty;
        private string mAPIDiveBase = String.Empty;
        private string mComputerName = String.Empty;
        private string mUserAgent = String.Empty;
        private string mCaller = "MiroRio";
        private string mDBPassword = String.Empty;
        /// <summary>
        /// Tag grouping log rows of one run; GetCheckins sets it from the local time as
        /// yyMMddHHmmss, so rows logged by ExecSync before that call carry the previous value.
        /// </summary>
        private string mSessionID = String.Empty;
        /// <summary>
        /// Fixed early default used when the WSAPI_LastSyncDt setting is empty, so the first sync
        /// asks for every checkin since then.
        /// </summary>
        private DateTime mAPILastSyncDt = new DateTime(2000, 1, 1);
        /// <summary>
        /// Text summary of the settings for log lines; it lists endpoint, username, dive base, last
        /// sync, open-checkin flag and interval, but not the password.
        /// </summary>
        private string mSettingsDescr = string.Empty;

        protected TimeSpan ServerTimeOffset = new TimeSpan(0, 0, 0);

        private log4net.ILog mLogger;

        /// <summary>
        /// Connection template used only by BackupDB; {DBPath} is replaced with the DB2 file and a
        /// password clause is appended when one is set.
        /// </summary>
        private string _cns = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={DBPath};";

        /// <summary>
        /// Set to 5 by InitClass and overwritten by the WSAPI_SyncInterval preference; nothing in
        /// this class waits on it.
        /// </summary>
        public int APISyncInterval { get; set; }

        /// <summary>
        /// Default constructor, need explicit initialization for using class
        /// </summary>
        public DBSync() : base() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="NTLAppIniFile">absolute path to NTLAPP.ini file</param>
        /// <param name="DBXFilesSubPath">working subpath for downloaded files</param>
        /// <param name="Logger">log object, available null</param>
        public DBSync(string NTLAppIniFile, string DBXFilesSubPath, ILog Logger,
            string ComputerName = "", string UserAgent = "", string DBPassword = "", string Caller = "") : base()
        {
            // May be null; every use of mLogger below is guarded by a null check.
            mLogger = Logger;

            // Any failure inside InitClass is caught there, so a constructed object can still be
            // uninitialized; callers must check ExecSync's result and LastErrorText.
            InitClass(NTLAppIniFile, DBXFilesSubPath, ComputerName, UserAgent, DBPassword, Caller);
        }

        /// <summary>
        /// Initializer
        /// </summary>
        /// <param name="NTLAppIniFile">absolute path to NTLAPP.ini file</param>
        /// <param name="DBXFilesSubPath">working subpath for downloaded files</param>
        public void InitClass(string NTLAppIniFile, string DBXFilesSubPath,
            string ComputerName = "", string UserAgent = "", string DBPassword = "", string Caller = "")
        {
            // If any step throws, _classIsInit stays false and ExecSync refuses to run, with the
            // message in LastErrorText.
            try
            {
                mNTLAppIniFile = NTLAppIniFile;

                mComputerName = ComputerName;
                mUserAgent = UserAgent;
                if (Caller != "") { mCaller = Caller; }
                mDBPassword = DBPassword;

                IniFile df = new IniFile(mNTLAppIniFile);

                // The DB1 key in the ApplMain section names the main database; its folder also
                // anchors the documents folder below.
                string mdbFile = df.Read("DB1", "ApplMain");

                // The {pwd} clause is appended only when a password was given, so the same
                // template serves protected and unprotected files.
                string cns = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={mdb};";
                if (mDBPassword != "")
                {
                    cns += "Jet OLEDB:Database Password={pwd};";
                }
                mDB = new OleDbConnection(cns.Replace("{mdb}", mdbFile).Replace("{pwd}", mDBPassword));

                // DB2 is opened with the same password as DB1; it is the database that carries the
                // Prefs lock row.
                mDBCom = new OleDbConnection(cns.Replace("{mdb}", df.Read("DB2", "ApplMain")).Replace("{pwd}", mDBPassword));
                // The log database gets an empty password substituted, and since the clause was
                // only appended for a non-empty password, an unprotected file connects too.
                mDBLog = new OleDbConnection(cns.Replace("{mdb}", Path.Combine(Path.GetDirectoryName(NTLAppIniFile), "NTLLOG.mdb")).Replace("{pwd}", ""));

                // Example: DB1 at C:\app\data\main.mdb with subpath "docs" gives C:\app\data\docs
                // as the document target.
                mDBXFilesPath = Path.Combine(Path.GetDirectoryName(mdbFile), DBXFilesSubPath);

                // Default set before ReadSettings so the preference, when present, overrides it.
                this.APISyncInterval = 5;

                // The result is kept but ExecSync reads the settings again on every run, so
                // changes made after initialization are picked up.
                this._settingsOk = ReadSettings();

                this._classIsInit = true;
            }
            catch (Exception ex)
            {
                this.LastErrorText = "Internal error: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs one full sync: reads settings, checks the API and license, takes the DB lock, pulls
        /// checkins, pushes dive logs, stores the new sync time and runs any server command. Every
        /// path through finally closes connections; the lock is cleared only when this run took it.
        /// </summary>
        public bool ExecSync()
        {
            // Guards against the parameterless constructor being used without InitClass, where the
            // connections would still be null.
            if (!this._classIsInit)
            {
                this.LastErrorText = "class is not initialized";
                return false;
            }

            bool _ret = true;
            bool _locked = false;

            //Logging initialization
            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "ExecSync");

            // The log database is opened before the try, so an open failure propagates to the
            // caller instead of being caught below.
            this.mDBLog.Open();

            try
            {
                // Reread on every run so endpoint, credentials, last sync time and preferences
                // reflect the current settings row.
                if (!this.ReadSettings())
                {
                    this.LastErrorText = "DB error: can't read sync settings";
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.WARN, "ExecSync", "Started",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                if (String.IsNullOrEmpty(this.mAPIEndpoint))
                {
                    this.LastErrorText = "API endpoint undefined; please enter it in Preferences";
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.WARN, "ExecSync", "Started",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                // The API credential is the string "username:password" encrypted with a fixed
                // passphrase into hex, then handed to the client as its auth string.
                string _authStr = Utils.AESEncrypt(this.mAPIUsername + ":" + this.mAPIPassword, "YOUR_AES_PASSPHRASE", "hex", 128);

                this._client = new APIClient(this.mAPIEndpoint, _authStr, this.mComputerName, this.mAPIDiveBase, this.mUserAgent);

                ResponseObject _response;

                // Connectivity probe: a null response or any code other than 200 stops the run
                // before the license or lock is touched.
                _response = this._client.GET_test().Result;
                if (_response == null || _response.Message.Code != 200)
                {
                    this.LastErrorText = "API error: " + this._client.LastErrorText;
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.WARN, "ExecSync", "Started",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                // A license response with no content means the API account is not enabled for this
                // client, and the run stops.
                _response = this._client.GET_license().Result;
                if (_response.Content == null)
                {
                    this.LastErrorText = "API not enabled for client " + this.mAPIUsername;
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.WARN, "ExecSync", "Started",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                // Content arrives loosely typed; serializing it and deserializing into
                // ntlappInfoResponse converts it into typed flags.
                ntlappInfoResponse licInfo = JsonConvert.DeserializeObject<ntlappInfoResponse>(
                    JsonConvert.SerializeObject(_response.Content));

                if (!licInfo.WSAPIEnabled)
                {
                    this.LastErrorText = "API sync services not enabled for client " + this.mAPIUsername;
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.WARN, "ExecSync", "Started",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                // The lock is checked only after the API and license pass; a sync that finds it
                // held leaves it to its holder.
                if (!this.CanSync(true))
                {
                    this.LastErrorText = "sync already executing";
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "ExecSync", "Started",
                        this.LastErrorText + ", wait for next run", this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                    return false;
                }

                //lock ok, continue
                _locked = true;
                // The stored last-sync time is local; ConvertTimeToUtc treats a value of
                // unspecified kind as local. Example: 10:00 local at UTC+2 becomes 08:00 UTC for
                // the checkin query.
                DateTime _lastSyncUTC = TimeZoneInfo.ConvertTimeToUtc(this.mAPILastSyncDt);
                DateTime _curDateTimeUTC = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);

                // Each half of the sync runs only when its license flag is on; a disabled half
                // leaves _ret unchanged and so never blocks the last-sync update.
                if (licInfo.WebCheckinEnabled)
                {
                    // GetCheckins returns -1 only on API failure; rejected individual checkins
                    // still give a count of 0 or more and count as success here.
                    _ret = this.GetCheckins(_lastSyncUTC, _curDateTimeUTC).Result >= 0;
                }

                // Dive logs are queried in local time, using the stored local last-sync value and
                // the same instant as the checkin window converted back to local.
                if (licInfo.WebLogbookEnabled)
                {
                    // The && _ret keeps an earlier checkin failure from being overwritten by a
                    // dive log success.
                    _ret = this.PostDivelogs(this.mAPILastSyncDt, TimeZoneInfo.ConvertTimeFromUtc(_curDateTimeUTC, TimeZoneInfo.Local)).Result >= 0 && _ret;
                }

                //update last sync date unless checkins or dive logs failed, so the window is asked again
                if (_ret && _curDateTimeUTC > _lastSyncUTC)
                {
                    // Updates every TB_Settings row without a filter; ReadSettings only reads the
                    // first row.
                    using (OleDbCommand _cmdUpdateSync = new OleDbCommand("UPDATE TB_Settings SET WSAPI_LastSyncDt=@LastSyncDt", this.mDB))
                    {
                        // The stored value is the run's start time, not its end, so records
                        // arriving while this run was working fall inside the next window.
                        DateTime _localDate = TimeZoneInfo.ConvertTimeFromUtc(_curDateTimeUTC, TimeZoneInfo.Local);
                        _cmdUpdateSync.Parameters.AddWithValue("@LastSyncDt", Utils.DBValueFromDate(_localDate, _localDate));

                        if (this.mDB.State != ConnectionState.Open) this.mDB.Open();
                        _cmdUpdateSync.ExecuteNonQuery();
                    }
                }

                //check for requested commands
                if (!String.IsNullOrEmpty(licInfo.RequestedCommand))
                {
                    // DATABACKUP is the only command acted on; any other requested command is
                    // ignored.
                    if (licInfo.RequestedCommand == "DATABACKUP")
                    {
                        // Builds the zip in the NTLWRK folder beside the ini file, with logs and
                        // license included, and uploads it; a failed backup is only logged and
                        // does not change the result.
                        bool _bkpOK = this.BackupDB(Path.Combine(Path.GetDirectoryName(this.mNTLAppIniFile), "NTLWRK"), true, true, true, false).Result;  //send also NTL APP logs
                        if (!_bkpOK && this.mLogger != null)
                        {
                            this.mLogger.Error(this.LastErrorText);
                        }
                    }
                }

                // Returns true even when a checkin or dive log step failed; those failures only
                // stop the last-sync update and leave LastErrorText set by the failing step.
                return true;
            }
            catch (Exception ex)
            {
                this.LastErrorText = "Internal error: " + ex.Message;
                if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                return false;
            }
            finally
            {
                // Closes the log and main databases after every exit from the try, including the
                // early returns.
                if (this.mDBLog.State != ConnectionState.Closed) this.mDBLog.Close();
                if (this.mDB.State != ConnectionState.Closed) this.mDB.Close();
                // Only a run that set _locked clears the counter, so a run that found the lock
                // held leaves it to its holder.
                if (_locked) this.ReleaseSync();
            }
        }

        /// <summary>
        /// Downloads checkins for the UTC window, saves each through SaveCheckin, fetches documents
        /// for saved checkins with numDocs above zero, and logs totals. Returns -1 when the list
        /// request fails or gets no 200 reply; otherwise returns new plus updated plus rejected
        /// records. When the outer handler catches an exception, the counts gathered so far are
        /// still returned.
        /// </summary>
        private async Task<int> GetCheckins(DateTime dtStart, DateTime dtEnd)
        {
            // Starts a new log session tag, so all log rows from this checkin pass share one id.
            this.mSessionID = DateTime.Now.ToString("yyMMddHHmmss");

            int _totCheckins = -1;
            ResponseObject _opResponse = null;
            int _ret = 0;

            int _retNewc = 0;
            int _retUpdc = 0;
            int _errc = 0;

            int _retCheckinSrcID;
            int _retClientSrcID;

            int _ckid = 0;

            Task<ResponseObject> _task = null;
            List<checkin> _lstCheckins = null;

            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "GetCheckins");

            try
            {
                Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "Sync Checkins", "Started",
                    "getting checkins from " + dtStart.ToString("dd/MM/yy HH:mm:ss") + 
                    " to " + dtEnd.ToString("dd/MM/yy HH:mm:ss"), this.mCaller);

                try
                {
                    // List fetch failures are handled separately so they return -1, which ExecSync
                    // uses to keep the last-sync time from advancing.
                    _opResponse = await this._client.GET_checkinlist(dtStart, dtEnd, this.mAPIDiveBase);
                }
                catch (Exception ex)
                {
                    this.LastErrorTech = "GET_checkinlist: " + ex.Message;
                    if (this.mLogger != null) this.mLogger.Error(this.LastErrorTech);
                    this.LastErrorText = "API: can't get checkins";
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Get checkin list",
                        this.LastErrorText, this.mCaller, this.LastErrorTech);

                    return -1;
                }

                if (_opResponse == null)
                {
                    this.LastErrorTech = "GET_checkinlist: no response";
                    if (this.mLogger != null) this.mLogger.Warn(this.LastErrorTech);
                    this.LastErrorText = "API: non response from server";
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Get checkin list",
                        this.LastErrorText, this.mCaller, this.LastErrorTech);

                    return -1;
                }

                if (_opResponse.Message.Code != 200)
                {
                    this.LastErrorTech = String.Format("GET_checkinlist: {0} {1}",
                        _opResponse.Message.Code, _opResponse.Message.Description);
                    if (this.mLogger != null) this.mLogger.Warn(this.LastErrorTech);
                    this.LastErrorText = "API: " + _opResponse.Message.Description;
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Get checkin list",
                        this.LastErrorText, this.mCaller, this.LastErrorTech);

                    return -1;
                }

                // The loosely typed content is converted to a list of checkin objects through a
                // JSON round trip.
                _lstCheckins = JsonConvert.DeserializeObject<List<checkin>>(
                    JsonConvert.SerializeObject(_opResponse.Content));

                // The description carries pipe-separated key=value pairs. Example:
                // "checkins=12|..." yields 12 as the server's total.
                string[] _parts = _opResponse.Message.Description.Split('|');
                _totCheckins = -1;
                foreach (string _strPart in _parts)
                {
                    if (_strPart.StartsWith("checkins"))
                    {
                        // NumberStyles.None accepts digits only, so "1.200" or " 12" fails and
                        // resets the total to -1, and the list count is used instead.
                        if (!int.TryParse(_strPart.Split('=')[1], NumberStyles.None, new CultureInfo("it-IT"), out _totCheckins))
                        {
                            _totCheckins = -1;
                        }
                    }
                }
                // A missing or unreadable total falls back to the number of items received; a null
                // list counts as 0.
                if (_totCheckins < 0) { _totCheckins = (_lstCheckins != null ? _lstCheckins.Count : 0); }

                // A zero total means nothing to save, and only a notice is logged. A non-zero
                // total reads _lstCheckins.Count, so the list must be present then.
                if (_totCheckins == 0)
                {
                    this.LastErrorText = "no new checkins received after " + this.mAPILastSyncDt.ToString("dd/MM/yy HH:mm:ss");

                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "Sync Checkins", "Completed",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
                }
                else
                {
                    this.LastErrorText = String.Format("{0} checkins received, start processing...", _lstCheckins.Count);
                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "Sync Checkins", "Get checkin list",
                        this.LastErrorText, this.mCaller);
                    if (this.mLogger != null) this.mLogger.Info(String.Format("processing {0} checkins, settings: {1}...", 
                        _totCheckins, this.mSettingsDescr));
                }

                //save checkins to target db
                if (this.mDB.State != ConnectionState.Open) { this.mDB.Open(); }
                // Saving is driven by the server total but iterates the received list, so the
                // list's own length decides how many records are written.
                if (_totCheckins > 0)
                {
                    foreach (checkin _ck in _lstCheckins)
                    {
                        // SaveCheckin returns 1 for a new client, 0 for a matched existing client
                        // and -1 on validation or database failure; only failures skip the
                        // document step.
                        _ret = this.SaveCheckin(_ck, out _retCheckinSrcID, out _retClientSrcID);
                        if (_ret > 0)
                        {
                            _retNewc += 1;
                        }
                        else if (_ret < 0)
                        {
                            Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Save checkin",
                                this.LastErrorText, this.mCaller, this.LastErrorTech);
                            _errc += 1;
                            continue;
                        }
                        else
                        {
                            _retUpdc += 1;
                        }

                        //save checkin docs to target db
                        if ((_ret >= 0) && (_ck.numDocs > 0))
                        {
                            try
                            {
                                // Documents are fetched synchronously with .Result, so an API
                                // failure arrives as an AggregateException and is caught below;
                                // any other exception leaves the loop through the outer catch.
                                _task = this._client.GET_checkindoclist(_ck.sourceID);
                                _opResponse = _task.Result;
                                if (_opResponse.Message.Code == 200)
                                {
                                    List<checkindoc> _lstCk = JsonConvert.DeserializeObject<List<checkindoc>>(
                                        JsonConvert.SerializeObject(_opResponse.Content));
                                    foreach (checkindoc _doc in _lstCk)
                                    {
                                        // _retClientSrcID holds the local client id returned by
                                        // SaveCheckin, so each document is attached to the client
                                        // just saved.
                                        _ckid = this.SaveCheckinDoc(_doc, _retClientSrcID);

                                        if (_ckid < 0)
                                        {
                                            Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Get documents",
                                                this.LastErrorText, this.mCaller, this.LastErrorTech);
                                        }
                                    }
                                }
                            }
                            catch (AggregateException ex)
                            {
                                this.LastErrorTech = "GET_checkindoclist(" + _ck.sourceID + "): " + ex.Message;
                                if (this.mLogger != null) this.mLogger.Error(this.LastErrorTech);
                                this.LastErrorText = "API: can't get docs for checkin " + _ck.sourceID;
                                Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync Checkins", "Get documents",
                                    this.LastErrorText, this.mCaller, this.LastErrorTech);
                                continue;
                            }
                            finally
                            {
                                _task.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LastErrorTech = "generic error: " + ex.Message;
                if (this.mLogger != null) this.mLogger.Error(this.LastErrorTech);
            }
            finally
            {
                if (this.mDBLog.State != ConnectionState.Closed) this.mDBLog.Close();
                if (this.mDB.State != ConnectionState.Closed) this.mDB.Close();
            }

            // The summary is written only when the server reported checkins, for example "3 new
            // checkins, 1 updated checkins, 2 rejected checkins".
            if (_totCheckins > 0)
            {
                this.LastErrorText = String.Format("{0} new checkins", _retNewc);
                if (_retUpdc > 0) this.LastErrorText += String.Format(", {0} updated checkins", _retUpdc);
                if (_errc > 0) this.LastErrorText += String.Format(", {0} rejected checkins", _errc);

                Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "Sync Checkins", "Completed",
                    this.LastErrorText, this.mCaller);
                if (this.mLogger != null) this.mLogger.Info(this.LastErrorText);
            }

            // Example: 3 new, 1 updated and 2 rejected give 6, which ExecSync treats as success
            // because it is not negative.
            return (_retNewc + _retUpdc + _errc);
        }

        /// <summary>
        /// Reads local dive logs for the given local-time window through Guest and posts them all
        /// in one API call. Returns -1 when reading, posting or the reply fails, otherwise the
        /// number the server returns as content, or 0 when that content is not an integer.
        /// </summary>
        private async Task<int> PostDivelogs(DateTime dtStart, DateTime dtEnd)
        {
            ResponseObject _opResponse = null;

            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "PostDivelogs");

            try
            {
                // Guest opens its own database access from the same ini file and password,
                // independent of the connections held here.
                Guest _oGuest = new Guest(this.mNTLAppIniFile, this.mDBPassword);

                // The trailing 0 and "" are passed through to Guest unchanged; a null result means
                // Guest failed, and its LastErrorTech is copied into the message.
                List<divelog> _dives = _oGuest.GetDivelogs(dtStart, dtEnd, 0, "");

                if (_dives == null)
                {
                    this.LastErrorTech = "PostDivelogs: " + _oGuest.LastErrorTech;
                    if (this.mLogger != null) this.mLogger.Error(this.LastErrorTech);
                    this.LastErrorText = "can't read divelogs from DB";

                    Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync dive logs", "Send data",
                        this.LastErrorText, this.mCaller, this.LastErrorTech);

                    return -1;
                }

                // All dive logs in the window go in a single request, whether there are many or
                // none.
                _opResponse = await this._client.POST_divelogs(_dives);
            }
            catch (Exception ex)
            {
                this.LastErrorTech = "PostDivelogs: " + ex.Message;
                if (this.mLogger != null) this.mLogger.Error(this.LastErrorTech);
                this.LastErrorText = "API: can't post divelogs";
                Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync dive logs", "Send data",
                    this.LastErrorText, this.mCaller, this.LastErrorTech);

                return -1;
            }

            // Any code other than 200 counts as failure, so ExecSync does not move the last-sync
            // time forward.
            if (_opResponse.Message.Code != 200)
            {
                this.LastErrorTech = String.Format("PostDivelogs: {0} {1}",
                    _opResponse.Message.Code, _opResponse.Message.Description);
                if (this.mLogger != null) this.mLogger.Warn(this.LastErrorTech);
                this.LastErrorText = "API: " + _opResponse.Message.Description;
                Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.ERROR, "Sync dive logs", "Send data",
                    this.LastErrorText, this.mCaller, this.LastErrorTech);

                return -1;
            }

            this.LastErrorTech = "PostDivelogs: " + _opResponse.Message.Description;
            if (this.mLogger != null) this.mLogger.Info(this.LastErrorTech);
            this.LastErrorText = _opResponse.Message.Description ?? "";
            Utils.LogAction(this.mDBLog, this.mSessionID, Utils.LogLevels.INFO, "Sync dive logs", "Send data",
                this.LastErrorText, this.mCaller, this.LastErrorTech);

            int _responseNum = 0;
            // Example: content "14" returns 14; content such as "ok" fails to parse and returns 0,
            // which ExecSync still treats as success.
            if (!int.TryParse(_opResponse.Content.ToString(), out _responseNum))
            {
                _responseNum = 0;
            }

            return _responseNum;
        }

        /// <summary>
        /// Packs the season databases, the DB2 file, the DB3 log file and optionally logs and
        /// license into a zip under destPath, and optionally uploads it by FTP and notifies the
        /// API. Returns true only when the upload succeeds; without doUpload it returns false even
        /// after creating the zip. Failure details go to LastErrorTech.
        /// </summary>
        private async Task<bool> BackupDB(string destPath, bool includeLogs = true, bool includeLicense = true,
            bool doUpload = false, bool includeAllDB = false)
        {
            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "BackupDB");
            string _ret = String.Empty;
            bool _res = false;

            try
            {
                IniFile df = new IniFile(this.mNTLAppIniFile);
                // The license file beside the ini file supplies the client code or license number
                // used to name the archive; without it no backup is made.
                TALVONIADataModel.talvonia.applicense _lic = Utils.ReadAppLicense(Path.Combine(Path.GetDirectoryName(
                    this.mNTLAppIniFile), "NTLAPP.lic"));
                if (_lic == null)
                {
                    this.LastErrorTech = "license file not found";
                    this.LastErrorText = "license file not found";
                    return false;
                }

                // The DB2 file is both the source of the season file list and a member of the
                // archive.
                string _mdbFile = df.Read("DB2", "ApplMain");
                if (String.IsNullOrEmpty(_mdbFile))
                {
                    this.LastErrorTech = "DB2 key not found";
                    return false;
                }

                using OleDbConnection _oRiprDB = new OleDbConnection((_cns + (this.mDBPassword != String.Empty ? "Jet OLEDB:Database Password=" + this.mDBPassword + ";" : "")).Replace("{DBPath}", _mdbFile));

                // The using declaration disposes this connection when the method exits, including
                // through the early returns below.
                _oRiprDB.Open();
                // STAGIONI lists further database files by name, relative to the DB2 folder; only
                // active ones are included unless includeAllDB is set.
                string _strSQL = "SELECT [filename] FROM STAGIONI";
                if (!includeAllDB)
                {
                    _strSQL += " WHERE IsActive=true";
                }

                OleDbCommand _oCmd = new OleDbCommand(_strSQL, _oRiprDB);
                string _filesList = String.Empty;

                OleDbDataReader _rdr = _oCmd.ExecuteReader();
                // Builds a semicolon-separated path list. Example: rows a.mdb and b.mdb under C:\d
                // give "C:\d\a.mdb;C:\d\b.mdb".
                while (_rdr.Read())
                {
                    _filesList += (_filesList != "" ? ";" : "") + Path.Combine(Path.GetDirectoryName(_mdbFile), _rdr.GetString(0));
                }
                _rdr.Close();

                // setup ZIP archive file list
                _filesList += (_filesList != "" ? ";" : "") + _mdbFile;                           // DB NTL archive
                // The DB3 entry is appended as read from the ini, with no check that the key
                // exists.
                _filesList += (_filesList != "" ? ";" : "") + df.Read("DB3", "ApplMain");         // log DB
                _oRiprDB.Close();

                // The wildcard entry is passed to Utils.ZipFileCreate, which is expected to expand
                // the logs folder.
                if (includeLogs)
                {
                    _filesList += (_filesList != "" ? ";" : "") + Path.Combine(Path.GetDirectoryName(
                        this.mNTLAppIniFile), "logs\\*.*");       // support logs
                }
                if (includeLicense)
                {
                    _filesList += (_filesList != "" ? ";" : "") + Path.Combine(Path.GetDirectoryName(
                        this.mNTLAppIniFile), "NTLAPP.lic");       // license
                }

                // Example: client code "ABC" and computer "PC1" give "ABC_PC1" followed by a
                // 14-digit yyyyMMddHHmmss stamp and ".zip"; an empty client code with license 7
                // gives a "LIC7" prefix. No separator precedes the stamp.
                string _zipName = (_lic.clientCod != "" ? _lic.clientCod : "LIC" + _lic.licNumber) +
                    (this.mComputerName != "" ? "_" + this.mComputerName : "") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip";
                string _zipPath = Path.Combine(destPath, _zipName);
                // On failure, _ret carries the zip routine's message into LastErrorTech.
                if (!Utils.ZipFileCreate(_zipPath, _filesList, out _ret, true))
                {
                    this.LastErrorTech = "can't create zip file: " + _ret;
                    return false;
                }

                // FTP host, user and password come from the support parameter file beside the ini
                // file, not from the settings table.
                if (doUpload)
                {
                    // perform FTP upload
                    Dictionary<string, string> _p = Utils.ReadAppParams(Path.Combine(Path.GetDirectoryName(
                        this.mNTLAppIniFile), "NTLAPP_EN.mda"));
                    if (_p == null)
                    {
                        this.LastErrorTech = "can't read parameters from support db file";
                        return false;
                    }
                    // The upload uses the parameter keys directly, so a parameter set missing
                    // FtpHost, FtpUser or FtpPwd throws and is reported through the outer catch.
                    if (!Utils.FTPUploadFiles(_p["FtpHost"], _p["FtpUser"], _p["FtpPwd"],
                        "/files.example/public/clients/backup", _zipPath, out _ret))
                    {
                        this.LastErrorTech = "FTP error: " + _ret;
                        return false;
                    }
                    // Success is decided once the upload finishes; a failed notification below
                    // only records LastErrorTech and leaves the result true.
                    _res = true;

                   //notify API of completed backup
                    try
                    {
                        // Needs _client, which exists only after ExecSync has created it.
                        await this._client.GET_notifybackup(_zipName);
                    }
                    catch (Exception ex)
                    {
                        this.LastErrorTech = "NotifyBackup: " + ex.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LastErrorTech = ex.Message;
                _res = false;
            }

            return _res;
        }

        /// <summary>
        /// Loads API settings, last-sync time, DCID and the XML preferences from the first
        /// TB_Settings row into fields. Returns false only when an exception occurs; an empty table
        /// returns true and leaves every field as it was.
        /// </summary>
        private bool ReadSettings()
        {
            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "ReadSettings");

            try
            {
                // The adapter opens the main connection for the query when it is closed; the
                // finally block closes it in any case.
                using (OleDbDataAdapter _rdr = new OleDbDataAdapter("SELECT * FROM TB_Settings", this.mDB))
                {
                    DataTable _dtSettings = new DataTable();
                    _rdr.Fill(_dtSettings);

                    // Only the first row is read; ExecSync updates every row, so a table with more
                    // rows still reads a consistent value.
                    if (_dtSettings.Rows.Count > 0)
                    {
                        DataRow _r = _dtSettings.Rows[0];

                        mAPIEndpoint = Utils.xToString(_r["WSAPI_Endpoint"]);
                        mAPIUsername = Utils.xToString(_r["WSAPI_Username"]);
                        mAPIPassword = Utils.xToString(_r["WSAPI_Password"]);
                        mAPIDiveBase = Utils.xToString(_r["WSAPI_Divebase"]);
                        // An empty or null value keeps the previous or default date; a non-empty
                        // value that is not a date throws and the method returns false.
                        if (!String.IsNullOrEmpty(Utils.xToString(_r["WSAPI_LastSyncDt"])))
                        {
                            mAPILastSyncDt = Convert.ToDateTime(_r["WSAPI_LastSyncDt"]);
                        }
                        // The value is cast to byte, so the column is expected to hold 0 to 255
                        // for the ids built by Utils.MakeID.
                        mDCID = (byte)Utils.xToInt(_r["DCID"], 0);

                        // OtherPrefs holds an XML fragment; it is parsed only when it is not empty
                        // and loads as valid XML.
                        string _strXMLPref = Utils.xToString(_r["OtherPrefs"]);
                        if (_strXMLPref != "")
                        {
                            using (Chilkat.Xml _xmlPrefs = new Chilkat.Xml())
                            {
                                if (_xmlPrefs.LoadXml(_strXMLPref))
                                {
                                    if (_xmlPrefs.FindChild2("WSAPI_OpenCheckin"))
                                    {
                                        _strXMLPref = _xmlPrefs.Content;
                                        int _val = 0;
                                        // Example: "1" or "2" turns the flag on, "0" turns it off,
                                        // and text such as "yes" fails to parse and turns it off.
                                        if (!int.TryParse(_strXMLPref, out _val))
                                        {
                                            _val = 0;
                                        }
                                        this.mAPIOpenCheckin = Convert.ToBoolean(_val);
                                    }

                                    if (_xmlPrefs.FindChild2("WSAPI_SyncInterval"))
                                    {
                                        _strXMLPref = _xmlPrefs.Content;
                                        int _val = 0;
                                        if (!int.TryParse(_strXMLPref, out _val))
                                        {
                                            // A non-numeric WSAPI_SyncInterval value falls back to
                                            // 5; a numeric value, including 0 or a negative
                                            // number, is taken as is.
                                            _val = 5;
                                        }
                                        this.APISyncInterval = _val;
                                    }
                                }
                            }
                        }
                    }
                }

                // Built only after a successful read, for the processing log line in GetCheckins.
                mSettingsDescr = String.Format("WSAPI_Endpoint={0}, WSAPI_Username={1}, WSAPI_Divebase={2}, " +
                    "WSAPI_LastSyncDt={3}, WSAPI_OpenCheckin={4}, WSAPI_SyncInterval={5}", mAPIEndpoint, mAPIUsername,
                    mAPIDiveBase, mAPILastSyncDt, this.mAPIOpenCheckin, this.APISyncInterval.ToString());

                return true;
            }
            catch (Exception ex)
            {
                this.mSettingsDescr = "can't read settings";
                if (this.mLogger != null) this.mLogger.Error(ex.Message);
                this.LastErrorTech = ex.Message;
                return false;
            }
            finally
            {
                // Leaves the main connection closed, so every later step must reopen it before
                // use.
                if (this.mDB.State != ConnectionState.Closed) this.mDB.Close();
            }
        }

        /// <summary>
        /// Acts as the cross-process lock on Prefs.RunningCount in the DB2 database. Returns true
        /// and sets the counter to 1 (when DoLock is set) if it is missing, null, empty or 0.
        /// Returns false when the counter is any other number, or when any error occurs, including
        /// a non-numeric value.
        /// </summary>
        private bool CanSync(bool DoLock = true)
        {
            Utils.SetLogParams(MethodBase.GetCurrentMethod().DeclaringType.FullName, "CanSync");

            object oVal = null;
            try
            {
                if (this.mDBCom.State != ConnectionState.Open) this.mDBCom.Open();
                // ExecuteScalar returns null when Prefs has no rows and DBNull when the row exists
                // with a null counter; the two cases are handled differently below.
                oVal = new OleDbCommand("SELECT RunningCount FROM Prefs", this.mDBCom).ExecuteScalar();
                // With no row at all, a row with counter 1 is inserted and true returned whatever
                // DoLock is.
                if (oVal == null)
                {
                    OleDbCommand _oCmd1 = new OleDbCommand("INSERT INTO Prefs(RunningCount) VALUES(1)", this.mDBCom);
                    _oCmd1.ExecuteNonQuery();
                    _oCmd1.Dispose();
                    return true;
                }
                else if (oVal == DBNull.Value || String.IsNullOrEmpty(oVal.ToString()) || Convert.ToInt32(oVal.ToString()) == 0)
                {
                    if (DoLock)
                    {
                        OleDbCommand _oCmd = new OleDbCommand("UPDATE Prefs SET RunningCount=1", this.mDBCom);
                        _oCmd.ExecuteNonQuery();
                        _oCmd.Dispose();
                    }
                    return true;
                }

                // A counter of 1 or more means another run holds the lock.
                return false;
            }
            catch (Exception ex)
            {
                // Errors report the lock as unavailable, so a database problem stops the sync
                // instead of running it unlocked.
                if (this.mLogger != null) this.mLogger.Error(ex.Message);
                this.LastErrorTech = ex.Message;
                return false;
            }
            finally
            {
                if (this.mDBCom.State != ConnectionState.Closed) this.mDBCom.Close();
            }
        }

        /// <summary>
        /// Sets Prefs.RunningCount back to 0 whichever run set it. Returns false on any error,
        /// leaving the lock held until a later release.
        /// </summary>
        public bool ReleaseSync()
        {
            try
            {
                // Opens the connection itself because CanSync always closes it; the finally closes
                // it again.
                using (OleDbCommand _oCmd = new OleDbCommand("UPDATE Prefs SET RunningCount = 0", this.mDBCom))
                {
                    this.mDBCom.Open();
                    _oCmd.ExecuteNonQuery();
                    if (this.mLogger != null) this.mLogger.Info("sync lock released");
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (this.mDBCom.State != ConnectionState.Closed) this.mDBCom.Close();
            }

            return true;
        }

        /// <summary>
        /// Writes one web checkin into CLIENTI and CLIENTICK, creating or updating the client and,
        /// when absent, its lookup rows, hotel and tour operator. Returns 1 when a new client was
        /// created, 0 when an existing client was updated, and -1 on validation failure or any
        /// database error. The out values give the local client and checkin ids.
        /// </summary>
        private int SaveCheckin(checkin CheckinData, out int IDcheckin, out int IDcli)
        {
            string _strSQL = String.Empty;
            // Temporary id for new CLIENTI and CLIENTICK rows. Each insert uses it, reads
            // @@IDENTITY on the same connection, and then rewrites the id to
            // Utils.MakeID(identity, DCID), so the steps must not be reordered or interleaved.
            int _newCliID = 2147483646;

            IDcheckin = 0;
            IDcli = 0;
            this.LastErrorTech = "";
            this.LastErrorText = "";

            // Validate writes its failure text into _strSQL, which becomes LastErrorText for the
            // caller's log entry.
            if (!CheckinData.Validate(ref _strSQL))
            {
                this.LastErrorText = _strSQL;
                return -1;
            }

            OleDbCommand _cmd = null;
            OleDbDataReader _rdr = null;
            bool _cliExists = false;

            try
            {
                if (this.mDB.State != ConnectionState.Open) this.mDB.Open();

                //check existing client
                _strSQL = "SELECT ID, rifcheckin FROM CLIENTI WHERE(tiposogg = 0 And SrcID=@SrcID)";
                // The first match is on the web source id among rows with tiposogg 0, so a checkin
                // sent again updates the same client.
                _cmd = new OleDbCommand(_strSQL, this.mDB);
                _cmd.Parameters.AddWithValue("@SrcID", CheckinData.sourceID);
                _rdr = _cmd.ExecuteReader();
                // Reading rifcheckin returns the client's current checkin, so an existing client
                // with an open checkin has that checkin updated instead of receiving a new one.
                if (_rdr.HasRows && _rdr.Read())
                {
                    _cliExists = true;
                    IDcli = Utils.xToInt(_rdr.GetValue(0), 0);
                    IDcheckin = Utils.xToInt(_rdr.GetValue(1), 0);
                    _rdr.Close();
                }
                else
                {
                    _rdr.Close();
                    // The fallback match by name runs only when nationality or date of birth is
                    // present, so a surname and first name alone never match an existing client.
                    if ((!String.IsNullOrEmpty(CheckinData.nationalityCode)) ||
                        (CheckinData.dateOfBirth != null))
                    {
                        // An empty first name matches only clients whose name is null or empty, so
                        // "Rossi" with no first name does not match "Rossi Anna".
                        _strSQL = "SELECT ID, rifcheckin FROM CLIENTI WHERE (tiposogg = 0 And cognome=@cognome";
                        if (!String.IsNullOrEmpty(CheckinData.firstName))
                        {
                            _strSQL += " And nome=@nome";
                        }
                        else
                        {
                            _strSQL += " And (nome Is Null Or nome='')";
                        }
                        if (!String.IsNullOrEmpty(CheckinData.nationalityCode))
                        {
                            _strSQL += " And nazione=@nazione";
                        }
                        if (CheckinData.dateOfBirth != null)
                        {
                            _strSQL += " And dtnasc=@dtnasc";
                        }
                        _strSQL += ")";

                        _cmd = new OleDbCommand(_strSQL, this.mDB);
                        _cmd.Parameters.AddWithValue("@cognome", CheckinData.lastName);
                        // OleDb binds parameters by position, so they are added in the order their
                        // placeholders appear in the built statement.
                        if (_strSQL.Contains("@nome")) _cmd.Parameters.AddWithValue("@nome", CheckinData.firstName);
                        if (_strSQL.Contains("@nazione")) _cmd.Parameters.AddWithValue("@nazione", CheckinData.nationalityCode);
                        if (_strSQL.Contains("@dtnasc")) _cmd.Parameters.AddWithValue("@dtnasc", 
                            Utils.DateTimeStripMilliseconds(CheckinData.dateOfBirth.Value));

                        _rdr = _cmd.ExecuteReader();
                        if (_rdr.HasRows && _rdr.Read())
                        {
                            _cliExists = true;
                            IDcli = Utils.xToInt(_rdr.GetValue(0), 0);
                            IDcheckin = Utils.xToInt(_rdr.GetValue(1), 0);
                        }
                        _rdr.Close();
                    }
                }

                //check suborgs
                int _hoID = 0;
                int _toID = 0;
                string _suborg = string.Empty;
                // Language, association and level texts are added to their lookup tables when
                // missing; the literal "null" counts as empty.
                if (!String.IsNullOrEmpty(CheckinData.language))
                {
                    _suborg = CheckinData.language.Trim();
                    if (_suborg == "null") _suborg = "";
                    if (_suborg != "")
                    {
                        _cmd = new OleDbCommand("SELECT * FROM TB_Languages WHERE descr=@descr", this.mDB);
                        _cmd.Parameters.AddWithValue("@descr", _suborg);
                        _rdr = _cmd.ExecuteReader();
                        if (!_rdr.HasRows)
                        {
                            _rdr.Close();
                            _cmd = new OleDbCommand("INSERT INTO TB_Languages (descr) VALUES(@descr)", this.mDB);
                            _cmd.Parameters.AddWithValue("@descr", _suborg);
                            _cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            _rdr.Close();
                        }
                    }
                }
                if (!String.IsNullOrEmpty(CheckinData.dcAssociation))
                {
                    _suborg = CheckinData.dcAssociation.Trim();
                    if (_suborg == "null") _suborg = "";
                    if (_suborg != "")
                    {
                        _cmd = new OleDbCommand("SELECT * FROM TB_Didattiche WHERE descr=@descr", this.mDB);
                        _cmd.Parameters.AddWithValue("@descr", _suborg);
                        _rdr = _cmd.ExecuteReader();
                        if (!_rdr.HasRows)
                        {
                            _rdr.Close();
                            _cmd = new OleDbCommand("INSERT INTO TB_Didattiche (descr) VALUES(@descr)", this.mDB);
                            _cmd.Parameters.AddWithValue("@descr", _suborg);
                            _cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            _rdr.Close();
                        }
                    }
                }
                int _brlevel = 0;
                // Maps the level code to a number stored with a new TB_Brevetti row and in the
                // client's livbrev column. Example: "OWD" gives 3; an unknown code or no code
                // gives 0.
                if (!String.IsNullOrEmpty(CheckinData.dcLevelCode))
                {
                    switch (CheckinData.dcLevelCode)
                    {
                        case "DSD":
                            _brlevel = 1;
                            break;
                        case "SD":
                            _brlevel = 2;
                            break;
                        case "OWD":
                            _brlevel = 3;
                            break;
                        case "AOWD":
                            _brlevel = 4;
                            break;
                        case "NTX":
                            _brlevel = 5;
                            break;
                        case "RES":
                            _brlevel = 6;
                            break;
                        case "DM":
                            _brlevel = 7;
                            break;
                        case "INST":
                            _brlevel = 8;
                            break;
                        case "ITRA":
                            _brlevel = 9;
                            break;
                        default:
                            _brlevel = 0;
                            break;
                    }
                }
                if (!String.IsNullOrEmpty(CheckinData.dcLevel))
                {
                    _suborg = CheckinData.dcLevel.Trim();
                    if (_suborg == "null") _suborg = "";
                    if (_suborg != "")
                    {
                        _cmd = new OleDbCommand("SELECT * FROM TB_Brevetti WHERE descr=@descr", this.mDB);
                        _cmd.Parameters.AddWithValue("@descr", _suborg);
                        _rdr = _cmd.ExecuteReader();
                        if (!_rdr.HasRows)
                        {
                            _rdr.Close();
                            // The level number is stored only when the level text is new; an
                            // existing TB_Brevetti row keeps its number.
                            _cmd = new OleDbCommand("INSERT INTO TB_Brevetti (descr, livello) VALUES(@descr,@liv)", this.mDB);
                            _cmd.Parameters.AddWithValue("@descr", _suborg);
                            _cmd.Parameters.AddWithValue("@liv", _brlevel);
                            _cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            _rdr.Close();
                        }
                    }
                }

                //HOTEL & TOUROP
                if (!String.IsNullOrEmpty(CheckinData.hotel))
                {
                    // The hotel is kept as a CLIENTI row with tiposogg 3, matched by nickname; its
                    // id goes into the checkin's rifhotel.
                    _suborg = CheckinData.hotel.Trim();
                    if (_suborg == "null") _suborg = "";
                    if (_suborg != "")
                    {
                        _cmd = new OleDbCommand("SELECT ID FROM CLIENTI WHERE tiposogg=3 And nickname=@descr", this.mDB);
                        _cmd.Parameters.AddWithValue("@descr", _suborg);
                        _rdr = _cmd.ExecuteReader();
                        if (!_rdr.HasRows)
                        {
                            _rdr.Close();
                            // ID and DCID are written into the SQL text with the temporary id, and
                            // the row is renumbered right after the identity is read.
                            _cmd = new OleDbCommand(String.Format("INSERT INTO CLIENTI (ID, DCID, tiposogg, cognome, nickname, ischeckedin) " +
                                "VALUES({0},{1},3,@cognome,@nickname, true)", _newCliID, this.mDCID), this.mDB);
                            _cmd.Parameters.AddWithValue("@cognome", _suborg);
                            _cmd.Parameters.AddWithValue("@nickname", _suborg);
                            _cmd.ExecuteNonQuery();

                            // @@IDENTITY returns the last identity created on this connection, so
                            // it must run directly after the insert above.
                            _cmd = new OleDbCommand("SELECT @@IDENTITY", this.mDB);
                            _rdr = _cmd.ExecuteReader();
                            if (_rdr.Read())
                            {
                                _hoID = Utils.MakeID(Utils.xToInt(_rdr.GetValue(0), 0), this.mDCID);
                            }
                            _rdr.Close();

                            // If the identity read failed, _hoID stays 0 and the row is renumbered
                            // to 0.
                            _cmd = new OleDbCommand(String.Format("UPDATE CLIENTI SET ID={0} WHERE ID={1}", _hoID, _newCliID), this.mDB);
                            _cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // With an existing match, the first row's id is used; duplicates with
                            // the same nickname are not distinguished.
                            _rdr.Read();
                            _hoID = Utils.xToInt(_rdr.GetValue(0), 0);
                            _rdr.Close();
                        }
                    }
                }
                if (!String.IsNullOrEmpty(CheckinData.tourOp))
                {
                    _suborg = CheckinData.tourOp.Trim();
                    if (_suborg == "null") _suborg = "";
                    if (_suborg != "")
                    {
                        // Tour operators use the same scheme as hotels with tiposogg 2 and no
                        // surname, feeding the checkin's riftourop.
                        _cmd = new OleDbCommand("SELECT ID FROM CLIENTI WHERE tiposogg=2 And nickname=@descr", this.mDB);
                        _cmd.Parameters.AddWithValue("@descr", _suborg);
                        _rdr = _cmd.ExecuteReader();
                        if (!_rdr.HasRows)
                        {
                            _rdr.Close();
                            _cmd = new OleDbCommand(String.Format("INSERT INTO CLIENTI (ID, DCID, tiposogg, nickname, ischeckedin) " +
                                "VALUES({0},{1},2, @descr, true)", _newCliID, this.mDCID), this.mDB);
                            _cmd.Parameters.AddWithValue("@descr", _suborg);
                            _cmd.ExecuteNonQuery();

                            _cmd = new OleDbCommand("SELECT @@IDENTITY", this.mDB);
                            _rdr = _cmd.ExecuteReader();
                            if (_rdr.Read())
                            {
                                _toID = Utils.MakeID(Utils.xToInt(_rdr.GetValue(0), 0), this.mDCID);
                            }
                            _rdr.Close();

                            _cmd = new OleDbCommand(String.Format("UPDATE CLIENTI SET ID={0} WHERE ID={1}", _toID, _newCliID), this.mDB);
                            _cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            _rdr.Read();
                            _toID = Utils.xToInt(_rdr.GetValue(0), 0);
                            _rdr.Close();
                        }
                    }
                }

                // A client id of 0 means no match was found, so a new client row with source type
                // 'WEB' and the web source id is inserted.
                if (IDcli == 0)
                {
                    _strSQL = "INSERT INTO CLIENTI([ID], [DCID], [tiposogg], [SrcType], [cognome], [nome], [sex], [dtnasc], [nazione], [language], [tel], [email], [assicura], [didabrev], [brevetto], [livbrev], [nbrev], [iddoc], [SrcID]) " +
                              "VALUES(@ID, @DCID, 0, 'WEB', @cognome, @nome, @sex, @dtnasc, @nazione, @language, @tel, @email, @assicura, @didabrev, @brevetto, @livbrev, @nbrev, @iddoc, @SrcID)";
                }
                else
                {
                    _strSQL = "UPDATE CLIENTI SET [cognome]=@cognome, [nome]=@nome, [sex]=@sex, [dtnasc]=@dtnasc, [nazione]=@nazione, [language]=@language, [tel]=@tel, [email]=@email, [assicura]=@assicura, [didabrev]=@didabrev, [brevetto]=@brevetto, [livbrev]=@livbrev, [nbrev]=@nbrev, [iddoc]=@iddoc WHERE ID=@ID";
                }

                // In the INSERT, @ID and @DCID come first and @SrcID last; in the UPDATE, @ID
                // comes last. The conditional adds below follow that positional order.
                _cmd = new OleDbCommand(_strSQL, this.mDB);
                // Text values are passed through DBNullIfNullOrEmpty with a length argument, for
                // example 40 for surname and 20 for first name.
                if (!_cliExists) _cmd.Parameters.AddWithValue("@ID", _newCliID);
                if (_strSQL.Contains("@DCID")) _cmd.Parameters.AddWithValue("@DCID", this.mDCID);
                _cmd.Parameters.AddWithValue("@cognome", Utils.DBNullIfNullOrEmpty(CheckinData.lastName, 40));
                _cmd.Parameters.AddWithValue("@nome", Utils.DBNullIfNullOrEmpty(CheckinData.firstName, 20));
                _cmd.Parameters.AddWithValue("@sex", Utils.DBNullIfNullOrEmpty(CheckinData.sex, 0));
                _cmd.Parameters.AddWithValue("@dtnasc", Utils.DBValueFromDate(CheckinData.dateOfBirth, DBNull.Value));
                _cmd.Parameters.AddWithValue("@nazione", Utils.DBNullIfNullOrEmpty(CheckinData.nationalityCode, 5));
                _cmd.Parameters.AddWithValue("@language", Utils.DBNullIfNullOrEmpty(CheckinData.language, 5));
                _cmd.Parameters.AddWithValue("@tel", Utils.DBNullIfNullOrEmpty(CheckinData.mobPhone, 200));
                _cmd.Parameters.AddWithValue("@email", Utils.DBNullIfNullOrEmpty(CheckinData.email, 150));
                _cmd.Parameters.AddWithValue("@assicura", Utils.DBNullIfNullOrEmpty(CheckinData.divingInsurance, 50));
                _cmd.Parameters.AddWithValue("@didabrev", Utils.DBNullIfNullOrEmpty(CheckinData.dcAssociation, 20));
                _cmd.Parameters.AddWithValue("@brevetto", Utils.DBNullIfNullOrEmpty(CheckinData.dcLevel, 25));
                // _brlevel is never negative after the switch, so livbrev always receives a
                // number, 0 when the level is unknown.
                if (_brlevel >= 0) 
                { 
                    _cmd.Parameters.AddWithValue("@livbrev", _brlevel);
                }
                else
                {
                    _cmd.Parameters.AddWithValue("@livbrev", DBNull.Value);
                }
                _cmd.Parameters.AddWithValue("@nbrev", Utils.DBNullIfNullOrEmpty(CheckinData.dcNum, 15));
                _cmd.Parameters.AddWithValue("@iddoc", Utils.DBNullIfNullOrEmpty(CheckinData.passpNumber, 50));
                if (_strSQL.Contains("@SrcID")) _cmd.Parameters.AddWithValue("@SrcID", CheckinData.sourceID);

                // Added last because the UPDATE's WHERE ID=@ID is the final placeholder.
                if (_cliExists) _cmd.Parameters.AddWithValue("@ID", IDcli);

                _cmd.ExecuteNonQuery();

                // Renumbers the new client from the temporary id to its final id; IDcli then
                // carries the final value to the checkin and to the caller.
                if (IDcli == 0)
                {
                    _strSQL = "SELECT @@IDENTITY";
                    _cmd = new OleDbCommand("SELECT @@IDENTITY", this.mDB);
                    _rdr = _cmd.ExecuteReader();
                    if (_rdr.Read())
                    {
                        IDcli = Utils.MakeID(Utils.xToInt(_rdr.GetValue(0), 0), this.mDCID);
                    }
                    _rdr.Close();

                    _cmd = new OleDbCommand(String.Format("UPDATE CLIENTI SET ID={0} WHERE ID={1}", IDcli, _newCliID), this.mDB);
                    _cmd.ExecuteNonQuery();
                }

                int _iResnCk = 0;
                string _strNote = string.Empty;
                // A zero checkin id means the client has no current checkin, so a new checkin gets
                // the next progressive number for its arrival year.
                if (IDcheckin == 0)
                {
                    // Reads arrivalDt.Value, so a checkin with no arrival date throws here and
                    // ends with -1 after the client has already been written.
                    _cmd = new OleDbCommand(String.Format("SELECT nextnckin FROM TB_NProg WHERE yy={0}", CheckinData.arrivalDt.Value.Year), this.mDB);
                    _rdr = _cmd.ExecuteReader();
                    if ((_rdr.HasRows) && (_rdr.Read()))
                    {
                        _iResnCk = Utils.xToInt(_rdr.GetValue(0), 0);
                        _rdr.Close();
                        // A stored 0 is treated as the start of the sequence, so numbering begins
                        // at 1.
                        if (_iResnCk == 0)
                        {
                            _cmd = new OleDbCommand(String.Format("UPDATE TB_NProg SET nextnckin=1 WHERE yy={0}", CheckinData.arrivalDt.Value.Year), this.mDB);
                            _cmd.ExecuteNonQuery();
                            _iResnCk = 1;
                        }
                    }
                    else
                    {
                        _rdr.Close();
                        // The first checkin in a year creates that year's counter row and takes
                        // number 1.
                        _cmd = new OleDbCommand(String.Format("INSERT INTO TB_NProg (yy, nextnckin) VALUES({0}, 1)", CheckinData.arrivalDt.Value.Year), this.mDB);
                        _cmd.ExecuteNonQuery();
                        _iResnCk = 1;
                    }

                    // Builds equipment notes one per line. Example: fins size 42 plus regulators
                    // gives "FINS 42", a line break, then "REGULATORS".
                    if (CheckinData.finsNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + 
                                                            "FINS " + CheckinData.finsSize;
                    if (CheckinData.wslongNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + 
                                                              "FULL WETSUIT " + CheckinData.wslongSize;
                    if (CheckinData.wsshortNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + 
                                                               "SHORT WETSUIT " + CheckinData.wsshortSize;
                    if (CheckinData.bcdNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + 
                                                           "BCD " + CheckinData.bcdSize;
                    if (CheckinData.regNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "REGULATORS";
                    if (CheckinData.cpuNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "COMPUTER";
                    if (CheckinData.torchNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "TORCH";
                    if (CheckinData.tk15Needed) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "TANK 15LT";
                    if (CheckinData.ntxNeeded) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "NITROX";
                    if (CheckinData.hasPrivateEqp) _strNote += (_strNote == "" ? "" : System.Environment.NewLine) + "PRIVATE EQUIPMENT";

                    _strSQL = "INSERT INTO CLIENTICK([ID], [rifcli], [NScaricoResp], [dtin], [dtout], [tipoatt], " +
                              "[room], [ndives], [dtlastdive], [WEBEqpData], [rifhotel], [riftourop]) " +
                              "VALUES(@ID, @rifcli, @NScaricoResp, @dtin, @dtout, @tipoatt, " +
                              "@room, @ndives, @dtlastdive, @WEBEqpData, @rifhotel, @riftourop)";
                }
                else
                {
                    _strSQL = "UPDATE CLIENTICK SET [dtin]=@dtin, [dtout]=@dtout, [tipoatt]=@tipoatt, " +
                              "[room]=@room, [ndives]=@ndives, [dtlastdive]=@dtlastdive, " +
                              "[WEBEqpData]=@WEBEqpData, [rifhotel]=@rifhotel, [riftourop]=@riftourop WHERE ID=@ID";
                }

                // INSERT binds @ID, @rifcli and @NScaricoResp first; UPDATE binds @ID last. The
                // adds below follow each order.
                _cmd = new OleDbCommand(_strSQL, this.mDB);
                if (IDcheckin == 0)
                {
                    _cmd.Parameters.AddWithValue("@ID", _newCliID);
                    _cmd.Parameters.AddWithValue("@rifcli", IDcli);
                    _cmd.Parameters.AddWithValue("@NScaricoResp", _iResnCk);
                }
                // A missing date is passed through with a null default.
                _cmd.Parameters.AddWithValue("@dtin", Utils.DBValueFromDate(CheckinData.arrivalDt, null));
                _cmd.Parameters.AddWithValue("@dtout", Utils.DBValueFromDate(CheckinData.departDt, null));
                _cmd.Parameters.AddWithValue("@tipoatt", Utils.DBNullIfNullOrEmpty(CheckinData.actType, 0));
                _cmd.Parameters.AddWithValue("@room", Utils.DBNullIfNullOrEmpty(CheckinData.roomNum, 0));
                _cmd.Parameters.AddWithValue("@ndives", CheckinData.numLogDives);
                _cmd.Parameters.AddWithValue("@dtlastdive", Utils.DBValueFromDate(CheckinData.dateLastDive, null));
                _cmd.Parameters.AddWithValue("@WEBEqpData", Utils.DBNullIfNullOrEmpty(_strNote, 0));
                if (_hoID != 0)
                {
                    _cmd.Parameters.AddWithValue("@rifhotel", _hoID);
                }
                else
                {
                    _cmd.Parameters.AddWithValue("@rifhotel", DBNull.Value);
                }
                if (_toID != 0)
                {
                    _cmd.Parameters.AddWithValue("@riftourop", _toID);
                }
                else
                {
                    _cmd.Parameters.AddWithValue("@riftourop", DBNull.Value);
                }
                // Placed last to bind the UPDATE's final WHERE placeholder.
                if (IDcheckin != 0) _cmd.Parameters.AddWithValue("@ID", IDcheckin);

                _cmd.ExecuteNonQuery();

                // Renumbers the new checkin exactly as the client was renumbered.
                if (IDcheckin == 0)
                {
                    _strSQL = "SELECT @@IDENTITY";
                    _cmd = new OleDbCommand("SELECT @@IDENTITY", this.mDB);
                    _rdr = _cmd.ExecuteReader();
                    if (_rdr.Read())
                    {
                        IDcheckin = Utils.MakeID(Utils.xToInt(_rdr.GetValue(0), 0), this.mDCID);
                    }
                    _rdr.Close();

                    _cmd = new OleDbCommand(String.Format("UPDATE CLIENTICK SET ID={0} WHERE ID={1}", IDcheckin, _newCliID), this.mDB);
                    _cmd.ExecuteNonQuery();
                }

                // Advances the year counter past the number just used. Example: nextnckin 5 gives
                // this checkin 5 and stores 6.
                if (_iResnCk > 0)
                {
                    _cmd = new OleDbCommand(String.Format("UPDATE TB_NProg SET nextnckin={0} WHERE yy={1}", _iResnCk + 1, CheckinData.arrivalDt.Value.Year), this.mDB);
                    _cmd.ExecuteNonQuery();
                }

                if (_iResnCk > 0)
                {
                    // Only new checkins update the client's checkin links; an open checkin
                    // preference also marks the client as checked in.
                    if (this.mAPIOpenCheckin)
                    {
                        _strSQL = "UPDATE CLIENTI SET rifcheckin=@rifcheckin, riflastckin=@riflastckin, ischeckedin=True WHERE ID=@ID";
                    }
                    else
                    {
                        _strSQL = "UPDATE CLIENTI SET riflastckin=@riflastckin WHERE ID=@ID";
                    }

                    _cmd = new OleDbCommand(_strSQL, this.mDB);
                    if (_strSQL.Contains("@rifcheckin")) _cmd.Parameters.AddWithValue("@rifcheckin", IDcheckin);
                    _cmd.Parameters.AddWithValue("@riflastckin", IDcheckin);
                    _cmd.Parameters.AddWithValue("@ID", IDcli);
                    _cmd.ExecuteNonQuery();
                }

                // The result reflects the client, not the checkin: a matched client returns 0 even
                // when a new checkin row was created.
                return (_cliExists ? 0 : 1);
            }
            catch (Exception ex)
            {
                // Earlier statements are not undone, so a failure partway can leave a client
                // without a checkin or a renumbering step unfinished.
                this.LastErrorTech = ex.Message;
                this.LastErrorText = "cant't save checkin [" + CheckinData.lastName + " " + CheckinData.firstName + "]";
                return -1;
            }
        }

        /// <summary>
        /// Writes one base64 document into the documents folder and records it. Photo and identity
        /// images set file name columns on CLIENTI; other types add a CLIENTIDOC row. Returns the
        /// existing or new CLIENTIDOC id, 0 for an unknown client or a CLIENTI column update, and
        /// -1 on a bad name or any failure.
        /// </summary>
        private int SaveCheckinDoc(checkindoc Doc, int ClientID)
        {
            string _strSQL = "";

            OleDbCommand _cmd = null;
            OleDbDataReader _rdr = null;
            int _retCkid = 0;
            // The name comes from the server, so the combined path is checked below before any
            // file is touched.
            string _fullname = Path.Combine(this.mDBXFilesPath, Doc.docName);

            // A client id of 0 means SaveCheckin did not settle on a client, so the document is
            // skipped without error.
            if (ClientID == 0) return 0;

            // Names that escape the folder, such as "..\x.txt", are rejected before deleting or
            // writing.
            if (!IsPathInFolder(_fullname, this.mDBXFilesPath))
            {
                this.LastErrorTech = "invalid document name: " + Doc.docName;
                this.LastErrorText = "can't save doc " + Doc.docName;
                return -1;
            }

            // An existing file is removed first, with delete errors ignored; the 200 ms pause
            // gives the file system time before the rewrite.
            if (File.Exists(_fullname))
            {
                try
                {
                    File.Delete(_fullname);
                }
                catch (Exception) { }
                System.Threading.Thread.Sleep(200);
            }

            try
            {
                // The file is written before the database check, so a repeated document refreshes
                // the file even when its row already exists.
                File.WriteAllBytes(_fullname, Convert.FromBase64String(Doc.docData));

                _cmd = new OleDbCommand("SELECT ID FROM CLIENTIDOC WHERE rifcli=@rifcli And filename=@filename", this.mDB);
                _cmd.Parameters.AddWithValue("@rifcli", ClientID);
                _cmd.Parameters.AddWithValue("@filename", Doc.docName);
                _rdr = _cmd.ExecuteReader();
                // A CLIENTIDOC row for the same client and file name returns its id without any
                // further database change.
                if ((_rdr.HasRows) && (_rdr.Read()))
                {
                    _retCkid = Utils.xToInt(_rdr.GetValue(0), 0);
                    _rdr.Close();

                    return _retCkid;
                }
                else
                {
                    // The three image types store the file name on the client itself; every other
                    // type is kept as a separate CLIENTIDOC row.
                    switch (Doc.docType)
                    {
                        case CheckinDocType.ClientPhoto:
                            _strSQL = "UPDATE CLIENTI SET CrtImgFilename=@filename WHERE ID=@rifcli";
                            break;
                        case CheckinDocType.ClientDocFront:
                            _strSQL = "UPDATE CLIENTI SET DocImgFilename=@filename WHERE ID=@rifcli";
                            break;
                        case CheckinDocType.ClientDocRear:
                            _strSQL = "UPDATE CLIENTI SET CliImgFilename=@filename WHERE ID=@rifcli";
                            break;
                        default:
                            _strSQL = "INSERT INTO CLIENTIDOC(filename, rifcli, doctype, TS) " +
                                      "VALUES(@filename, @rifcli, @doctype, @TS)";
                            break;
                    }
                }

                _cmd = new OleDbCommand(_strSQL, this.mDB);
                _cmd.Parameters.AddWithValue("@filename", Doc.docName);
                _cmd.Parameters.AddWithValue("@rifcli", ClientID);
                if (_strSQL.Contains("@doctype")) _cmd.Parameters.AddWithValue("@doctype", (int)Doc.docType);
                if (_strSQL.Contains("@TS")) _cmd.Parameters.AddWithValue("@TS", Utils.DBValueFromDate(DateTime.Now, DateTime.Now));
                _cmd.ExecuteNonQuery();

                // Only the INSERT creates an identity to return; the CLIENTI updates leave the
                // result at 0.
                if (_strSQL.StartsWith("INSERT"))
                {
                    _strSQL = "SELECT @@IDENTITY";
                    _cmd = new OleDbCommand(_strSQL, this.mDB);
                    _rdr = _cmd.ExecuteReader();
                    if (_rdr.Read())
                    {
                        _retCkid = Utils.xToInt(_rdr.GetValue(0), 0);
                    }
                    _rdr.Close();
                }
            }
            catch (Exception ex)
            {
                this.LastErrorTech = (ex.Message ?? "");
                this.LastErrorText = "can't save doc " + Doc.docName;
                // -1 makes GetCheckins log LastErrorText and LastErrorTech for this document and
                // carry on with the next.
                _retCkid = -1;
            }

            return _retCkid;
        }

        /// <summary>
        /// Tells whether path resolves inside folder; an empty folder means the current directory,
        /// and any path resolution error gives false.
        /// </summary>
        private static bool IsPathInFolder(string path, string folder)
        {
            try
            {
                // A trailing separator is forced onto the base so a sibling folder sharing a
                // prefix does not match. Example: "C:\data\files" becomes "C:\data\files\", so
                // "C:\data\files2\a.pdf" is rejected.
                string _base = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string _full = Path.GetFullPath(path);
                // GetFullPath resolves ".." segments first. Example: "C:\data\files\..\x.txt"
                // becomes "C:\data\x.txt" and fails the prefix test; case is ignored.
                return _full.StartsWith(_base, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
