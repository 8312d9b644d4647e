// Stands in for the Android platform (Java.Lang of Mono.Android): the Java base types the app uses.
using System;
using Android.Runtime;
using Java.Interop;

namespace Java.Lang
{
    /// <summary>
    /// The base of every object that Java sees. A bound class's instance is the managed peer of an
    /// object of the Java side (see Android.Runtime.JNIEnv); any other instance is its own Java
    /// object, and gets a handle when it is first handed to Java.
    /// </summary>
    public class Object : IDisposable
    {
        IntPtr handle;
        readonly bool isBoundPeer;

        public Object()
        {
        }

        /// <summary>
        /// A bound class's peer; a null reference leaves its Java object to be made later.
        /// </summary>
        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            isBoundPeer = true;
            SetHandle(handle, transfer);
        }

        public IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero && !isBoundPeer)
                {
                    handle = JNIEnv.NewGlobalRef(this);
                }
                return handle;
            }
        }

        /// <summary>
        /// Makes this the managed peer of the Java object that the reference names.
        /// </summary>
        protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
        {
            if (value == IntPtr.Zero)
            {
                return;
            }
            var javaObject = JNIEnv.Resolve(value);
            handle = JNIEnv.NewGlobalRef(javaObject);
            JNIEnv.RegisterPeer(javaObject, this);
            if (transfer == JniHandleOwnership.TransferLocalRef)
            {
                JNIEnv.DeleteLocalRef(value);
            }
        }

        public virtual JniPeerMembers JniPeerMembers
        {
            get { return null; }
        }

        protected virtual IntPtr ThresholdClass
        {
            get { return IntPtr.Zero; }
        }

        protected virtual Type ThresholdType
        {
            get { return GetType(); }
        }

        /// <summary>
        /// The managed peer of the Java object that the reference names, made on first use.
        /// </summary>
        public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class
        {
            return (T)JNIEnv.GetPeer(handle, transfer, typeof(T));
        }

        public static T GetObject<T>(IntPtr jnienv, IntPtr handle, JniHandleOwnership transfer) where T : class
        {
            return GetObject<T>(handle, transfer);
        }

        /// <summary>
        /// Java's toString of the object.
        /// </summary>
        public override string ToString()
        {
            var javaObject = JNIEnv.Resolve(Handle);
            return javaObject == this ? base.ToString() : javaObject.ToString();
        }

        public static implicit operator Object(string value)
        {
            return value == null ? null : new String(value);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// A Java string; on the Java side it is the managed string itself.
    /// </summary>
    public sealed class String : Object
    {
        public String(string value) : base(JNIEnv.NewString(value), JniHandleOwnership.TransferLocalRef)
        {
        }
    }

    public abstract class Enum : Object
    {
        protected Enum(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
    }

    public interface IRunnable
    {
        void Run();
    }

    public sealed class Runnable : Object, IRunnable
    {
        readonly Action action;

        public Runnable(Action action)
        {
            this.action = action;
        }

        public void Run()
        {
            action();
        }
    }

    public class Exception : System.Exception
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }

    public class IllegalArgumentException : Exception
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }

    public static class JavaSystem
    {
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> properties = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        public static string SetProperty(string key, string value)
        {
            string old;
            properties.TryGetValue(key, out old);
            properties[key] = value;
            return old;
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }

    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; private set; }
    }
}

namespace Java.Interop
{
    /// <summary>
    /// Marks a method that Java code calls by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
