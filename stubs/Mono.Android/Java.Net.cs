// Stands in for the Android platform (Java.Net of Mono.Android): HTTP through HttpURLConnection,
// done by the BCL's HttpWebRequest as Android does it: no automatic redirects, no automatic
// decompression, repeated headers kept. Host names in HostPlatform.HostMap lead to a plain HTTP
// server on 127.0.0.1, whatever the scheme.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Android.App;

namespace Java.Net
{
    /// <summary>
    /// Each request goes through HttpWebRequest. It is sent, and its response taken, on the first
    /// call to Connect or to any response member, and that response is kept for all later calls.
    /// Unlike Android, URL opens an HttpURLConnection whatever the scheme, a bad spec throws
    /// UriFormatException rather than MalformedURLException, and a SOCKS proxy is dropped so the
    /// request goes direct. Request properties can also still be set after connecting without
    /// IllegalStateException, though they no longer take effect. HttpStatus names only nine codes,
    /// where Android's enum names many more; other codes still pass through the cast as unnamed
    /// values.
    /// </summary>
    public enum HttpStatus
    {
        Ok = 200,
        PartialContent = 206,
        MovedPerm = 301,
        MovedTemp = 302,
        NotModified = 304,
        BadRequest = 400,
        NotFound = 404,
        InternalError = 500,
        GatewayTimeout = 504
    }

    public class InetSocketAddress : Java.Lang.Object
    {
        public InetSocketAddress(string hostname, int port)
        {
            HostName = hostname;
            Port = port;
        }

        public string HostName { get; private set; }
        public int Port { get; private set; }
    }

    public class Proxy : Java.Lang.Object
    {
        public enum Type
        {
            Direct = 0,
            Http = 1,
            Socks = 2
        }

        public Proxy(Type type, InetSocketAddress sa)
        {
            ProxyType = type;
            Address = sa;
        }

        internal Type ProxyType { get; private set; }
        internal InetSocketAddress Address { get; private set; }
    }

    public class URL : Java.Lang.Object
    {
        readonly System.Uri uri;

        public URL(string spec)
        {
            uri = new System.Uri(spec);
        }

        public URLConnection OpenConnection()
        {
            return new HttpURLConnection(uri, null);
        }

        public URLConnection OpenConnection(Proxy proxy)
        {
            return new HttpURLConnection(uri, proxy);
        }

        public override string ToString()
        {
            return uri.ToString();
        }
    }

    public abstract class URLConnection : Java.Lang.Object
    {
    }

    public class HttpURLConnection : URLConnection
    {
        readonly System.Uri url;
        readonly Proxy proxy;
        readonly List<KeyValuePair<string, string>> requestProperties = new List<KeyValuePair<string, string>>();
        MemoryStream body;
        HttpWebResponse response;
        Stream responseStream;

        internal HttpURLConnection(System.Uri url, Proxy proxy)
        {
            this.url = url;
            this.proxy = proxy;
            RequestMethod = "GET";
            InstanceFollowRedirects = true;
        }

        public string RequestMethod { get; set; }
        public int ConnectTimeout { get; set; }
        public int ReadTimeout { get; set; }
        public bool InstanceFollowRedirects { get; set; }
        public bool DoOutput { get; set; }
        public bool UseCaches { get; set; }

        public void SetRequestProperty(string key, string value)
        {
            requestProperties.RemoveAll(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            requestProperties.Add(new KeyValuePair<string, string>(key, value));
        }

        public void AddRequestProperty(string key, string value)
        {
            requestProperties.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// The request body, sent when the response is first asked for.
        /// </summary>
        public Stream OutputStream
        {
            get
            {
                if (!DoOutput)
                {
                    throw new Java.Net.ProtocolException("cannot write to a URLConnection if doOutput=false");
                }
                return body ?? (body = new MemoryStream());
            }
        }

        HttpWebRequest CreateRequest()
        {
            var target = url;
            int localPort;
            if (proxy == null && HostPlatform.HostMap.TryGetValue(url.Host, out localPort))
            {
                // The stand-in servers speak plain HTTP: they have no certificate the app would trust.
                target = new UriBuilder(url) { Scheme = "http", Host = "127.0.0.1", Port = localPort }.Uri;
            }
            var request = (HttpWebRequest)WebRequest.Create(target);
            if (target != url)
            {
                request.Host = url.IsDefaultPort ? url.Host : url.Host + ":" + url.Port;
            }
            // RequestMethod is sent as set, even a GET with a body, while Android switches GET to
            // POST when DoOutput is true.
            request.Method = RequestMethod;
            // Redirects are never followed here, whatever InstanceFollowRedirects holds, while
            // Android follows them when it is true, as it is by default.
            request.AllowAutoRedirect = false;
            request.AutomaticDecompression = DecompressionMethods.None;
            request.KeepAlive = false;
            request.Proxy = proxy != null && proxy.ProxyType == Proxy.Type.Http ? new WebProxy(proxy.Address.HostName, proxy.Address.Port) : null;
            if (ConnectTimeout > 0)
            {
                request.Timeout = ConnectTimeout + ReadTimeout;
            }
            if (ReadTimeout > 0)
            {
                request.ReadWriteTimeout = ReadTimeout;
            }
            foreach (var property in requestProperties)
            {
                SetHeader(request, property.Key, property.Value);
            }
            return request;
        }

        /// <summary>
        /// HttpWebRequest keeps some headers as properties and refuses them in Headers.
        /// </summary>
        static void SetHeader(HttpWebRequest request, string key, string value)
        {
            switch (key.ToLowerInvariant())
            {
                case "host": request.Host = value; break;
                case "accept": request.Accept = value; break;
                case "connection": break;
                case "content-length": break;
                case "content-type": request.ContentType = value; break;
                case "expect": break;
                case "date": request.Date = DateTime.Parse(value); break;
                case "if-modified-since": request.IfModifiedSince = DateTime.Parse(value); break;
                case "referer": request.Referer = value; break;
                case "user-agent": request.UserAgent = value; break;
                case "transfer-encoding": break;
                case "range":
                    var range = value.Substring(value.IndexOf('=') + 1).Split('-');
                    if (range[1].Length > 0)
                    {
                        request.AddRange(long.Parse(range[0]), long.Parse(range[1]));
                    }
                    else
                    {
                        request.AddRange(long.Parse(range[0]));
                    }
                    break;
                default: request.Headers.Add(key, value); break;
            }
        }

        public void Connect()
        {
            if (response != null)
            {
                return;
            }
            var request = CreateRequest();
            try
            {
                if (body != null)
                {
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        body.WriteTo(stream);
                    }
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    throw new SocketTimeoutException(ex.Message);
                }
                throw new Java.IO.IOException(ex.Message);
            }
        }

        public HttpStatus ResponseCode
        {
            get
            {
                Connect();
                return (HttpStatus)(int)response.StatusCode;
            }
        }

        public string ResponseMessage
        {
            get
            {
                Connect();
                return response.StatusDescription;
            }
        }

        public long ContentLength
        {
            get
            {
                Connect();
                return response.ContentLength;
            }
        }

        /// <summary>
        /// Each header name with all its values in the order they came.
        /// </summary>
        public IDictionary<string, IList<string>> HeaderFields
        {
            get
            {
                Connect();
                var fields = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (string key in response.Headers.AllKeys)
                {
                    fields[key] = response.Headers.GetValues(key).ToList();
                }
                return fields;
            }
        }

        Stream ResponseBody()
        {
            return responseStream ?? (responseStream = response.GetResponseStream());
        }

        /// <summary>
        /// The body of a successful reply; an error status throws, as on Android.
        /// </summary>
        public Stream InputStream
        {
            get
            {
                Connect();
                var code = (int)response.StatusCode;
                // On Android every status from 400 up throws FileNotFoundException naming the URL;
                // here only 404 and 410 do, and other error codes throw IOException.
                if (code == 404 || code == 410)
                {
                    throw new Java.IO.FileNotFoundException(url.ToString());
                }
                if (code >= 400)
                {
                    throw new Java.IO.IOException("Server returned HTTP response code: " + code + " for URL: " + url);
                }
                return ResponseBody();
            }
        }

        /// <summary>
        /// The body of an error reply (status 400 and above), else null.
        /// </summary>
        public Stream ErrorStream
        {
            get
            {
                Connect();
                return (int)response.StatusCode >= 400 ? ResponseBody() : null;
            }
        }

        public void Disconnect()
        {
            if (response != null)
            {
                response.Close();
            }
        }
    }

    public class ProtocolException : Java.IO.IOException
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }

    public class SocketTimeoutException : Java.IO.IOException
    {
        public SocketTimeoutException(string message) : base(message)
        {
        }
    }
}
