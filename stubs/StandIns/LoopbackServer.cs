// Part of the stand-ins for servers that can't be had here: a TCP server on 127.0.0.1 that handles
// each connection on a thread of its own, and the HTTP/1.1 framing they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public abstract class LoopbackServer : IDisposable
    {
        readonly TcpListener listener;

        /// <summary>
        /// Names that lead to servers on this machine: name to a port on 127.0.0.1.
        /// </summary>
        public readonly Dictionary<string, int> HostMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        protected LoopbackServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            Handle(client.GetStream());
                        }
                        catch (Exception ex)
                        {
                            if (!(ex is IOException || ex is SocketException))
                            {
                                Console.Error.WriteLine(GetType().Name + ": " + ex);
                            }
                        }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        protected abstract void Handle(NetworkStream stream);

        /// <summary>
        /// Connects to host:port, a name of the host map leading to 127.0.0.1.
        /// </summary>
        protected TcpClient Connect(string host, int port)
        {
            int local;
            return HostMap.TryGetValue(host, out local) ? new TcpClient("127.0.0.1", local) : new TcpClient(host, port);
        }

        public virtual void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// A line of the request; null at its end, or for a TLS handshake, which these plain
        /// servers refuse by closing.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
            {
                if (line.Length == 0 && c == 0x16)
                {
                    return null;
                }
                if (c != '\r')
                {
                    line.Append((char)c);
                }
            }
            return c < 0 && line.Length == 0 ? null : line.ToString();
        }

        /// <summary>
        /// The request line's method and target, and the headers; false when the client sent
        /// no request.
        /// </summary>
        public static bool ReadRequest(Stream stream, out string method, out string target, out List<KeyValuePair<string, string>> headers)
        {
            var line = ReadLine(stream);
            method = target = null;
            headers = null;
            if (line == null)
            {
                return false;
            }
            var request = line.Split(' ');
            method = request[0];
            target = request[1];
            headers = ReadHeaders(stream);
            return true;
        }

        /// <summary>
        /// The header lines up to the blank line, in order; repeated names keep each value.
        /// </summary>
        public static List<KeyValuePair<string, string>> ReadHeaders(Stream stream)
        {
            var headers = new List<KeyValuePair<string, string>>();
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var colon = line.IndexOf(':');
                headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            return headers;
        }

        public static string Header(List<KeyValuePair<string, string>> headers, string name)
        {
            foreach (var header in headers)
            {
                if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Only a Content-Length body is read here; a chunked request body, which HTTP/1.1 servers
        /// accept, is not decoded and reads as an empty body, leaving its bytes unread on the
        /// stream.
        /// </summary>
        public static byte[] ReadBody(Stream stream, List<KeyValuePair<string, string>> headers)
        {
            var length = Header(headers, "Content-Length");
            var body = new byte[length == null ? 0 : int.Parse(length)];
            for (int read = 0, n; read < body.Length; read += n)
            {
                if ((n = stream.Read(body, read, body.Length - read)) <= 0)
                {
                    throw new IOException("body ended early");
                }
            }
            return body;
        }

        public static void WriteResponse(Stream stream, int status, string reason, IEnumerable<KeyValuePair<string, string>> headers, byte[] body)
        {
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", status, reason);
            foreach (var header in headers)
            {
                head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            }
            // Each connection carries one exchange, because every response says Connection: close;
            // HTTP/1.1 servers keep a connection open for further requests by default.
            head.AppendFormat("Content-Length: {0}\r\nConnection: close\r\n\r\n", body.Length);
            var bytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Copies both ways until either side ends.
        /// </summary>
        public static void Relay(Stream a, Stream b)
        {
            var done = new ManualResetEventSlim();
            Action<Stream, Stream> pump = (from, to) =>
            {
                var buffer = new byte[16384];
                try
                {
                    int n;
                    while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, n);
                        to.Flush();
                    }
                }
                catch
                {
                }
                done.Set();
            };
            new Thread(() => pump(b, a)) { IsBackground = true }.Start();
            pump(a, b);
            done.Wait();
        }
    }
}
