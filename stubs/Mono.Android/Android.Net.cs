// Stands in for the Android platform (Android.Net of Mono.Android): URIs, the VPN service and the
// device's network, a validated Wi-Fi network whose DHCP DNS server is a host setting. The device's
// VPN interface is not rebuilt: Establish hands out a descriptor number and nothing else.
using System;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uri;

        Uri(string uri)
        {
            this.uri = uri;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return uri;
        }
    }

    public abstract class VpnService : Service
    {
        static int nextInterfaceFd = 100;

        /// <summary>
        /// Null: the user has already let this app set up a VPN.
        /// </summary>
        public static Intent Prepare(Context context)
        {
            return null;
        }

        /// <summary>
        /// Keeps the socket's traffic out of the VPN; there is no VPN interface to leave here.
        /// </summary>
        public bool Protect(int socket)
        {
            return true;
        }

        public class Builder : Java.Lang.Object
        {
            readonly VpnService service;
            string session;

            public Builder(VpnService service)
            {
                this.service = service;
            }

            public Builder SetSession(string session)
            {
                this.session = session;
                return this;
            }

            public Builder AddAddress(string address, int prefixLength)
            {
                return this;
            }

            public Builder AddRoute(string address, int prefixLength)
            {
                return this;
            }

            public Builder AddDnsServer(string address)
            {
                return this;
            }

            public Builder AddDisallowedApplication(string packageName)
            {
                return this;
            }

            public ParcelFileDescriptor Establish()
            {
                var fd = Interlocked.Increment(ref nextInterfaceFd);
                HostPlatform.Print("vpn: interface " + session + " established, fd " + fd);
                return new ParcelFileDescriptor(fd);
            }
        }
    }

    public enum NetCapability
    {
        Internet = 12,
        Validated = 16
    }

    public enum TransportType
    {
        Cellular = 0,
        Wifi = 1
    }

    public class Network : Java.Lang.Object
    {
    }

    public class NetworkCapabilities : Java.Lang.Object
    {
        public bool HasCapability(NetCapability capability)
        {
            return capability == NetCapability.Validated || capability == NetCapability.Internet;
        }

        public bool HasTransport(TransportType transportType)
        {
            return transportType == TransportType.Wifi;
        }
    }

    public class NetworkRequest : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public NetworkRequest Build()
            {
                return new NetworkRequest();
            }
        }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnCapabilitiesChanged(Network network, NetworkCapabilities networkCapabilities)
            {
            }
        }

        static readonly Network wifi = new Network();

        /// <summary>
        /// The callback hears at once, on another thread, of the device's one network.
        /// </summary>
        public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
        {
            new Thread(() => networkCallback.OnCapabilitiesChanged(wifi, new NetworkCapabilities())) { IsBackground = true }.Start();
        }
    }
}

namespace Android.Net.Wifi
{
    /// <summary>
    /// IPv4 addresses in the byte order of the device (little-endian).
    /// </summary>
    public class DhcpInfo : Java.Lang.Object
    {
        public int IpAddress;
        public int Netmask;
        public int Dns1;
    }

    public class WifiManager : Java.Lang.Object
    {
        static int Address(string address)
        {
            return BitConverter.ToInt32(IPAddress.Parse(address).GetAddressBytes(), 0);
        }

        public DhcpInfo DhcpInfo
        {
            get
            {
                return new DhcpInfo
                {
                    IpAddress = Address(HostPlatform.WifiAddress),
                    Netmask = Address(HostPlatform.WifiNetmask),
                    Dns1 = Address(HostPlatform.WifiDnsServer),
                };
            }
        }
    }
}
