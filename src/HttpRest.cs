namespace XMScrobbler {
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Web;

    internal class HttpRest {
        public static string HttpGet(string url) {
            // Request the specified feed simulating a browser request
            string response = null;
            try {
                HttpWebRequest httpRequest = WebRequest.Create(url) as HttpWebRequest;
                httpRequest.UserAgent = userAgent; // we must define a user agent with any http request as per last fm api.
                using (WebResponse httpResponse = httpRequest.GetResponse()) {
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response = reader.ReadToEnd();
                }
            } catch (WebException e) {
                // On failure the exception message becomes the return value, so callers cannot
                // tell an error text from a response body by type alone.
                response = e.Message;
            }
            return response;
        }

        public static string HttpPost(string url, string[] paramName, string[] paramVal) {
            // Request the specified feed simulating a browser request
            HttpWebRequest httpRequest = WebRequest.Create(new Uri(url)) as HttpWebRequest;
            httpRequest.UserAgent = userAgent; // we must define a user agent with any http request as per last fm api.
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/x-www-form-urlencoded";

            string response = null;

            // Build the POST DATA
            StringBuilder buffer = new StringBuilder();
            // Only values are URL-encoded and names are appended as given. paramVal must be at
            // least as long as paramName. Every pair ends with "&", so "a=1&b=2&" is the body for
            // two pairs, and empty arrays send an empty body.
            for (int count = 0; count < paramName.Length; count++) {
                buffer.Append(paramName[count]);
                buffer.Append("=");
                buffer.Append(HttpUtility.UrlEncode(paramVal[count]));
                buffer.Append("&");
            }
            // Convert the POST DATA to a byte array
            byte[] byteData = UTF8Encoding.UTF8.GetBytes(buffer.ToString());
            // ContentLength counts UTF-8 bytes, not characters, and must be set before the request
            // stream is opened.
            httpRequest.ContentLength = byteData.Length;

            try {
                using (Stream stream = httpRequest.GetRequestStream()) {
                    stream.Write(byteData, 0, byteData.Length);
                }

                using (WebResponse httpResponse = httpRequest.GetResponse()) {
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response = reader.ReadToEnd();
                }
            } catch (WebException e) {
                // The message is returned as the response text, the same as in HttpGet.
                response = e.Message;
            }
            return response;
        }

        static string userAgent = "XMScrobbler";
    }
}
