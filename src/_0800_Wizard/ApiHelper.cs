/*
 * Builds signed GET requests to the wizard web API, runs them asynchronously and passes the
 * returned XML to an ApiResponse. The constructor takes the caller's parameter dictionary and adds
 * app, OS, device and identifier entries to it. GetResponse sorts the parameters by key, signs
 * their values with a salted MD5 hash and starts the request. ResponseCallback then either reads
 * the body into XML and hands it to Response.ParseXML, or, on a WebException, writes status, error
 * and code entries into MainDetails. The pages shown poll the response's IsFinished flag and may
 * call CancelTask, which is checked before the request starts and twice inside the callback.
 */
using System;
using Microsoft.Phone.Net.NetworkInformation;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using _0800_Wizard.ResponseParsers;
using System.Reflection;
using _0800_Wizard.Utilities;
using Microsoft.Phone.Info;

namespace _0800_Wizard
{
    public class ApiHelper
    {
        // MD5 Salt
        private const string MD5Salt = "YOUR_SIGNATURE_SALT";

        // 0800 Wizard App ID
        private const string APIAppID = "YOUR_APP_ID";

        // Production URL, unless the WIZARD_API_URL setting points elsewhere
        private static string APIURL
        {
            // When set, the environment variable replaces the whole base URL, and BuildUrlstring
            // appends "?signature=..." directly to it, so the value must end where a query string
            // can begin.
            get { return Environment.GetEnvironmentVariable("WIZARD_API_URL") ?? "https://api.service.example/API/"; }
        }

        // returns if the current build is against staging server
        public static bool IsStag() { return APIURL.Contains("_stag"); }

        /// <summary>
        /// This is the caller's own dictionary, not a copy; the constructor adds default entries to
        /// it, and BuildUrlstring later replaces it with a key-sorted copy.
        /// </summary>
        private Dictionary<string, string> apiParams;
        /// <summary>
        /// Cleared by CancelTask and read on the thread the request completes on, so work stops
        /// after a cancel.
        /// </summary>
        private bool keepRunning = true;

        public ApiHelper(Dictionary<string, string> apiParams)
        {
            this.apiParams = apiParams;
            // Runs before Method is read. It uses Dictionary.Add, so a caller dictionary that
            // already holds appID, appversion, os, device or identifier throws ArgumentException
            // here.
            this.AddDefaultParams();

            // Method is empty when no "method" key was passed.
            this.Method = apiParams.ContainsKey("method") ? apiParams["method"] : String.Empty;
        }

        public string Method
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds the raw response body; it is set only when the request returns without a
        /// WebException.
        /// </summary>
        public String XML
        {
            get;
            set;
        }

        public ApiResponse Response
        {
            get;
            set;
        }

        /// <summary>
        /// Set in GetResponse from the response's Details. The WebException path adds its status,
        /// error and code entries here, and FriendlyError reads "code" from here when given null.
        /// </summary>
        public Dictionary<string, string> MainDetails
        {
            get;
            set;
        }

        public List<Dictionary<string, string>> ResultsList
        {
            get;
            set;
        }

        /// <summary>
        /// Set true on every callback path that has a non-null result, whether the request was
        /// cancelled, failed or parsed.
        /// </summary>
        public bool HasFinished
        {
            get;
            set;
        }

        /// <summary>
        /// Fixes the parameter order and signature at the moment of the call. The request is
        /// started only if CancelTask has not run yet; everything after that happens in
        /// ResponseCallback.
        /// </summary>
        public void GetResponse(ApiResponse response)
        {
            this.Response = response;
            this.MainDetails = response.Details;

            string URLstring = this.BuildUrlstring();
            Uri serverUri = new Uri(URLstring, UriKind.Absolute);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serverUri);
            if (this.keepRunning)
            {
                webRequest.BeginGetResponse(new AsyncCallback(ResponseCallback), webRequest);
            }
        }

        public string FriendlyError(string code)
        {
            if (null == code)
            {
                code = (this.MainDetails.ContainsKey("code")) ? this.MainDetails["code"] : String.Empty;
            }

            string error;
            switch (code)
            {
                case "WEBERR":
                    error = "The was an error connecting to the internet.  Please try again later.";
                    break;
                case "XMLERR":
                    error = "There was an error parsing the server response.  Please try again later.";
                    break;
                default:
                    // Codes that start with ERR keep only the text after the first space, so
                    // "ERR12 Email in use" becomes "Email in use". Any other code, including an
                    // empty one, gets the generic message.
                    error = (code.StartsWith("ERR")) ? code.Substring(code.IndexOf(" ")).Trim() : "There was an unexpected error.  Please try again later.";
                    break;
            }
            return error;
        }

        public void CancelTask()
        {
            this.keepRunning = false;
        }

        #region PRIVATE METHODS

        /// <summary>
        /// Returns the device ID as lowercase hex, two characters per byte (the byte 0x0A becomes
        /// "0a"), or an empty string when the property cannot be read.
        /// </summary>
        private static string GetDeviceUniqueID()
        {
            string deviceUniqueId = String.Empty;
            object uniqueId;

            if (Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("DeviceUniqueId", out uniqueId))
            {
                byte[] b = (byte[])uniqueId;
                StringBuilder sb = new StringBuilder(b.Length * 2);
                foreach (byte c in b)
                {
                    sb.AppendFormat("{0:x2}", c);
                }
                return sb.ToString();
            }
            return deviceUniqueId;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input with MD5Core.GetHash and hex-encodes the result as
        /// lowercase, two digits per byte. The invariant culture keeps the digits the same on every
        /// locale.
        /// </summary>
        private static string MD5(string strInput)
        {
            var utf8 = new UTF8Encoding();
            var bytes = utf8.GetBytes(strInput);
            var hash = MD5Core.GetHash(bytes);
            var hashString = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                hashString.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0:x2}", b);
            }
            return hashString.ToString();
        }

        private void AddDefaultParams()
        { 
            // Get the application version from the assembly name
            string fullVersion = Assembly.GetExecutingAssembly().FullName.Split('=')[1];
            string appVersion = fullVersion.Split(',')[0];
            
            // Get the default OS and device
            string OSVersion = System.Environment.OSVersion.Platform.ToString();
            object deviceName = null;
            Microsoft.Phone.Info.DeviceExtendedProperties.TryGetValue("DeviceName", out deviceName);
            // The device name falls back to empty when the property is missing.
            string deviceModel = deviceName != null ? deviceName as string : String.Empty;

            this.apiParams.Add("appID", ApiHelper.APIAppID);
            this.apiParams.Add("appversion", appVersion);
            this.apiParams.Add("os", OSVersion);
            this.apiParams.Add("device", deviceModel);
            this.apiParams.Add("identifier", ApiHelper.GetDeviceUniqueID());
        }

        /// <summary>
        /// Produces base?signature=HASH followed by &amp;key=value for each parameter in key order,
        /// with keys and values URL-encoded.
        /// </summary>
        private string BuildUrlstring()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(APIURL);

            StringBuilder encodedParams = new StringBuilder();
            StringBuilder signatureParams = new StringBuilder();

            //Order the method params alphabetically, so the second sig proccess works
            this.apiParams = apiParams.OrderBy(entry => entry.Key).ToDictionary(x => x.Key, x => x.Value);

            // The count and the position counter let the loop recognise the last parameter, after
            // which no salt is appended.
            int total = this.apiParams.Count;
            int curPosition = 0;

            foreach (KeyValuePair<string, string> param in this.apiParams)
            {
                // Iterate the counter
                curPosition++;

                encodedParams.Append("&");
                encodedParams.Append(HttpUtility.UrlEncode(param.Key));
                encodedParams.Append("=");
                encodedParams.Append(HttpUtility.UrlEncode(param.Value));

                // Only the values are signed, unencoded and in the same key order as the query.
                // With parameters a=1 and b=2, the signed input is "1" + salt + "2".
                signatureParams.Append(param.Value);
                
                // If we not at the last position then append the salt
                if (total != curPosition)
                { 
                    signatureParams.Append(ApiHelper.MD5Salt);
                }
            }

            // Hashed once after the loop, so the signature covers every parameter, including the
            // defaults added in the constructor.
            string signature = ApiHelper.MD5(signatureParams.ToString());
            sb.Append("?signature=");
            sb.Append(HttpUtility.UrlEncode(signature));

            sb.Append(encodedParams.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Runs on whatever thread the asynchronous request completes on, not on the UI thread.
        /// </summary>
        private void ResponseCallback(IAsyncResult result)
        {
            // A null result returns without setting HasFinished.
            if (null == result)
            {
                return;
            }

            // See if we have been cancelled
            if(false == this.keepRunning)
            {
                this.HasFinished = true;
                return;
            }

            //get the response sent back by the server
            try
            {
                // GetResponse passed the request as the state object, which is why this cast
                // holds.
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                WebResponse response = request.EndGetResponse(result);
                using (var r = response.GetResponseStream())
                using (var sr = new StreamReader(r))
                {
                    this.XML = sr.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // The error keys go into the dictionary taken from the response.
                // Response.IsFinished is set here because ParseXML is never reached on this path,
                // and the polling pages wait on that flag.
                this.MainDetails.Add("status", "ERROR");
                this.MainDetails.Add("error", ex.Message);
                this.MainDetails.Add("code", "WEBERR");
                this.Response.IsFinished = true;
                this.HasFinished = true;
                return;
            }

            // Checked again because a cancel can arrive while the body is being read. In that case
            // the XML is kept but not parsed.
            if (false == this.keepRunning)
            {
                this.HasFinished = true;
                return;
            }

            // Parsing is left to the response object, and HasFinished is set only after ParseXML
            // returns.
            this.Response.ParseXML(this.XML);
            this.HasFinished = true;
        }

        #endregion
    }
}
