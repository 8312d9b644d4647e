using System;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;

namespace SolvoMex.AndroidCore.Services
{
    /// <summary>
    /// The system proxy: a VPN service that hands the device's traffic, through the native
    /// helpers, to the local SOCKS5 proxy, the UDP relay and the local DNS server.
    /// </summary>
    [Service(Permission = "android.permission.BIND_VPN_SERVICE")]
    [IntentFilter(new[] { "android.net.VpnService" })]
    public class NetworkHookService : VpnService
    {
        public static NetworkHookService Self;

        /// <summary>
        /// The intent the service was started with; null while the VPN is off.
        /// </summary>
        public static Intent VpnServiceIntent;

        MainActivity mainActivity;
        ParcelFileDescriptor vpnInterface;
        LocalDnsServer dnsServer;
        readonly BroadcastReceiver_NetworkReceiver networkReceiver = new BroadcastReceiver_NetworkReceiver();
        readonly BroadcastReceiver_ScreenStatusChanged screenReceiver = new BroadcastReceiver_ScreenStatusChanged();
        readonly BroadcastReceiver_ActionDeviceIdleModeChanged idleReceiver = new BroadcastReceiver_ActionDeviceIdleModeChanged();

        /// <summary>
        /// Starts the service and with it the VPN; the user's consent has been given.
        /// </summary>
        public static void StartService(Context context)
        {
            VpnServiceIntent = new Intent(context, typeof(NetworkHookService));
            context.StartService(VpnServiceIntent);
        }

        public static void StopService()
        {
            var intent = VpnServiceIntent;
            VpnServiceIntent = null;
            if (intent != null)
            {
                Self?.StopService(intent);
            }
        }

        /// <summary>
        /// Keeps the socket's traffic out of the VPN, so the proxy's own connections don't loop
        /// back into it.
        /// </summary>
        public static bool ProtectSocket(int fd)
        {
            var service = Self;
            return service != null && service.Protect(fd);
        }

        public override void OnCreate()
        {
            base.OnCreate();
            Self = this;
            NetworkInfoManager.Init(this);
            networkReceiver.NetworkChange += StaticResetDnsServer;
            RegisterReceiver(networkReceiver, new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
            screenReceiver.OnScreenUnlocked += StaticResetDnsServer;
            screenReceiver.RegisterReceiver(this);
            idleReceiver.ActionDeviceIdleModeChanged += StaticResetDnsServer;
            idleReceiver.RegisterReceiver(this);
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (vpnInterface == null)
            {
                StartVpn();
            }
            return StartCommandResult.Sticky;
        }

        void StartVpn()
        {
            var server = new LocalProxyServer(IPAddress.Loopback, 0);
            StaticData.LocalProxyServer = server;
            StaticData.LocalSocksPort = server.ListenPort;
            StaticData.LocalProxyServerThread = new Thread(server.listen) { IsBackground = true, Name = "LocalProxyServer" };
            StaticData.LocalProxyServerThread.Start();
            StaticData.LocalUdpRelayServer = new UdpRelayServer(IPAddress.Loopback, StaticData.LocalSocksPort);
            dnsServer = new LocalDnsServer(0);
            StaticData.LocalDnsServerPort = (ushort)dnsServer.Port;

            var builder = new Builder(this)
                .SetSession(Lang.get(Resource.String.ApplicationName))
                .AddAddress("172.25.0.1", 30)
                .AddRoute("0.0.0.0", 0)
                .AddDnsServer("172.25.0.2")
                .AddDisallowedApplication(PackageName);
            foreach (var app in StaticData.BlackAppList.ToArray())
            {
                builder.AddDisallowedApplication(app);
            }
            vpnInterface = builder.Establish();
            NativeManager.StartAllNativeProcessLoop(vpnInterface.Fd);

            NotifyIconManager.ShowMessage(Lang.get(Resource.String.ApplicationName), Lang.get(Resource.String.LANG_Message_VpnServiceActivated), NotifyMessageType.VpnServiceStatus, NotificationFlags.OngoingEvent | NotificationFlags.NoClear);
        }

        void StopVpn()
        {
            NativeManager.StopAllNativeProcessLoop();
            vpnInterface?.Close();
            vpnInterface = null;
            dnsServer?.Stop();
            dnsServer = null;
            StaticData.LocalUdpRelayServer?.Stop();
            StaticData.LocalUdpRelayServer = null;
            StaticData.LocalProxyServer?.Stop();
            StaticData.LocalProxyServer = null;
            StaticData.LocalProxyServerThread = null;
            NotifyIconManager.CloseMessage(NotifyMessageType.VpnServiceStatus);
        }

        public override void OnDestroy()
        {
            VpnServiceIntent = null;
            StopVpn();
            idleReceiver.UnregisterReceiver();
            screenReceiver.UnregisterReceiver();
            UnregisterReceiver(networkReceiver);
            NetworkInfoManager.Close();
            if (Self == this)
            {
                Self = null;
            }
            base.OnDestroy();
        }

        public override IBinder OnBind(Intent intent)
        {
            return new NetworkHookServiceBinder(this);
        }

        /// <summary>
        /// The activity found the service: the service side starts what the activity starts itself
        /// when it misses the service (MainActivity.WaitVpnServiceConnect).
        /// </summary>
        public void MainActivityConnected(MainActivity activity)
        {
            mainActivity = activity;
            BackgroundNewVersionChecker.Start();
            if ((DateTime.UtcNow - StaticData.LastInitializeTime).TotalHours > 2)
            {
                ServiceInitManager.ReInitialize(false);
            }
        }

        public void MainActivityDisconnected(MainActivity activity)
        {
            if (mainActivity == activity)
            {
                mainActivity = null;
            }
        }

        /// <summary>
        /// Restarts the local DNS server on its port, so that it asks the upstream the settings
        /// now choose.
        /// </summary>
        public void StaticResetDnsServer()
        {
            var server = dnsServer;
            if (server != null)
            {
                server.Stop();
                dnsServer = new LocalDnsServer(server.Port);
            }
        }
    }
}
