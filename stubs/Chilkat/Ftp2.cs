// Stand-in for Chilkat's Ftp2: uploads files over System.Net.FtpWebRequest. Hostname is a host or
// host:port.
using System;
using System.IO;
using System.Net;

namespace Chilkat
{
    public class Ftp2
    {
        private string mRemoteDir = string.Empty;

        public string Hostname { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string LastErrorText { get; private set; } = string.Empty;

        /// <summary>
        /// Logs in by listing the login folder, so a wrong host or password fails here.
        /// </summary>
        public bool Connect()
        {
            mRemoteDir = string.Empty;
            return Send(WebRequestMethods.Ftp.ListDirectory, "", null);
        }

        public bool ChangeRemoteDir(string remoteDir)
        {
            // The folder is kept relative to the login folder with any leading slash dropped, and
            // it replaces the previous one. In Chilkat, by contrast, the server resolves a
            // relative folder from the current one.
            string dir = remoteDir.Replace('\\', '/').Trim('/');
            if (!Send(WebRequestMethods.Ftp.ListDirectory, dir + "/", null)) return false;
            mRemoteDir = dir;
            return true;
        }

        public bool PutFile(string localPath, string remotePath)
        {
            return Send(WebRequestMethods.Ftp.UploadFile, (mRemoteDir == "" ? "" : mRemoteDir + "/") + remotePath, Zip.LocalPath(localPath));
        }

        public void Disconnect()
        {
            mRemoteDir = string.Empty;
        }

        private bool Send(string method, string remotePath, string localFile)
        {
            try
            {
                FtpWebRequest req = (FtpWebRequest)WebRequest.Create("ftp://" + Hostname + "/" + remotePath);
                req.Method = method;
                req.Credentials = new NetworkCredential(Username, Password);
                if (localFile != null)
                {
                    byte[] data = File.ReadAllBytes(localFile);
                    using (Stream s = req.GetRequestStream())
                        s.Write(data, 0, data.Length);
                }
                using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    r.ReadToEnd();
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }
    }
}
