// Stand-in for the dive centre's web service, which holds web check-ins, takes dive logs and sends
// commands: an HttpListener that answers MiroRio's APIClient calls with ResponseObject JSON, from a
// data folder. It stands in for the licence server too, and so refuses every licence request.
//   ApiServer.exe http://127.0.0.1:PORT/ DATAFOLDER
// DATAFOLDER/checkins/*.json: one check-in each, as the service sends it, with its own time stamp
// "TS" (UTC), its "diveBase" and, for its documents, "docs": [{"docName", "docType", "file"}],
// where file is a file in DATAFOLDER.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Server
    {
        private HttpListener mListener = new HttpListener();
        private string mData;

        public Server(string prefix, string dataFolder)
        {
            mData = dataFolder;
            mListener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args[0], args[1]);
            server.Start();
            Console.WriteLine("listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (mListener.IsListening)
                {
                    try
                    {
                        Answer(mListener.GetContext());
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.Trim('/');
            int code = 200;
            string description = "OK";
            object content = null;

            if (path == "license")
            {
                code = 403;
                description = "API not enabled";
            }
            else if (path == "checkin")
            {
                var q = ctx.Request.QueryString;
                DateTime start = DateTime.ParseExact(q["startDt"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                DateTime end = DateTime.ParseExact(q["endDt"], "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                JObject[] list = Checkins()
                    .Where(c => (DateTime)c["TS"] >= start && (DateTime)c["TS"] <= end)
                    .Where(c => String.IsNullOrEmpty(q["diveBase"]) || (string)c["diveBase"] == q["diveBase"])
                    .ToArray();
                description = "OK|checkins=" + list.Length;
                content = list;
            }
            else if (path.StartsWith("checkindoc/getbysourceid/"))
            {
                string id = path.Substring("checkindoc/getbysourceid/".Length);
                content = Checkins().Where(c => (string)c["sourceID"] == id && c["docs"] != null)
                    .SelectMany(c => c["docs"])
                    .Select(d => new JObject(
                        new JProperty("docName", d["docName"]),
                        new JProperty("docType", d["docType"]),
                        new JProperty("docData", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(mData, (string)d["file"]))))))
                    .ToArray();
            }
            else if (path.StartsWith("ntlhelper/notifybackup/"))
            {
                File.AppendAllText(Path.Combine(mData, "backups.txt"), path.Substring("ntlhelper/notifybackup/".Length) + Environment.NewLine);
            }
            else if (path == "divelog" && ctx.Request.HttpMethod == "POST")
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                File.WriteAllText(Path.Combine(mData, "divelogs.json"), body);
                content = JArray.Parse(body).Count;
            }
            else if (path != "test")
            {
                code = 404;
                description = "Not Found";
            }

            byte[] answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                Message = new { Code = code, Description = description },
                Content = content
            }));
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(answer, 0, answer.Length);
            ctx.Response.Close();
        }

        private JObject[] Checkins()
        {
            string folder = Path.Combine(mData, "checkins");
            if (!Directory.Exists(folder)) return new JObject[0];
            return Directory.GetFiles(folder, "*.json").OrderBy(f => f)
                .Select(f => JObject.Parse(File.ReadAllText(f))).ToArray();
        }
    }
}
