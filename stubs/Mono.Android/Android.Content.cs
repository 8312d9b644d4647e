// Stands in for the Android platform (Android.Content of Mono.Android): contexts, intents,
// services, receivers, assets and the package manager, served by HostPlatform.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string ConnectivityService = "connectivity";
        public const string WifiService = "wifi";

        public Context ApplicationContext
        {
            get { return HostPlatform.ApplicationContext; }
        }

        public string PackageName
        {
            get { return HostPlatform.PackageName; }
        }

        public PackageManager PackageManager
        {
            get { return PackageManager.Instance; }
        }

        public AssetManager Assets
        {
            get { return AssetManager.Instance; }
        }

        /// <summary>
        /// The app's own package; its native programs lie in the lib folder beside its assembly.
        /// </summary>
        public ApplicationInfo ApplicationInfo
        {
            get { return new ApplicationInfo { PackageName = PackageName, NativeLibraryDir = HostPlatform.AppPath("lib") }; }
        }

        /// <summary>
        /// The app's external files folder (or its sub-folder of that type), made when missing.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            var path = Path.Combine(HostPlatform.DataDirectory, "external", "files", type ?? "");
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        public string GetString(int resId)
        {
            return HostPlatform.GetString(resId);
        }

        static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>
        {
            { NotificationService, new NotificationManager() },
            { ConnectivityService, new Net.ConnectivityManager() },
            { WifiService, new Net.Wifi.WifiManager() },
            { "keyguard", new KeyguardManager() },
        };

        public Java.Lang.Object GetSystemService(string name)
        {
            Java.Lang.Object service;
            // Only these four names give a service here, each one shared by every context; other
            // names that Android knows, such as the alarm or audio service, give null instead of a
            // manager.
            return systemServices.TryGetValue(name, out service) ? service : null;
        }

        public void StartActivity(Intent intent)
        {
            HostPlatform.ReportActivity(intent, "start activity");
        }

        public ComponentName StartService(Intent service)
        {
            return HostPlatform.StartService(service);
        }

        public bool StopService(Intent service)
        {
            // Only the component's type is passed on, so the intent must have been made with
            // Intent(Context, Type); a component made from two names carries no type.
            return HostPlatform.StopService(service.Component.Type);
        }

        public bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            return HostPlatform.BindService(this, service, conn, flags);
        }

        public void UnbindService(IServiceConnection conn)
        {
            HostPlatform.UnbindService(conn);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            HostPlatform.RegisterReceiver(receiver, filter);
            // Always null here; Android returns the current sticky broadcast that matches the
            // filter, when there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            HostPlatform.UnregisterReceiver(receiver);
        }
    }

    public class ContextWrapper : Context
    {
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ReorderToFront = 0x20000
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public ComponentName(Context context, Type type) : this(HostPlatform.PackageName, type.FullName)
        {
            Type = type;
        }

        public string PackageName { get; private set; }
        public string ClassName { get; private set; }
        internal Type Type { get; private set; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string ActionScreenOn = "android.intent.action.SCREEN_ON";
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionUserPresent = "android.intent.action.USER_PRESENT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public string Action { get; set; }
        public Net.Uri Data { get; set; }
        public ComponentName Component { get; set; }
        public ActivityFlags Flags { get; set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public void RemoveExtra(string name)
        {
            extras.Remove(name);
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            object value;
            return extras.TryGetValue(name, out value) && value is int ? (int)value : defaultValue;
        }

        public string GetStringExtra(string name)
        {
            object value;
            return extras.TryGetValue(name, out value) ? value as string : null;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        protected BroadcastReceiver()
        {
        }

        protected BroadcastReceiver(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.Res
{
    public enum Access
    {
        Unknown = 0,
        Random = 1,
        Streaming = 2,
        Buffer = 3
    }

    /// <summary>
    /// Opens the files under the app's Assets folder.
    /// </summary>
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();

        public Stream Open(string fileName)
        {
            return Open(fileName, Access.Streaming);
        }

        /// <summary>
        /// The access mode is ignored here: every asset is read whole into memory, whereas on
        /// Android the mode is only a hint.
        /// </summary>
        public Stream Open(string fileName, Access accessMode)
        {
            var path = HostPlatform.AppPath("Assets", fileName);
            if (!File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(fileName);
            }
            return new MemoryStream(File.ReadAllBytes(path));
        }
    }

    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0,
        Denied = -1
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
        public int VersionCode;

        public long LongVersionCode
        {
            // Here this is only the version code; Android also puts the major version code in the
            // upper 32 bits.
            get { return VersionCode; }
        }
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string PackageName;
        public string NativeLibraryDir;
        internal InstalledApp App;
    }

    /// <summary>
    /// Knows the app itself from its manifest, and the other installed apps from the host's list.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }

        InstalledApp Find(string packageName)
        {
            lock (HostPlatform.InstalledApps)
            {
                var app = HostPlatform.InstalledApps.FirstOrDefault(a => a.PackageName == packageName);
                if (app == null)
                {
                    throw new NameNotFoundException(packageName);
                }
                return app;
            }
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != HostPlatform.PackageName)
            {
                // For another app only the name is filled in here, leaving VersionName null and
                // VersionCode 0, while Android reports that app's real version.
                Find(packageName);
                return new PackageInfo { PackageName = packageName };
            }
            return new PackageInfo
            {
                PackageName = packageName,
                VersionName = HostPlatform.ManifestAttribute("versionName"),
                VersionCode = int.Parse(HostPlatform.ManifestAttribute("versionCode")),
            };
        }

        public IList<ApplicationInfo> GetInstalledApplications(PackageInfoFlags flags)
        {
            lock (HostPlatform.InstalledApps)
            {
                return HostPlatform.InstalledApps.Select(a => new ApplicationInfo { PackageName = a.PackageName, App = a }).ToList();
            }
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            var app = Find(packageName);
            return new ApplicationInfo { PackageName = app.PackageName, App = app };
        }

        public string GetApplicationLabel(ApplicationInfo info)
        {
            // Needs an ApplicationInfo from this package manager, whose App is set; the one from
            // Context.ApplicationInfo has none, though Android labels it too.
            return info.App.Label ?? info.PackageName;
        }

        public Graphics.Drawables.Drawable GetApplicationIcon(string packageName)
        {
            var app = Find(packageName);
            // An app with no icon file gets this app's own icon here, where Android would give the
            // system's default icon.
            return new Graphics.Drawables.Drawable(File.ReadAllBytes(app.IconPath ?? HostPlatform.AppPath("Resources", "drawable", "icon.png")));
        }

        /// <summary>
        /// A launch intent for an installed app; starting it is reported by the host.
        /// </summary>
        public Intent GetLaunchIntentForPackage(string packageName)
        {
            try
            {
                Find(packageName);
            }
            catch (NameNotFoundException)
            {
                return null;
            }
            // The activity is always named by adding .MainActivity to the package here; Android
            // looks up the app's launcher activity and adds the launcher category.
            return new Intent(Intent.ActionMain) { Component = new ComponentName(packageName, packageName + ".MainActivity") };
        }
    }
}
