/*
 * Relays one client UDP datagram to its destination and carries the replies back. Work parses an
 * address header and a port, then sends the rest of the datagram from an outbound socket kept per
 * client endpoint in UdpRelayServer's shared map. The daemon that creates that socket also starts
 * its receive loop. The replies get an IPv4 address and port header and go back through the
 * server's listening socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolvoMex.AndroidCore.Services;

namespace SolvoMex.AndroidCore
{
    class UdpRelayDeamon
    {
        /// <summary>
        /// These four fields are set by UdpRelayServer before Work is queued.
        /// </summary>
        public byte[] receiveBytes;
        public IPEndPoint clientIp;
        public UdpClient UdpObj;
        public Mutex ThreadLocker_UdpObj;

        private UdpClient RemoteUdpObj;

        public void Work(object obj)
        {
            try
            {
                // An empty datagram is dropped without opening a socket.
                if (receiveBytes.Length == 0) return;

                string clientId = clientIp.ToString();
                UdpClient _udpClient = null;

                lock (UdpRelayServer.ThreadLocker_UdpClinetMap)
                {
                    if (UdpRelayServer.UdpClinetMap.ContainsKey(clientId))
                    {
                        _udpClient = UdpRelayServer.UdpClinetMap[clientId];
                    }
                    else
                    {
                        _udpClient = new UdpClient(AddressFamily.InterNetwork); ;
                        _udpClient.Client.ReceiveTimeout = 5000;

                        // The socket handle is passed to NetworkHookService before any send on it.
                        NetworkHookService.ProtectSocket(_udpClient.Client.Handle.ToInt32());

                        UdpRelayServer.UdpClinetMap[clientId] = _udpClient;
                        // Only the daemon that created the socket sets RemoteUdpObj and starts a
                        // receive loop on it, so each outbound socket has one loop.
                        RemoteUdpObj = _udpClient;
                        _udpClient.BeginReceive(ReceiveCallback, clientIp);
                    }
                }

                // 解析请求
                string destAddr = "";
                ushort destPort = 0;
                byte[] sendBytes = null;
                List<byte> resposeHeadArray = new List<byte>();
                using (MemoryStream ms = new MemoryStream(receiveBytes))
                {
                    // Address type 0x03 is a length-prefixed domain name and 0x01 a four-byte IPv4
                    // address; any other type throws, and the outer catch drops the datagram.
                    int atyp = ms.ReadByte();

                    if (atyp == 0x03)
                    {
                        int len = ms.ReadByte();
                        byte[] domainArray = new byte[len];
                        if (ms.Read(domainArray, 0, domainArray.Length) == domainArray.Length)
                        {
                            destAddr = Encoding.ASCII.GetString(domainArray);
                        }

                        resposeHeadArray.Add(0x03);
                        resposeHeadArray.Add((byte)len);
                        resposeHeadArray.AddRange(domainArray);
                    }
                    else if (atyp == 0x01)
                    {
                        byte[] ipArray = new byte[4];
                        if (ms.Read(ipArray, 0, ipArray.Length) == ipArray.Length)
                        {
                            IPAddress ip = new IPAddress(ipArray);
                            destAddr = ip.ToString();
                        }

                        resposeHeadArray.Add(0x01);
                        resposeHeadArray.AddRange(ipArray);
                    }
                    else
                    {
                        throw new Exception();
                    }

                    byte[] portArray = new byte[2];
                    if (ms.Read(portArray, 0, portArray.Length) != portArray.Length)
                    {
                        throw new Exception();
                    }
                    resposeHeadArray.AddRange(portArray);
                    // The port arrives big-endian, so the bytes are reversed for BitConverter on a
                    // little-endian CPU: 00 35 becomes 35 00, which reads as 53.
                    Array.Reverse(portArray);
                    destPort = BitConverter.ToUInt16(portArray, 0);

                    // Everything after the port is the payload, which may be empty.
                    sendBytes = new byte[ms.Length - ms.Position];
                    ms.Read(sendBytes, 0, sendBytes.Length);
                }

                // A failed read leaves destAddr empty, and port 0 is rejected, so the datagram is
                // dropped in either case.
                if (!string.IsNullOrEmpty(destAddr) && destPort > 0 && sendBytes != null)
                {
                    // The outbound socket is IPv4, so only IPv4 addresses are sent to.
                    var dnsHost = Array.FindAll(Dns.GetHostAddresses(destAddr), a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (dnsHost != null && dnsHost.Length > 0)
                    {
                        // 发送到服务器
                        IPEndPoint remoteEndPoint = new IPEndPoint(dnsHost[0], destPort);

                        // Only the first IPv4 address from the lookup is used.
                        _udpClient.Send(sendBytes, sendBytes.Length, remoteEndPoint);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on each reply from the destination and forwards it to the client endpoint that was
        /// passed as the async state.
        /// </summary>
        private void ReceiveCallback(IAsyncResult iar)
        {
            if (iar.IsCompleted)
            {
                IPEndPoint clientEP = iar.AsyncState as IPEndPoint;
                if (clientEP != null)
                {
                    try
                    {
                        IPEndPoint endPointFrom = null;
                        byte[] receiveBytes = this.RemoteUdpObj.EndReceive(iar, ref endPointFrom);

                        if (receiveBytes != null && receiveBytes.Length > 0)
                        {
                            // 转发服务器返回数据到客户端
                            List<byte> buff = new List<byte>();
                            buff.Add(0x01);
                            buff.AddRange(endPointFrom.Address.GetAddressBytes());
                            byte[] addrPortBytes = BitConverter.GetBytes((ushort)endPointFrom.Port);
                            Array.Reverse(addrPortBytes);
                            buff.AddRange(addrPortBytes);
                            buff.AddRange(receiveBytes);

                            // The listening socket is shared by all daemons, so sends on it go
                            // through the server's lock.
                            lock (ThreadLocker_UdpObj)
                            {
                                this.UdpObj.Send(buff.ToArray(), buff.Count, clientEP);
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The relay server stopped and closed this socket.
                        return;
                    }
                    catch
                    { }
                    // The loop is re-armed after a reply or any other error, and ends only when
                    // the socket is disposed.
                    this.RemoteUdpObj.BeginReceive(ReceiveCallback, clientEP);
                }
            }
        }
    }
}
