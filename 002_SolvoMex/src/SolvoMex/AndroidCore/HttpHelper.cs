using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using LitJson;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// HTTP through the platform's HttpURLConnection: no automatic redirects or decompression, so
    /// the proxy can hand the origin's reply on as it came.
    /// </summary>
    internal static class HttpHelper
    {
        /// <summary>
        /// Request headers that belong to one hop and are not sent on.
        /// </summary>
        static readonly HashSet<string> HopHeaderKeys = new HashSet<string> { "connection", "proxy-connection", "keep-alive", "content-length", "transfer-encoding" };

        /// <summary>
        /// Accepts a chain the platform trusts, or one whose leaf certificate's SHA-1 is in the
        /// server's trusted list.
        /// </summary>
        public static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            return certificate != null && StaticData.TrustedCerts.Contains(certificate.GetCertHashString().ToUpper());
        }

        /// <summary>
        /// Sends the request and returns the connection, whose reply is read on first use. A body
        /// is read from the client's stream by the Content-Length header; one already in memory is
        /// sent whole, with its own length.
        /// </summary>
        public static Java.Net.HttpURLConnection HttpSend(HttpRequestMethod method, string url, HttpHeaderMapInfo headers, Stream body, int timeoutMs, Java.Net.Proxy proxy = null)
        {
            var url_obj = new Java.Net.URL(url);
            var conn = (Java.Net.HttpURLConnection)(proxy == null ? url_obj.OpenConnection() : url_obj.OpenConnection(proxy));
            conn.RequestMethod = method.ToString();
            conn.InstanceFollowRedirects = false;
            conn.UseCaches = false;
            conn.ConnectTimeout = timeoutMs;
            conn.ReadTimeout = timeoutMs;

            long content_length = -1;
            if (headers != null)
            {
                foreach (var key in headers.GetAllOrgKeys())
                {
                    if (!HopHeaderKeys.Contains(key.ToLower()))
                    {
                        conn.SetRequestProperty(key, headers.Get(key));
                    }
                }
                if (headers.AutoHandleRalmetraHeaderBySend)
                {
                    foreach (var item in headers.RalmetraHeaderMap)
                    {
                        conn.SetRequestProperty(item.Key, item.Value);
                    }
                }
                if (headers.ContainsKey("Content-Length"))
                {
                    content_length = Convert.ToInt64(headers.Get("Content-Length"));
                }
            }

            if (body != null && method != HttpRequestMethod.GET && method != HttpRequestMethod.HEAD)
            {
                var data = new MemoryStream();
                // A body the proxy has already read (and may have changed) is sent whole.
                if (content_length >= 0 && !body.CanSeek)
                {
                    var buffer = new byte[20480];
                    while (data.Length < content_length)
                    {
                        int read = body.Read(buffer, 0, (int)Math.Min(buffer.Length, content_length - data.Length));
                        if (read <= 0)
                        {
                            break;
                        }
                        data.Write(buffer, 0, read);
                    }
                }
                else
                {
                    body.CopyTo(data);
                }
                conn.DoOutput = true;
                data.WriteTo(conn.OutputStream);
            }
            return conn;
        }

        /// <summary>
        /// Sends the request and returns the reply's whole body; a reply other than 200 throws.
        /// </summary>
        public static byte[] HttpSendReadAll(HttpRequestMethod method, string url, HttpHeaderMapInfo headers, Stream body, int connectTimeoutMs, int readTimeoutMs)
        {
            var conn = HttpSend(method, url, headers, body, connectTimeoutMs);
            try
            {
                conn.ReadTimeout = readTimeoutMs;
                if ((int)conn.ResponseCode != 200)
                {
                    throw new Exception(string.Format("HTTP {0} {1} from {2}", (int)conn.ResponseCode, conn.ResponseMessage, url));
                }
                return ReadAllByResponse(conn, false, null, readTimeoutMs);
            }
            finally
            {
                conn.Disconnect();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Sends the request through a relay of a proxy line: the relay fetches the URL, given in
        /// its "u" query value, with the client's headers and the account's token, and answers
        /// with the origin's reply. The relay packs repeated Set-Cookie headers into a
        /// "cookie-row" JSON array, and says in SolvoMex-Static-Redirect whether the body comes as
        /// it is ("true") or with its first four bytes XORed with "STLN".
        /// </summary>
        public static Java.Net.HttpURLConnection HttpSendByRalvaRoWeb(ProxyServerInfo relay, HttpRequestMethod method, string url, HttpHeaderMapInfo headers, Stream body, int timeoutMs, Java.Net.Proxy proxy)
        {
            var relay_headers = headers != null ? headers.Clone() : new HttpHeaderMapInfo();
            relay_headers.Remove("Host");
            relay_headers.SetRalmetraHeader("Token", StaticData.ApiServerToken);
            var port = relay.Method == "https" ? relay.ServerSslPort : relay.ServerPort;
            var relay_url = string.Format("{0}://{1}{2}/web?u={3}", relay.Method, relay.ServerHost, port > 0 ? ":" + port : "", UrlUtility.UrlEncode(url));
            return HttpSend(method, relay_url, relay_headers, body, timeoutMs, proxy);
        }

        /// <summary>
        /// The reply's headers; repeated Set-Cookie values are also kept, in order, as the
        /// "cookie-row" JSON array that the proxy writes back one by one.
        /// </summary>
        public static HttpHeaderMapInfo GetHeaderByResponse(Java.Net.HttpURLConnection conn)
        {
            var result = new HttpHeaderMapInfo();
            foreach (var field in conn.HeaderFields)
            {
                if (field.Value.Count == 0)
                {
                    continue;
                }
                if (field.Key.ToLower() == "set-cookie")
                {
                    var cookie_row = new JsonData();
                    foreach (var value in field.Value)
                    {
                        cookie_row.Add(value);
                    }
                    result.Set("cookie-row", cookie_row.ToJson());
                }
                result.Set(field.Key, string.Join(", ", field.Value));
            }
            return result;
        }

        /// <summary>
        /// The reply's headers without those that describe how the body came (length, encoding,
        /// chunks), for a body read whole by ReadAllByResponse.
        /// </summary>
        public static HttpHeaderMapInfo GetCleanedHeaderByResponse(Java.Net.HttpURLConnection conn)
        {
            var result = GetHeaderByResponse(conn);
            foreach (var key in Constants.HttpResponseBlackHeaderKeys)
            {
                result.Remove(key);
            }
            return result;
        }

        /// <summary>
        /// The reply's whole body, or an error reply's, decompressed when it came gzipped, and
        /// with a relay's "STLN" XOR undone. The headers, when given, are the reply's own.
        /// </summary>
        public static byte[] ReadAllByResponse(Java.Net.HttpURLConnection conn, bool isHttps = false, HttpHeaderMapInfo headers = null, int timeoutMs = 20000)
        {
            conn.ReadTimeout = timeoutMs;
            if (headers == null)
            {
                headers = GetHeaderByResponse(conn);
            }
            var stream = (int)conn.ResponseCode >= 400 ? conn.ErrorStream : conn.InputStream;
            var data = new MemoryStream();
            if (stream != null)
            {
                using (stream)
                {
                    stream.CopyTo(data);
                }
            }
            var bytes = data.ToArray();
            if (headers.Get("SolvoMex-Static-Redirect") == "false" && bytes.Length > 3)
            {
                bytes[0] ^= 0x53;
                bytes[1] ^= 0x54;
                bytes[2] ^= 0x4C;
                bytes[3] ^= 0x4E;
            }
            var encoding = headers.Get("Content-Encoding");
            if (encoding == "gzip" || encoding == "x-gzip")
            {
                bytes = Tools.UnGzip(bytes);
            }
            return bytes;
        }
    }
}
