// Stands in for a proxy line of the app maker's, which can't be had here: the socket server that
// opens a CONNECT tunnel or forwards a request in the HTTP proxy form, and the relay that fetches
// a URL for the app ("/web?u="). Each checks the account's token and relays; nothing more.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LitJson;

namespace StandIns
{
    public class ProxyLineServer : LoopbackServer
    {
        /// <summary>
        /// The tokens of paid accounts; others are refused.
        /// </summary>
        public readonly HashSet<string> Tokens = new HashSet<string>();

        /// <summary>
        /// Each tunnel or request carried, as "CONNECT host:port", "PROXY url", "WEB url" or, by a
        /// server's relay, "KANCOLLE host/path".
        /// </summary>
        public readonly ConcurrentQueue<string> Carried = new ConcurrentQueue<string>();

        public ProxyLineServer(int port = 0) : base(port)
        {
        }

        protected virtual bool Accepts(string token)
        {
            lock (Tokens)
            {
                return token != null && Tokens.Contains(token);
            }
        }

        /// <summary>
        /// The token of "Proxy-Authorization: Basic base64(token:x)".
        /// </summary>
        static string ProxyToken(List<KeyValuePair<string, string>> headers)
        {
            var value = Header(headers, "Proxy-Authorization");
            if (value == null || !value.StartsWith("Basic "))
            {
                return null;
            }
            var pair = Encoding.ASCII.GetString(Convert.FromBase64String(value.Substring(6)));
            return pair.Substring(0, pair.LastIndexOf(':'));
        }

        protected void Record(string what)
        {
            Carried.Enqueue(what);
        }

        protected override void Handle(NetworkStream stream)
        {
            string method, target;
            List<KeyValuePair<string, string>> headers;
            if (!ReadRequest(stream, out method, out target, out headers))
            {
                return;
            }
            if (method == "CONNECT")
            {
                Tunnel(stream, target, headers);
            }
            else if (target.StartsWith("/web?"))
            {
                Web(stream, method, target, headers);
            }
            else if (target.StartsWith("/"))
            {
                HandleRequest(stream, method, target, headers);
            }
            else
            {
                Forward(stream, method, new Uri(target), headers);
            }
        }

        /// <summary>
        /// A request to this server itself: the proxy line serves none.
        /// </summary>
        protected virtual void HandleRequest(NetworkStream stream, string method, string target, List<KeyValuePair<string, string>> headers)
        {
            WriteResponse(stream, 404, "Not Found", new KeyValuePair<string, string>[0], new byte[0]);
        }

        void Tunnel(NetworkStream stream, string target, List<KeyValuePair<string, string>> headers)
        {
            if (!Accepts(ProxyToken(headers)))
            {
                WriteResponse(stream, 407, "Proxy Authentication Required", new KeyValuePair<string, string>[0], new byte[0]);
                return;
            }
            var colon = target.LastIndexOf(':');
            using (var remote = Connect(target.Substring(0, colon), int.Parse(target.Substring(colon + 1))))
            {
                Record("CONNECT " + target);
                var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                stream.Write(ok, 0, ok.Length);
                Relay(stream, remote.GetStream());
            }
        }

        /// <summary>
        /// The HTTP proxy form: the target host comes hex-encoded as vt1&lt;hex&gt;.bba.com.
        /// </summary>
        void Forward(NetworkStream stream, string method, Uri url, List<KeyValuePair<string, string>> headers)
        {
            if (!Accepts(ProxyToken(headers)))
            {
                WriteResponse(stream, 407, "Proxy Authentication Required", new KeyValuePair<string, string>[0], new byte[0]);
                return;
            }
            var hex = url.Host.Substring(3, url.Host.IndexOf('.') - 3);
            var host = Encoding.ASCII.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            var body = ReadBody(stream, headers);
            Record("PROXY " + url.Scheme + "://" + host + ":" + url.Port + url.PathAndQuery);
            using (var remote = Connect(host, url.Port))
            {
                var remote_stream = remote.GetStream();
                var head = new StringBuilder();
                head.AppendFormat("{0} {1} HTTP/1.1\r\nHost: {2}\r\nConnection: close\r\n", method, url.PathAndQuery, host);
                foreach (var header in headers.Where(h => !h.Key.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)))
                {
                    head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
                }
                head.Append("\r\n");
                var bytes = Encoding.ASCII.GetBytes(head.ToString());
                remote_stream.Write(bytes, 0, bytes.Length);
                remote_stream.Write(body, 0, body.Length);
                remote_stream.CopyTo(stream);
            }
        }

        /// <summary>
        /// Fetches the URL, a name of the host map leading to 127.0.0.1, as it came: no redirect
        /// followed, an error status answered like any other.
        /// </summary>
        protected HttpWebResponse Fetch(string method, Uri url, IEnumerable<KeyValuePair<string, string>> headers, byte[] body)
        {
            int local;
            var request = (HttpWebRequest)WebRequest.Create(HostMap.TryGetValue(url.Host, out local) ? new UriBuilder(url) { Host = "127.0.0.1", Port = local }.Uri : url);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            foreach (var header in headers.Where(h => !WebHeaderCollection.IsRestricted(h.Key)))
            {
                request.Headers.Add(header.Key, header.Value);
            }
            if (body.Length > 0)
            {
                using (var output = request.GetRequestStream())
                {
                    output.Write(body, 0, body.Length);
                }
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        /// <summary>
        /// The relay: fetches the "u" URL and answers with the origin's status, headers and body.
        /// Repeated Set-Cookie headers come packed as the "cookie-row" JSON array;
        /// SolvoMex-Static-Redirect says whether the body is as it came ("true", for a request
        /// with SolvoMex-Static-Url) or has its first four bytes XORed with "STLN".
        /// </summary>
        void Web(NetworkStream stream, string method, string target, List<KeyValuePair<string, string>> headers)
        {
            if (!Accepts(Header(headers, "Token")))
            {
                WriteResponse(stream, 403, "Forbidden", new KeyValuePair<string, string>[0], new byte[0]);
                return;
            }
            var url = Uri.UnescapeDataString(target.Substring(target.IndexOf("u=") + 2).Replace('+', ' '));
            var body = ReadBody(stream, headers);
            Record("WEB " + url);
            var response = Fetch(method, new Uri(url), headers.Where(h => h.Key != "Token" && !h.Key.StartsWith("SolvoMex-")), body);
            using (response)
            {
                var data = new MemoryStream();
                response.GetResponseStream().CopyTo(data);
                var reply = data.ToArray();
                var is_static = Header(headers, "SolvoMex-Static-Url") == "1";
                if (!is_static)
                {
                    var key = Encoding.ASCII.GetBytes("STLN");
                    for (int i = 0; i < 4 && i < reply.Length; i++)
                    {
                        reply[i] ^= key[i];
                    }
                }
                var reply_headers = new List<KeyValuePair<string, string>>();
                foreach (string key in response.Headers.AllKeys.Where(k => k != "Content-Length" && k != "Connection" && k != "Transfer-Encoding"))
                {
                    if (key == "Set-Cookie")
                    {
                        var cookies = new JsonData();
                        foreach (var cookie in response.Headers.GetValues(key))
                        {
                            cookies.Add(cookie);
                        }
                        reply_headers.Add(new KeyValuePair<string, string>("cookie-row", cookies.ToJson()));
                    }
                    else
                    {
                        reply_headers.Add(new KeyValuePair<string, string>(key, response.Headers[key]));
                    }
                }
                reply_headers.Add(new KeyValuePair<string, string>("SolvoMex-Static-Redirect", is_static ? "true" : "false"));
                WriteResponse(stream, (int)response.StatusCode, response.StatusDescription, reply_headers, reply);
            }
        }
    }
}
