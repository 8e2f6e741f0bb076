/*
 * Implements UriTransport over HttpWebRequest. Each get or post builds a new request through
 * createRequest, which adds a proxy only when one is configured, and readResponse buffers the
 * whole response body into an array. WebException, IOException, UriFormatException and
 * NotSupportedException turn into a null result; any other exception reaches the caller.
 */
namespace BridaVia.Transport {
    using System;
    using System.IO;
    using System.Net;

    /// <summary>
    /// HTTP through HttpWebRequest, with a proxy when one is named.
    /// </summary>
    public class HttpTransport : UriTransport {
        private string proxy;
        private int proxyPort;
        private string user;
        private string password;

        public HttpTransport(string proxy, int proxyPort, string user, string password) {
            this.proxy = proxy;
            this.proxyPort = proxyPort;
            this.user = user;
            this.password = password;
        }

        private HttpWebRequest createRequest(string uri, string method) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            // A null, empty or single-space proxy leaves the request's default proxy setting in
            // place.
            if (!string.IsNullOrEmpty(proxy) && proxy != " ") {
                WebProxy wp = new WebProxy(proxy, proxyPort);
                // Credentials are added only when there is a user name; the password is passed as
                // given.
                if (!string.IsNullOrEmpty(user)) {
                    wp.Credentials = new NetworkCredential(user, password);
                }
                req.Proxy = wp;
            }
            return req;
        }

        private static byte[] readResponse(HttpWebRequest req) {
            // GetResponse throws WebException for HTTP error statuses as well, so those also end
            // as null in get and post.
            using (WebResponse rs = req.GetResponse())
            using (Stream s = rs.GetResponseStream())
            using (MemoryStream ms = new MemoryStream()) {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public override byte[] get(string uri) {
            try {
                return readResponse(createRequest(uri, "GET"));
            }
            catch (Exception e) when (e is WebException || e is IOException || e is UriFormatException
                                      || e is NotSupportedException) {
                return null;
            }
        }

        public override byte[] post(string uri, string contentType, byte[] body) {
            try {
                HttpWebRequest req = createRequest(uri, "POST");
                req.ContentType = contentType;
                // A null body throws NullReferenceException here, and the filter does not catch
                // it.
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) {
                    s.Write(body, 0, body.Length);
                }
                return readResponse(req);
            }
            catch (Exception e) when (e is WebException || e is IOException || e is UriFormatException
                                      || e is NotSupportedException) {
                return null;
            }
        }
    }
}
