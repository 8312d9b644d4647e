/*
 * Opens a TCP connection to a SOCKS5 proxy and runs the unauthenticated handshake, so the returned
 * socket carries traffic to the target. The steps run in a fixed order: a greeting that offers
 * only the no-authentication method, a check that the proxy accepted it, a request that names the
 * target by a locally resolved IP address and port, and then a check of the reply. Any failed step
 * throws. The catch closes the socket and returns null unless the exception is a
 * SocketProxyCheckException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace SolvoMex.AndroidCore
{
    internal class Socks5ProxyHelper
    {
        /// <summary>
        /// Connect Socket Server using Socks5 Proxy
        /// </summary>
        /// <param name="ProxyServerHost">SOCKS Proxy host</param>
        /// <param name="ProxyServerPort">SOCKS Proxy port</param>
        /// <param name="TargetAddr">Target host</param>
        /// <param name="TargetPort">Target Port</param>
        /// <param name="NoProxy">Whether use the PROXY server</param>
        /// <returns></returns>
        public static Socket? ConnectSocks5Proxy(
            string ProxyServerHost,
            int ProxyServerPort,
            string TargetAddr,
            int TargetPort,
            bool NoProxy = false)
        {
            Socket? val = null;

            Socket ProxyServer = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ProxyServer.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);

            try
            {
                ProxyServer.Connect(ProxyServerHost, ProxyServerPort);

                byte[] bytes = new byte[16];

                // Send Version Request
                bytes[0] = 0x05;
                // Byte 1 says one method is offered, and byte 2 is that method, 0x00, no
                // authentication.
                bytes[1] = 0x01;
                bytes[2] = 0x00;

                if (ProxyServer.Send(bytes, 3, SocketFlags.None) != 3)
                {
                    throw new Exception();
                }

                // Receive Version Request Response
                if (ProxyServer.Receive(bytes, 2, SocketFlags.None) != 2)
                {
                    throw new Exception();
                }

                // The proxy must answer with version 5 and choose method 0x00; any other choice
                // aborts the connection.
                if (bytes[0] != 0x05 || bytes[1] != 0x00)
                {
                    throw new Exception();
                }

                // Send Connection Request

                List<byte> Request = new List<byte>();
                Request.Add(0x05); // VER

                // NoProxy does not bypass the proxy; it only swaps command 0x01, CONNECT, for
                // 0x04.
                if (!NoProxy)
                {
                    Request.Add(0x01); // CMD
                }
                else
                {
                    Request.Add(0x04); // CMD
                }

                Request.Add(0x00); // RSV

                // Only the first resolved address is sent, so the proxy never receives a host
                // name.
                IPAddress[] targetAddresses = Dns.GetHostAddresses(TargetAddr);

                if (targetAddresses == null || targetAddresses.Length < 1)
                {
                    throw new Exception();
                }

                // IPv4, or IPv6 when that is the first result
                Request.Add(targetAddresses[0].AddressFamily == AddressFamily.InterNetworkV6 ? (byte)0x04 : (byte)0x01); // ATYP
                byte[] targetAddressbytes = targetAddresses[0].GetAddressBytes(); // DST.ADDR

                Request.AddRange(targetAddressbytes);

                // Port 443 is 0x01BB; on a little-endian host GetBytes gives BB 01, and the
                // reverse puts it in network order, 01 BB.
                byte[] ptargetPortbytes = BitConverter.GetBytes((ushort)TargetPort); // DST.PORT
                Array.Reverse(ptargetPortbytes);

                Request.AddRange(ptargetPortbytes);

                // The request is 10 bytes for IPv4 or 22 for IPv6, so reusing this array leaves
                // room for the 10-byte reply.
                bytes = Request.ToArray();

                if (ProxyServer.Send(bytes, bytes.Length, SocketFlags.None) != bytes.Length)
                {
                    throw new Exception();
                }

                // Receive Response
                var bytesRead = ProxyServer.Receive(bytes, 10, SocketFlags.None);

                // Ten bytes is a reply with an IPv4 bound address: VER, REP, RSV, ATYP, four
                // address bytes and two port bytes.
                if (bytesRead != 10)
                {
                    throw new Exception();
                }

                // REP 0x00 means the request was granted; the bound address and port are not
                // examined.
                if (bytes[0] != 0x05 || bytes[1] != 0x00 || bytes[2] != 0x00)
                {
                    throw new Exception();
                }

                /* Success */
                /* ProxyServer is now a socket connecting to Target */

                val = ProxyServer;
            }
            catch (Exception ex)
            {
                if (ProxyServer != null)
                {
                    try
                    {
                        ProxyServer.Close();
                    }
                    catch
                    {

                    }
                }

                if (ex is SocketProxyCheckException)
                {
                    throw ex;
                }
            }

            return val;
        }
    }
}
