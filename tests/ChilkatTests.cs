/*
 * Exercises the Utils helpers for encryption, zip archives, FTP upload and reading settings and
 * licences, plus DBSync's preference parsing. Most tests use a TestDb, whose folder and database
 * files (DB1, DB2, AppDb, Ini) serve as inputs. The FTP test also starts a local pyftpdlib server
 * on a free port and kills it whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MiroRio.Tests
{
    public class ChilkatTests
    {
        [Fact]
        public void AESDecryptReversesAESEncryptWithTheSameKeyOnly()
        {
            // Round trip: the ciphertext differs from the input, the same key restores it and a
            // different key does not.
            string crypted = Utils.AESEncrypt("ftp.example:21", "a key");
            Assert.NotEqual("ftp.example:21", crypted);
            Assert.Equal("ftp.example:21", Utils.AESDecrypt(crypted, "a key"));
            Assert.NotEqual("ftp.example:21", Utils.AESDecrypt(crypted, "another key"));
        }

        [Fact]
        public void ZipFileExtractGivesBackTheZippedFiles()
        {
            using (TestDb db = new TestDb())
            {
                Directory.CreateDirectory(Path.Combine(db.Dir, "logs", "old"));
                File.WriteAllText(Path.Combine(db.Dir, "logs", "a.log"), "first");
                File.WriteAllText(Path.Combine(db.Dir, "logs", "old", "b.log"), "second");
                string zip = Path.Combine(db.Dir, "backup.zip");
                // A semicolon-separated list mixes single files with a folder wildcard. After
                // extraction the databases and a.log sit at the top level, while b.log keeps its
                // old subfolder.
                string files = db.DB1 + ";" + db.DB2 + ";" + db.Dir + "\\logs\\*.*";

                Assert.True(Utils.ZipFileCreate(zip, files, out string err, true), err);
                string outDir = Path.Combine(db.Dir, "out");
                Assert.True(Utils.ZipFileExtract(zip, outDir, out err), err);

                Assert.Equal(File.ReadAllBytes(db.DB1), File.ReadAllBytes(Path.Combine(outDir, "DB1.mdb")));
                Assert.Equal(File.ReadAllBytes(db.DB2), File.ReadAllBytes(Path.Combine(outDir, "DB2.mdb")));
                Assert.Equal("first", File.ReadAllText(Path.Combine(outDir, "a.log")));
                Assert.Equal("second", File.ReadAllText(Path.Combine(outDir, "old", "b.log")));

                // A missing file in the list makes creation fail with a non-empty error text.
                Assert.False(Utils.ZipFileCreate(zip, Path.Combine(db.Dir, "missing.mdb"), out err));
                Assert.NotEmpty(err);
            }
        }

        [Fact]
        public void FTPUploadFilesReachesTheRemoteFolder()
        {
            using (TestDb db = new TestDb())
            {
                string root = Path.Combine(db.Dir, "ftproot");
                Directory.CreateDirectory(Path.Combine(root, "backup"));
                // Binding to port 0 lets the system pick a free port. The listener stops at once
                // so the FTP server can take that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                // pyftpdlib serves root on loopback with write permission (-w) for a single user
                // and password given by -u and -P.
                using (Process ftpd = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                    $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {root} -u user -P secret") { UseShellExecute = false, RedirectStandardError = true }))
                {
                    try
                    {
                        WaitForPort(port);
                        string host = "127.0.0.1:" + port;
                        string files = db.DB1 + ";" + db.DB2;

                        // The remote folder /backup maps to ftproot/backup on disk.
                        Assert.True(Utils.FTPUploadFiles(host, "user", "secret", "/backup", files, out string err), err);
                        Assert.Equal(File.ReadAllBytes(db.DB1), File.ReadAllBytes(Path.Combine(root, "backup", "DB1.mdb")));
                        Assert.True(File.Exists(Path.Combine(root, "backup", "DB2.mdb")));

                        // A wrong password and a remote folder that doesn't exist must each fail
                        // with an error.
                        Assert.False(Utils.FTPUploadFiles(host, "user", "wrong", "/backup", files, out err));
                        Assert.NotEmpty(err);
                        Assert.False(Utils.FTPUploadFiles(host, "user", "secret", "/missing", files, out err));
                        Assert.NotEmpty(err);
                    }
                    finally
                    {
                        // This is in finally so the server process ends even when an assertion
                        // throws.
                        ftpd.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), and returns at the first
        /// accepted connection. If none comes it returns anyway, and the upload assertion then
        /// fails.
        /// </summary>
        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void ReadAppParamsDecryptsSmtpAndFtpSettings()
        {
            using (TestDb db = new TestDb())
            {
                // Each setting is stored encrypted with the key ReadAppParams is expected to
                // decrypt with, so the assertions read plain text back.
                Func<string, string> enc = v => Utils.AESEncrypt(v, Globals.TALVONIAEncryptionKey);
                db.Exec(db.AppDb, "INSERT INTO TB_Settings(SmtpHost, SmtpUser, SmtpPwd, FtpHost, FtpUser, FtpPwd) VALUES(?, ?, ?, ?, ?, ?)",
                    enc("smtp.local"), enc("mailer"), enc("mailpw"), enc("127.0.0.1:2121"), enc("ftpuser"), enc("ftppw"));

                var p = Utils.ReadAppParams(db.AppDb);
                Assert.Equal("smtp.local", p["SmtpHost"]);
                Assert.Equal("mailpw", p["SmtpPwd"]);
                Assert.Equal("127.0.0.1:2121", p["FtpHost"]);
                Assert.Equal("ftppw", p["FtpPwd"]);
                // A missing app database gives null rather than an exception.
                Assert.Null(Utils.ReadAppParams(Path.Combine(db.Dir, "missing.mda")));
            }
        }

        [Fact]
        public void ReadAppLicenseOfAMissingOrUnreadableFileIsNull()
        {
            using (TestDb db = new TestDb())
            {
                string lic = Path.Combine(db.Dir, "NTLAPP.lic");
                // A missing file and a file with unreadable content both give null.
                Assert.Null(Utils.ReadAppLicense(lic));
                File.WriteAllText(lic, "not a licence");
                Assert.Null(Utils.ReadAppLicense(lic));
            }
        }

        [Fact]
        public void DBSyncReadsOtherPrefs()
        {
            using (TestDb db = new TestDb())
            {
                db.Exec(db.DB1, "INSERT INTO TB_Settings(DCID, OtherPrefs) VALUES(1, ?)",
                    "<prefs><WSAPI_OpenCheckin>1</WSAPI_OpenCheckin><WSAPI_SyncInterval>10</WSAPI_SyncInterval></prefs>");
                // APISyncInterval is read from the WSAPI_SyncInterval element of the OtherPrefs
                // XML, here 10.
                Assert.Equal(10, new DBSync(db.Ini, Globals.DBXFILES_SUBPATH, Logger.log).APISyncInterval);
            }
        }
    }
}
