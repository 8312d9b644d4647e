/*
 * Publishes the device's current network to other threads through static state. Init stores the
 * service and registers a fresh instance with the system ConnectivityManager, using a request
 * built with default settings. On each capability change, the callback classifies a validated
 * network as WIFI, MOBILE or NONE and, on Wi-Fi, reads the first DHCP DNS server. It then records
 * the network and raises NetworkConnectivityChangeEvent with the type. Readers use
 * NowConnectivityNetwork, NowConnectivityType and NowWifiDnsServer. Init must run before any
 * callback arrives, because the Wi-Fi branch reaches the stored service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Net;
using Android.App;
using Android.Net.Wifi;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Instances serve only as the registered callback; everything they observe is kept in static
    /// fields.
    /// </summary>
    class NetworkInfoManager : ConnectivityManager.NetworkCallback
    {


        private static Android.Net.Network _ConnectivityNetwork = null;
        private static Mutex ThreadLocker_ConnectivityNetwork = new Mutex(true);
        /// <summary>
        /// The last network passed to the callback, whether or not it was validated.
        /// </summary>
        public static Android.Net.Network NowConnectivityNetwork
        {
            get
            {
                lock (ThreadLocker_ConnectivityNetwork)
                {
                    return _ConnectivityNetwork;
                }
            }
        }
        private static NetworkConnectivityType _ConnectivityType = NetworkConnectivityType.NONE;
        private static Mutex ThreadLocker_ConnectivityType = new Mutex(true);
        /// <summary>
        /// Type of the last validated network; a change on an unvalidated network leaves it
        /// unchanged.
        /// </summary>
        public static NetworkConnectivityType NowConnectivityType
        {
            get
            {
                lock (ThreadLocker_ConnectivityType)
                {
                    return _ConnectivityType;
                }
            }
        }


        public override void OnCapabilitiesChanged(Network network, NetworkCapabilities networkCapabilities)
        {
            base.OnCapabilitiesChanged(network, networkCapabilities);

            // An unvalidated network leaves the type and DNS unchanged, but it still replaces the
            // stored network and fires the event.
            if (networkCapabilities.HasCapability(NetCapability.Validated))
            {
                if (networkCapabilities.HasTransport(TransportType.Wifi))
                {
                    _ConnectivityType = NetworkConnectivityType.WIFI;
                    Android.Net.Wifi.WifiManager wifiManager = (Android.Net.Wifi.WifiManager)ParentService.GetSystemService(Android.Content.Context.WifiService);
                    // Dns1 is an int holding the IPv4 address; BitConverter yields its four bytes
                    // in machine order, and IPAddress takes them as the four octets in that order.
                    byte[] ips = BitConverter.GetBytes(wifiManager.DhcpInfo.Dns1);
                    System.Net.IPAddress dnsip = null;
                    try
                    {
                        dnsip = new System.Net.IPAddress(ips);
                    }
                    catch
                    {
                        /*No IP,maybe on wlan or VPN*/
                    }
                    if (dnsip != null && !System.Net.IPAddress.Any.Equals(dnsip))
                    {
                        // A failed parse, or no server (0), keeps the previous DNS server rather
                        // than clearing it.
                        NowWifiDnsServer= dnsip;
                    }
                }
                else if (networkCapabilities.HasTransport(TransportType.Cellular))
                {
                    _ConnectivityType = NetworkConnectivityType.MOBILE;
                }
                else
                {
                    // A validated network with neither Wi-Fi nor cellular transport, such as
                    // Ethernet, counts as NONE.
                    _ConnectivityType = NetworkConnectivityType.NONE;
                }
            }
            lock (ThreadLocker_ConnectivityNetwork)
            {
                _ConnectivityNetwork = network;
            }
            // Listeners receive the type as currently stored, which is still the previous type
            // when this network was not validated.
            if (NetworkConnectivityChangeEvent != null)
            {
                NetworkConnectivityChangeEvent(_ConnectivityType);
            }
        }




        /// <summary>
        /// Set by Init; needed to obtain the Wi-Fi system service inside the callback.
        /// </summary>
        private static Service ParentService;

        //通知其他线程网络变更
        public delegate void NetworkConnectivityChangeEventHandler(NetworkConnectivityType ConnType);
        public static event NetworkConnectivityChangeEventHandler NetworkConnectivityChangeEvent;


        /// <summary>
        /// 构造方法，传入主服务，用于获取主服务网络管理器
        /// </summary>
        /// <param name="parent"></param>
        public static void Init(Service parent)
        {
            //保存主服务对象
            ParentService = parent;
            //创建一个NetworkCallback对象
            networkCallback = new NetworkInfoManager();
            //创建一个NetworkRequest.Builder对象
            NetworkRequest.Builder builder = new NetworkRequest.Builder();
            //获取一个NetworkRequest对象
            NetworkRequest request = builder.Build();
            //获取ConnectivityManager对象 
            connMgr = (ConnectivityManager)ParentService.GetSystemService(Android.Content.Context.ConnectivityService);
            //调用ConnectivityManager的registerNetworkCallback方法
            if (connMgr != null)
            {
                // If the service returns no ConnectivityManager, nothing is registered and the
                // static state stays at its initial values.
                connMgr.RegisterNetworkCallback(request, networkCallback);
            }




        }

        /// <summary>
        /// 关闭资源
        /// </summary>
        public static void Close()
        {

        }

        static ConnectivityManager connMgr = null;
        static NetworkInfoManager networkCallback;

        private static System.Net.IPAddress _NowWifiDnsServer = null;
        private static Mutex ThreadLocker_NowWifiDnsServer = new Mutex(true);
        /// <summary>
        /// Starts as null. It holds the DNS server of the most recent validated Wi-Fi network that
        /// reported one, and keeps that value after Wi-Fi is lost.
        /// </summary>
        public static System.Net.IPAddress NowWifiDnsServer
        {
            get
            {
                lock (ThreadLocker_NowWifiDnsServer)
                {
                    return _NowWifiDnsServer;
                }
            }
            // Written only by the callback.
            private set
            {
                lock (ThreadLocker_NowWifiDnsServer)
                {
                    _NowWifiDnsServer = value;
                }
            }
        }

        private Dictionary<long, Network> NetworkConnectWifiMap = new Dictionary<long, Network>();
        private Dictionary<long, Network> NetworkConnectOtherMap = new Dictionary<long, Network>();
        private Mutex ThreadLocker_NetworkConnectMap = new Mutex(true);

    }
}
