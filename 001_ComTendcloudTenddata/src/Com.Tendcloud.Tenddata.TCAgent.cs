/*
 * Exposes a Java class's static members to C# through JNI. Each method wrapper turns its strings
 * into JNI local references and packs the arguments into a stack array in the order of the Java
 * signature. It then invokes the static method through the shared _members table, using a key made
 * of the method name, a dot and the JNI signature. The LOG_ON property reads and writes a static
 * field through the same table. Every wrapper deletes its local references in a finally block.
 * GC.KeepAlive keeps any managed object whose raw handle was passed alive until the Java call
 * returns.
 */
using System;
using Android.Runtime;
using Java.Interop;

#pragma warning disable 1591

namespace Com.Tendcloud.Tenddata {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']"
	[global::Android.Runtime.Register ("com/tendcloud/tenddata/TCAgent", DoNotGenerateAcw=true)]
	public partial class TCAgent : global::Java.Lang.Object {
		/// <summary>
		/// Caches the Java class and resolves each member by its "name.signature" key. The class
		/// path here must match the Register attribute, or no lookup can succeed.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new global::Android.Runtime.XAPeerMembers ("com/tendcloud/tenddata/TCAgent", typeof (TCAgent));

		/// <summary>
		/// The raw JNI handle of the Java class; it is the same value that ThresholdClass returns.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			// ThresholdClass and ThresholdType both come from _members. They tell the base binding
			// which Java class and which managed type this wrapper stands for.
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// The runtime calls this to wrap an existing Java object; transfer says who owns the
		/// incoming reference.
		/// </summary>
		protected TCAgent (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/field[@name='LOG_ON']"
		[Register ("LOG_ON")]
		public static bool LogOn {
			get {
				// "Z" is the JNI type code for boolean, so the key needs that suffix for the field
				// lookup to work.
				return _members.StaticFields.GetBooleanValue ("LOG_ON.Z");
			}
			set {
				_members.StaticFields.SetValue ("LOG_ON.Z", value);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/method[@name='init' and count(parameter)=3 and parameter[1][@type='android.content.Context'] and parameter[2][@type='java.lang.String'] and parameter[3][@type='java.lang.String']]"
		[Register ("init", "(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V", "")]
		public static unsafe void Init (global::Android.Content.Context context, string appId, string channelId)
		{
			IntPtr native_appId = JNIEnv.NewString (appId);
			IntPtr native_channelId = JNIEnv.NewString (channelId);
			try {
				// The argument array lives on the stack only for this call. Slot order must match
				// the signature: Context, String, String.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// A null context is passed to Java as a null reference rather than failing here.
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : context.Handle);
				__args [1] = new JniArgumentValue (native_appId);
				__args [2] = new JniArgumentValue (native_channelId);
				_members.StaticMethods.InvokeVoidMethod ("init.(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V", __args);
			} finally {
				// Runs even when the Java call throws, so repeated calls don't pile up local
				// references.
				JNIEnv.DeleteLocalRef (native_appId);
				JNIEnv.DeleteLocalRef (native_channelId);
				// Only the context's raw handle went into the array, so the managed object must
				// stay reachable until Java returns.
				global::System.GC.KeepAlive (context);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/method[@name='setReportUncaughtExceptions' and count(parameter)=1 and parameter[1][@type='boolean']]"
		[Register ("setReportUncaughtExceptions", "(Z)V", "")]
		public static unsafe void SetReportUncaughtExceptions (bool enabled)
		{
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			// A C# bool maps straight to the JNI boolean that the "(Z)V" signature expects.
			__args [0] = new JniArgumentValue (enabled);
			_members.StaticMethods.InvokeVoidMethod ("setReportUncaughtExceptions.(Z)V", __args);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/method[@name='onLogin' and count(parameter)=3 and parameter[1][@type='java.lang.String'] and parameter[2][@type='com.tendcloud.tenddata.TalkingDataProfileType'] and parameter[3][@type='java.lang.String']]"
		[Register ("onLogin", "(Ljava/lang/String;Lcom/tendcloud/tenddata/TalkingDataProfileType;Ljava/lang/String;)V", "")]
		public static unsafe void OnLogin (string accountId, global::Com.Tendcloud.Tenddata.TalkingDataProfileType type, string name)
		{
			IntPtr native_accountId = JNIEnv.NewString (accountId);
			IntPtr native_name = JNIEnv.NewString (name);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (native_accountId);
				// The profile type is a Java object passed by its handle; null becomes a null
				// reference.
				__args [1] = new JniArgumentValue ((type == null) ? IntPtr.Zero : type.Handle);
				__args [2] = new JniArgumentValue (native_name);
				_members.StaticMethods.InvokeVoidMethod ("onLogin.(Ljava/lang/String;Lcom/tendcloud/tenddata/TalkingDataProfileType;Ljava/lang/String;)V", __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_accountId);
				JNIEnv.DeleteLocalRef (native_name);
				// The strings are local references owned and freed here, so only type needs
				// keeping alive.
				global::System.GC.KeepAlive (type);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/method[@name='setGlobalKV' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.Object']]"
		[Register ("setGlobalKV", "(Ljava/lang/String;Ljava/lang/Object;)V", "")]
		public static unsafe void SetGlobalKV (string key, global::Java.Lang.Object value)
		{
			IntPtr native_key = JNIEnv.NewString (key);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (native_key);
				// value may be any Java object; null is sent as a null reference.
				__args [1] = new JniArgumentValue ((value == null) ? IntPtr.Zero : value.Handle);
				_members.StaticMethods.InvokeVoidMethod ("setGlobalKV.(Ljava/lang/String;Ljava/lang/Object;)V", __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_key);
				global::System.GC.KeepAlive (value);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TCAgent']/method[@name='onEvent' and count(parameter)=3 and parameter[1][@type='android.content.Context'] and parameter[2][@type='java.lang.String'] and parameter[3][@type='java.lang.String']]"
		[Register ("onEvent", "(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V", "")]
		public static unsafe void OnEvent (global::Android.Content.Context context, string eventId, string eventLabel)
		{
			IntPtr native_eventId = JNIEnv.NewString (eventId);
			IntPtr native_eventLabel = JNIEnv.NewString (eventLabel);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue ((context == null) ? IntPtr.Zero : context.Handle);
				__args [1] = new JniArgumentValue (native_eventId);
				__args [2] = new JniArgumentValue (native_eventLabel);
				// Follows the same pattern as Init: the context is passed by handle, the two
				// strings as local references freed in finally.
				_members.StaticMethods.InvokeVoidMethod ("onEvent.(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V", __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_eventId);
				JNIEnv.DeleteLocalRef (native_eventLabel);
				global::System.GC.KeepAlive (context);
			}
		}
	}
}
