using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MiroRio.Tests
{
    /// <summary>
    /// Each test has its own files and its own web-service stand-in on a port of its own, with its
    /// data folder in the test's folder.
    /// </summary>
    public class SyncTests : IDisposable
    {
        private readonly TestDb db = new TestDb();
        /// <summary>
        /// FreePort runs while the field is initialised, so each instance has its port before the
        /// constructor starts the server on it.
        /// </summary>
        private readonly string mEndpoint = "http://127.0.0.1:" + FreePort() + "/";
        private readonly ApiServer.Server mServer;

        public SyncTests()
        {
            Directory.CreateDirectory(Path.Combine(db.Dir, "api", "checkins"));
            mServer = new ApiServer.Server(mEndpoint, Path.Combine(db.Dir, "api"));
            mServer.Start();
        }

        public void Dispose()
        {
            mServer.Stop();
            db.Dispose();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Settings(string endpoint, string otherPrefs = null)
        {
            // The settings row has DCID 1, user demo and dive base BASE1. The name demo appears in
            // the expected refusal text, and BASE1 matches the diveBase of the check-ins and dive
            // logs. The two values bind to the ? marks in order.
            db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID, WSAPI_Endpoint, WSAPI_Username, WSAPI_Divebase, OtherPrefs) VALUES(1, ?, 'demo', 'BASE1', ?)", endpoint, otherPrefs);
        }

        private static object Call(DBSync sync, string method, params object[] args)
        {
            // Finds the member by name, public or not, and invokes it. For a Task it reads Result,
            // which waits for completion, so synchronous and async members both hand back their
            // plain value, boxed.
            object res = typeof(DBSync).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(sync, args);
            return res is Task ? res.GetType().GetProperty("Result").GetValue(res) : res;
        }

        /// <summary>
        /// ExecSync is refused by the licence stand-in; the client it made then stays for the jobs
        /// behind the licence.
        /// </summary>
        private DBSync RefusedSync()
        {
            // Only this DBSync is built with the extra PC1 argument; the other tests use the
            // three-argument form.
            DBSync sync = new DBSync(db.Ini, Globals.DBXFILES_SUBPATH, Logger.log, "PC1");
            Assert.False(sync.ExecSync());
            Assert.Equal("API not enabled for client demo", sync.LastErrorText);
            return sync;
        }

        [Fact]
        public void ExecSyncIsRefusedByTheLicenceEveryTime()
        {
            Settings(mEndpoint);
            RefusedSync();
            RefusedSync();
            // The test expects each refusal to write its own WARN row to the log, so two runs
            // count 2.
            Assert.Equal(2L, db.Scalar(db.Log, "SELECT COUNT(*) FROM Log WHERE Level = 'WARN' AND Message = 'API not enabled for client demo'"));
        }

        /// <summary>
        /// One DBSync kept across runs, as the host keeps it, picks up each endpoint set in
        /// Preferences; a run that fails inside reports it.
        /// </summary>
        [Fact]
        public void ExecSyncUsesTheEndpointOfEachRun()
        {
            // srv/api has no scheme or host, and the first run is expected to fail inside DBSync
            // with the Internal error prefix.
            Settings("srv/api");
            DBSync sync = new DBSync(db.Ini, Globals.DBXFILES_SUBPATH, Logger.log);
            Assert.False(sync.ExecSync());
            Assert.StartsWith("Internal error: ", sync.LastErrorText);

            // This is a just-freed port with nothing listening. The run is expected to fail as an
            // API error, and that text is the only WARN row logged.
            db.Exec(db.DB1, "UPDATE TB_Settings SET WSAPI_Endpoint = ?", "http://127.0.0.1:" + FreePort() + "/");
            Assert.False(sync.ExecSync());
            Assert.StartsWith("API error: ", sync.LastErrorText);
            Assert.Equal(sync.LastErrorText, db.Scalar(db.Log, "SELECT Message FROM Log WHERE Level = 'WARN'"));

            db.Exec(db.DB1, "UPDATE TB_Settings SET WSAPI_Endpoint = ?", mEndpoint);
            Assert.False(sync.ExecSync());
            Assert.Equal("API not enabled for client demo", sync.LastErrorText);
        }

        [Fact]
        public void SyncLockIsHeldUntilItsHolderReleasesIt()
        {
            Settings(mEndpoint);
            DBSync holder = new DBSync(db.Ini, Globals.DBXFILES_SUBPATH, Logger.log);
            // CanSync(true) takes the lock and RunningCount goes from 0 to 1; a second call is
            // refused, even from the holder.
            Assert.True((bool)Call(holder, "CanSync", true));
            Assert.Equal(1L, db.Scalar(db.DB2, "SELECT RunningCount FROM Prefs"));
            Assert.False((bool)Call(holder, "CanSync", true));

            // A run from another DBSync neither takes nor releases the lock, so the count stays at
            // 1.
            RefusedSync();
            Assert.Equal(1L, db.Scalar(db.DB2, "SELECT RunningCount FROM Prefs"));

            // Only ReleaseSync brings the count back to 0, after which the lock can be taken
            // again.
            Assert.True(holder.ReleaseSync());
            Assert.Equal(0L, db.Scalar(db.DB2, "SELECT RunningCount FROM Prefs"));
            Assert.True((bool)Call(holder, "CanSync", true));
        }

        private void AddCheckin(string name, object checkin)
        {
            // Json.NET serialises the anonymous object, so its property names become the field
            // names in the file.
            File.WriteAllText(Path.Combine(db.Dir, "api", "checkins", name + ".json"), JObject.FromObject(checkin).ToString());
        }

        [Fact]
        public void GetCheckinsSavesGuestsCheckinsAndDocuments()
        {
            Settings(mEndpoint, "<prefs><WSAPI_OpenCheckin>1</WSAPI_OpenCheckin></prefs>");
            // Documents are saved into the DBXFILES_SUBPATH folder, so it is created first. The
            // two .bin files hold the bytes named by each doc's file field.
            Directory.CreateDirectory(Path.Combine(db.Dir, Globals.DBXFILES_SUBPATH));
            File.WriteAllBytes(Path.Combine(db.Dir, "api", "photo.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(db.Dir, "api", "cert.bin"), new byte[] { 4, 5 });
            // Guest 77 exists before the sync so that check-in 2 can be matched to her as a
            // returning guest.
            db.Exec(db.DB1, "INSERT INTO CLIENTI(ID, tiposogg, cognome, nome, nazione) VALUES(77, 0, 'Rossi', 'Anna', 'IT')");
            DateTime ts = new DateTime(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc);

            // The third doc's name steps up out of the folder with ../. Later asserts expect it to
            // be neither written nor recorded.
            AddCheckin("1", new
            {
                TS = ts, diveBase = "BASE1", sourceID = "WEB-1", lastName = "Van Dyke", firstName = "Lisa", sex = "F",
                nationalityCode = "NL", dateOfBirth = new DateTime(1990, 4, 5), language = "NL",
                dcAssociation = "PADI", dcLevel = "Advanced", dcLevelCode = "AOWD",
                arrivalDt = new DateTime(2026, 6, 10), departDt = new DateTime(2026, 6, 17),
                hotel = "Coral Inn", roomNum = "12", tourOp = "SunTours",
                finsNeeded = true, finsSize = "42", bcdNeeded = true, bcdSize = "M",
                numDocs = 3,
                docs = new object[]
                {
                    new { docName = "photo-1.jpg", docType = 1, file = "photo.bin" },
                    new { docName = "cert-1.pdf", docType = 9, file = "cert.bin" },
                    new { docName = "../evil.txt", docType = 9, file = "cert.bin" }
                }
            });
            // A returning guest, found by name and the nationality stored with her.
            AddCheckin("2", new { TS = ts, diveBase = "BASE1", sourceID = "WEB-2", lastName = "Rossi", firstName = "Anna",
                countryCode = "DE", nationalityCode = "IT", arrivalDt = new DateTime(2026, 6, 11) });
            // Check-in 3 has no guest names and is the one expected to be rejected.
            AddCheckin("3", new { TS = ts, diveBase = "BASE1", sourceID = "WEB-3", arrivalDt = new DateTime(2026, 6, 11) });

            DBSync sync = RefusedSync();
            // The window reaches the service as it is under a culture with another calendar.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, whose year runs 543 ahead of the Gregorian
            // one, so a window formatted with the current culture would be sent with the wrong
            // year.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // The finally block puts the culture back even when the assertion throws.
            try { Assert.Equal(3, Call(sync, "GetCheckins", ts.AddDays(-1), ts.AddDays(1))); } finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal("1 new checkins, 1 updated checkins, 1 rejected checkins", sync.LastErrorText);

            // There is still one Rossi, because the returning guest was updated rather than added,
            // even though her countryCode DE differs from the stored IT.
            Assert.Equal(1L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM CLIENTI WHERE cognome = 'Rossi'"));
            long rowid = (long)db.Scalar(db.DB1, "SELECT rowid FROM CLIENTI WHERE SrcID = 'WEB-1'");
            // The new guest's ID is expected to be Utils.MakeID of its rowid and 1, not the rowid
            // itself.
            long id = Utils.MakeID((int)rowid, 1);
            Assert.Equal(id, db.Scalar(db.DB1, "SELECT ID FROM CLIENTI WHERE SrcID = 'WEB-1'"));
            // The photo doc (docType 1) goes to CrtImgFilename rather than CLIENTIDOC, and the
            // level Advanced is stored as livbrev 4.
            Assert.Equal("WEB|NL|4|1|photo-1.jpg", db.Scalar(db.DB1, "SELECT SrcType || '|' || nazione || '|' || livbrev || '|' || ischeckedin || '|' || CrtImgFilename FROM CLIENTI WHERE ID = ?", id));

            // The hotel and tour operator are expected as CLIENTI rows of their own, with tiposogg
            // 3 and 2, found by nickname. The long cast fails the test if either one is missing.
            long hotel = (long)db.Scalar(db.DB1, "SELECT ID FROM CLIENTI WHERE tiposogg = 3 AND nickname = 'Coral Inn'");
            long tourop = (long)db.Scalar(db.DB1, "SELECT ID FROM CLIENTI WHERE tiposogg = 2 AND nickname = 'SunTours'");
            // Each needed item becomes one line with its size, joined with Environment.NewLine;
            // rifhotel and riftourop point at the two rows found above.
            Assert.Equal("1|12|FINS 42" + Environment.NewLine + "BCD M|" + hotel + "|" + tourop,
                db.Scalar(db.DB1, "SELECT NScaricoResp || '|' || room || '|' || WEBEqpData || '|' || rifhotel || '|' || riftourop FROM CLIENTICK WHERE rifcli = ?", id));
            // Both rifcheckin and riflastckin on the new guest point at the same new CLIENTICK
            // row.
            Assert.Equal(1L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM CLIENTI C INNER JOIN CLIENTICK K ON C.rifcheckin = K.ID AND C.riflastckin = K.ID WHERE C.ID = ?", id));
            // Saved check-ins are numbered in turn: WEB-1 got 1 and WEB-2 got 2, which leaves
            // nextnckin at 3 for that year.
            Assert.Equal(2L, db.Scalar(db.DB1, "SELECT NScaricoResp FROM CLIENTICK WHERE rifcli = 77"));
            Assert.Equal(3L, db.Scalar(db.DB1, "SELECT nextnckin FROM TB_NProg WHERE yy = 2026"));
            // The language, association and level name are expected in their lookup tables, with
            // the level at livello 4, the same value as livbrev.
            Assert.Equal("NL|PADI|4", db.Scalar(db.DB1, "SELECT L.descr || '|' || D.descr || '|' || B.livello FROM TB_Languages L, TB_Didattiche D, TB_Brevetti B WHERE B.descr = 'Advanced'"));

            // The photo bytes from photo.bin were saved under the doc's docName.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(db.Dir, Globals.DBXFILES_SUBPATH, "photo-1.jpg")));
            Assert.Equal(9L, db.Scalar(db.DB1, "SELECT doctype FROM CLIENTIDOC WHERE filename = 'cert-1.pdf' AND rifcli = ?", id));
            // The ../ name left no evil.txt in the test folder and got no CLIENTIDOC row, so
            // cert-1.pdf is the only row there.
            Assert.False(File.Exists(Path.Combine(db.Dir, "evil.txt")));
            Assert.Equal(1L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM CLIENTIDOC"));
        }

        [Fact]
        public void PostDivelogsSendsTheWindowsDives()
        {
            Settings(mEndpoint);
            DatabaseTests.AddDives(db);
            DBSync sync = RefusedSync();
            Assert.Equal(2, Call(sync, "PostDivelogs", new DateTime(2026, 6, 1), new DateTime(2026, 6, 30)));
            JArray posted = JArray.Parse(File.ReadAllText(Path.Combine(db.Dir, "api", "divelogs.json")));
            Assert.Equal("Van Dyke Lisa", (string)posted[0]["guestName"]);
            Assert.Equal("BASE1", (string)posted[1]["diveBase"]);
        }

        [Fact]
        public void BackupDBStopsWithoutLicenceFile()
        {
            Settings(mEndpoint);
            DBSync sync = RefusedSync();
            // Boxed false is compared with the returned object; with no licence file in db.Dir,
            // the backup is expected to stop and say so.
            Assert.Equal(false, Call(sync, "BackupDB", db.Dir, true, true, true, false));
            Assert.Equal("license file not found", sync.LastErrorText);
        }
    }
}
