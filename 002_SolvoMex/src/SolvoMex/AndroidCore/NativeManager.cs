using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Runs the app's native helper, tun2socks, each under a NativeProcessLoop that restarts it
    /// when it ends: it reads the VPN interface and hands TCP to the local SOCKS5 proxy, UDP to
    /// the UDP relay and DNS to the local DNS server.
    /// </summary>
    internal static class NativeManager
    {
        public static string NativeInfoSaveDirectory = "";
        public static int LastInterfaceFd = -1;

        static string NativeLibraryDirectory = "";
        static readonly List<NativeProcessLoop> Loops = new List<NativeProcessLoop>();

        public static void Init(ContextWrapper conw)
        {
            NativeInfoSaveDirectory = Path.Combine(Predefine.DocumentBaseDirectory, "native");
            Directory.CreateDirectory(NativeInfoSaveDirectory);
            NativeLibraryDirectory = conw.ApplicationInfo.NativeLibraryDir;
        }

        /// <summary>
        /// Starts the helpers for the VPN interface with that descriptor, with the ports of the
        /// local servers and the settings of NativeSocketConfig.
        /// </summary>
        public static void StartAllNativeProcessLoop(int fd)
        {
            lock (Loops)
            {
                LastInterfaceFd = fd;
                var excluded_file = Path.Combine(NativeInfoSaveDirectory, "excluded_hosts.txt");
                var excluded = new List<string>();
                lock (NativeSocketConfig.ThreadLocker_ExcludedHosts)
                {
                    excluded.AddRange(NativeSocketConfig.ExcludedHosts);
                }
                lock (NativeSocketConfig.ThreadLocker_ExcludedHostPostfixs)
                {
                    foreach (var postfix in NativeSocketConfig.ExcludedHostPostfixs)
                    {
                        excluded.Add("*." + postfix.TrimStart('.'));
                    }
                }
                File.WriteAllLines(excluded_file, excluded);

                var pid_file = Path.Combine(NativeInfoSaveDirectory, "tun2socks.pid");
                var args = string.Format("--tunfd {0} --socks-server 127.0.0.1:{1} --udp-relay 127.0.0.1:{1} --dns-server 127.0.0.1:{2} --method \"{3}\" --password \"{4}\" --excluded-hosts \"{5}\" --pid-file \"{6}\"",
                    fd, StaticData.LocalSocksPort, StaticData.LocalDnsServerPort, NativeSocketConfig.Method, NativeSocketConfig.Password, excluded_file, pid_file);
                var loop = new NativeProcessLoop(Path.Combine(NativeLibraryDirectory, "tun2socks"), args, pid_file);
                Loops.Add(loop);
                loop.Start();
            }
        }

        public static void StopAllNativeProcessLoop()
        {
            lock (Loops)
            {
                foreach (var loop in Loops)
                {
                    loop.Stop();
                }
                Loops.Clear();
            }
        }
    }

    /// <summary>
    /// What the server says the native helper works with: the cipher and key of its socket
    /// proxy, and the hosts it leaves alone.
    /// </summary>
    internal static class NativeSocketConfig
    {
        public static string Method = "";
        public static string Password = "";
        public static readonly List<string> ExcludedHosts = new List<string>();
        public static readonly List<string> ExcludedHostPostfixs = new List<string>();
        public static readonly object ThreadLocker_ExcludedHosts = new object();
        public static readonly object ThreadLocker_ExcludedHostPostfixs = new object();
    }
}
