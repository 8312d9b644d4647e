/*
 * Describes one proxy server and its health. ServerUrlBase builds the base URL, preferring the
 * scheme selected in the global config and falling back to whichever port is set. Fail, Error and
 * Succeed keep a failure count and the LastErrorTime that ProxyLineInfo reads to skip the server
 * for ten minutes.
 */
using System;
using System.Threading;
namespace SolvoMex.AndroidCore
{
    class ProxyServerInfo
    {
        private Mutex ThisMutex = new Mutex(true);
        public string Method = "http";
        public string ServerHost = String.Empty;
        public ushort ServerPort = 0;
        public ushort ServerSslPort = 0;
        public string ServerUrlBase
        {
            get
            {
                if (Config.SystemConfig.ProxyUseSsl && ServerSslPort > 0)
                {
                    return "https://" + ServerHost + (ServerSslPort != 443 ? ":" + Convert.ToString(ServerSslPort) : "");
                }
                else if (!Config.SystemConfig.ProxyUseSsl && ServerPort > 0)
                {
                    return "http://" + ServerHost + (ServerPort != 80 ? ":" + Convert.ToString(ServerPort) : "");
                }
                else
                {
                    if (ServerSslPort > 0)
                    {
                        return "https://" + ServerHost + (ServerSslPort != 443 ? ":" + Convert.ToString(ServerSslPort) : "");
                    }
                    else if (ServerPort > 0)
                    {
                        return "http://" + ServerHost + (ServerPort != 80 ? ":" + Convert.ToString(ServerPort) : "");
                    }
                    throw new System.Exception("Unkown Server Method!");
                }
            }
        }

        public int FailCount { get; private set; } = 0;
        /// <summary>
        /// new DateTime() equals DateTime.MinValue, which here means no error is recorded.
        /// </summary>
        public DateTime LastErrorTime { get; private set; } = new DateTime();
        public bool IsOrgHttpProxyServer = false;
        /// <summary>
        /// Clears both the count and the error mark, making the server eligible again at once.
        /// </summary>
        public void Succeed()
        {
            lock (ThisMutex)
            {
                if (FailCount > 0)
                {
                    FailCount = 0;
                }
                LastErrorTime = new DateTime();
            }
        }
        /// <summary>
        /// The second failure without an intervening Succeed marks the server: the count returns to
        /// 0 and the current time is recorded.
        /// </summary>
        public void Fail()
        {
            lock (ThisMutex)
            {
                FailCount++;
                if (FailCount >= 2)
                {
                    FailCount = 0;
                    LastErrorTime = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// Marks the server on the first call, unlike Fail.
        /// </summary>
        public void Error()
        {
            lock (ThisMutex)
            {
                FailCount = 0;
                LastErrorTime = DateTime.Now;
            }
        }
    }

}
