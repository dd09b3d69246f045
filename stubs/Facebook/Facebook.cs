// Small working replacement for the Facebook SDK assembly, with the members the plug-in calls.
// Both clients send access_token to the Graph API at GraphUrl and turn a Graph error reply
// {"error":{"type":...,"message":...}} into their own exception.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Facebook
{
    public class JSONObject
    {
        public Dictionary<string, JSONObject> Dictionary { get; private set; }
        public JSONObject[] Array { get; private set; }
        public string String { get; private set; }

        public static JSONObject CreateFromString(string sJson)
        {
            return Create(new JavaScriptSerializer().DeserializeObject(sJson));
        }

        private static JSONObject Create(object value)
        {
            JSONObject json = new JSONObject();
            if (value is Dictionary<string, object>)
                json.Dictionary = ((Dictionary<string, object>)value).ToDictionary(p => p.Key, p => Create(p.Value));
            else if (value is object[])
                json.Array = ((object[])value).Select(Create).ToArray();
            else
                json.String = Convert.ToString(value, CultureInfo.InvariantCulture);
            return json;
        }

        // Reads the type and message of a Graph error reply; false when no such reply came.
        internal static bool ReadError(WebException ex, out string sType, out string sMessage)
        {
            sType = null;
            sMessage = ex.Message;
            if (ex.Response == null)
                return false;
            using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
            {
                JSONObject error = CreateFromString(reader.ReadToEnd()).Dictionary["error"];
                sType = error.Dictionary["type"].String;
                sMessage = error.Dictionary["message"].String;
            }
            return true;
        }
    }

    public class FacebookAPIException : Exception
    {
        public string Type { get; private set; }

        public FacebookAPIException(string type, string message)
            : base(message)
        {
            Type = type;
        }
    }

    public class FacebookAPI
    {
        public const string GraphUrl = "https://graph.facebook.com";
        private readonly string m_sToken;

        public FacebookAPI(string token)
        {
            m_sToken = token;
        }

        public JSONObject Get(string path)
        {
            return Call(path, null);
        }

        public JSONObject Post(string path, Dictionary<string, string> parameters)
        {
            return Call(path, parameters);
        }

        private JSONObject Call(string path, Dictionary<string, string> parameters)
        {
            string sUrl = GraphUrl + path + "?access_token=" + Uri.EscapeDataString(m_sToken ?? string.Empty);
            try
            {
                using (WebClient client = new WebClient())
                {
                    if (parameters == null)
                        return JSONObject.CreateFromString(client.DownloadString(sUrl));
                    NameValueCollection form = new NameValueCollection();
                    foreach (KeyValuePair<string, string> p in parameters)
                        form.Add(p.Key, p.Value);
                    return JSONObject.CreateFromString(Encoding.UTF8.GetString(client.UploadValues(sUrl, form)));
                }
            }
            catch (WebException ex)
            {
                string sType, sMessage;
                if (!JSONObject.ReadError(ex, out sType, out sMessage))
                    sType = "Server Error";
                throw new FacebookAPIException(sType, sMessage);
            }
        }
    }

    public class FacebookApiException : Exception
    {
        public FacebookApiException(string message)
            : base(message)
        {
        }
    }

    public class FacebookOAuthException : FacebookApiException
    {
        public FacebookOAuthException(string message)
            : base(message)
        {
        }
    }

    public class FacebookApiLimitException : FacebookApiException
    {
        public FacebookApiLimitException(string message)
            : base(message)
        {
        }
    }

    public class FacebookMediaObject
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        private byte[] m_value;

        public void SetValue(byte[] value)
        {
            m_value = value;
        }

        public byte[] GetValue()
        {
            return m_value;
        }
    }

    public class FacebookApiEventArgs : EventArgs
    {
        public bool Cancelled { get; private set; }
        public Exception Error { get; private set; }

        public FacebookApiEventArgs(Exception error, bool cancelled)
        {
            Error = error;
            Cancelled = cancelled;
        }
    }

    /// <summary>
    /// Unlike the SDK's FacebookClient, this one takes and keeps no access token; Post sends only
    /// the given parameters, as multipart form data, to GraphUrl plus the path.
    /// </summary>
    public class FacebookClient
    {
        public event EventHandler<FacebookApiEventArgs> PostCompleted;

        // Posts the parameters as multipart form data off the calling thread, then raises
        // PostCompleted from that thread.
        public void PostAsync(string path, IDictionary<string, object> parameters)
        {
            // The reply body is dropped here: on success the args carry only a null Error and a
            // Cancelled flag that is always false, whereas the SDK's FacebookApiEventArgs also
            // hands over the result through GetResultData.
            ThreadPool.QueueUserWorkItem(state => PostCompleted?.Invoke(this, new FacebookApiEventArgs(Post(path, parameters), false)));
        }

        private static Exception Post(string path, IDictionary<string, object> parameters)
        {
            string sBoundary = Guid.NewGuid().ToString("N");
            MemoryStream body = new MemoryStream();
            foreach (KeyValuePair<string, object> p in parameters)
            {
                FacebookMediaObject media = p.Value as FacebookMediaObject;
                string sHead = "--" + sBoundary + "\r\nContent-Disposition: form-data; name=\"" + p.Key + "\"";
                if (media != null)
                    sHead += "; filename=\"" + media.FileName + "\"\r\nContent-Type: " + media.ContentType;
                byte[] data = media != null ? media.GetValue() : Encoding.UTF8.GetBytes(Convert.ToString(p.Value, CultureInfo.InvariantCulture));
                byte[] head = Encoding.UTF8.GetBytes(sHead + "\r\n\r\n");
                body.Write(head, 0, head.Length);
                body.Write(data, 0, data.Length);
                body.Write(new byte[] { 13, 10 }, 0, 2);
            }
            byte[] tail = Encoding.UTF8.GetBytes("--" + sBoundary + "--\r\n");
            body.Write(tail, 0, tail.Length);
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + sBoundary;
                    client.UploadData(FacebookAPI.GraphUrl + path, body.ToArray());
                }
                return null;
            }
            catch (WebException ex)
            {
                string sType, sMessage;
                JSONObject.ReadError(ex, out sType, out sMessage);
                if (sType == "OAuthException")
                    return new FacebookOAuthException(sMessage);
                return new FacebookApiException(sMessage);
            }
        }
    }
}
