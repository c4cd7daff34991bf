using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using PelroNor;
using Pilot.Utilities;

namespace PelroNor
{
    public enum HttpVerb
    {
        GET,
        POST
    }
}

namespace HttpUtils
{
    public class RestClient
    {
        private string EndPoint;
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }

        public RestClient()
        {
            Method = HttpVerb.GET;
            ContentType = "application/json";
            PostData = "";
        }

        public RestClient(string endpoint) : this()
        {
            EndPoint = endpoint;
        }

        /// <summary>
        /// Sends the request (PostData as the body of a POST); returns the response body, or "" when there is none
        /// </summary>
        public string MakeRequest(TextBox txtBox)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(EndPoint);
                request.Method = Method.ToString();
                request.ContentLength = 0;
                request.ContentType = ContentType;

                if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
                {
                    var bytes = Encoding.UTF8.GetBytes(PostData);
                    request.ContentLength = bytes.Length;
                    using (var writeStream = request.GetRequestStream())
                    {
                        writeStream.Write(bytes, 0, bytes.Length);
                    }
                }
                return ReadResponse(request);
            }
            catch (Exception ex)
            {
                return RequestError(EndPoint, ex, txtBox);
            }
        }

        /// <summary>
        /// Posts the file as multipart/form-data under paramName; returns the response body
        /// </summary>
        public string HttpUploadFile(string url, string fileName, string filePath, string paramName, string contentType)
        {
            try
            {
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;

                using (Stream rs = request.GetRequestStream())
                {
                    string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                        boundary, paramName, fileName, contentType);
                    byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                    rs.Write(headerBytes, 0, headerBytes.Length);
                    byte[] fileBytes = File.ReadAllBytes(filePath);
                    rs.Write(fileBytes, 0, fileBytes.Length);
                    byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                    rs.Write(trailer, 0, trailer.Length);
                }
                return ReadResponse(request);
            }
            catch (Exception ex)
            {
                return RequestError(url, ex, null);
            }
        }

        /// <summary>
        /// Saves the download at filePath; returns {"status":"ok"} or {"status":"error","message":...}
        /// </summary>
        public string GetFile(string url, string filePath)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, filePath);
                }
                return NDwebuser.convertToJson(new { status = "ok" });
            }
            catch (Exception ex)
            {
                return NDwebuser.convertToJson(new { status = "error", message = ex.Message });
            }
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static string RequestError(string uri, Exception ex, TextBox txtBox)
        {
            String msg = String.Format("[{0}]RestClient Error Exception ({1}) {2}.", System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, ex.Message, uri);
            LogUtility.LogEntry(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, msg, "Error");
            NDwebuser.add_to_textbox(txtBox, string.Format("{0}\r\n", ex.Message));
            return "";
        }
    }
}
