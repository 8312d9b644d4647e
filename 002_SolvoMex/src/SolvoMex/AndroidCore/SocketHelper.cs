/*
 * Small socket and address helpers. One probes whether a Socket still has a live connection. One
 * checks whether a dotted IPv4 string is in a private range or is the loopback address. One asks
 * the OS for a free TCP port. IsInnerIP turns each address into a number with GetIpNum and
 * compares it against the three private ranges through IsInner.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SolvoMex.AndroidCore
{
    class SocketHelper
    {
        /// <summary>
        /// 判断Socket是否正常
        /// </summary>
        /// <param name="socket">要判断的Socket</param>
        /// <returns></returns>
        public static bool SocktIsConnected(Socket socket)
        {
            // A socket that already reports disconnected is taken at its word; a connected one is
            // probed with a zero-byte send, which fails once the connection has dropped.
            if (socket.Connected == false) return false;
            bool bResult = true;
            bool blockingState = false;
            try
            {
                // The current blocking mode is saved so it can be restored later. The socket is
                // switched to non-blocking so the zero-byte Send returns at once instead of
                // waiting.
                blockingState = socket.Blocking;
                byte[] tmp = new byte[1];
                socket.Blocking = false;
                socket.Send(tmp, 0, SocketFlags.None);
                bResult = true;//该对象已封锁              
                socket.Blocking = blockingState;
            }
            catch (SocketException e)
            {
                // Error code 10035 still counts as connected, and any other socket error counts as
                // dropped. A non-socket exception also yields false.
                if (e.NativeErrorCode.Equals(10035))
                    bResult = true;//该对象正在使用
                else
                    bResult = false;
                socket.Blocking = blockingState;
            }
            catch
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// 检查IP地址是否为局域网内部IP
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsInnerIP(string ipAddress)
        {
            bool isInnerIp = false;
            long ipNum = GetIpNum(ipAddress);

            /**
              私有IP：A类  10.0.0.0-10.255.255.255
                      B类  172.16.0.0-172.31.255.255 
                      C类  192.168.0.0-192.168.255.255
                      当然，还有127这个网段是环回地址。 
            **/ 
            long aBegin = GetIpNum("10.0.0.0");
            long aEnd = GetIpNum("10.255.255.255");
            long bBegin = GetIpNum("172.16.0.0");
            long bEnd = GetIpNum("172.31.255.255");
            long cBegin = GetIpNum("192.168.0.0");
            long cEnd = GetIpNum("192.168.255.255");
            isInnerIp = IsInner(ipNum, aBegin, aEnd) || IsInner(ipNum, bBegin, bEnd) || IsInner(ipNum, cBegin, cEnd) ||
                ipAddress.Equals("127.0.0.1");
            return isInnerIp;
        }

        private static long GetIpNum(string ipAddress)
        {
            // Expects dotted decimal with at least four parts. Extra parts are ignored, fewer
            // parts throw IndexOutOfRangeException, and non-numeric parts make int.Parse throw.
            string[] sip = ipAddress.Split('.');

            long a = int.Parse(sip[0]);
            long b = int.Parse(sip[1]);
            long c = int.Parse(sip[2]);
            long d = int.Parse(sip[3]);

            long ipNum = a * 256L * 256L * 256L + b * 256L * 256L + c * 256L + d;
            return ipNum;
        }

        private static bool IsInner(long userIp, long begin, long end)
        {
            return (userIp >= begin) && (userIp <= end);
        }

        /// <summary>
        /// 获取一个可用端口
        /// </summary>
        /// <param name="IP">IP</param>
        /// <returns></returns>
        public static int GetAutoPort(IPAddress IP = null)
        {
            if (IP == null) IP = IPAddress.Any;
            // Port 0 lets the OS pick an unused port. Stop releases it again before returning, so
            // it is free at that moment but another socket may take it before the caller binds.
            TcpListener myl = new TcpListener(IP, 0);
            myl.Start();
            int port = ((IPEndPoint)myl.LocalEndpoint).Port;
            myl.Stop();
            return port;
        }

    }
}
