/*
 * Wraps the remote service's JSON REST API around one HttpClient per instance, which the
 * constructor configures with a base address and fixed headers. Each public call builds a path
 * relative to that address and hands it to GET or POST. These return the deserialized body on
 * success; on failure they return a ResponseObject carrying a status code and description, with
 * matching text in LastErrorText.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TALVONIADataModel.api;

namespace MiroRio
{
    [ComVisible(false)]
    class APIClient : BaseClass
    {
        /// <summary>
        /// Each instance has its own client, with the base address and headers of its constructor.
        /// </summary>
        HttpClient client = new HttpClient();

        /// <summary>
        /// The trailing slash matters because relative paths resolve against the base address:
        /// without it, a path such as "test" would replace the endpoint's last segment instead of
        /// following it. The token travels in the custom TalvoniaAuth header, the computer and
        /// branch headers are added only when non-empty, and User-Agent falls back to "MiroRio".
        /// </summary>
        public APIClient(string Endpoint, string Token, string ComputerName = "", string BranchID = "", string CallerUserAgent = "")
        {
            if (!Endpoint.EndsWith("/"))
                Endpoint += "/";
            client.BaseAddress = new Uri(Endpoint);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("TalvoniaAuth", "Bearer " + Token);
            if (ComputerName != "")
                client.DefaultRequestHeaders.Add("TalvoniaComputer", ComputerName);
            if (BranchID != "")
                client.DefaultRequestHeaders.Add("TalvoniaBranch", BranchID);
            if (CallerUserAgent != "")
                client.DefaultRequestHeaders.Add("User-Agent", CallerUserAgent);
            else
                client.DefaultRequestHeaders.Add("User-Agent", "MiroRio");
        }

        public async Task<ResponseObject> GET_test()
        {
            var Url = "test";
            return await GET(Url);
        }

        public async Task<ResponseObject> GET_testauth()
        {
            var Url = "testcredentials";
            return await GET(Url);
        }

        /// <summary>
        /// Both bounds are formatted with the invariant culture as yyyyMMddHHmmss, so local culture
        /// settings cannot change the digits. The values are sent as given, with no time zone
        /// conversion here. diveBase is added only when non-empty, and utc=1 is always sent.
        /// </summary>
        public async Task<ResponseObject> GET_checkinlist(DateTime StartDt, DateTime EndDt, string DiveBase="")
        {
            var Url = "checkin?";
            Url += "startDt=" + StartDt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Url += "&endDt=" + EndDt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (DiveBase != "")
                Url += "&diveBase=" + DiveBase;
            Url += "&utc=1";
            return await GET(Url);
        }

        public async Task<ResponseObject> GET_checkindoclist(string SourceID)
        {
            // SourceID is appended to the path as given.
            var Url = "checkindoc/getbysourceid/" + SourceID;
            return await GET(Url);
        }

        public async Task<ResponseObject> GET_license()
        {
            var Url = "license";
            return await GET(Url);
        }
        public async Task<ResponseObject> GET_notifybackup(string Filename)
        {
            var Url = "ntlhelper/notifybackup/" + Filename;
            return await GET(Url);
        }

        public async Task<ResponseObject> POST_divelogs(List<divelog> diveLogs)
        {
            // The whole list goes as one JSON array in the request body.
            var payload = JsonConvert.SerializeObject(diveLogs);
            var Url = "divelog";
            return await POST(Url, payload);
        }

        /// <summary>
        /// A non-success status does not throw; it becomes a ResponseObject with the numeric status
        /// code and the reason phrase.
        /// </summary>
        private async Task<ResponseObject> GET(string url)
        {
            ResponseObject ro = null;

            try
            {
                HttpResponseMessage response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                    ro = JsonConvert.DeserializeObject<ResponseObject>(await response.Content.ReadAsStringAsync());
                else
                {
                    ro = new ResponseObject()
                    {
                        Message = new ResponseMessage()
                        {
                            Code = (int)response.StatusCode,
                            Description = response.ReasonPhrase
                        }
                    };
                    LastErrorText = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                }
            }
            catch (HttpRequestException e)
            {
                // HTTP related exception	
                LastErrorText = (e.InnerException ?? e).Message;
                // Code 500 here means no HTTP response was obtained, not a status the server sent.
                // The inner exception's message is used when there is one.
                ro = new ResponseObject()
                {
                    Message = new ResponseMessage()
                    {
                        Code = 500,
                        Description = (e.InnerException ?? e).Message
                    }
                };

            }
            catch (Exception e)
            {
                // Other errors
                LastErrorText = "internal error: " + e.Message;
                // Any other failure, including a success body that is not valid JSON, is reported
                // with code 500 and the exception's own message.
                ro = new ResponseObject()
                {
                    Message = new ResponseMessage()
                    {
                        Code = 500,
                        Description = e.Message
                    }
                };
            }

            return ro;
        }

        /// <summary>
        /// Follows the same result rules as GET. The difference is that every exception, transport
        /// failures included, lands in one catch and reports the outer exception's message with
        /// code 500.
        /// </summary>
        private async Task<ResponseObject> POST(string url, string payload)
        {
            ResponseObject ro = null;

            try
            {
                // The payload is sent UTF-8 encoded with an application/json content type.
                StringContent httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(url, httpContent);

                if (response.IsSuccessStatusCode)
                    ro = JsonConvert.DeserializeObject<ResponseObject>(await response.Content.ReadAsStringAsync());
                else
                {
                    ro = new ResponseObject()
                    {
                        Message = new ResponseMessage()
                        {
                            Code = (int)response.StatusCode,
                            Description = response.ReasonPhrase
                        }
                    };
                    LastErrorText = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
                }
            }
            catch (Exception e)
            {
                // Other errors
                ro = new ResponseObject()
                {
                    Message = new ResponseMessage()
                    {
                        Code = 500,
                        Description = e.Message
                    }
                };
                LastErrorText = "internal error: " + e.Message;
            }

            return ro;
        }
    }
}
