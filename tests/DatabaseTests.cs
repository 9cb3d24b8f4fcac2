/*
 * Runs DBOps.CleanupDB, Guest.GetDivelogs and DBSync.ExecSync against TestDb databases. Each test
 * seeds them through db.Exec and reads the effects back with db.Scalar. AddDives builds a shared
 * fixture of two guests, one staff member and dives inside and outside a date window. Besides
 * return values, the tests check deleted or rewritten rows and the LastErrorTech and LastErrorText
 * messages.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace MiroRio.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// This is the dtedit value these tests use to mark a guest record as locked.
        /// </summary>
        private static readonly DateTime Locked = new DateTime(1111, 1, 1);

        [Fact]
        public void CleanupDBDeletesOtherSitesStaleLockedGuests()
        {
            using (TestDb db = new TestDb())
            {
                // The local site's DCID is 1, so guests with DCID 2 belong to another site.
                db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID) VALUES(1)");
                string guest = "INSERT INTO CLIENTI(ID, DCID, tiposogg, cognome, dtedit, ischeckedin, rifcheckin) VALUES(?, ?, 0, ?, ?, ?, ?)";
                // Expected per guest: 10 (locked, checked out five days ago) and 12 (locked, never
                // checked in) are deleted. Guests 11 (checked out today), 13 (own site) and 14
                // (not locked) stay. Guest 15 has no DCID; it stays and gets DCID 1.
                db.Exec(db.DB1, guest, 10, 2, "stale", Locked, true, 110);
                db.Exec(db.DB1, guest, 11, 2, "current", Locked, true, 111);
                db.Exec(db.DB1, guest, 12, 2, "never", Locked, false, null);
                db.Exec(db.DB1, guest, 13, 1, "own site", Locked, false, null);
                db.Exec(db.DB1, guest, 14, 2, "not locked", DateTime.Today, false, null);
                db.Exec(db.DB1, guest, 15, null, "no site", DateTime.Today, false, null);
                db.Exec(db.DB1, "INSERT INTO CLIENTICK(ID, rifcli, dtout) VALUES(110, 10, ?), (111, 11, ?)", DateTime.Today.AddDays(-5), DateTime.Today);
                // The empty and NULL descriptions are expected to go, leaving only card.
                db.Exec(db.DB1, "INSERT INTO TB_CC(descr) VALUES(''), (NULL), ('card')");

                // Under a culture with another calendar the cut-off is still yesterday.
                CultureInfo culture = CultureInfo.CurrentCulture;
                // th-TH defaults to the Thai Buddhist calendar, whose years run 543 ahead. The
                // finally block restores the culture for later tests.
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                DBOps ops = new DBOps(db.Ini, Logger.log);
                try { Assert.Equal(2, ops.CleanupDB()); } finally { CultureInfo.CurrentCulture = culture; }

                Assert.Equal(0L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM CLIENTI WHERE ID IN (10, 12)"));
                Assert.Equal(4L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM CLIENTI"));
                Assert.Equal(1L, db.Scalar(db.DB1, "SELECT DCID FROM CLIENTI WHERE ID = 15"));
                Assert.Equal(1L, db.Scalar(db.DB1, "SELECT COUNT(*) FROM TB_CC"));
            }
        }

        [Fact]
        public void CleanupDBWithoutDB1KeyFails()
        {
            // A settings file without the DB1 key makes CleanupDB return -1 and set this error.
            using (TestDb db = new TestDb(withDB1Key: false))
            {
                DBOps ops = new DBOps(db.Ini, Logger.log);
                Assert.Equal(-1, ops.CleanupDB());
                Assert.Equal("DB1 key not found", ops.LastErrorTech);
            }
        }

        /// <summary>
        /// Two guests with a dive each in the window, guided by a staff member; one dive outside it.
        /// </summary>
        internal static void AddDives(TestDb db)
        {
            // Every person is inserted as checked in. Staff member 9 has a nickname padded with
            // spaces and no check-in record.
            string person = "INSERT INTO CLIENTI(ID, tiposogg, cognome, nome, nickname, WebPassword, SrcID, ischeckedin, rifcheckin) VALUES(?, 0, ?, ?, ?, ?, ?, 1, ?)";
            db.Exec(db.DB1, person, 1, "Van Dyke", "Lisa", null, null, "W-1", 501);
            db.Exec(db.DB1, person, 2, "Moretti", "Gino", null, "SECRET2", "W-2", 502);
            db.Exec(db.DB1, person, 9, "Staff", "Sam", " Sammy ", null, null, null);
            db.Exec(db.DB1, "INSERT INTO CLIENTICK(ID, rifcli, dtin, dtout) VALUES(501, 1, ?, ?), (502, 2, ?, ?)",
                new DateTime(2026, 6, 1), new DateTime(2026, 6, 8), new DateTime(2026, 6, 2), new DateTime(2026, 6, 9));
            db.Exec(db.DB1, "INSERT INTO TB_DiveSites(ID, descr) VALUES(1, 'Blue Hole')");
            db.Exec(db.DB1, "INSERT INTO LISTINO(ID, descr) VALUES(1, 'Open Water')");
            db.Exec(db.DB1, "INSERT INTO ATTIVITA(ID, riflistino) VALUES(1, 1)");
            // Dive 1 falls inside the window the tests use; dive 2 falls outside it.
            db.Exec(db.DB1, "INSERT INTO DIVES(ID, dt) VALUES(1, ?), (2, ?)", new DateTime(2026, 6, 3), new DateTime(2026, 1, 3));
            string dive = "INSERT INTO DIVESDTT(ID, TS, rifDive, rifcli, rifSite, rifstaff, rifcorso, ndive, profmax, bot, air, isStaff) VALUES(?, ?, ?, ?, 1, 9, ?, ?, 18.5, 45, 120, ?)";
            db.Exec(db.DB1, dive, 1, new DateTime(2026, 6, 3, 10, 0, 0), 1, 1, 1, 1, false);
            db.Exec(db.DB1, dive, 2, new DateTime(2026, 6, 3, 10, 0, 0), 1, 2, null, 1, false);
            // Row 3 is the staff member's own dive (isStaff true) and row 4 belongs to dive 2, so
            // GetDivelogs leaves both out.
            db.Exec(db.DB1, dive, 3, new DateTime(2026, 6, 3, 10, 0, 0), 1, 9, null, 1, true);
            db.Exec(db.DB1, dive, 4, new DateTime(2026, 1, 3, 10, 0, 0), 2, 1, null, 1, false);
        }

        [Fact]
        public void GetDivelogsListsTheWindowsDivesAndForgesWebPasswords()
        {
            using (TestDb db = new TestDb())
            {
                db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID, WSAPI_Divebase) VALUES(3, 'BASE1')");
                AddDives(db);
                BO.Guest guest = new BO.Guest(db.Ini, "");
                DateTime from = new DateTime(2026, 6, 1), to = new DateTime(2026, 6, 30);

                var dives = guest.GetDivelogs(from, to);
                Assert.Equal(new[] { "Van Dyke Lisa", "Moretti Gino" }, dives.Select(d => d.guestName));
                var lisa = dives[0];
                // MakeID(1, 3) combines ID 1 with DCID 3: 3 * 16777216 + 1 = 50331649.
                Assert.Equal(Utils.MakeID(1, 3), lisa.ID);
                // The guide is the staff nickname, trimmed. The course goes from rifcorso 1 to
                // ATTIVITA 1, whose riflistino points at LISTINO 'Open Water'.
                Assert.Equal(("Blue Hole", "Sammy", "Open Water", "BASE1", "W-1"), (lisa.site, lisa.guide, lisa.course, lisa.diveBase, lisa.guestSrcID));
                Assert.Equal((18.5m, 45, 120, 1), (lisa.profmax, lisa.bot, lisa.air, lisa.nDive));
                Assert.Equal((new DateTime(2026, 6, 1), new DateTime(2026, 6, 8)), (lisa.dtCkin, lisa.dtCkout));
                // The second guest's dive has no rifcorso, so its course is an empty string.
                Assert.Equal("", dives[1].course);

                // A web password forged from the name and random characters, and stored.
                Assert.Matches("^LVANDYKE[A-Z0-9]{7}$", lisa.webPassword);
                // The pattern is L from the first name plus VANDYKE from the surname, then seven
                // random characters. The value is written back to CLIENTI.
                Assert.Equal(lisa.webPassword, db.Scalar(db.DB1, "SELECT WebPassword FROM CLIENTI WHERE ID = 1"));
                // A WebPassword that already exists is returned as stored.
                Assert.Equal("SECRET2", dives[1].webPassword);

                // A guest ID of 2 keeps only that guest's dives. With 0 and a web password, only
                // the guest holding that password is kept.
                Assert.Equal(new[] { "Moretti Gino" }, guest.GetDivelogs(from, to, 2).Select(d => d.guestName));
                Assert.Equal(new[] { "Van Dyke Lisa" }, guest.GetDivelogs(from, to, 0, lisa.webPassword).Select(d => d.guestName));

                // Forged again, it differs: the name, the centre and the ID don't give it.
                // A second dive in the window carries the password forged for the first, the one stored.
                db.Exec(db.DB1, "INSERT INTO DIVESDTT(ID, TS, rifDive, rifcli, rifSite, rifstaff, ndive, isStaff) VALUES(5, ?, 1, 1, 1, 9, 2, ?)",
                    new DateTime(2026, 6, 3, 14, 0, 0), false);
                // Clearing the password forces a new one for guest 1, who now has two dives in the
                // window.
                db.Exec(db.DB1, "UPDATE CLIENTI SET WebPassword = NULL WHERE ID = 1");
                var again = guest.GetDivelogs(from, to);
                string stored = (string)db.Scalar(db.DB1, "SELECT WebPassword FROM CLIENTI WHERE ID = 1");
                Assert.NotEqual(lisa.webPassword, stored);
                // Both of guest 1's rows carry the one stored value, ahead of the second guest's.
                Assert.Equal(new[] { stored, stored, "SECRET2" }, again.Select(d => d.webPassword));
            }
        }

        [Fact]
        public void GetDivelogsWithoutDivebaseGivesNull()
        {
            using (TestDb db = new TestDb())
            {
                db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID, WSAPI_Divebase) VALUES(3, '')");
                BO.Guest guest = new BO.Guest(db.Ini, "");
                // An empty WSAPI_Divebase makes GetDivelogs return null and set LastErrorTech.
                Assert.Null(guest.GetDivelogs(DateTime.Today.AddDays(-1), DateTime.Today));
                Assert.Equal("[diveBase] configuration value is empty", guest.LastErrorTech);
            }
        }

        [Fact]
        public void SyncWithoutEndpointLogsWarningAndDropsOldLogRows()
        {
            using (TestDb db = new TestDb())
            {
                db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID, WSAPI_Endpoint) VALUES(1, '')");
                // Rows 91 and 89 days old bracket the cut-off; only the older one is expected to
                // go.
                db.Exec(db.Log, "INSERT INTO Log(SessionID, LogDate, Level) VALUES('old', ?, 'INFO'), ('recent', ?, 'INFO')",
                    DateTime.Today.AddDays(-91), DateTime.Today.AddDays(-89));

                DBSync sync = new DBSync(db.Ini, Globals.DBXFILES_SUBPATH, Logger.log);
                Assert.False(sync.ExecSync());
                // Even while failing, ExecSync is expected to prune the Log table and record its
                // error as a WARN row.
                Assert.StartsWith("API endpoint undefined", sync.LastErrorText);

                Assert.Equal(0L, db.Scalar(db.Log, "SELECT COUNT(*) FROM Log WHERE SessionID = 'old'"));
                Assert.Equal(1L, db.Scalar(db.Log, "SELECT COUNT(*) FROM Log WHERE SessionID = 'recent'"));
                Assert.Equal(sync.LastErrorText, db.Scalar(db.Log, "SELECT Message FROM Log WHERE Level = 'WARN'"));
            }
        }
    }
}
