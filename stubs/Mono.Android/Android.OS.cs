// Stands in for the Android platform (Android.OS and Android.Runtime of Mono.Android): the device's
// build, processes, binders and the runtime's hooks.
using System;
using System.Collections.Generic;
using Android.App;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        O = 26,
        P = 28,
        Q = 29
    }

    /// <summary>
    /// The device: Android 10 on x86_64.
    /// </summary>
    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt
            {
                get { return BuildVersionCodes.Q; }
            }
        }

        public static IList<string> SupportedAbis
        {
            get { return new[] { "x86_64" }; }
        }
    }

    public static class Process
    {
        public static int MyPid()
        {
            return System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        public static void KillProcess(int pid)
        {
            HostPlatform.Print("process " + pid + ": killed");
            if (pid == MyPid())
            {
                Environment.Exit(0);
            }
        }
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>
    /// A descriptor handed out by the system; here only its number.
    /// </summary>
    public class ParcelFileDescriptor : Java.Lang.Object
    {
        internal ParcelFileDescriptor(int fd)
        {
            Fd = fd;
        }

        public int Fd { get; private set; }

        public void Close()
        {
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>
        /// An exception that escapes the UI thread goes to the handlers; unhandled, it ends the
        /// process as on a device.
        /// </summary>
        internal static void Raise(Exception exception)
        {
            var args = new RaiseThrowableEventArgs(exception);
            var handlers = UnhandledExceptionRaiser;
            if (handlers != null)
            {
                handlers(null, args);
            }
            if (!args.Handled)
            {
                HostPlatform.Print("uncaught exception on the UI thread: " + exception);
                Environment.Exit(1);
            }
        }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// The ids in the app's Resource class are final here: there are no library resources to
        /// renumber.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
