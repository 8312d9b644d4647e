// Plays Android's part for the app (a stand-in, with the Android platform stand-in in
// stubs/Mono.Android): it loads the app, starts its launcher activity on the UI thread, serves the
// services the app starts or binds, and reads the page's calls to the JavaScript bridge, one a
// line, from standard input.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.App;
using Android.Webkit;
using LitJson;

namespace AndroidHost
{
    public static class Program
    {
        const string Usage = @"usage: AndroidHost.exe [--app SolvoMex.dll] [--data DIR] [--apps apps.json]
       [--host NAME=PORT]... [--wifi-dns ADDRESS] [--stand-ins]
Then type the page's calls, e.g. Core.GetVersionString() or Core.UserLogin(""a@b.c"", ""pw""),
and quit to end.";

        public static int Main(string[] args)
        {
            var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolvoMex.dll");
            var standIns = false;
            for (int i = 0; i < args.Length; i++)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--app": app = value; i++; break;
                    case "--data": HostPlatform.DataDirectory = Path.GetFullPath(value); i++; break;
                    case "--apps": LoadInstalledApps(value); i++; break;
                    case "--wifi-dns": HostPlatform.WifiDnsServer = value; i++; break;
                    case "--stand-ins": standIns = true; break;
                    case "--host":
                        var pair = value.Split('=');
                        HostPlatform.HostMap[pair[0]] = int.Parse(pair[1]);
                        i++;
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }

            // The app's private files folder is its home, where Environment.SpecialFolder.Personal
            // points; Mono reads HOME once, at start, so the host starts itself again with it set.
            var home = Path.Combine(HostPlatform.DataDirectory, "files");
            if (Environment.GetEnvironmentVariable("HOME") != home)
            {
                Directory.CreateDirectory(home);
                var self = new ProcessStartInfo("mono", string.Join(" ", new[] { typeof(Program).Assembly.Location }.Concat(args).Concat(new[] { "--data", HostPlatform.DataDirectory }).Select(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                };
                self.EnvironmentVariables["HOME"] = home;
                using (var process = Process.Start(self))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            if (standIns)
            {
                StartStandIns();
            }
            // The analytics SDK's Java side, as its jar would be in the app's package.
            Android.Runtime.JNIEnv.RegisterClasses(typeof(TalkingDataSdk.Agent).Assembly);
            HostPlatform.AppAssembly = Assembly.LoadFrom(app);
            var activity = HostPlatform.LaunchActivity(HostPlatform.FindLauncherActivity());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                {
                    break;
                }
                if (line.Length > 0)
                {
                    HostPlatform.Print(Bridge.Call(line));
                }
            }

            HostPlatform.DestroyActivity(activity);
            HostPlatform.StopAllServices();
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Starts the stand-ins of stubs/StandIns as data/server.json sets them up, and points the
        /// device at them: the server's host names, the Wi-Fi network's DNS server, an installed
        /// game and the other instance of the app on the network.
        /// </summary>
        static void StartStandIns()
        {
            var data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var settings = JsonMapper.ToObject(File.ReadAllText(Path.Combine(data, "server.json")));
            var server = new StandIns.ApiServer(data, (int)settings["port"]);
            foreach (JsonData host in settings["hosts"])
            {
                HostPlatform.HostMap[host.ToString()] = server.Port;
            }
            HostPlatform.Print("stand-in: server on 127.0.0.1:" + server.Port + " for " + string.Join(", ", HostPlatform.HostMap.Keys));

            foreach (var name in settings["game_servers"].Keys)
            {
                var kind = settings["game_servers"][name].ToString();
                StandIns.LoopbackServer game = kind == "kancolle" ? new StandIns.KanColleGameServer(data)
                    : kind == "granbluefantasy" ? (StandIns.LoopbackServer)new StandIns.GranblueFantasyGameServer()
                    : new StandIns.StaticFileServer(Path.Combine(data, kind.Substring("files:".Length)));
                HostPlatform.HostMap[name] = game.Port;
                server.HostMap[name] = game.Port;
                HostPlatform.Print("stand-in: game server " + name + " on 127.0.0.1:" + game.Port);
            }

            var peer = new StandIns.PeerStandIn();
            HostPlatform.Print("stand-in: another SolvoMex on 127.0.0.1:" + peer.Port);

            var dns = settings["dns"];
            try
            {
                var upstream = new StandIns.DnsStandIn(System.Net.IPAddress.Parse(dns["address"].ToString()));
                foreach (var name in dns["records"].Keys)
                {
                    upstream.Records.AddIPAddressResourceRecord(name, dns["records"][name].ToString());
                }
                HostPlatform.WifiDnsServer = dns["address"].ToString();
                HostPlatform.Print("stand-in: Wi-Fi DNS server on " + HostPlatform.WifiDnsServer + ":53");
            }
            catch (Exception ex)
            {
                HostPlatform.Print("stand-in: no Wi-Fi DNS server (" + ex.Message + ")");
            }

            if (!HostPlatform.InstalledApps.Any())
            {
                LoadInstalledApps(Path.Combine(data, "apps.json"));
            }
        }

        /// <summary>
        /// The apps installed on the device: [{"package": "...", "label": "...", "icon": "x.png"}],
        /// the icon a PNG file, relative to the list.
        /// </summary>
        public static void LoadInstalledApps(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (JsonData item in JsonMapper.ToObject(File.ReadAllText(path)))
            {
                HostPlatform.InstalledApps.Add(new InstalledApp
                {
                    PackageName = (string)item["package"],
                    Label = item.ContainsKey("label") ? (string)item["label"] : null,
                    IconPath = item.ContainsKey("icon") ? Path.Combine(dir, (string)item["icon"]) : null,
                });
            }
        }
    }

    /// <summary>
    /// The page's side of the JavaScript bridge: a call such as Core.SetSystemConfig("{...}") is
    /// made on the object the app added under that name, on the bridge's own thread, as a page's
    /// call is on Android.
    /// </summary>
    public static class Bridge
    {
        static readonly Regex CallForm = new Regex(@"^(\w+)\.(\w+)\((.*)\)\s*;?$", RegexOptions.Singleline);

        public static string Call(string line)
        {
            var match = CallForm.Match(line);
            if (!match.Success)
            {
                return "error: not a call of the form Name.Method(arg, ...)";
            }
            var target = WebView.FindJavascriptInterface(match.Groups[1].Value);
            if (target == null)
            {
                return "error: " + match.Groups[1].Value + " is not defined";
            }

            JsonData args;
            try
            {
                args = JsonMapper.ToObject("[" + match.Groups[3].Value + "]");
            }
            catch (Exception ex)
            {
                return "error: the arguments are not JSON literals: " + ex.Message;
            }

            var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == match.Groups[2].Value
                && m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null
                && m.GetParameters().Length == args.Count);
            if (method == null)
            {
                return "error: " + match.Groups[1].Value + "." + match.Groups[2].Value + " with " + args.Count + " arguments is not a function";
            }

            var parameters = method.GetParameters();
            var values = new object[args.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = Convert(args[i], parameters[i].ParameterType);
            }

            object result;
            try
            {
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException ex)
            {
                return "error: " + ex.InnerException;
            }
            if (method.ReturnType == typeof(void))
            {
                return "undefined";
            }
            return result == null ? "null" : result is bool ? result.ToString().ToLowerInvariant() : result.ToString();
        }

        static object Convert(JsonData arg, Type type)
        {
            if (arg == null)
            {
                return null;
            }
            if (type == typeof(string))
            {
                return arg.IsString ? (string)arg : arg.ToJson();
            }
            if (type == typeof(bool))
            {
                return (bool)arg;
            }
            if (type == typeof(double))
            {
                return arg.IsDouble ? (double)arg : (double)(long)arg;
            }
            return System.Convert.ChangeType(arg.IsLong ? (long)arg : (int)arg, type);
        }
    }
}
