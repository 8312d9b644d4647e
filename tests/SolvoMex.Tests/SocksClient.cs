/*
 * Drives the app's local SOCKS5 listener: Connect performs the no-auth greeting and a CONNECT,
 * asserting each reply, and returns the open stream, on which one of the three HTTP helpers writes
 * a single request and reads the full response.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// A client of the app's local SOCKS5 proxy, as the VPN's native helper is.
    /// </summary>
    static class SocksClient
    {
        /// <summary>
        /// A SOCKS5 CONNECT to a name (ATYP 3) or an IPv4 address (ATYP 1).
        /// </summary>
        public static NetworkStream Connect(string host, int port)
        {
            var client = new TcpClient("127.0.0.1", StaticData.LocalSocksPort);
            client.ReceiveTimeout = 5000;
            var stream = client.GetStream();
            // Greeting: version 5, one method offered, method 0 (no authentication); the reply
            // must choose method 0.
            stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
            Assert.Equal(new byte[] { 5, 0 }, Read(stream, 2));
            IPAddress address;
            var request = new MemoryStream();
            // Request header: version 5, command 1 (CONNECT), reserved 0; the address and the
            // big-endian port follow, e.g. port 443 becomes 0x01, 0xBB.
            request.Write(new byte[] { 5, 1, 0 }, 0, 3);
            if (IPAddress.TryParse(host, out address))
            {
                request.WriteByte(1);
                request.Write(address.GetAddressBytes(), 0, 4);
            }
            else
            {
                request.WriteByte(3);
                request.WriteByte((byte)host.Length);
                request.Write(Encoding.ASCII.GetBytes(host), 0, host.Length);
            }
            request.WriteByte((byte)(port >> 8));
            request.WriteByte((byte)port);
            stream.Write(request.ToArray(), 0, (int)request.Length);
            Assert.Equal(new byte[] { 5, 0, 0 }, Read(stream, 3));
            // The rest of the reply is read as if its address had the request's type and length,
            // leaving the stream at the target's first byte.
            Read(stream, (int)request.Length - 3);
            return stream;
        }

        public static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                // A zero-byte read means the peer closed before count bytes arrived, which is
                // raised rather than returning a short array.
                if ((n = stream.Read(data, read, count - read)) <= 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return data;
        }

        public static string HttpGet(NetworkStream stream, string path, string host)
        {
            var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n\r\n");
            stream.Write(request, 0, request.Length);
            // ReadToEnd returns only once the far end closes the connection, so the call depends
            // on the server closing after its response.
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }


        /// <summary>
        /// A GET with the headers a browser sends.
        /// </summary>
        public static string BrowserGet(NetworkStream stream, string path, string host)
        {
            var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nUser-Agent: Mozilla/5.0\r\nAccept: */*\r\n\r\n");
            stream.Write(request, 0, request.Length);
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }

        public static string HttpPost(NetworkStream stream, string path, string host, string form)
        {
            // Content-Length counts characters, which equals the bytes sent only because the body
            // is ASCII; "a=1&b=2" gives 7.
            var request = Encoding.ASCII.GetBytes("POST " + path + " HTTP/1.1\r\nHost: " + host + "\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: " + form.Length + "\r\n\r\n" + form);
            stream.Write(request, 0, request.Length);
            return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }
}
