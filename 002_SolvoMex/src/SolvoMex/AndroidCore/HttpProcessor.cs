/*
 * Serves one accepted client connection of the local proxy server. process checks the peer and, in
 * SOCKS5 mode, reads the handshake and works out the target host from the DNS cache maps. It then
 * opens a tunnel at once, or waits for the first client bytes. PipeConnectionFirstReceiveCallback
 * parses an HTTP request line and headers when it can; otherwise it makes up a CONNECT to
 * host:port. It passes the processor to the matching HttpServer handler and then closes the
 * client. Handlers read the body through ReadHttpAllPostData and reply through the writeClient*
 * methods, which write to outputStream's BaseStream rather than through the StreamWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using LitJson;
using System.Net.NetworkInformation;

namespace SolvoMex.AndroidCore
{
    class HttpProcessor
    {
        /// <summary>
        /// Used only by parseRequestBySocks to recognise the first token of a request line;
        /// List.Contains compares case-sensitively, so "get" is not accepted.
        /// </summary>
        private static readonly List<string> HTTP_METHOD_LIST = new List<string>
        {
            "CONNECT",
            "HEAD",
            "GET",
            "POST",
            "OPTIONS",
            "PUT",
            "DELETE"
        };
        public TcpClient client;
        public HttpServer server;

        public Stream inputStream { get; private set; }
        public StreamWriter outputStream;
        public string http_method;
        public string http_url;
        public string http_protocol_versionstring;
        /// <summary>
        /// Set only in SOCKS5 mode; IsSocksHttpTarget reads it, so that property must not be
        /// evaluated on an HTTP-mode connection.
        /// </summary>
        public Socks5ClientInfo Socks5Info;
        /// <summary>
        /// SOCKS5 target host, chosen in order: cached name for the IP (then its CNAME entry), the
        /// domain sent in the handshake, and finally the dotted IP.
        /// </summary>
        private string remote_host = "";
        /// <summary>
        /// Body cache filled on the first ReadHttpAllPostData call; later calls return the same
        /// array.
        /// </summary>
        private byte[] _AllPostData;

        public bool ClientIsConnected
        {
            get
            {
                // Reports false as soon as the server is stopped, even if the socket is still
                // open.
                if (!server.is_active)
                    return false;
                else
                    return SocketHelper.SocktIsConnected(client.Client);
            }
        }

        /// <summary>
        /// Bytes taken by the first receive, which the parsers have already consumed from the
        /// socket; they stay here for the handlers.
        /// </summary>
        public List<byte> ClientReadedBytes = new List<byte>();
        public HttpHeaderMapInfo httpHeaders = new HttpHeaderMapInfo();

        public HttpProcessor(TcpClient s, HttpServer srv)
        {
            client = s;
            server = srv;
        }

        /// <summary>
        /// Builds a line one byte at a time until '\n', dropping every '\r'. Each byte maps
        /// straight to the char with that code, so bytes above 127 become Latin-1 characters. It
        /// never returns null: at end of stream it returns whatever it collected, possibly "".
        /// </summary>
        private string streamReadLine(Stream inputStream)
        {
            int next_char, ClosedCount = 0;
            string data = "";
            while (true)
            {
                next_char = inputStream.ReadByte();
                if (next_char == '\n')
                    break;
                else if (next_char == '\r')
                    continue;
                else if (next_char == -1) // EndOfStream
                {
                    // The counter resets whenever a real byte arrives, so only 11 reads of -1 in a
                    // row end the line. For example, "ab" followed by a closed stream returns "ab"
                    // after about 11 one-millisecond waits.
                    ClosedCount++;
                    if (ClosedCount > 10)
                        break;
                    System.Threading.Thread.Sleep(1);
                    continue;
                }
                if (ClosedCount > 0)
                    ClosedCount = 0;
                data += Convert.ToChar(next_char);
            }
            return data;
        }

        /// <summary>
        /// The state argument is not read. On any early rejection the client is closed and nothing
        /// is sent.
        /// </summary>
        public void process(object state)
        {
            try
            {
                // Endpoints that are not IP endpoints are rejected. An IPv4 peer must pass
                // SocketHelper.IsInnerIP; IPv6 peers are not checked here.
                if (this.client.Client.RemoteEndPoint is IPEndPoint ep)
                {
                    if (ep.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !SocketHelper.IsInnerIP(ep.Address.ToString()))
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                client.Close();
                return;
            }
            this.inputStream = this.client.GetStream();
            if (this.server.ProxyType == ProxyServerWorkType.Socks5)
            {
                int SocksVerExpect = (int)Socks5ClientInfo.ClientType.Socks5;
                this.Socks5Info = new Socks5ClientInfo();
                // Load reads the handshake from the raw stream and is given a separate
                // BufferedStream for its replies; a false result ends the connection.
                if(!Socks5Info.Load((Socks5ClientInfo.ClientType)SocksVerExpect, this.inputStream, new BufferedStream(this.client.GetStream())))
                {
                    client.Close();
                    return;
                }
                if(Socks5Info.IpAddress > 0)
                {
                    // If the IP has no cache entry, remote_host stays "" and the CNAME lookup
                    // below is made with "".
                    if (DnsCacheMap.Ip2HostMap.ContainsKey(Socks5Info.IpAddress))
                        this.remote_host = DnsCacheMap.Ip2HostMap[Socks5Info.IpAddress];
                    if (DnsCacheMap.CName2HostMap.ContainsKey(this.remote_host))
                        this.remote_host = DnsCacheMap.CName2HostMap[this.remote_host];
                }
                if (string.IsNullOrEmpty(this.remote_host) && !string.IsNullOrEmpty(this.Socks5Info.ConnectAddress))
                    this.remote_host = this.Socks5Info.ConnectAddress;
                if (string.IsNullOrEmpty(this.remote_host) && this.Socks5Info.IpAddress > 0)
                {
                    IPAddress ipAddress = new IPAddress(this.Socks5Info.IpAddress);
                    this.remote_host = ipAddress.ToString();
                }
                // A connection with neither a host nor a port cannot be routed, so it is closed
                // here.
                if (string.IsNullOrEmpty(this.remote_host) || this.Socks5Info.ConnectPort == 0)
                {
                    client.Close();
                    return;
                }
            }
            this.outputStream = new StreamWriter(new BufferedStream(this.client.GetStream()));
            // Only plain HTTP to a routed host waits for the request; any other tunnel connects at
            // once, so protocols whose server speaks first work too.
            if (this.server.ProxyType == ProxyServerWorkType.Socks5 && !this.IsSocksHttpTarget)
            {
                this.PipeConnectionFirstReceiveCallback(null);
                return;
            }
            // Ten bytes are enough to see a method and the start of a path, e.g. "GET /index", so
            // the parsers can decide before reading the rest of the line from the stream.
            byte[] Buffer = new byte[10];
            try
            {
                // The callback runs when the client sends data or closes; the catch covers a
                // receive that fails to start.
                this.client.Client.BeginReceive(Buffer, 0, Buffer.Length, 0, this.PipeConnectionFirstReceiveCallback, Buffer);
            }
            catch
            {
                client.Close();
            }
        }

        private bool IsSocksHttpTarget
        {
            get
            {
                // True only for port 80 when VpnRouteManager says the host needs routing and is
                // not listed as non-HTTP.
                return this.Socks5Info.ConnectPort == 80 && !VpnRouteManager.HostIsNotHttp(this.remote_host)
                    && VpnRouteManager.HostIsNeedRoute(this.remote_host);
            }
        }

        /// <summary>
        /// Runs both as the receive callback and as a direct call with null. Whatever happens, it
        /// closes, disposes and clears client at the end. Every handler must therefore finish its
        /// work before returning.
        /// </summary>
        private void PipeConnectionFirstReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Without ar, the tunnel opens before the client has sent anything.
                int ReveiledCount = ar == null ? 0 : this.client.Client.EndReceive(ar);
                // A count of 0 from EndReceive means the client closed, so nothing is dispatched
                // and only the teardown runs.
                if (ReveiledCount > 0 || ar == null)
                {
                    byte[] Buffer = ar == null ? new byte[0] : ar.AsyncState as byte[];
                    // Trims the buffer to what arrived; e.g. 4 bytes received leaves a 4-byte
                    // array. With ar null, both are 0 and no copy is made.
                    if (ReveiledCount != Buffer.Length)
                    {
                        byte[] RealBuffer = new byte[ReveiledCount];
                        Array.Copy(Buffer, RealBuffer, RealBuffer.Length);
                        Buffer = RealBuffer;
                    }
                    this.ClientReadedBytes.AddRange(Buffer);
                    try
                    {
                        bool IsParsedHttp = false;
                        if (this.server.ProxyType == ProxyServerWorkType.Http)
                        {
                            // In HTTP mode a parse failure throws and ends in the 500 reply below.
                            this.parseRequestByHttp(Buffer);
                            this.readHeaders();
                            IsParsedHttp = true;
                        }
                        else if (this.IsSocksHttpTarget)
                        {
                            // A false result means the bytes are not a plain HTTP request, so the
                            // connection falls back to a CONNECT tunnel.
                            if (this.parseRequestBySocks(Buffer))
                            {
                                this.readHeaders();
                                IsParsedHttp = true;
                            }
                        }
                        if (!IsParsedHttp)
                        {
                            // A synthetic tunnel request, e.g. host "example.com" and port 443
                            // give the URL "example.com:443".
                            this.http_method = "CONNECT";
                            this.http_url = this.remote_host + ":" + this.Socks5Info.ConnectPort.ToString();
                        }
                        // A method outside these seven gets no handler call and no reply; the
                        // connection is simply closed below.
                        if (this.http_method.Equals("CONNECT"))
                        {
                            this.server.handleCONNECTRequest(this);
                        }
                        else if (this.http_method.Equals("HEAD"))
                        {
                            this.server.handleHEADRequest(this);
                        }
                        else if (this.http_method.Equals("GET"))
                        {
                            this.server.handleGETRequest(this);
                        }
                        else if (this.http_method.Equals("POST"))
                        {
                            this.server.handlePOSTRequest(this);
                        }
                        else if (this.http_method.Equals("OPTIONS"))
                        {
                            this.server.handleOPTIONSRequest(this);
                        }
                        else if (this.http_method.Equals("PUT"))
                        {
                            this.server.handlePUTRequest(this);
                        }
                        else if (this.http_method.Equals("DELETE"))
                        {
                            this.server.handleDELETERequest(this);
                        }
                    }
                    catch
                    {
                        // Any exception from parsing or from a handler becomes a 500 reply with
                        // the default headers.
                        this.writeClientReturn(HttpStatusCode.InternalServerError, (Dictionary<string, string>)null, null);
                    }
                }
            }
            catch 
            { 

            }
            // Teardown runs even when EndReceive failed, because that exception is swallowed by
            // the empty catch above.
            this.inputStream = null;
            this.outputStream = null;
            this.client.Close();
            this.client.Dispose();
            this.client = null;
        }

        /// <summary>
        /// Decodes the first bytes as ASCII and, if they hold no '\n' after position 0, reads the
        /// rest of the line from the stream. For example, "GET http:/" plus "/a.b./x HTTP/1.1"
        /// gives the three tokens this method needs. Anything other than three space-separated
        /// tokens throws.
        /// </summary>
        public void parseRequestByHttp(byte[] t1)
        {
            string Line = System.Text.Encoding.ASCII.GetString(t1);
            if (Line.IndexOf("\n") < 1)
                Line += this.streamReadLine(this.inputStream);
            string[] tokens = Line.Split(' ');
            if (tokens.Length != 3)
            {
                throw new Exception("invalid http request line");
            }
            this.http_method = tokens[0].ToUpper();
            this.http_url = tokens[1];
            int UrlPostion = http_url.IndexOf("://");
            if (UrlPostion > -1)
            {
                string http_url_Protocol = http_url.Substring(0, UrlPostion);
                UrlPostion += 3;
                this.http_url = http_url.Substring(UrlPostion).TrimStart('/');
                int UrlHostPosition = http_url.IndexOf('/');
                if (UrlHostPosition < 0)
                    UrlHostPosition = http_url.Length;
                string http_url_Host = http_url.Substring(0, UrlHostPosition).Trim('.');
                string http_url_Last = http_url.Substring(UrlHostPosition);
                this.http_url = http_url_Protocol + "://" + http_url_Host + http_url_Last;
            }
            this.http_protocol_versionstring = tokens[2];
        }

        /// <summary>
        /// Checks the first bytes before reading more: they must split into 2 or 3 parts, start
        /// with a listed method and have a path beginning with '/'. For example, "GET /index"
        /// passes, while "CONNECT ex" returns false with nothing more read from the stream.
        /// </summary>
        public bool parseRequestBySocks(byte[] t1)
        {
            string Line = System.Text.Encoding.ASCII.GetString(t1);
            string[] StartLineArray = Line.Split(' ');
            if (StartLineArray.Length < 2 || StartLineArray.Length > 3)
                return false;
            string Method = StartLineArray[0];
            if (!HTTP_METHOD_LIST.Contains(Method))
                return false;
            if (StartLineArray[1][0] != '/')
                return false;
            // From here the rest of the line has been taken from the stream, so a false return
            // leaves those bytes consumed.
            string FirstLine = Line + this.streamReadLine(this.inputStream);
            string[] FirstLineArray = FirstLine.Split(' ');
            if (FirstLineArray.Length != 3)
                return false;

            this.http_method = FirstLineArray[0].ToUpper();
            this.http_url = FirstLineArray[1];
            int UrlPostion = http_url.IndexOf("://");
            if (UrlPostion > -1)
            {
                string http_url_Protocol = http_url.Substring(0, UrlPostion);
                UrlPostion += 3;
                this.http_url = http_url.Substring(UrlPostion).TrimStart('/');
                int UrlHostPosition = http_url.IndexOf('/');
                if (UrlHostPosition < 0)
                    UrlHostPosition = http_url.Length;
                string http_url_Host = http_url.Substring(0, UrlHostPosition).Trim('.');
                string http_url_Last = http_url.Substring(UrlHostPosition);
                this.http_url = http_url_Protocol + "://" + http_url_Host + http_url_Last;
            }
            this.http_protocol_versionstring = FirstLineArray[2];
            return true;
        }

        /// <summary>
        /// Stops at the first empty line. Because streamReadLine returns "" at end of stream, a
        /// closed connection also ends the loop. A line without ':' throws, which the caller turns
        /// into a 500.
        /// </summary>
        public void readHeaders()
        {
            string line;
            while ((line = this.streamReadLine(this.inputStream)) != null)
            {
                if (line.Equals(""))
                {
                    return;
                }

                int separator = line.IndexOf(':');
                if (separator == -1)
                {
                    throw new Exception("invalid http header line: " + line);
                }
                string name = line.Substring(0, separator).TrimEnd();
                string value = line.Substring(separator + 1).TrimStart();
                if(name.ToLower() == "host")
                {
                    // Trailing and leading dots are removed from Host values, matching the host
                    // normalisation of the request URL.
                    value = value.Trim('.');
                }
                httpHeaders.Set(name, value);
            }
        }

        /// <summary>
        /// Reads a body only for POST and PUT that carry content-length; every other case caches an
        /// empty array. A length that cannot be parsed counts as 0.
        /// </summary>
        public virtual byte[] ReadHttpAllPostData()
        {
            if (this._AllPostData == null)
            {
                if (this.http_method.Equals("POST") || this.http_method.Equals("PUT"))
                {
                    if (this.httpHeaders.ContainsKey("content-length"))
                    {
                        long content_len = 0;
                        try
                        {
                            content_len = Convert.ToInt64(this.httpHeaders.Get("content-length"));
                        }
                        catch
                        {

                        }
                        this._AllPostData = new byte[content_len];
                        if (this._AllPostData.Length > 0)
                        {
                            int HavedLength = 0;
                            // If the stream ends early the loop stops, and the rest of the array
                            // stays zero-filled at its declared length.
                            while (HavedLength < this._AllPostData.Length)
                            {
                                int ReadCount = this.inputStream.Read(this._AllPostData, HavedLength, this._AllPostData.Length - HavedLength);
                                if (ReadCount == 0)
                                    break;
                                HavedLength += ReadCount;
                                if (HavedLength >= this._AllPostData.Length)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        this._AllPostData = new byte[0];
                    }
                }
                else
                {
                    this._AllPostData = new byte[0];
                }
            }
            return this._AllPostData;
        }

        /// <summary>
        /// Writes UTF-8 bytes straight to the base stream without flushing; callers end with
        /// flashClientStream.
        /// </summary>
        public void writeClientString(string str)
        {
            byte[] bStr = Encoding.UTF8.GetBytes(str);
            this.outputStream.BaseStream.Write(bStr, 0, bStr.Length);
        }

        public void writeClientLine(string str = "")
        {
            this.writeClientString(str + "\r\n");
        }

        public void flashClientStream()
        {
            this.outputStream.BaseStream.Flush();
        }

        /// <summary>
        /// Fills in Content-Type text/html, Connection close and, when data is given,
        /// Content-Length. It adds these to the caller's map. It then writes the status line,
        /// headers, a blank line, the body, and flushes. Every error is swallowed.
        /// </summary>
        public void writeClientReturn(HttpStatusCode status, HttpHeaderMapInfo ResponseHeadersInfo, byte[] data = null)
        {
            try
            {
                if (ResponseHeadersInfo == null)
                {
                    ResponseHeadersInfo = new HttpHeaderMapInfo();
                }
                if (!ResponseHeadersInfo.ContainsKey("Content-Type"))
                {
                    ResponseHeadersInfo.Set("Content-Type", "text/html");
                }
                if (!ResponseHeadersInfo.ContainsKey("Connection"))
                {
                    ResponseHeadersInfo.Set("Connection", "close");
                }
                if (data != null && !ResponseHeadersInfo.ContainsKey("Content-Length"))
                {
                    ResponseHeadersInfo.Set("Content-Length", data.Length.ToString());
                }
                this.writeClientLine(GetHttpStatusStringByCode(status));
                if (ResponseHeadersInfo != null)
                {
                    foreach (string key in ResponseHeadersInfo.GetAllLowerKeys())
                    {
                        // A "cookie-row" entry holds a JSON array of strings that replaces any
                        // Set-Cookie header. For example, ["a=1","b=2"] gives two Set-Cookie
                        // lines. Elements that are not strings, and JSON that fails to parse, are
                        // skipped.
                        if (key == "set-cookie" && ResponseHeadersInfo.ContainsKey("cookie-row"))
                            continue;
                        if (key == "cookie-row")
                        {
                            try
                            {
                                JsonData cookie_data = JsonMapper.ToObject(ResponseHeadersInfo.Get(key));
                                if(cookie_data != null && cookie_data.IsArray)
                                {
                                    foreach(JsonData item in cookie_data)
                                    {
                                        if (item != null && item.IsString)
                                        {
                                            this.writeClientLine(string.Format("Set-Cookie: {0}", item.ToString()));
                                        }
                                    }
                                }
                            }
                            catch
                            {

                            }
                            continue;
                        }
                        // Keys are iterated in lower case; GetOrgKey restores the spelling used
                        // when the header was set.
                        this.writeClientLine(string.Format("{0}: {1}", ResponseHeadersInfo.GetOrgKey(key), ResponseHeadersInfo.Get(key)));
                    }
                }
                this.writeClientLine();
                if (data != null)
                {
                    this.outputStream.BaseStream.Write(data, 0, data.Length);
                }
                this.flashClientStream();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Applies the same defaults but writes headers in dictionary order, with no cookie-row
        /// handling. The key checks use the dictionary's own comparer, which is case-sensitive by
        /// default. The defaults are added to the dictionary the caller passed in.
        /// </summary>
        public void writeClientReturn(HttpStatusCode status, Dictionary<string, string> headers = null, byte[] data = null)
        {
            try
            {
                if (headers == null)
                {
                    headers = new Dictionary<string, string>();
                }
                if (!headers.ContainsKey("Content-Type"))
                {
                    headers.Add("Content-Type", "text/html");
                }
                if (!headers.ContainsKey("Connection"))
                {
                    headers.Add("Connection", "close");
                }
                if (data != null && !headers.ContainsKey("Content-Length"))
                {
                    headers.Add("Content-Length", data.Length.ToString());
                }
                this.writeClientLine(GetHttpStatusStringByCode(status));
                foreach (var hv in headers)
                {
                    this.writeClientLine(string.Format("{0}: {1}", hv.Key, hv.Value));
                }
                this.writeClientLine();
                if (data != null)
                {
                    this.outputStream.BaseStream.Write(data, 0, data.Length);
                }
                this.flashClientStream();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Sends the bytes unchanged, with no status line or headers added.
        /// </summary>
        public void writeClientReturn(byte[] RawData)
        {
            try
            {
                this.outputStream.BaseStream.Write(RawData, 0, RawData.Length);
                this.flashClientStream();
            }
            catch
            {

            }
        }

        /// <summary>
        /// The line always says HTTP/1.1, whatever version the client used. Codes not listed use
        /// the enum name as the phrase, e.g. 400 gives "HTTP/1.1 400 BadRequest".
        /// </summary>
        public string GetHttpStatusStringByCode(HttpStatusCode status)
        {
            switch (status)
            {
                case HttpStatusCode.OK:
                    return "HTTP/1.1 200 OK";
                case HttpStatusCode.NoContent:
                    return "HTTP/1.1 204 No Content"; 
                case HttpStatusCode.MovedPermanently:
                    return "HTTP/1.1 301 Moved Permanently";
                case HttpStatusCode.Found:
                    return "HTTP/1.1 302 Found";
                case HttpStatusCode.NotModified:
                    return "HTTP/1.1 304 Not Modified";
                case HttpStatusCode.Forbidden:
                    return "HTTP/1.1 403 Forbidden";
                case HttpStatusCode.NotFound:
                    return "HTTP/1.1 404 Not Found";
                case HttpStatusCode.MethodNotAllowed:
                    return "HTTP/1.1 405 Method Not Allowed";
                case HttpStatusCode.InternalServerError:
                    return "HTTP/1.1 500 Internal Server Error";
                default:
                    return $"HTTP/1.1 {(int)status} {status.ToString()}";
            }
        }
    }
}
