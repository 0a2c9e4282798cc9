/*
 * Makes a series of HttpWebRequests act like one browser: each carries the same user agent, the
 * referer last set and one shared CookieContainer, so cookies from a login response go out with
 * later requests. Callers set the URL, queue form fields and then send. The body is decoded with
 * the session's encoding and kept, with the error flag, until the next send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace CaveExplorer.persistence.httpcommunication {
    /// <summary>
    /// One browser-like session: a cookie container that all its requests share, and the form
    /// values that the next POST sends.
    /// </summary>
    public class HttpSession {
        private Encoding encoding;
        private String userAgent;
        private CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Already encoded name=value pairs; only a POST joins them with '&amp;' and empties the
        /// list, so fields queued before a GET wait for the next POST.
        /// </summary>
        private List<String> formValues = new List<String>();
        private String requestUrl;
        private String refererUrl;
        private String responseText = String.Empty;
        private bool errorStatus = false;

        public HttpSession(Encoding encoding, String userAgent) {
            this.encoding = encoding;
            this.userAgent = userAgent;
        }

        public void setRequestUrl(String url) {
            requestUrl = url;
        }

        public void setRefererUrl(String url) {
            refererUrl = url;
        }

        public void addNameValuePair(String name, String value) {
            // For example, name "a b" and value "x&y" give a+b=x%26y.
            formValues.Add(HttpUtility.UrlEncode(name, encoding) + "=" + HttpUtility.UrlEncode(value, encoding));
        }

        public void sendGETrequest() {
            send(null);
        }

        public void sendPOSTrequestFromForm() {
            byte[] form = encoding.GetBytes(String.Join("&", formValues));
            formValues.Clear();
            send(form);
        }

        public byte[] sendGETrequestForDownload() {
            return send(null);
        }

        //Sends a GET, or a POST of form; a failure leaves the error status set and returns null
        private byte[] send(byte[] form) {
            // Reset first, so after a WebException the text is empty and the flag true, and no
            // earlier page is left behind.
            responseText = String.Empty;
            errorStatus = true;
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUrl);
                request.UserAgent = userAgent;
                request.Referer = refererUrl;
                request.CookieContainer = cookies;
                if (form != null) {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = form.Length;
                    using (Stream body = request.GetRequestStream()) {
                        body.Write(form, 0, form.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    MemoryStream stream = new MemoryStream();
                    response.GetResponseStream().CopyTo(stream);
                    byte[] data = stream.ToArray();
                    responseText = encoding.GetString(data);
                    errorStatus = false;
                    return data;
                }
            } catch (WebException) {
                // GetResponse throws WebException for error statuses such as 404 as well as for
                // failed connections, so both give null here.
                return null;
            }
        }

        public String getResponseFromServer() {
            return responseText;
        }

        public bool getErrorStatus() {
            return errorStatus;
        }

        public CookieContainer getCookies() {
            return cookies;
        }

        public void clearCookies() {
            cookies = new CookieContainer();
        }

        //Workaround: cookies kept under ".host" are made to apply to the bare host too
        public void bugFixCookieDomain(CookieContainer cookieContainer) {
            // Reads CookieContainer's private per-domain table by reflection, so this works only
            // on a runtime whose CookieContainer has a field of that name. An entry under
            // ".example.org" is also stored under "example.org", both keys holding the same list
            // object.
            Hashtable table = (Hashtable)typeof(CookieContainer).GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cookieContainer);
            // The keys are copied first because the table changes inside the loop.
            foreach (String key in new ArrayList(table.Keys)) {
                if (key.StartsWith(".")) {
                    table[key.Substring(1)] = table[key];
                }
            }
        }
    }
}
