using System;
using System.IO;
using Android.App;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The app started once, as the host program starts it: the launcher activity on the UI
    /// thread, with a fresh data folder, and the page's bridge reached through AndroidHost.Bridge.
    /// </summary>
    public sealed class AppHostFixture : IDisposable
    {
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "solvomex-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Activity Activity;

        public AppHostFixture()
        {
            Android.Runtime.JNIEnv.RegisterClasses(typeof(TalkingDataSdk.Agent).Assembly);
            HostPlatform.AppAssembly = typeof(MainActivity).Assembly;
            HostPlatform.DataDirectory = DataDirectory;
            Directory.CreateDirectory(Path.Combine(DataDirectory, "files"));
            Predefine.ServerLoginTokenFilePath = Path.Combine(DataDirectory, "files", "session");
            Activity = HostPlatform.LaunchActivity(HostPlatform.FindLauncherActivity());
        }

        public string Call(string line)
        {
            return AndroidHost.Bridge.Call(line);
        }

        public void Dispose()
        {
            HostPlatform.DestroyActivity(Activity);
            HostPlatform.StopAllServices();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppHostFixture>
    {
    }
}
