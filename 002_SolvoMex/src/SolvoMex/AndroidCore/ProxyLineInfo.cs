/*
 * Holds one proxy line, made of two server pools built from host masks plus a list of socket
 * ports. One pool holds proxy hosts with HTTP and SSL ports; the other holds socket hosts.
 * GetNextHost and GetNextSocketHost rotate through their pool from a random start, skipping
 * servers whose LastErrorTime from ProxyServerInfo falls within the last ten minutes. When every
 * server in a pool is marked this way, all marks are cleared, so a server is still returned. All
 * selectors share one lock over the indexes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class ProxyLineInfo
    {
        public ushort SslSocketPort;
        public ProxyServerType ProxyType;
        public string Name = String.Empty;
        public string Key = String.Empty;
        /// <summary>
        /// The next candidate in _ServerList; it may equal Count and wraps to 0 on its next use.
        /// </summary>
        private int _NextServerId = 0;
        private int _NextSocketServerId = 0;
        private int _NowSocketPortId = 0;
        private List<ProxyServerInfo> _ServerList = new List<ProxyServerInfo>();
        private List<ProxyServerInfo> _SocketServerList = new List<ProxyServerInfo>();
        private ushort[] _SocketPorts = new ushort[0];
        private Mutex _ThreadLocker = new Mutex(true);
        public ProxyLineInfo(string HostMask, ushort HostPort, ushort HostSslPort, string[] HostIdList, string SocketHostMask, string[] SocketHostIdList, ushort[] SocketPorts, ushort SslSocketPort)
        {
            if (HostIdList != null && HostIdList.Length > 0)
            {
                foreach (string hostid in HostIdList)
                {
                    // Each id replaces every "*" in the mask; for example, mask "a*b" with id "7"
                    // gives host "a7b".
                    ProxyServerInfo info = new ProxyServerInfo()
                    {
                        ServerHost = HostMask.Replace("*", hostid),
                        ServerPort= HostPort,
                        ServerSslPort= HostSslPort,
                    };
                    _ServerList.Add(info);
                }
            }
            // Random.Next(0, n) returns a value from 0 to n-1, so rotation begins at a random
            // server; with an empty list it returns 0.
            _NextServerId = new Random().Next(0, _ServerList.Count);//设置初始化通道
            if (SocketHostIdList != null && SocketHostIdList.Length > 0)
            {
                foreach (string hostid in SocketHostIdList)
                {
                    // Socket servers get no ports of their own; the port comes from GetSocketPort
                    // or SslSocketPort.
                    ProxyServerInfo info = new ProxyServerInfo()
                    {
                        ServerHost = SocketHostMask.Replace("*", hostid),
                    };
                    _SocketServerList.Add(info);
                }
            }
            _NextSocketServerId = new Random().Next(0, _SocketServerList.Count);//设置初始化通道
            _SocketPorts = SocketPorts;
            this.SslSocketPort = SslSocketPort;
        }
        /// <summary>
        /// 获取下一个推荐服务器
        /// </summary>
        /// <returns></returns>
        public ProxyServerInfo GetNextHost()
        {
            lock (_ThreadLocker)
            {
                // Counts servers skipped during this call.
                int ForbidCount = 0;
                while (true)
                {
                    if (_NextServerId >= _ServerList.Count)
                    {
                        _NextServerId = 0;
                    }
                    // With an empty server list, this index access throws
                    // ArgumentOutOfRangeException.
                    ProxyServerInfo result = _ServerList[_NextServerId];
                    _NextServerId++;

                    TimeSpan ts = DateTime.Now - result.LastErrorTime;
                    // LastErrorTime is DateTime.MinValue until marked and again after Succeed, so
                    // an unmarked server always passes this check.
                    if (ts.TotalMinutes > 10)
                    {
                        return result;
                    }

                    ForbidCount++;
                    // Example with three servers, all marked: after the third skip, ForbidCount is
                    // 3, which is greater than 2, so all marks are cleared and the next pass
                    // returns the following server. With a single marked server, the reset happens
                    // after the first skip.
                    if (ForbidCount > _ServerList.Count - 1) //到达服务器上限
                    {
                        ForbidCount = 0;
                        foreach (ProxyServerInfo info in _ServerList)
                        {
                            info.Succeed();//重置所有服务器状态
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 获取下一个推荐socket服务器
        /// </summary>
        /// <returns></returns>
        public ProxyServerInfo GetNextSocketHost()
        {
            // Same rotation and reset as GetNextHost, applied to the socket pool.
            lock (_ThreadLocker)
            {
                int ForbidCount = 0;
                while (true)
                {
                    if (_NextSocketServerId >= _SocketServerList.Count)
                    {
                        _NextSocketServerId = 0;
                    }
                    ProxyServerInfo result = _SocketServerList[_NextSocketServerId];
                    _NextSocketServerId++;

                    TimeSpan ts = DateTime.Now - result.LastErrorTime;
                    if (ts.TotalMinutes > 10)
                    {
                        return result;
                    }

                    ForbidCount++;
                    if (ForbidCount > _SocketServerList.Count - 1) //到达服务器上限
                    {
                        ForbidCount = 0;
                        foreach (ProxyServerInfo info in _SocketServerList)
                        {
                            info.Succeed();//重置所有服务器状态
                        }
                    }
                }
            }
        }
        public ushort GetSocketPort()
        {
            lock (_ThreadLocker)
            {

                // Nothing in this class advances the index, so the first configured port is
                // returned; an empty port array throws IndexOutOfRangeException.
                if (_NowSocketPortId >= _SocketPorts.Length)
                {
                    _NowSocketPortId = 0;
                }
                return _SocketPorts[_NowSocketPortId];
            }
        }
        /// <summary>
        /// Size of the proxy-host pool; GetSocketCount gives the size of the socket pool.
        /// </summary>
        public int GetCount()
        {
            lock (_ThreadLocker)
            {
                return _ServerList.Count;
            }
        }
        public int GetSocketCount()
        {
            lock (_ThreadLocker)
            {
                return _SocketServerList.Count;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

}
