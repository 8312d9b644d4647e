/*
 * Runs a local proxy that takes client CONNECT tunnels and plain HTTP requests. Registered modules
 * get each request first. Otherwise hack flags from HttpHackConfig choose a direct connection, an
 * upstream socket proxy line, a relay host or a CDN relay. CONNECT ends in a SocketProxyLogic
 * relay that the handling thread polls until a side disconnects. Every other verb funnels into
 * handleRequest, which sends through a Java HttpURLConnection, copies and filters headers, and
 * then either streams the body or buffers it to inject script and compute Content-Length. The
 * static helpers rotate through a proxy line's hosts with retries, and each stops its loop as soon
 * as StaticData.CheckNoExpires reads false.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Linq;
using LitJson;
using HtmlAgilityPack;
using SolvoMex.AndroidCore.Services;
using SolvoMex.AndroidCore.Modules;
using System.IO.Compression;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The base HttpServer dispatches each parsed request to one of the handle*Request overrides
    /// below, according to its verb.
    /// </summary>
    class LocalProxyServer : HttpServer
    {
        /// <summary>
        /// The listener is created with the Socks5 work type, so the base class decides how
        /// incoming connections are framed before they reach the handlers.
        /// </summary>
        public LocalProxyServer(IPAddress ip, int port)
                : base(ip, port, ProxyServerWorkType.Socks5)
        {
        }

        /// <summary>
        /// Tries the line's socket hosts in rotation until HttpProxySocketConnecter yields a
        /// socket, and returns that socket with its stream in NetStream. It returns null when
        /// ProxysInfo is null, when every attempt fails, when expiry stops the loop, or at once on
        /// TokenInvalid.
        /// </summary>
        public static Socket ConnectSocketProxy(ProxyLineInfo ProxysInfo, string remote_addr, int remote_port, out Stream NetStream, bool DisableSSL = false)
        {
            Socket proxy_socket = null;
            // NetStream is assigned before any branch, so each return path leaves the out
            // parameter set, and set to null on failure.
            NetStream = null;
            if (ProxysInfo != null)
            {
                // A count of 1 to 4 is raised to 5. With 2 hosts, the loop makes 5 attempts and
                // GetNextSocketHost cycles A, B, A, B, A. A count of 0 skips the loop entirely,
                // and counts above 5 are used as they are.
                var loop_count = ProxysInfo.GetSocketCount();
                if (loop_count > 0 && loop_count < 5)
                {
                    loop_count = 5;
                }

                for (int i = 0; i < loop_count; ++i)
                {
                    // The flag is re-read before every attempt, so an expiry that happens during
                    // the retries ends the loop early with no socket.
                    if (!StaticData.CheckNoExpires)
                    {
                        break;
                    }

                    var ProxyInfo = ProxysInfo.GetNextSocketHost();
                    var proxy_addr = ProxyInfo.ServerHost;
                    // The SSL port is used only when config enables SSL, the line has a nonzero
                    // SSL port and the caller did not pass DisableSSL. In every other case, the
                    // plain socket port is used and need_ssl is false.
                    int proxy_port = ProxysInfo.SslSocketPort;
                    var need_ssl = true;
                    if ((!Config.SystemConfig.ProxyUseSsl || proxy_port == 0) || DisableSSL)
                    {
                        proxy_port = ProxysInfo.GetSocketPort();
                        need_ssl = false;
                    }
                    var is_org_http_proxy = ProxyInfo.IsOrgHttpProxyServer;

                    string[] host_info = proxy_addr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (host_info.Length > 0)
                    {
                        proxy_addr = host_info[0];
                    }
                    if (host_info.Length > 1)
                    {
                        try
                        {
                            proxy_port = Convert.ToInt32(host_info[1]);
                        }
                        catch
                        {
                        }
                    }

                    Socket tmp_proxy_socket = null;
                    Stream tmp_proxy_stream = null;
                    // Results land in temporaries, so a failed attempt never overwrites NetStream.
                    // The outputs are copied out only when a socket comes back.
                    var connect_status = HttpProxySocketConnecter.ConnectSocketProxy(proxy_addr, proxy_port, remote_addr, remote_port, out tmp_proxy_socket, out tmp_proxy_stream, need_ssl, is_org_http_proxy);

                    // An invalid token ends the search without trying the remaining hosts.
                    if (connect_status == HttpProxySocketConnectStatus.TokenInvalid)
                    {
                        return null;
                    }
                    if (tmp_proxy_socket != null)
                    {
                        proxy_socket = tmp_proxy_socket;
                        NetStream = tmp_proxy_stream;
                        break;
                    }
                    else
                    {
                        // Waits one second between failed attempts. Five failures therefore cost
                        // at least five seconds on top of the connect times.
                        Thread.Sleep(1000);
                    }
                }

                // The all-hosts-failed time is recorded only for this one line type.
                if (proxy_socket == null && ProxysInfo.ProxyType == ProxyServerType.MediaSocketJpProxyChinaJump)
                {
                    StaticData.MediaSocketJpProxyChinaJumpLastAllErrorTime = DateTime.UtcNow;
                }
            }

            return proxy_socket;
        }

        /// <summary>
        /// Probes up to five hosts, or fewer if the line has fewer, with a plain TCP connect capped
        /// at 5 seconds each. It closes the probe socket and returns the first reachable host's
        /// info. The caller gets only the host info and must open its own connection. Returns null
        /// when ProxysInfo is null, no host connects, or expiry stops the loop.
        /// </summary>
        public static ProxyServerInfo GetNextWorkingSocketProxy(ProxyLineInfo ProxysInfo)
        {
            if (ProxysInfo != null)
            {
                TimeOutService timer = new TimeOutService();
                // Unlike ConnectSocketProxy, small counts are not raised here. A line with 2 hosts
                // gets only 2 probes.
                for (int i = 0; i < Math.Min(ProxysInfo.GetSocketCount(), 5); ++i)
                {
                    if (!StaticData.CheckNoExpires)
                    {
                        break;
                    }

                    var ProxyInfo = ProxysInfo.GetNextSocketHost();
                    string proxy_addr = ProxyInfo.ServerHost;
                    // The plain socket port is used, never the SSL port, unless the host string
                    // carries its own ":port".
                    int proxy_port = ProxysInfo.GetSocketPort();

                    var host_info = proxy_addr.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (host_info.Length > 0)
                    {
                        proxy_addr = host_info[0];
                    }
                    if (host_info.Length > 1)
                    {
                        try
                        {
                            proxy_port = Convert.ToInt32(host_info[1]);
                        }
                        catch
                        {
                        }
                    }

                    Socket temp_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    var bResult = NetworkHookService.ProtectSocket((int)temp_socket.Handle);
                    temp_socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);

                    try
                    {
                        // A false return from doAction means the 5-second limit passed. Throwing
                        // turns that timeout into the same cleanup path as a connect error.
                        if (!timer.doAction(() =>
                        {
                            temp_socket.Connect(proxy_addr, proxy_port);
                        }, 5 * 1000))
                        {
                            throw new Exception();
                        }
                    }
                    catch
                    {
                        // The failure path tears the socket down and nulls it. The null is what
                        // the check below reads as "this host failed".
                        if (temp_socket != null)
                        {
                            try
                            {
                                temp_socket.Disconnect(true);
                            }
                            catch
                            {
                            }
                            try
                            {
                                temp_socket.Close();
                            }
                            catch
                            {
                            }
                            try
                            {
                                temp_socket.Dispose();
                            }
                            catch
                            {
                            }
                            temp_socket = null;
                        }
                    }
                    // On success, the probe socket is also shut down, and only the host descriptor
                    // leaves this method.
                    if (temp_socket != null)
                    {
                        try
                        {
                            temp_socket.Disconnect(true);
                        }
                        catch
                        {
                        }
                        try
                        {
                            temp_socket.Close();
                        }
                        catch
                        {
                        }
                        try
                        {
                            temp_socket.Dispose();
                        }
                        catch
                        {
                        }
                        return ProxyInfo;
                    }
                    else
                    {
                        // Waits one second before probing the next host.
                        Thread.Sleep(1000);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the CONNECT target, offers it to each module, then connects through an upstream
        /// line chosen by hack flags or directly. It then blocks this thread while SocketProxyLogic
        /// copies bytes both ways.
        /// </summary>
        public override void handleCONNECTRequest(HttpProcessor p)
        {
            // Defaults to 443 when the target has no port. A non-numeric port leaves 443 in place,
            // because the conversion error is swallowed.
            int proxy_port = 443;
            string proxy_addr = string.Empty;
            // A target such as "example.org:8443" splits into host "example.org" and port 8443.
            string[] remote_host = p.http_url.Split(':');
            if (remote_host.Length > 0)
            {
                proxy_addr = remote_host[0];
            }
            try
            {
                if (remote_host.Length > 1)
                {
                    proxy_port = Convert.ToInt32(remote_host[1]);
                }
            }
            catch
            {
            }

            // A blank host or a port outside 0..65535 throws before any socket is opened.
            if (string.IsNullOrWhiteSpace(proxy_addr) || proxy_port < 0 || proxy_port > UInt16.MaxValue)
            {
                throw new Exception();
            }

            Socket proxy_socket = null;
            Stream ProxyStream = null;

            bool IsHandle = false;

            // Modules are asked in ModuleMap order, and the first one that returns true stops the
            // loop. A module may supply the upstream socket through the ref parameter.
            foreach (var item in ModuleManager.ModuleMap.Values)
            {
                IsHandle = item.handleConnectRequest(p, proxy_addr, proxy_port, ref proxy_socket, out ProxyStream);
                if (IsHandle)
                {
                    break;
                }
            }

            if (proxy_socket == null)
            {
                // A module that claimed the request without giving a socket has already dealt with
                // the client, so no relay is started.
                if (IsHandle)
                {
                    return;
                }

                // Upstream proxies are considered only while the expiry check passes. Otherwise
                // the code falls through to a direct connection.
                if (StaticData.CheckNoExpires)
                {
                    // The Uri is built from the host alone, so hack rules for tunnels match by
                    // host. The headers are cloned so the flag lookup cannot alter p.httpHeaders.
                    Uri TestUrl = new Uri("https://" + proxy_addr);

                    var header_copy = p.httpHeaders.Clone();
                    HttpHeaderHackFlag hack_flags = HttpHackConfig.GetUrlHackFlag(TestUrl, ref header_copy);

                    if ((hack_flags & HttpHeaderHackFlag.IsAbort) > 0)
                    {
                        return;
                    }
                    ProxyLineInfo ProxyInfo = null;
                    // Only the first matching flag picks the line, in this precedence: web or
                    // client-socket to NormalHttpProxy, then media, then mobile, then
                    // long-connection.
                    if ((hack_flags & HttpHeaderHackFlag.NeedWebProxy) > 0 || (hack_flags & HttpHeaderHackFlag.NeedClientSocketProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy);
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedMediaSocketProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MediaSocketJpProxy);
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedMobileSocketProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MobileBigDataProxy);
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedLongConnectProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.LongConnectionSocketProxy);
                    }

                    if (ProxyInfo != null)
                    {
                        // The mobile line uses the fast connecter. The others go through the
                        // rotating retry loop above, with SSL allowed.
                        if ((hack_flags & HttpHeaderHackFlag.NeedMobileSocketProxy) > 0)
                        {
                            proxy_socket = HttpProxySocketConnecter.ConnectFastSocketProxy(ProxyInfo, proxy_addr, proxy_port, out ProxyStream, false);
                        }
                        else
                        {
                            proxy_socket = LocalProxyServer.ConnectSocketProxy(ProxyInfo, proxy_addr, proxy_port, out ProxyStream, false);
                        }
                        // Once a line has been chosen, failing to connect through it throws
                        // instead of falling back to a direct connection.
                        if (proxy_socket == null)
                        {
                            throw new Exception();
                        }
                    }
                }
            }

            // Reached when no module supplied a socket and no proxy line applied, including when
            // the expiry check failed.
            if (proxy_socket == null)
            {
                bool bResult;
                // On API levels below 21, a routed hostname that is not an IP literal gets the
                // suffix appended. The EndsWith check keeps the suffix from being added twice.
                if ((int)Android.OS.Build.VERSION.SdkInt < 21)
                {
                    IPAddress tmp_ip_addr = null;
                    if (VpnRouteManager.HostIsNeedRoute(proxy_addr) && !IPAddress.TryParse(proxy_addr, out tmp_ip_addr) && !proxy_addr.EndsWith(".orgaddr.domainhost"))
                    {
                        proxy_addr += ".orgaddr.domainhost";
                    }
                }
                // The socket's address family follows the listener's own address.
                proxy_socket = new Socket(this.ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                proxy_socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
                bResult = NetworkHookService.ProtectSocket((int)proxy_socket.Handle);
                try
                {
                    // A failed connect closes the new socket and rethrows, so the handler exits
                    // with the exception and no relay is started.
                    proxy_socket.Connect(proxy_addr, proxy_port);
                }
                catch
                {
                    proxy_socket.Close();
                    throw;
                }
                ProxyStream = new NetworkStream(proxy_socket);
            }
            // Bytes that the client sent past the CONNECT head, and that were already read, are
            // handed to the relay first. The buffer is then cleared so those bytes cannot be
            // replayed.
            SocketProxyLogic Relay = new SocketProxyLogic(p.client.Client, proxy_socket, ProxyStream);
            Relay.Start(p.ClientReadedBytes.ToArray());
            p.ClientReadedBytes.Clear();

            // The relay does the copying. This loop only checks the state of both sockets and the
            // relay every 500 ms, and it leaves as soon as either side drops.
            while (true)
            {
                if (!SocketHelper.SocktIsConnected(p.client.Client) || !SocketHelper.SocktIsConnected(proxy_socket))
                {
                    break;
                }

                if (Relay.Closed)
                {
                    break;
                }

                Thread.Sleep(500);
            }
            // Close runs when the polling loop ends normally. It does not run if an exception
            // escapes earlier in the method.
            Relay.Close();
            Relay = null;
        }

        /// <summary>
        /// Serves a few built-in resources, normalizes the URL, applies the Second-Send-Url
        /// override and passes the rest to handleRequest. Every exception is swallowed, so a
        /// failing GET leaves the client without a reply.
        /// </summary>
        public override void handleGETRequest(HttpProcessor p)
        {
            try
            {
                // This is compared before the URL is made absolute, so only the origin-form path
                // matches (case-insensitively), on any host.
                if (p.http_url.ToLower() == "/solvomex-pre-jquery.min.js")
                {
                    p.writeClientReturn(HttpStatusCode.OK, new Dictionary<string, string>() { { "Content-Type", "text/javascript; charset=UTF-8" } }, ResourceHelper.GetResourceBytes("pre-jquery.min.js"));
                    return;
                }

                if (p.http_url.Length > 0 && p.http_url.Substring(0, 1) == "/")
                {
                    p.http_url = "http://" + p.httpHeaders.Get("host") + p.http_url;
                }
                Uri url = new Uri(p.http_url);

                // These path checks ignore the host, so any site's "/SolvoMexLogoImage" path is
                // answered locally.
                if (url.AbsolutePath == "/SolvoMexLogoImage")
                {
                    p.writeClientReturn(HttpStatusCode.OK, new Dictionary<string, string>() { { "Content-Type", "image/png" } }, ResourceHelper.GetResourceBytes("app.ico"));
                    return;
                }
                else if (url.AbsolutePath == "/WebAppManifest")
                {
                    // The query holds URL-encoded JSON. For example,
                    // "?%7B%22module%22%3A%22X%22%7D" decodes to {"module":"X"}. The "module"
                    // value must parse as a ModuleKeys name that ModuleMap contains. Otherwise, or
                    // when GetWebAppManifestData throws, nothing is written to the client.
                    var value = UrlUtility.UrlDecode(url.Query.TrimStart('?'));
                    JsonData body = JsonMapper.ToObject(value);
                    var mid = body["module"].ToString();
                    ModuleKeys tmp_module_key;
                    if (Enum.TryParse<ModuleKeys>(mid, out tmp_module_key))
                    {
                        if (ModuleManager.ModuleMap.ContainsKey(tmp_module_key))
                        {
                            try
                            {
                                var body_str = ModuleManager.ModuleMap[tmp_module_key].GetWebAppManifestData(body);
                                p.writeClientReturn(HttpStatusCode.OK, new Dictionary<string, string>()
                                {
                                    { "Access-Control-Allow-Origin", "*" },
                                    { "Content-Type", "binary/octet-stream" },
                                    { "Cache-Control", "no-cache" },
                                    { "Pragma", "no-cache" }
                                }, System.Text.UTF8Encoding.UTF8.GetBytes(body_str));
                            }
                            catch
                            {
                            }
                        }
                    }
                    return;
                }
                else if (Path.GetFileName(url.AbsolutePath).ToLower() == "crossdomain.xml")
                {
                    p.writeClientReturn(HttpStatusCode.OK, new Dictionary<string, string>() { { "Content-Type", "text/xml" } }, ResourceHelper.GetResourceBytes("crossdomain_all.xml"));
                    return;
                }

                // A non-blank Second-Send-Url header replaces the target. Parsing it here makes a
                // malformed value throw into the swallowing catch before any request is sent.
                if (p.httpHeaders.ContainsKey("Second-Send-Url"))
                {
                    var redirect_url = p.httpHeaders.Get("Second-Send-Url");
                    if (!string.IsNullOrWhiteSpace(redirect_url))
                    {
                        p.http_url = redirect_url;
                        url = new Uri(p.http_url);
                    }
                }

                // handleRequest reparses p.http_url itself, so the local url value is not passed
                // on.
                handleRequest(HttpRequestMethod.GET, p);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same normalization and override as GET, but it has no built-in resources and no
        /// catch. A bad URL throws out to the base server.
        /// </summary>
        public override void handlePOSTRequest(HttpProcessor p)
        {
            if (p.http_url.Length > 0 && p.http_url.Substring(0, 1) == "/")
            {
                p.http_url = "http://" + p.httpHeaders.Get("host") + p.http_url;
            }
            Uri url = new Uri(p.http_url);

            if (p.httpHeaders.ContainsKey("Second-Send-Url"))
            {
                var redirect_url = p.httpHeaders.Get("Second-Send-Url");
                if (!string.IsNullOrWhiteSpace(redirect_url))
                {
                    p.http_url = redirect_url;
                    url = new Uri(p.http_url);
                }
            }
            handleRequest(HttpRequestMethod.POST, p);
        }

        /// <summary>
        /// The remaining verbs skip the override and go straight to the shared pipeline, which
        /// normalizes origin-form URLs itself.
        /// </summary>
        public override void handleOPTIONSRequest(HttpProcessor p)
        {
            handleRequest(HttpRequestMethod.OPTIONS, p);
        }

        public override void handlePUTRequest(HttpProcessor p)
        {
            handleRequest(HttpRequestMethod.PUT, p);
        }

        public override void handleHEADRequest(HttpProcessor p)
        {
            handleRequest(HttpRequestMethod.HEAD, p);
        }

        public override void handleDELETERequest(HttpProcessor p)
        {
            handleRequest(HttpRequestMethod.DELETE, p);
        }

        /// <summary>
        /// Shared HTTP path. It applies the URL rewrite, lets modules claim the request, and turns
        /// hack flags into a route (redirect, relay, CDN relay, Java proxy or direct). It then
        /// writes the status, the filtered headers and the body back to the client.
        /// </summary>
        private void handleRequest(HttpRequestMethod method, HttpProcessor p)
        {
            if (p.http_url.Length > 0 && p.http_url[0] == '/')
            {
                p.http_url = "http://" + p.httpHeaders.Get("host") + p.http_url;
            }
            Uri url = new Uri(p.http_url);

            // The S3 rewrite happens before the modules run, so they see the rewritten URL and
            // Host header.
            UrlHack(ref url, p);

            Dictionary<string, string> NewHeader = new Dictionary<string, string>();

            // A module can consume the request by returning true. It can also change url or add
            // NewHeader entries, which later fill in response headers that the origin did not
            // send.
            foreach (var module in ModuleManager.ModuleMap.Values)
            {
                if (module.handleHttpRequest(method, p, ref url, ref NewHeader))
                {
                    return;
                }
            }

            HttpHeaderMapInfo header_copy;
            // From here on, the request is sent with the cloned headers. The flag lookup and the
            // marker removals below edit only the copy.
            header_copy = p.httpHeaders.Clone();

            HttpHeaderHackFlag hack_flags = HttpHackConfig.GetUrlHackFlag(url, ref header_copy);

            if ((hack_flags & HttpHeaderHackFlag.IsAbort) > 0)
            {
                return;
            }

            // When GetMovedUrl yields nothing, the redirect flag is ignored and the request
            // proceeds normally.
            if ((hack_flags & HttpHeaderHackFlag.NeedRedirect) > 0)
            {
                var redirect_url = HttpHackConfig.GetMovedUrl(url);
                if (!string.IsNullOrWhiteSpace(redirect_url))
                {
                    p.writeClientReturn(HttpStatusCode.Redirect, new Dictionary<string, string>()
                        {
                            {"Location", redirect_url}
                        });
                    return;
                }
            }

            // The Host replacement takes precedence over the trailing-dot form. The trailing-dot
            // form turns "example.org" into "example.org.".
            if ((hack_flags & HttpHeaderHackFlag.NeedReplaceHostToBaidu) > 0)
            {
                header_copy.Set("Host", "cca");
            }
            else if ((hack_flags & HttpHeaderHackFlag.NeedPlusHostPort) > 0)
            {
                header_copy.Set("Host", header_copy.Get("Host") + ".");
            }

            // For non-HTTPS URLs whose extension is listed, client-socket routing is swapped for
            // NeedSocketProxy. Clearing the flag keeps the request out of the relay branch further
            // down, unless MustClientSocketProxy is also set.
            if (url.Scheme != "https" && (hack_flags & HttpHeaderHackFlag.NeedClientSocketProxy) > 0)
            {
                if (Constants.NeedSocketFileExtensions.Contains(Path.GetExtension(url.AbsolutePath).ToLower()))
                {
                    hack_flags &= ~HttpHeaderHackFlag.NeedClientSocketProxy;
                    hack_flags |= HttpHeaderHackFlag.NeedSocketProxy;
                }
            }
            // PUT requests never use client-socket routing, whatever their scheme, unless the Must
            // flag forces it.
            if (method == HttpRequestMethod.PUT)
            {
                if ((hack_flags & HttpHeaderHackFlag.NeedClientSocketProxy) > 0)
                {
                    hack_flags &= ~HttpHeaderHackFlag.NeedClientSocketProxy;
                    hack_flags |= HttpHeaderHackFlag.NeedSocketProxy;
                }
            }

            var tmp_ext = Path.GetExtension(url.AbsolutePath).ToLower();
            // In country "CN", a GET or CUSTOM request with any flag set, a listed static
            // extension other than ".html" and no opt-out header has all its flags replaced by
            // NeedHttpCdnProxy alone. For example, "/img/a.PNG" gives ".png" and takes the CDN
            // relay if ".png" is listed.
            if (StaticData.Country == "CN")
            {
                if ((method == HttpRequestMethod.GET || method == HttpRequestMethod.CUSTOM))
                {
                    if (hack_flags != HttpHeaderHackFlag.None && tmp_ext != ".html" && Constants.StaticFileExtensions.Contains(tmp_ext) && !header_copy.ContainsKey("SolvoMex-No-Static-Url"))
                    {
                        hack_flags = HttpHeaderHackFlag.NeedHttpCdnProxy;
                    }
                }
            }

            // Both marker headers come from the client side. They are stripped from the copy so
            // the origin never receives them, and their presence is recorded in the flags.
            bool isNeedHttpClient = false;
            if (header_copy.ContainsKey("SolvoMex-Need-Http-Client"))
            {
                header_copy.Remove("SolvoMex-Need-Http-Client");
                isNeedHttpClient = true;
            }

            // When this marker is present and the response lacks Content-Length, the body is
            // buffered so an exact length can be sent.
            bool forceAddEncoding = false;
            if (header_copy.ContainsKey("SolvoMex-Must-Return-Content-Length"))
            {
                header_copy.Remove("SolvoMex-Must-Return-Content-Length");
                forceAddEncoding = true;
            }

            {
                // The URL is rebuilt from its parts. It equals p.http_url only when the client's
                // string already had this exact form and nothing rewrote it.
                string sendUrl = url.Scheme + "://" + url.Authority + url.PathAndQuery;

                Java.Net.HttpURLConnection conn = null;
                try
                {
                    Java.Net.Proxy proxyInfo = null;
                    ProxyLineInfo ProxyInfo = null;
                    // The same precedence as CONNECT applies. The mobile line instead hands the
                    // whole request to HttpProxyFileDownloadLogic and returns without using a
                    // connection here.
                    if ((hack_flags & HttpHeaderHackFlag.NeedWebProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy);
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedMediaSocketProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MediaSocketJpProxy);
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedMobileSocketProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MobileBigDataProxy);
                        var tmp_downloader = new HttpProxyFileDownloadLogic(p.http_url, header_copy, ProxyInfo, p);
                        tmp_downloader.Start();
                        return;
                    }
                    else if ((hack_flags & HttpHeaderHackFlag.NeedLongConnectProxy) > 0)
                    {
                        ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.LongConnectionSocketProxy);
                    }
                    // On API levels below 21, a request with no line and no web-proxy flag falls
                    // back to the mobile line. This happens only when the rebuilt URL matches the
                    // client's URL exactly, which fails after the S3 rewrite, for example.
                    if (ProxyInfo == null && (hack_flags & HttpHeaderHackFlag.NeedWebProxy) == 0 && (hack_flags & HttpHeaderHackFlag.MustWebProxy) == 0 && (int)Android.OS.Build.VERSION.SdkInt < 21)
                    {
                        if (sendUrl == p.http_url)
                        {
                            ProxyInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MobileBigDataProxy);
                        }
                    }
                    if(ProxyInfo != null)
                    {
                        // 获取Socket代理
                        ProxyServerInfo SocketProxyInfo = ProxyInfo.GetNextSocketHost();
                        // Only the next host is taken, with no retry. A ":port" inside the host
                        // string overrides the line's socket port, as in the helpers above.
                        string proxyHost = SocketProxyInfo.ServerHost;
                        int proxyPort = ProxyInfo.GetSocketPort();
                        string[] host_info = proxyHost.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (host_info.Length > 0)
                        {
                            proxyHost = host_info[0];
                        }
                        if (host_info.Length > 1)
                        {
                            try
                            {
                                proxyPort = Convert.ToInt32(host_info[1]);
                            }
                            catch
                            {
                            }
                        }
                        proxyInfo = new Java.Net.Proxy(Java.Net.Proxy.Type.Http, new Java.Net.InetSocketAddress(proxyHost, proxyPort));
                        sendUrl = BitConverter.ToString(Encoding.ASCII.GetBytes(url.Host)).Replace("-", "").ToLower();
                        string port_str = "";
                        if ((url.Scheme == "http" && url.Port != 80) || (url.Scheme == "https" && url.Port != 443))
                        {
                            port_str = ":" + url.Port.ToString();
                        }
                        sendUrl = url.Scheme + "://vt1" + sendUrl + ".bba.com" + port_str + url.PathAndQuery;
                        // The token is sent as Basic credentials with "x" as the password. The
                        // client's Host header is dropped so it cannot contradict the rewritten
                        // URL.
                        header_copy.Set("Proxy-Authorization", string.Format("Basic {0}", Convert.ToBase64String(Encoding.ASCII.GetBytes(StaticData.ApiServerToken + ":x"))));
                        header_copy.Remove("Host");
                    }

                    // proxyServer is set only in the two relay branches, where it receives the
                    // Fail or Succeed bookkeeping. IsPing marks responses whose first body bytes
                    // are transformed below.
                    ProxyServerInfo proxyServer = null;
                    bool IsPing = false;
                    try
                    {
                        // This relay takes a host from the NormalHttpProxy line's GetNextHost, not
                        // a socket host. The Must flag forces it even after the swaps above
                        // cleared the Need flag.
                        if ((hack_flags & HttpHeaderHackFlag.NeedClientSocketProxy) > 0 || (hack_flags & HttpHeaderHackFlag.MustClientSocketProxy) > 0)
                        {
                            proxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
                            conn = HttpHelper.HttpSendByRalvaRoWeb(proxyServer, method, sendUrl, header_copy, p.inputStream, 0, null);
                            IsPing = true;
                        }
                        else if ((hack_flags & HttpHeaderHackFlag.NeedHttpCdnProxy) > 0)
                        {
                            // The CDN relay scheme follows the SSL setting, and the request is
                            // tagged with a static-URL marker header.
                            proxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.HttpCdnProxy).GetNextHost();
                            if (Config.SystemConfig.ProxyUseSsl)
                            {
                                proxyServer.Method = "https";
                            }
                            else
                            {
                                proxyServer.Method = "http";
                            }
                            header_copy.Set("SolvoMex-Static-Url", "1");
                            conn = HttpHelper.HttpSendByRalvaRoWeb(proxyServer, method, sendUrl, header_copy, p.inputStream, 0, null);
                            IsPing = true;
                        }
                        else
                        {
                            // Non-relay sends get a 20-second timeout and use the Java proxy when
                            // a line was chosen. The relay sends pass 0 and no proxy.
                            conn = HttpHelper.HttpSend(method, sendUrl, header_copy, p.inputStream, 20 * 1000, proxyInfo);
                        }
                    }
                    catch
                    {
                        // A send failure or a missing connection counts once against the chosen
                        // relay host, and the client then gets no reply.
                        if (proxyServer != null)
                        {
                            proxyServer.Fail();
                        }
                        return;
                    }

                    // A null connection counts as a relay failure, and the client again receives
                    // no reply.
                    if (conn == null)
                    {
                        if (proxyServer != null)
                        {
                            proxyServer.Fail();
                        }

                        return;
                    }

                    conn.ReadTimeout = 60 * 1000; // 60秒
                    if (proxyServer != null)
                    {
                        // Success is recorded as soon as a connection exists. A later failure
                        // while reading the body does not count against the host.
                        proxyServer.Succeed();
                    }

                    // The status line goes out first, so an error after this point leaves the
                    // client with a partial response.
                    p.writeClientLine(string.Format("HTTP/1.1 {0} {1}", (int)conn.ResponseCode, conn.ResponseMessage));

                    var remote_header = HttpHelper.GetHeaderByResponse(conn);

                    // Injection applies only when some flag is set and Content-Type contains
                    // "text/html", as in "text/html; charset=utf-8".
                    var needReplace = hack_flags != HttpHeaderHackFlag.None && remote_header.ContainsKey("Content-Type") && remote_header.Get("Content-Type").IndexOf("text/html") > -1;

                    bool bNeedReproduceBody = needReplace;
                    if (forceAddEncoding && !remote_header.ContainsKey("Content-Length"))
                    {
                        bNeedReproduceBody = true;
                    }

                    // A buffered body is decompressed and given a fresh Content-Length after it is
                    // read. The origin's encoding and framing headers would then be wrong, so they
                    // are dropped.
                    HashSet<string> IgnoreKeys = new HashSet<string>();
                    if (bNeedReproduceBody)
                    {
                        IgnoreKeys.UnionWith(new HashSet<string>()
                        {
                            "content-encoding",
                            "transfer-encoding",
                            "content-length"
                        });
                    }
                    else
                    {
                        // A passed-through gzip body is re-chunked, so the origin's Content-Length
                        // and Transfer-Encoding are dropped to avoid sending two framings.
                        if (remote_header.Get("Content-Encoding") == "gzip" || remote_header.Get("Content-Encoding") == "x-gzip")
                        {
                            IgnoreKeys.UnionWith(new HashSet<string>()
                            {
                                "content-length",
                                "transfer-encoding"
                            });
                        }
                    }

                    // NewHeader only fills gaps. A header the origin already sent keeps the
                    // origin's value.
                    if (NewHeader.Count > 0)
                    {
                        foreach (var header in NewHeader)
                        {
                            if (!remote_header.ContainsKey(header.Key))
                            {
                                remote_header.Set(header.Key, header.Value);
                            }
                        }
                    }

                    // This marker header is consumed here and never forwarded. A value of "true"
                    // turns the relay byte transform off.
                    if (remote_header.ContainsKey("SolvoMex-Static-Redirect"))
                    {
                        if (remote_header.Get("SolvoMex-Static-Redirect") == "true")
                        {
                            IsPing = false;
                        }
                        remote_header.Remove("SolvoMex-Static-Redirect");
                    }

                    bool isTransferEncodingChunked = false;
                    // Each header is written with its original casing through GetOrgKey.
                    foreach (var header in remote_header.GetAllLowerKeys())
                    {
                        // When cookie-row is present, the origin's Set-Cookie lines are skipped.
                        // cookie-row holds a JSON array of strings, each written as its own
                        // Set-Cookie line, so ["a=1","b=2"] gives two lines. Malformed JSON yields
                        // no cookies, and cookie-row itself is never forwarded.
                        if (header == "set-cookie" && remote_header.ContainsKey("cookie-row"))
                        {
                            continue;
                        }
                        if (header == "cookie-row")
                        {
                            try
                            {
                                var tmp_json_array = JsonMapper.ToObject(remote_header.Get(header));
                                if (tmp_json_array != null && tmp_json_array.IsArray)
                                {
                                    foreach (JsonData json_item in tmp_json_array)
                                    {
                                        if (json_item != null && json_item.IsString)
                                        {
                                            p.writeClientLine(string.Format("Set-Cookie: {0}", json_item.ToString()));
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            continue;
                        }
                        // Content-Encoding is never copied in this loop. Only the gzip
                        // pass-through branch below writes it back.
                        if (header == "content-encoding" || IgnoreKeys.Contains(header))
                        {
                            continue;
                        }
                        // Any Transfer-Encoding header that survives IgnoreKeys turns on chunk
                        // framing below, but only if the connection reports no content length.
                        if (header == "transfer-encoding")
                        {
                            isTransferEncodingChunked = true;
                        }
                        p.writeClientLine(string.Format("{0}: {1}", remote_header.GetOrgKey(header), remote_header.Get(header)));
                    }
                    // The headers are flushed here. The terminating blank line is written later,
                    // so more header lines can still be added.
                    p.flashClientStream();

                    Stream responseStream = null;
                    // Only 200 and 206 read the normal stream. Error statuses read the error
                    // stream, and so does a 200/206 whose input stream throws, so the status line
                    // already written is followed by whatever body the server produced; other
                    // statuses have no error stream and read the normal one.
                    if ((int)conn.ResponseCode == 200 || (int)conn.ResponseCode == 206)
                    {
                        try
                        {
                            responseStream = conn.InputStream;
                        }
                        catch (IOException)
                        {
                            responseStream = conn.ErrorStream;
                        }
                    }
                    else
                    {
                        responseStream = (int)conn.ResponseCode >= 400 ? conn.ErrorStream : conn.InputStream;
                    }

                    // ContentLength is -1 when the response does not declare a length. That value,
                    // together with the chunked flag, selects chunk framing below.
                    long content_length = conn.ContentLength;

                    // A gzip body that is neither buffered nor relayed is passed through
                    // compressed, with chunked framing forced. In every other case, it is
                    // decompressed so the byte transform and script injection work on plain bytes.
                    if ((remote_header.Get("Content-Encoding") == "gzip" || remote_header.Get("Content-Encoding") == "x-gzip"))
                    {
                        if (!bNeedReproduceBody && !IsPing)
                        {
                            isTransferEncodingChunked = true;
                            content_length = -1;
                            p.writeClientLine(string.Format("{0}: {1}", "Transfer-Encoding", "chunked"));
                            p.writeClientLine(string.Format("{0}: {1}", "Content-Encoding", remote_header.Get("Content-Encoding")));
                        }
                        else
                        {
                            responseStream = new GZipStream(responseStream, CompressionMode.Decompress);
                        }
                    }

                    // Streamed responses end their headers now. Buffered ones add Content-Length
                    // and the blank line only after the whole body is known.
                    if (!bNeedReproduceBody)
                    {
                        p.writeClientLine("");
                        p.flashClientStream();
                    }

                    using (responseStream)
                    {
                        byte[] OutputBody = null;
                        Stream ToClientStream = null;
                        if (bNeedReproduceBody)
                        {
                            ToClientStream = new MemoryStream();
                        }
                        else
                        {
                            ToClientStream = p.outputStream.BaseStream;
                        }

                        // Responses are read 20480 bytes at a time. In chunked mode, each read
                        // becomes exactly one chunk.
                        byte[] buffer = new byte[20480];
                        int nRead = 0;
                        nRead = responseStream.Read(buffer, 0, buffer.Length);
                        // For relayed bodies, reading continues until at least four bytes are in
                        // hand or the stream ends. Reads of 2 and then 3 bytes give nRead 5, so
                        // the transform always covers bytes 0 to 3 of the body.
                        while (IsPing && nRead > 0 && nRead < 4)
                        {
                            int more = responseStream.Read(buffer, nRead, buffer.Length - nRead);
                            if (more <= 0)
                            {
                                break;
                            }
                            nRead += more;
                        }

                        // For relayed responses (IsPing), the first four bytes of the body are
                        // XORed with a fixed key before anything is forwarded; the first buffer is
                        // filled to four bytes first. A body shorter than that is passed through.
                        if (nRead > 3 && IsPing)
                        {
                            buffer[0] = (byte)(buffer[0] ^ 0x53);
                            buffer[1] = (byte)(buffer[1] ^ 0x54);
                            buffer[2] = (byte)(buffer[2] ^ 0x4C);
                            buffer[3] = (byte)(buffer[3] ^ 0x4E);
                        }

                        // Each read becomes one chunk. A full 20480-byte read is written as
                        // "5000\r\n", the data, then "\r\n", since 20480 is 0x5000.
                        while (nRead > 0)
                        {
                            if (isTransferEncodingChunked && content_length < 0)
                            {
                                byte[] len = Encoding.ASCII.GetBytes(nRead.ToString("x") + "\r\n");
                                ToClientStream.Write(len, 0, len.Length);
                            }
                            ToClientStream.Write(buffer, 0, nRead);
                            if (isTransferEncodingChunked && content_length < 0)
                            {
                                byte[] len = Encoding.ASCII.GetBytes("\r\n");
                                ToClientStream.Write(len, 0, len.Length);
                            }
                            ToClientStream.Flush();
                            nRead = responseStream.Read(buffer, 0, buffer.Length);
                        }

                        // The zero-length chunk ends the chunked body once the origin stream is
                        // exhausted.
                        if (isTransferEncodingChunked && content_length < 0)
                        {
                            byte[] len = Encoding.ASCII.GetBytes("0\r\n\r\n");
                            ToClientStream.Write(len, 0, len.Length);
                        }
                        ToClientStream.Flush();

                        if (bNeedReproduceBody)
                        {
                            // The whole body is now in memory. For buffered responses, nothing has
                            // been written yet after the headers.
                            OutputBody = ((MemoryStream)ToClientStream).ToArray();

                            if (needReplace)
                            {
                                // The injected block declares IsDebug, optionally adds a
                                // host-specific script, and always ends with the footer script.
                                var append_js = @"<script type=""text/javascript"">" + "\r\n";

                                append_js += "var IsDebug = false;\r\n";

                                // This extra script is added only for pages under that host's
                                // gadget path.
                                if (url.Host == "www.dmm.com" && url.AbsolutePath.StartsWith("/netgame/social/-/gadgets/"))
                                {
                                    append_js += ResourceHelper.GetJavascript("osapi_ifr-min.js") + "\r\n";
                                }

                                // 去除艦隊廣告頂欄
                                if (url.Host == "www.dmm.com" && url.AbsolutePath.StartsWith("/netgame/social/-/gadgets/"))
                                {
                                    // Only one app path, with a query starting "?WebApp", is
                                    // parsed as HTML. Each of the four XPath selections may match
                                    // nothing, in which case it is skipped. The page is then
                                    // re-serialized and re-encoded as UTF-8, whatever its original
                                    // charset.
                                    if (url.AbsolutePath.IndexOf("/app_id=854854/") > -1 && url.Query.StartsWith("?WebApp"))
                                    {
                                        var body_html = Encoding.UTF8.GetString(OutputBody);
                                        HtmlDocument Doc = new HtmlDocument();
                                        Doc.LoadHtml(body_html);
                                        var Nodes = Doc.DocumentNode.SelectNodes("//div[@class='dmm-ntgnavi']");
                                        if (Nodes != null)
                                        {
                                            foreach (var item in Nodes)
                                            {
                                                item.Remove();
                                            }
                                        }
                                        Nodes = Doc.DocumentNode.SelectNodes("//div[@id='foot']");
                                        if (Nodes != null)
                                        {
                                            foreach (var item in Nodes)
                                            {
                                                item.Remove();
                                            }
                                        }
                                        Nodes = Doc.DocumentNode.SelectNodes("//div[@id='ntg-recommend']");
                                        if (Nodes != null)
                                        {
                                            foreach (var item in Nodes)
                                            {
                                                item.Remove();
                                            }
                                        }
                                        Nodes = Doc.DocumentNode.SelectNodes("//div[@class='area-naviapp mg-t20']");
                                        if (Nodes != null)
                                        {
                                            foreach (var item in Nodes)
                                            {
                                                item.Remove();
                                            }
                                        }
                                        body_html = Doc.DocumentNode.OuterHtml;
                                        OutputBody = Encoding.UTF8.GetBytes(body_html);
                                    }
                                }

                                append_js += ResourceHelper.GetJavascript("all_footer.js") + "\r\n";

                                append_js += "</script>";

                                // The script block is placed just before the "</html>" marker in
                                // the byte body.
                                OutputBody = Tools.ReplaceBytes(OutputBody, Encoding.ASCII.GetBytes("</html>"), Encoding.ASCII.GetBytes(append_js + "</html>"), true);
                            }

                            // The length is taken from the final bytes. For example, a 1000-byte
                            // page plus a 200-byte script block gives Content-Length 1200.
                            p.writeClientLine(string.Format("Content-Length: {0}", OutputBody.Length.ToString()));
                            p.writeClientLine("");

                            p.flashClientStream();

                            // 返回回复内容
                            p.outputStream.BaseStream.Write(OutputBody, 0, OutputBody.Length);
                            p.flashClientStream();
                        }
                    }
                    // The stream is closed again after the using block. The second Close is on an
                    // already-disposed stream.
                    responseStream.Close();
                    responseStream.Dispose();
                    responseStream = null;
                }
                finally
                {
                    // The connection is released on every path that obtained one, including the
                    // early returns after the send.
                    if (conn != null)
                    {
                        conn.Disconnect();
                        conn.Dispose();
                        conn = null;
                    }
                }
            }
        }

        private static void UrlHack(ref Uri Url, HttpProcessor p)
        {
            // A path-style S3 URL is rewritten to virtual-hosted style. For example, "/bucket/a/b"
            // on the regional host becomes "bucket.s3.amazonaws.com/a/b". A path with a single
            // segment is left unchanged. The query string is kept.
            if (StaticData.CheckNoExpires && Url.Host == "s3-ap-northeast-1.amazonaws.com")
            {
                // Empty segments are dropped, so "//bucket//a" gives ["bucket", "a"] and the
                // rebuilt path becomes "/a".
                var Paths = Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (Paths != null && Paths.Length > 1)
                {
                    List<string> NewPaths = new List<string>(Paths);
                    var tmpHost = NewPaths[0] + ".s3.amazonaws.com";
                    NewPaths.RemoveAt(0);
                    var tmpPath = "/" + string.Join("/", NewPaths.ToArray());
                    Url = new Uri(Url.Scheme + "://" + tmpHost + tmpPath + Url.Query);
                    // This sets the Host on the request's own headers, not a copy, so the clone
                    // taken later in handleRequest carries the new bucket host.
                    p.httpHeaders.Set("Host", tmpHost);
                }
            }
        }
    }
}
