/*
 * Listens for client UDP datagrams on one endpoint and hands each one to a new UdpRelayDeamon on
 * the thread pool. The daemons share the static client-to-socket map with this class. The
 * listening socket and its lock are passed to each daemon for replies. Stop ends the receive loop
 * and closes every socket that it tracks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class UdpRelayServer
    {
        /// <summary>
        /// Outbound sockets keyed by client endpoint text; UdpRelayDeamon creates them and Stop
        /// closes them.
        /// </summary>
        public static Dictionary<string, UdpClient> UdpClinetMap = new Dictionary<string, UdpClient>();
        public static Mutex ThreadLocker_UdpClinetMap = new Mutex(true);

        private bool working = false;
        private UdpClient UdpObj = null;
        private Mutex ThreadLocker_UdpObj = null;

        /// <summary>
        /// Binding starts the receive loop at once; if binding or starting fails, Stop runs and the
        /// server is left unusable.
        /// </summary>
        public UdpRelayServer(IPAddress ip, int port)
        {
            working = true;
            if (ThreadLocker_UdpObj == null)
            {
                ThreadLocker_UdpObj = new Mutex(true);
            }
            if (UdpObj == null)
            {
                try
                {
                    IPEndPoint ep = new IPEndPoint(ip, port);
                    UdpObj = new UdpClient(ep);
                    UdpObj.BeginReceive(ReceiveCallback, null);
                }
                catch { Stop(); }
            }
        }

        /// <summary>
        /// Clearing working keeps the receive callback from re-arming after the socket is closed.
        /// </summary>
        public void Stop()
        {
            working = false;
            if (UdpObj != null)
            {
                try
                {
                    UdpObj.Close();
                }
                catch { }
                UdpObj = null;
            }
            if (ThreadLocker_UdpObj != null)
            {
                ThreadLocker_UdpObj.Close();
                ThreadLocker_UdpObj = null;
            }
            // The outbound sockets opened for the clients end with the server.
            lock (ThreadLocker_UdpClinetMap)
            {
                // Closing these sockets makes each daemon's pending receive end with
                // ObjectDisposedException, which stops its loop.
                foreach (UdpClient client in UdpClinetMap.Values)
                {
                    client.Close();
                }
                UdpClinetMap.Clear();
            }
        }

        void ReceiveCallback(IAsyncResult iar)
        {
            if (iar.IsCompleted)
            {
                IPEndPoint ClientIP = null;
                try
                {
                    byte[] receiveBytes = this.UdpObj.EndReceive(iar, ref ClientIP);
                    // Each datagram gets its own daemon on the thread pool, so a slow DNS lookup
                    // in Work does not hold up later receives.
                    UdpRelayDeamon UdpRelayDeamonObj = new UdpRelayDeamon();
                    UdpRelayDeamonObj.receiveBytes = receiveBytes;
                    UdpRelayDeamonObj.clientIp = ClientIP;
                    UdpRelayDeamonObj.UdpObj = UdpObj;
                    UdpRelayDeamonObj.ThreadLocker_UdpObj = ThreadLocker_UdpObj;
                    ThreadPool.QueueUserWorkItem(UdpRelayDeamonObj.Work, null);
                }
                catch { }
                if (working)
                {
                    this.UdpObj.BeginReceive(ReceiveCallback, null);
                }
            }
        }
    }
}
