// Stands in for the Android platform (Java.Lang of Mono.Android): the Java base types the app uses.
using System;

namespace Java.Lang
{
    /// <summary>
    /// The base of every object that Android sees; here a plain managed object.
    /// </summary>
    public class Object : IDisposable
    {
        public IntPtr Handle { get; protected set; }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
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
