/*
 * Opens a TCP tunnel to a target through an HTTP proxy. ConnectFastSocketProxy tries a line's
 * socket servers in turn and, for each, calls ConnectSocketProxy: it keeps the socket out of the
 * VPN, connects within 5 s, adds TLS if asked, sends CONNECT and reads the status with ReadStatus.
 * On success the caller owns the socket and stream; on any failure Close disposes both and nulls
 * the out parameters.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using SolvoMex.AndroidCore.Services;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Opens a tunnel to host:port through a proxy line's socket server: a connection kept out
    /// of the VPN, TLS when asked, and an HTTP CONNECT that carries the account's token.
    /// </summary>
    internal static class HttpProxySocketConnecter
    {
        const int ConnectTimeoutMs = 5000;

        public static HttpProxySocketConnectStatus ConnectSocketProxy(string proxyHost, int proxyPort, string host, int port, out Socket socket, out Stream stream, bool useSsl, bool isOrgHttpProxy)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            stream = null;
            try
            {
                NetworkHookService.ProtectSocket((int)socket.Handle);
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
                // Wait gives false after 5000 ms; throwing sends that case to the catch, which
                // closes the socket and reports ConnectionFailed.
                if (!socket.ConnectAsync(proxyHost, proxyPort).Wait(ConnectTimeoutMs))
                {
                    throw new TimeoutException();
                }
                // The stream owns the socket, so disposing it also closes the socket.
                stream = new NetworkStream(socket, true);
                if (useSsl)
                {
                    var ssl = new SslStream(stream, false, HttpHelper.RemoteCertificateValidationCallback);
                    // The certificate is checked against proxyHost, not the target host.
                    ssl.AuthenticateAsClient(proxyHost);
                    stream = ssl;
                }

                var request = new StringBuilder();
                request.AppendFormat("CONNECT {0}:{1} HTTP/1.1\r\nHost: {0}:{1}\r\n", host, port);
                if (!isOrgHttpProxy)
                {
                    // For example, the token "abc" becomes "abc:x", sent as "Basic YWJjOng=".
                    request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.ASCII.GetBytes(StaticData.ApiServerToken + ":x")));
                }
                // The empty line ends the headers; without it the proxy keeps waiting for more.
                request.Append("\r\n");
                var bytes = Encoding.ASCII.GetBytes(request.ToString());
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();

                // This limit bounds only the reply read. It is reset to 0 (no limit) afterwards so
                // later reads on the tunnel are not cut off. A timeout throws and ends in
                // ConnectionFailed.
                socket.ReceiveTimeout = ConnectTimeoutMs;
                var status = ReadStatus(stream);
                socket.ReceiveTimeout = 0;
                if (status == 200)
                {
                    return HttpProxySocketConnectStatus.Success;
                }
                Close(ref socket, ref stream);
                // Only 407 means TokenInvalid. Any other status, including 0 for an unreadable
                // reply, is ConnectionFailed.
                return status == 407 ? HttpProxySocketConnectStatus.TokenInvalid : HttpProxySocketConnectStatus.ConnectionFailed;
            }
            catch
            {
                Close(ref socket, ref stream);
                return HttpProxySocketConnectStatus.ConnectionFailed;
            }
        }

        /// <summary>
        /// Reads the proxy's reply up to its blank line and returns its status code.
        /// </summary>
        static int ReadStatus(Stream stream)
        {
            var head = new StringBuilder();
            // Reading one byte at a time takes nothing past the header, so the tunnel's first
            // bytes stay in the stream.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int c = stream.ReadByte();
                if (c < 0)
                {
                    // The stream ended before the blank line.
                    return 0;
                }
                head.Append((char)c);
            }
            var parts = head.ToString().Split(' ');
            // "HTTP/1.1 200 Connection established" gives parts[1] = "200". A non-numeric code
            // throws, and the caller turns that into ConnectionFailed.
            return parts.Length > 1 ? Convert.ToInt32(parts[1]) : 0;
        }

        static void Close(ref Socket socket, ref Stream stream)
        {
            try
            {
                stream?.Dispose();
                socket?.Close();
            }
            catch
            {
            }
            // Nulling the refs keeps the caller's out values from pointing at disposed objects.
            socket = null;
            stream = null;
        }

        /// <summary>
        /// A tunnel through the first of the line's socket servers that answers; null when none
        /// does, the token is refused, or the account is not paid.
        /// </summary>
        public static Socket ConnectFastSocketProxy(ProxyLineInfo line, string host, int port, out Stream stream, bool disableSsl)
        {
            stream = null;
            // The loop makes at most one pass per socket server and stops early once
            // CheckNoExpires is false.
            for (int i = 0; i < line.GetSocketCount() && StaticData.CheckNoExpires; i++)
            {
                var server = line.GetNextSocketHost();
                var use_ssl = !disableSsl && Config.SystemConfig.ProxyUseSsl && line.SslSocketPort > 0;
                Socket socket;
                var status = ConnectSocketProxy(server.ServerHost, use_ssl ? line.SslSocketPort : line.GetSocketPort(), host, port, out socket, out stream, use_ssl, server.IsOrgHttpProxyServer);
                if (status == HttpProxySocketConnectStatus.Success)
                {
                    return socket;
                }
                // Every failed server is marked, including the one that refused the token.
                server.Fail();
                if (status == HttpProxySocketConnectStatus.TokenInvalid)
                {
                    break;
                }
            }
            // Also reached when the line has no socket servers.
            return null;
        }
    }
}
