/*
 * Downloads one URL through a proxy line's socket server used as an HTTP proxy, renaming the
 * target host in the server's own form and signing in with the account token. Start blocks until
 * the whole body is read and written to the client; a failure is charged to the chosen socket host
 * and rethrown.
 */
using System;
using System.Net;
using System.Text;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Fetches a file through a proxy line's socket server in its HTTP proxy form, and writes the
    /// whole reply to the client before returning.
    /// </summary>
    internal class HttpProxyFileDownloadLogic
    {
        readonly string url;
        readonly HttpHeaderMapInfo headers;
        readonly ProxyLineInfo line;
        readonly HttpProcessor processor;

        public HttpProxyFileDownloadLogic(string url, HttpHeaderMapInfo headers, ProxyLineInfo line, HttpProcessor processor)
        {
            this.url = url;
            this.headers = headers.Clone();
            this.line = line;
            this.processor = processor;
        }

        public void Start()
        {
            var target = new Uri(url);
            var server = line.GetNextSocketHost();
            var proxy = new Java.Net.Proxy(Java.Net.Proxy.Type.Http, new Java.Net.InetSocketAddress(server.ServerHost, line.GetSocketPort()));
            // The socket server takes the target host hex-encoded in a name of its own.
            var send_url = string.Format("{0}://vt1{1}{2}{3}{4}", target.Scheme, BitConverter.ToString(Encoding.ASCII.GetBytes(target.Host)).Replace("-", "").ToLower(),
                Predefine.SocketProxyFakeHostSuffix, target.IsDefaultPort ? "" : ":" + target.Port, target.PathAndQuery);
            // Basic credentials are the token as user name and "x" as password, Base64 of
            // "token:x".
            headers.Set("Proxy-Authorization", string.Format("Basic {0}", Convert.ToBase64String(Encoding.ASCII.GetBytes(StaticData.ApiServerToken + ":x"))));
            headers.Remove("Host");

            // The 20-second limit covers connecting and sending; reading the body below gets 60
            // seconds.
            var conn = HttpHelper.HttpSend(HttpRequestMethod.GET, send_url, headers, null, 20 * 1000, proxy);
            try
            {
                // An error reply's body is read too, so a 4xx or 5xx reaches the client with its
                // status instead of throwing.
                var body = HttpHelper.ReadAllByResponse(conn, false, null, 60 * 1000);
                processor.writeClientReturn((HttpStatusCode)(int)conn.ResponseCode, HttpHelper.GetCleanedHeaderByResponse(conn), body);
            }
            catch
            {
                // The host is marked failed for any error, whether sending, reading or writing to
                // the client.
                server.Fail();
                throw;
            }
            finally
            {
                conn.Disconnect();
                conn.Dispose();
            }
        }
    }
}
