// Stands in for the Android platform: the system's side of running one app on this machine. The
// host program sets the device's settings here, then starts the app's launcher activity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;

namespace Android.App
{
    /// <summary>
    /// An application installed on the device, as the host program lists it.
    /// </summary>
    public class InstalledApp
    {
        public string PackageName;
        public string Label;
        /// <summary>
        /// A PNG file, or null for an app without an icon of its own.
        /// </summary>
        public string IconPath;
    }

    public static class HostPlatform
    {
        /// <summary>
        /// The app's private data folder; its external files folder lies below it.
        /// </summary>
        public static string DataDirectory = Path.Combine(Path.GetTempPath(), "android-app-data");

        /// <summary>
        /// The folder that holds the app's Assets, Resources and Properties/AndroidManifest.xml;
        /// by default the folder of the app's assembly.
        /// </summary>
        public static string AppDirectory;

        public static Assembly AppAssembly;

        public static readonly List<InstalledApp> InstalledApps = new List<InstalledApp>();

        /// <summary>
        /// Host names that lead to a server on this machine: name to a port on 127.0.0.1.
        /// </summary>
        public static readonly ConcurrentDictionary<string, int> HostMap = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The device's address on the Wi-Fi network, its netmask, and the DNS server that the
        /// network's DHCP hands out. By default the network is this machine alone.
        /// </summary>
        public static string WifiAddress = "127.0.0.1";
        public static string WifiNetmask = "255.255.255.255";
        public static string WifiDnsServer = "127.0.0.1";

        public static TextWriter Output = Console.Out;

        public static void Print(string line)
        {
            lock (Output)
            {
                Output.WriteLine(line);
                Output.Flush();
            }
        }

        // ---- The app package: manifest and resources ----

        static XDocument manifest;
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static string AppPath(params string[] parts)
        {
            // CodeBase, not Location: a test runner may load a shadow copy of the assembly.
            var dir = AppDirectory ?? Path.GetDirectoryName(new Uri(AppAssembly.CodeBase).LocalPath);
            return Path.Combine(new[] { dir }.Concat(parts).ToArray());
        }

        internal static XElement Manifest
        {
            get
            {
                if (manifest == null)
                {
                    manifest = XDocument.Load(AppPath("Properties", "AndroidManifest.xml"));
                }
                return manifest.Root;
            }
        }

        public static string PackageName
        {
            get { return (string)Manifest.Attribute("package"); }
        }

        internal static string ManifestAttribute(string name)
        {
            return (string)Manifest.Attribute(AndroidNs + name);
        }

        /// <summary>
        /// The name of the field of the app's Resource.&lt;kind&gt; class that holds this id.
        /// </summary>
        internal static string ResourceName(string kind, int id)
        {
            foreach (var type in AppAssembly.GetTypes())
            {
                if (type.Name == kind && type.DeclaringType != null && type.DeclaringType.Name == "Resource")
                {
                    foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.FieldType == typeof(int) && (int)field.GetValue(null) == id)
                        {
                            return field.Name;
                        }
                    }
                }
            }
            throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        internal static string GetString(int id)
        {
            var name = ResourceName("String", id);
            var strings = XDocument.Load(AppPath("Resources", "values", "strings.xml"));
            var item = strings.Root.Elements("string").FirstOrDefault(e => (string)e.Attribute("name") == name);
            if (item == null)
            {
                throw new Android.Content.Res.Resources.NotFoundException("String resource " + name);
            }
            return item.Value;
        }

        // ---- The UI thread ----

        static readonly BlockingCollection<Action> uiQueue = new BlockingCollection<Action>();
        static Thread uiThread;

        static void EnsureUiThread()
        {
            lock (uiQueue)
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(() =>
                    {
                        foreach (var action in uiQueue.GetConsumingEnumerable())
                        {
                            try
                            {
                                action();
                            }
                            catch (Exception ex)
                            {
                                Runtime.AndroidEnvironment.Raise(ex);
                            }
                        }
                    }) { IsBackground = true, Name = "main" };
                    uiThread.Start();
                }
            }
        }

        public static bool IsUiThread
        {
            get { return Thread.CurrentThread == uiThread; }
        }

        /// <summary>
        /// Queues the action on the UI thread.
        /// </summary>
        public static void Post(Action action)
        {
            EnsureUiThread();
            uiQueue.Add(action);
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it; its exception reaches the caller.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
        }

        // ---- Activities ----

        public static Context ApplicationContext = new ContextWrapper();

        /// <summary>
        /// The activity the manifest attributes name as the launcher.
        /// </summary>
        public static Type FindLauncherActivity()
        {
            return AppAssembly.GetTypes().First(t => t.GetCustomAttributes<ActivityAttribute>().Any(a => a.MainLauncher));
        }

        /// <summary>
        /// Creates the activity and runs it to the resumed state on the UI thread.
        /// </summary>
        public static Activity LaunchActivity(Type type, Intent intent = null)
        {
            Activity activity = null;
            Invoke(() =>
            {
                activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = intent ?? new Intent(Intent.ActionMain);
                Print("activity " + type.Name + ": create");
                activity.DispatchCreate();
                Print("activity " + type.Name + ": resume");
                activity.DispatchResume();
            });
            return activity;
        }

        /// <summary>
        /// Pauses and destroys the activity on the UI thread.
        /// </summary>
        public static void DestroyActivity(Activity activity)
        {
            Invoke(() =>
            {
                Print("activity " + activity.GetType().Name + ": pause");
                activity.DispatchPause();
                Print("activity " + activity.GetType().Name + ": destroy");
                activity.DispatchDestroy();
            });
        }

        internal static void ReportActivity(Intent intent, string how)
        {
            if (intent.Action == Intent.ActionView && intent.Data != null)
            {
                Print(how + ": view " + intent.Data);
            }
            else
            {
                Print(how + ": " + (intent.Component != null ? intent.Component.ClassName : intent.Action));
            }
        }

        // ---- Services ----

        class Binding
        {
            public Context Client;
            public Type ServiceType;
            public Intent Intent;
            public IServiceConnection Connection;
            public Bind Flags;
            public bool Connected;
        }

        static readonly object serviceLock = new object();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly HashSet<Type> started = new HashSet<Type>();
        static readonly List<Binding> bindings = new List<Binding>();
        static int startId;

        static Service CreateService(Type type)
        {
            Service service;
            if (!services.TryGetValue(type, out service))
            {
                service = (Service)Activator.CreateInstance(type);
                services[type] = service;
                Print("service " + type.Name + ": create");
                service.OnCreate();
            }
            return service;
        }

        static void ConnectBindings(Type type)
        {
            var service = services[type];
            foreach (var binding in bindings.Where(b => b.ServiceType == type && !b.Connected).ToList())
            {
                var binder = service.OnBind(binding.Intent);
                binding.Connected = true;
                if (binder != null)
                {
                    binding.Connection.OnServiceConnected(new ComponentName(PackageName, type.FullName), binder);
                }
            }
        }

        /// <summary>
        /// Destroys the service once it is neither started nor held by a binding that created it.
        /// </summary>
        static void DestroyIfUnused(Type type)
        {
            Service service;
            if (!services.TryGetValue(type, out service) || started.Contains(type)
                || bindings.Any(b => b.ServiceType == type && (b.Flags & Bind.AutoCreate) != 0))
            {
                return;
            }
            foreach (var binding in bindings.Where(b => b.ServiceType == type))
            {
                binding.Connected = false;
            }
            services.Remove(type);
            Print("service " + type.Name + ": destroy");
            service.OnDestroy();
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = intent.Component.Type;
            Invoke(() =>
            {
                lock (serviceLock)
                {
                    var service = CreateService(type);
                    started.Add(type);
                    ConnectBindings(type);
                    service.OnStartCommand(intent, 0, ++startId);
                }
            });
            return intent.Component;
        }

        internal static bool StopService(Type type)
        {
            bool wasStarted = false;
            Invoke(() =>
            {
                lock (serviceLock)
                {
                    wasStarted = started.Remove(type);
                    DestroyIfUnused(type);
                }
            });
            return wasStarted;
        }

        /// <summary>
        /// Android's rule: a binding with AutoCreate creates the service; one without connects only
        /// once the service runs.
        /// </summary>
        internal static bool BindService(Context client, Intent intent, IServiceConnection connection, Bind flags)
        {
            var type = intent.Component.Type;
            Post(() =>
            {
                lock (serviceLock)
                {
                    bindings.Add(new Binding { Client = client, ServiceType = type, Intent = intent, Connection = connection, Flags = flags });
                    if ((flags & Bind.AutoCreate) != 0)
                    {
                        CreateService(type);
                    }
                    if (services.ContainsKey(type))
                    {
                        ConnectBindings(type);
                    }
                }
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection connection)
        {
            Invoke(() =>
            {
                lock (serviceLock)
                {
                    var removed = bindings.Where(b => b.Connection == connection).ToList();
                    bindings.RemoveAll(b => b.Connection == connection);
                    foreach (var binding in removed)
                    {
                        if (binding.Connected && services.ContainsKey(binding.ServiceType))
                        {
                            services[binding.ServiceType].OnUnbind(binding.Intent);
                        }
                        DestroyIfUnused(binding.ServiceType);
                    }
                }
            });
        }

        /// <summary>
        /// Ends every service, as the system does when the app's process goes.
        /// </summary>
        public static void StopAllServices()
        {
            Invoke(() =>
            {
                lock (serviceLock)
                {
                    started.Clear();
                    bindings.Clear();
                    foreach (var type in services.Keys.ToList())
                    {
                        DestroyIfUnused(type);
                    }
                }
            });
        }

        // ---- Broadcasts ----

        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                if (receivers.RemoveAll(r => r.Key == receiver) == 0)
                {
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
                }
            }
        }

        /// <summary>
        /// Delivers the intent on the UI thread to each registered receiver whose filter holds its
        /// action.
        /// </summary>
        public static void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
            {
                targets = receivers.Where(r => r.Value.Actions.Contains(intent.Action)).Select(r => r.Key).ToList();
            }
            foreach (var receiver in targets)
            {
                Post(() => receiver.OnReceive(ApplicationContext, intent));
            }
        }
    }
}
