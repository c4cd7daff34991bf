/*
 * Wraps calls to a REST service whose root is the static baseURI, and writes each request URI,
 * body and response into an optional TextBox log. login or applogin posts the credentials and
 * stores the returned token in connectResp. The generic get and post methods then add that token
 * as the last URI path segment, while the NoConnection variants leave it out. Responses are parsed
 * either into a JObject or, through Json.Decode, into dynamic objects. The HTTP work itself is
 * done by HttpUtils.RestClient.
 */
using log4net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Web.Helpers;
using System.Drawing.Imaging;

namespace PelroNor
{
    public class NDwebuser
    {
        /// <summary>
        /// Static, so every instance shares it; each request URI is built from it, so it must be
        /// set before any call.
        /// </summary>
        public static string baseURI;
        /// <summary>
        /// Holds the token from the last successful login or applogin and stays null until then, in
        /// which case token URIs end in an empty segment such as "base/func/".
        /// </summary>
        public string connectResp { get; set; }
        //connection info


        public string userid = "";
        public string password = "";
        /// <summary>
        /// Logs the URI before sending and the response after, so the TextBox shows request and
        /// response pairs.
        /// </summary>
        protected static string MakeRequest(string tempURI, TextBox txtBox)
        {
            System.Diagnostics.Debug.Print(tempURI);
            add_to_textbox(txtBox, string.Format("\r\n{0}\r\n", tempURI));
            HttpUtils.RestClient client = new HttpUtils.RestClient(tempURI);

            var r = client.MakeRequest(txtBox);
            add_to_textbox(txtBox, string.Format("{0}\r\n", r.ToString()));
            return r;
        }

        protected static string PostRequest(string tempURI, string postdata, TextBox txtBox)
        {
            add_to_textbox(txtBox, string.Format("\r\n{0}\r\n", tempURI));
            HttpUtils.RestClient client = new HttpUtils.RestClient(tempURI);
            client.Method = HttpVerb.POST;
            // Only report URIs are sent form-encoded, which matches the "requestData=..." body
            // built in getReport; every other post is sent as JSON.
            if (tempURI.Contains("get_report")) //change content tyep for reporting only
            {
                client.ContentType = "application/x-www-form-urlencoded";
            }
            else
            {
                client.ContentType = "application/json";
            }
            client.PostData = postdata;
            add_to_textbox(txtBox, string.Format("{0}\r\n", postdata));
            var r = client.MakeRequest(txtBox);
            add_to_textbox(txtBox, string.Format("{0}\r\n", r.ToString()));
            return r;
        }

        protected static string PostFile(string tempURI, string paramName, string fileName, string filePath, TextBox txtBox)
        {
            add_to_textbox(txtBox, string.Format("\r\n{0}\r\n", tempURI));
            HttpUtils.RestClient client = new HttpUtils.RestClient();

            // The MIME type is fixed as image/png whatever file is sent, and paramName becomes the
            // form field name.
            var r = client.HttpUploadFile(tempURI, fileName, filePath, paramName, "image/png");
            add_to_textbox(txtBox, string.Format("{0}\r\n", r.ToString()));
            return r;
        }

        /// <summary>
        /// A null box turns logging off, so callers may pass null to skip it.
        /// </summary>
        public static void add_to_textbox(TextBox txtBox, string text)
        {
            if (txtBox != null)
            {
                // Once the box holds more than 30000 characters it is cleared before appending,
                // which keeps the log from growing without bound.
                if (txtBox.TextLength > 30000)
                {
                    txtBox.ResetText();
                }
                txtBox.AppendText(text);
            }
        }
        public static string convertToJson(Object data)
        {
            string json = JsonConvert.SerializeObject(data);
            return json;
        }
        public static Object convertFromJson(string json)
        {
            // Uses System.Web.Helpers rather than Newtonsoft, so the result is a dynamic object
            // and not a JObject.
            Object o = Json.Decode(json);
            return o;
        }
        /// <summary>
        /// Keeps the credentials on the instance and posts them as JSON.
        /// </summary>
        public void login(TextBox txtBox, string userid, string password)
        {
            Login login = new Login();
            this.userid = userid;
            this.password = password;
            login.userid = this.userid;
            login.password = this.password;
            var uri = baseURI + "/web/nd/login";
            string postBody = JsonConvert.SerializeObject(login);
            string resp = PostRequest(uri, postBody, txtBox);
            dynamic jsonResp = Json.Decode(resp);
            // Only a status of "ok" replaces connectResp, taking session_token from the first
            // Answer entry; any other reply leaves the previous token in place.
            if (jsonResp != null && jsonResp.status == "ok")
            {
                connectResp = jsonResp.Answer[0].session_token;
            }
            System.Diagnostics.Debug.Print(resp);
        }

        public void applogin(TextBox txtBox, string userid, string password)
        {
            Login login = new Login();
            this.userid = userid;
            this.password = password;
            login.userid = this.userid;
            login.password = this.password;
            var uri = baseURI + "/web/nd/app_login";
            string postBody = JsonConvert.SerializeObject(login);
            string resp = PostRequest(uri, postBody, txtBox);
            dynamic jsonResp = Json.Decode(resp);
            if (jsonResp != null && jsonResp.status == "ok")
            {
                // Reads tournament_session_token instead, so after applogin connectResp holds that
                // token for every later call.
                connectResp = jsonResp.Answer[0].tournament_session_token;
            }
            System.Diagnostics.Debug.Print(resp);
        }

        public object getGenericData(TextBox txtBox, string func, string addData)
        {
            var uri = string.Format("{0}/{1}/{2}", baseURI, func, connectResp);
            // addData is appended raw and must carry its own separator: func "player/list", token
            // "abc" and addData "/5" give ".../player/list/abc/5".
            if (addData != null) uri += addData;
            string tempStr = MakeRequest(uri, txtBox);
            Object returnObj = null;
            // An empty or null response returns null; a reply whose JSON is an array would make
            // JObject.Parse throw.
            if (tempStr != null && tempStr != "") returnObj = JObject.Parse(tempStr);
            return returnObj;
        }
        public object getGenericDataNoConnection(TextBox txtBox, string func, string addData)
        {
            // Same as getGenericData without the token segment, for calls made before login.
            var uri = string.Format("{0}/{1}", baseURI, func);
            if (addData != null) uri += addData;
            string tempStr = MakeRequest(uri, txtBox);
            Object returnObj = null;
            if (tempStr != null && tempStr != "") returnObj = JObject.Parse(tempStr);
            return returnObj;
        }
        public object postGenericData(TextBox txtBox, string func, string jsonData)
        {
            var uri = string.Format("{0}/{1}/{2}", baseURI, func, connectResp);

            // Posts jsonData unchanged; it is sent form-encoded only if func contains
            // "get_report".
            string tempStr = PostRequest(uri, jsonData, txtBox);
            Object returnObj = null;
            if (tempStr != null && tempStr != "") returnObj = JObject.Parse(tempStr);
            return returnObj;
        }

        public object postGenericDataNoConnection(TextBox txtBox, string func, string jsonData)
        {
            var uri = string.Format("{0}/{1}", baseURI, func);
            string tempStr = PostRequest(uri, jsonData, txtBox);
             Object returnObj = null;
             if (tempStr != null && tempStr != "") returnObj = JObject.Parse(tempStr);
            return returnObj;
        }

        public void saveTournamentTemplate(TextBox txtBox, dynamic template)
        {
            string func = "save_tournament_template";
            // Changes the caller's object, so each call sends and keeps a value one higher than
            // before.
            template.last_play_points++;
            var uri = string.Format("{0}/template/{1}/{2}", baseURI, func, connectResp);
            string postBody = JsonConvert.SerializeObject(template);
            string resp = PostRequest(uri, postBody, txtBox);
            // The decoded reply is not used; the raw text is only printed to debug output.
            Object jsonResp = Json.Decode(resp);
            System.Diagnostics.Debug.Print(resp);
        }

        public void getReport(TextBox txtBox)
        {
            string func = "get_report";
            var uri = string.Format("{0}/report/{1}/{2}", baseURI, func, connectResp);
            // The report name and the tournament id are fixed in the body, and the result is only
            // printed, not returned.
            string postBody = "requestData={\"name\":\"TournamentDevicePrize\",\"run_type\":\"csv\",\"params\":[{\"name\":\"id_tournament\",\"value\":554}]}";
            string resp = PostRequest(uri, postBody, txtBox);
            System.Diagnostics.Debug.Print(resp);
        }

        public object uploadPNGFile(TextBox txtBox, string fileName, string filePath)
        {
            // Sends the file under the form field "file" to the avatar endpoint, using the current
            // token.
            var uri = baseURI + string.Format("/player/upload_avatar/{0}", connectResp);
            string resp = PostFile(uri, "file", fileName, filePath, txtBox);
            Object jsonResp = Json.Decode(resp);
            return jsonResp;
        }

        /// <summary>
        /// Downloads from a full URL to filePath without baseURI or the token.
        /// </summary>
        public object getFile(string url, string filePath)
        {
            System.Diagnostics.Debug.Print(url);
            HttpUtils.RestClient client = new HttpUtils.RestClient();

            var r = client.GetFile(url, filePath);
            Object returnObj = null;
            if (r != null && r != "")
            {
                // A non-empty reply is logged with the running module's name at "Information"
                // level before it is parsed.
                string temp = string.Format("[{0}]GetFile Response {1}. ", System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, r);
                Pilot.Utilities.LogUtility.LogEntry(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, temp, "Information");
                returnObj = JObject.Parse(r);
            }
            return returnObj;
        }
    }
}
