// Stands in for the Android platform (Java.Interop and the JNI part of Android.Runtime of
// Mono.Android): a small JNI. References are handles in one table of Java-side objects; a call
// goes by the Java class name and the member's JNI signature to the class registered under that
// name (a type marked [JavaClass] of a Java-side stand-in), and a Java object's managed peer is
// made from its reference.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Java.Interop;

namespace Java.Interop
{
    /// <summary>
    /// Marks a class of a Java-side stand-in with its JNI name, e.g. "com/example/Foo".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class JavaClassAttribute : Attribute
    {
        public JavaClassAttribute(string jniName)
        {
            JniName = jniName;
        }

        public string JniName { get; private set; }
    }

    /// <summary>
    /// Marks a method, constructor, or static property (a static field of Java) of a Java-side
    /// stand-in with its encoded member, e.g. "addItem.(Ljava/lang/String;II)V", "LOG_ON.Z", or for
    /// a constructor its signature "()V".
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public sealed class JavaMemberAttribute : Attribute
    {
        public JavaMemberAttribute(string encodedMember)
        {
            EncodedMember = encodedMember;
        }

        public string EncodedMember { get; private set; }
    }

    public struct JniObjectReference
    {
        public JniObjectReference(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }

    public struct JniArgumentValue
    {
        internal readonly IntPtr Reference;
        internal readonly long Primitive;

        public JniArgumentValue(IntPtr value)
        {
            Reference = value;
            Primitive = 0;
        }

        public JniArgumentValue(int value)
        {
            Reference = IntPtr.Zero;
            Primitive = value;
        }

        public JniArgumentValue(long value)
        {
            Reference = IntPtr.Zero;
            Primitive = value;
        }

        public JniArgumentValue(bool value)
        {
            Reference = IntPtr.Zero;
            Primitive = value ? 1 : 0;
        }
    }

    public class JniPeerType
    {
        internal JniPeerType(IntPtr classHandle)
        {
            PeerReference = new JniObjectReference(classHandle);
        }

        public JniObjectReference PeerReference { get; private set; }
    }

    public class JniPeerMembers
    {
        internal readonly Type JavaType;

        public JniPeerMembers(string jniPeerTypeName, Type managedPeerType)
        {
            ManagedPeerType = managedPeerType;
            JavaType = Android.Runtime.JNIEnv.FindClass(jniPeerTypeName);
            JniPeerType = new JniPeerType(Android.Runtime.JNIEnv.NewGlobalRef(JavaType));
            InstanceMethods = new JniInstanceMethods(this);
            StaticMethods = new JniStaticMethods(this);
            StaticFields = new JniStaticFields(this);
        }

        public Type ManagedPeerType { get; private set; }
        public JniPeerType JniPeerType { get; private set; }
        public JniInstanceMethods InstanceMethods { get; private set; }
        public JniStaticMethods StaticMethods { get; private set; }
        public JniStaticFields StaticFields { get; private set; }

        /// <summary>
        /// The parameter types of a JNI signature: "(Ljava/lang/String;I[B)V" gives L, I and [.
        /// </summary>
        static List<char> ParameterKinds(string signature)
        {
            var kinds = new List<char>();
            var end = signature.IndexOf(')');
            for (int i = signature.IndexOf('(') + 1; i < end; i++)
            {
                var kind = signature[i];
                while (signature[i] == '[')
                {
                    i++;
                }
                if (signature[i] == 'L')
                {
                    i = signature.IndexOf(';', i);
                }
                kinds.Add(kind == '[' ? 'L' : kind);
            }
            return kinds;
        }

        internal static unsafe object[] Arguments(string encodedMember, JniArgumentValue* args)
        {
            var kinds = ParameterKinds(encodedMember);
            var values = new object[kinds.Count];
            for (int i = 0; i < values.Length; i++)
            {
                switch (kinds[i])
                {
                    case 'L': values[i] = Android.Runtime.JNIEnv.Resolve(args[i].Reference); break;
                    case 'Z': values[i] = args[i].Primitive != 0; break;
                    case 'J': values[i] = args[i].Primitive; break;
                    default: values[i] = (int)args[i].Primitive; break;
                }
            }
            return values;
        }

        internal MemberInfo Member(string encodedMember, bool isStatic)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            var member = JavaType.GetMembers(flags | BindingFlags.FlattenHierarchy)
                .FirstOrDefault(m => m.GetCustomAttribute<JavaMemberAttribute>()?.EncodedMember == encodedMember);
            if (member == null)
            {
                throw new Java.Lang.NoSuchMethodError(JavaType.Name + "." + encodedMember);
            }
            return member;
        }

        internal static object Invoke(MethodBase method, object self, object[] args)
        {
            try
            {
                return method is ConstructorInfo ? ((ConstructorInfo)method).Invoke(args) : method.Invoke(self, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    public class JniInstanceMethods
    {
        readonly JniPeerMembers members;

        internal JniInstanceMethods(JniPeerMembers members)
        {
            this.members = members;
        }

        unsafe object Invoke(string encodedMember, Java.Lang.Object self, JniArgumentValue* args)
        {
            var javaObject = Android.Runtime.JNIEnv.Resolve(self.Handle);
            var method = (MethodInfo)members.Member(encodedMember, false);
            return JniPeerMembers.Invoke(method, javaObject, JniPeerMembers.Arguments(encodedMember, args));
        }

        public unsafe int InvokeAbstractInt32Method(string encodedMember, Java.Lang.Object self, JniArgumentValue* args)
        {
            return (int)Invoke(encodedMember, self, args);
        }

        public unsafe void InvokeVirtualVoidMethod(string encodedMember, Java.Lang.Object self, JniArgumentValue* args)
        {
            Invoke(encodedMember, self, args);
        }

        public unsafe JniObjectReference InvokeVirtualObjectMethod(string encodedMember, Java.Lang.Object self, JniArgumentValue* args)
        {
            return new JniObjectReference(Android.Runtime.JNIEnv.NewLocalRef(Invoke(encodedMember, self, args)));
        }

        /// <summary>
        /// Makes the Java object with the constructor of that signature.
        /// </summary>
        public unsafe JniObjectReference StartCreateInstance(string constructorSignature, Type declaringType, JniArgumentValue* args)
        {
            var constructor = (ConstructorInfo)members.JavaType.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .First(c => c.GetCustomAttribute<JavaMemberAttribute>()?.EncodedMember == constructorSignature);
            return new JniObjectReference(Android.Runtime.JNIEnv.NewLocalRef(JniPeerMembers.Invoke(constructor, null, JniPeerMembers.Arguments(constructorSignature, args))));
        }

        /// <summary>
        /// The Java constructor has already run in StartCreateInstance.
        /// </summary>
        public unsafe void FinishCreateInstance(string constructorSignature, Java.Lang.Object self, JniArgumentValue* args)
        {
        }
    }

    public class JniStaticMethods
    {
        readonly JniPeerMembers members;

        internal JniStaticMethods(JniPeerMembers members)
        {
            this.members = members;
        }

        unsafe object Invoke(string encodedMember, JniArgumentValue* args)
        {
            var method = (MethodInfo)members.Member(encodedMember, true);
            return JniPeerMembers.Invoke(method, null, JniPeerMembers.Arguments(encodedMember, args));
        }

        public unsafe void InvokeVoidMethod(string encodedMember, JniArgumentValue* args)
        {
            Invoke(encodedMember, args);
        }

        public unsafe JniObjectReference InvokeObjectMethod(string encodedMember, JniArgumentValue* args)
        {
            return new JniObjectReference(Android.Runtime.JNIEnv.NewLocalRef(Invoke(encodedMember, args)));
        }
    }

    public class JniStaticFields
    {
        readonly JniPeerMembers members;

        internal JniStaticFields(JniPeerMembers members)
        {
            this.members = members;
        }

        PropertyInfo Field(string encodedMember)
        {
            return (PropertyInfo)members.Member(encodedMember, true);
        }

        public JniObjectReference GetObjectValue(string encodedMember)
        {
            return new JniObjectReference(Android.Runtime.JNIEnv.NewLocalRef(Field(encodedMember).GetValue(null)));
        }

        public bool GetBooleanValue(string encodedMember)
        {
            return (bool)Field(encodedMember).GetValue(null);
        }

        public void SetValue(string encodedMember, bool value)
        {
            Field(encodedMember).SetValue(null, value);
        }
    }
}

namespace Java.Lang
{
    public class NoSuchMethodError : System.Exception
    {
        public NoSuchMethodError(string message) : base(message)
        {
        }
    }

    public class NoClassDefFoundError : System.Exception
    {
        public NoClassDefFoundError(string message) : base(message)
        {
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        /// <summary>
        /// This stub drops the signature and connector arguments and keeps only the name, unlike
        /// Mono.Android's RegisterAttribute, which stores them in its Signature and Connector
        /// properties.
        /// </summary>
        public RegisterAttribute(string name, string signature, string connector)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public bool DoNotGenerateAcw { get; set; }
    }

    public class XAPeerMembers : JniPeerMembers
    {
        public XAPeerMembers(string jniPeerTypeName, Type managedPeerType) : base(jniPeerTypeName, managedPeerType)
        {
        }
    }

    public static class JNINativeWrapper
    {
        /// <summary>
        /// The delegate that Java's calls into a managed override go through.
        /// </summary>
        public static Delegate CreateDelegate(Delegate dlg)
        {
            // This stub returns the delegate unchanged, so an exception thrown by a managed
            // override goes straight to whoever invoked it. Mono.Android's CreateDelegate instead
            // returns a wrapper that catches the exception and passes it to the runtime's
            // unhandled-exception handling.
            return dlg;
        }
    }

    public static class JNIEnv
    {
        static readonly object tableLock = new object();
        static readonly Dictionary<IntPtr, object> references = new Dictionary<IntPtr, object>();
        static readonly ConditionalWeakTable<object, Java.Lang.Object> peers = new ConditionalWeakTable<object, Java.Lang.Object>();
        static readonly Dictionary<string, Type> classes = new Dictionary<string, Type>();
        static long nextHandle = 0x1000;

        /// <summary>
        /// Registers the Java-side classes (types marked [JavaClass]) of a stand-in assembly.
        /// </summary>
        public static void RegisterClasses(Assembly assembly)
        {
            lock (tableLock)
            {
                foreach (var type in assembly.GetTypes())
                {
                    var attribute = type.GetCustomAttribute<JavaClassAttribute>();
                    if (attribute != null)
                    {
                        classes[attribute.JniName] = type;
                    }
                }
            }
        }

        internal static Type FindClass(string jniName)
        {
            lock (tableLock)
            {
                Type type;
                if (!classes.TryGetValue(jniName, out type))
                {
                    throw new Java.Lang.NoClassDefFoundError(jniName);
                }
                return type;
            }
        }

        static IntPtr NewRef(object javaObject)
        {
            if (javaObject == null)
            {
                return IntPtr.Zero;
            }
            lock (tableLock)
            {
                var handle = new IntPtr(++nextHandle);
                references[handle] = javaObject;
                return handle;
            }
        }

        internal static IntPtr NewGlobalRef(object javaObject)
        {
            // In this stub a global reference is the same kind of table entry as a local one, and
            // DeleteLocalRef removes either. In JNI, a local reference lapses when the native call
            // returns, while a global one lasts until DeleteGlobalRef.
            return NewRef(javaObject);
        }

        internal static IntPtr NewLocalRef(object javaObject)
        {
            return NewRef(javaObject);
        }

        /// <summary>
        /// The Java object that the reference names; null for a null reference.
        /// </summary>
        internal static object Resolve(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return null;
            }
            lock (tableLock)
            {
                object javaObject;
                if (!references.TryGetValue(handle, out javaObject))
                {
                    throw new ArgumentException("JNI reference 0x" + handle.ToString("x") + " is not valid");
                }
                return javaObject;
            }
        }

        internal static void RegisterPeer(object javaObject, Java.Lang.Object peer)
        {
            lock (tableLock)
            {
                peers.Remove(javaObject);
                peers.Add(javaObject, peer);
            }
        }

        internal static object GetPeer(IntPtr handle, JniHandleOwnership transfer, Type type)
        {
            var javaObject = Resolve(handle);
            if (javaObject == null || javaObject is Java.Lang.Object)
            {
                if (transfer == JniHandleOwnership.TransferLocalRef)
                {
                    DeleteLocalRef(handle);
                }
                return javaObject;
            }
            Java.Lang.Object peer;
            lock (tableLock)
            {
                peers.TryGetValue(javaObject, out peer);
            }
            if (peer != null)
            {
                if (transfer == JniHandleOwnership.TransferLocalRef)
                {
                    DeleteLocalRef(handle);
                }
                return peer;
            }
            return Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { handle, transfer }, null);
        }

        public static IntPtr NewString(string text)
        {
            return NewRef(text);
        }

        public static string GetString(IntPtr handle, JniHandleOwnership transfer)
        {
            var text = (string)Resolve(handle);
            // This stub frees the reference only for TransferLocalRef and keeps it for
            // TransferGlobalRef. Mono.Android's GetString frees the reference for both kinds of
            // transfer.
            if (transfer == JniHandleOwnership.TransferLocalRef)
            {
                DeleteLocalRef(handle);
            }
            return text;
        }

        /// <summary>
        /// A managed array of the peers of the Java array's elements.
        /// </summary>
        public static Array GetArray(IntPtr handle, JniHandleOwnership transfer, Type elementType)
        {
            var items = (Array)Resolve(handle);
            var result = Array.CreateInstance(elementType, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                result.SetValue(GetPeer(NewLocalRef(items.GetValue(i)), JniHandleOwnership.TransferLocalRef, elementType), i);
            }
            if (transfer == JniHandleOwnership.TransferLocalRef)
            {
                DeleteLocalRef(handle);
            }
            return result;
        }

        public static IntPtr ToLocalJniHandle(Java.Lang.Object value)
        {
            return value == null ? IntPtr.Zero : NewLocalRef(Resolve(value.Handle));
        }

        public static void DeleteLocalRef(IntPtr handle)
        {
            lock (tableLock)
            {
                references.Remove(handle);
            }
        }
    }
}

namespace Org.Json
{
    [Android.Runtime.Register("org/json/JSONArray", DoNotGenerateAcw = true)]
    public class JSONArray : Java.Lang.Object
    {
        protected JSONArray(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
    }
}
