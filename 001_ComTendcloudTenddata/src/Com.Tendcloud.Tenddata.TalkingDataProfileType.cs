/*
 * Exposes a Java enum of profile types to managed code through JNI. A single static _members,
 * keyed to the Java class name, backs every member: each static property reads one Java static
 * field, ValueOf and Values call the enum's static methods, and Index calls an instance method. No
 * constant is stored on the managed side, so each access crosses into Java and wraps the reference
 * it returns. Instances come only from Java, because the one constructor is internal and wraps an
 * existing reference.
 */
using System;
using Android.Runtime;
using Java.Interop;

#pragma warning disable 1591

namespace Com.Tendcloud.Tenddata {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataProfileType']"
	[global::Android.Runtime.Register ("com/tendcloud/tenddata/TalkingDataProfileType", DoNotGenerateAcw=true)]
	public sealed class TalkingDataProfileType : global::Java.Lang.Enum {
		/// <summary>
		/// Raw JNI class handle, the same value ThresholdClass returns, for internal code that
		/// needs the class reference directly.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Hands the runtime the shared lookup table, so member calls on any instance resolve
			// against the one Java class.
			get { return _members; }
		}

		/// <summary>
		/// ThresholdClass and ThresholdType tell the Java.Lang.Object base which Java class and
		/// managed type this wrapper binds; both come from _members, so they always agree.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Built once per type from the JNI class name and the managed type. Later method and field
		/// lookups on it use name-and-signature strings, so a string that doesn't match the Java
		/// class fails only when that member is first used.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new global::Android.Runtime.XAPeerMembers ("com/tendcloud/tenddata/TalkingDataProfileType", typeof (TalkingDataProfileType));

		/// <summary>
		/// Wraps an existing Java constant; transfer says whether this wrapper takes over the
		/// reference. Because it is internal, outside code cannot build new constants.
		/// </summary>
		internal TalkingDataProfileType (IntPtr javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataProfileType']/method[@name='index' and count(parameter)=0]"
		[global::Android.Runtime.Register ("index", "()I", "")]
		public unsafe int Index ()
		{
			// Dispatches on the Java object and returns its int. The value is whatever the Java
			// enum defines and is not tied to where the property appears below.
			return _members.InstanceMethods.InvokeAbstractInt32Method ("index.()I", this, null);
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataProfileType']/method[@name='valueOf' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[global::Android.Runtime.Register ("valueOf", "(Ljava/lang/String;)Lcom/tendcloud/tenddata/TalkingDataProfileType;", "")]
		public static unsafe global::Com.Tendcloud.Tenddata.TalkingDataProfileType ValueOf (string name)
		{
			// The name becomes a JNI local string reference. The finally block releases it whether
			// valueOf succeeds or throws, so repeated calls don't leak local references.
			IntPtr native_name = JNIEnv.NewString (name);
			try {
				// One-slot argument block on the stack that holds the string handle for the static
				// call.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_name);
				// A name that matches no constant makes Java's valueOf throw, and that comes back
				// as an exception rather than a null result.
				var __rm = _members.StaticMethods.InvokeObjectMethod ("valueOf.(Ljava/lang/String;)Lcom/tendcloud/tenddata/TalkingDataProfileType;", __args);
				// TransferLocalRef hands the returned local reference to the wrapper, which then
				// owns its release.
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_name);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataProfileType']/method[@name='values' and count(parameter)=0]"
		[global::Android.Runtime.Register ("values", "()[Lcom/tendcloud/tenddata/TalkingDataProfileType;", "")]
		public static unsafe global::Com.Tendcloud.Tenddata.TalkingDataProfileType[] Values ()
		{
			// Calls values() and builds a new managed array of wrappers from the Java array,
			// consuming that array's local reference. Each call returns a fresh array, so changing
			// one does not affect later calls.
			return (global::Com.Tendcloud.Tenddata.TalkingDataProfileType[]) JNIEnv.GetArray (_members.StaticMethods.InvokeObjectMethod ("values.()[Lcom/tendcloud/tenddata/TalkingDataProfileType;", null).Handle, JniHandleOwnership.TransferLocalRef, typeof (global::Com.Tendcloud.Tenddata.TalkingDataProfileType));
		}

		/// <summary>
		/// Each constant property reads its Java static field on every get and wraps the result,
		/// with no managed caching, so code that reads constants in a loop may want to keep the
		/// value. The properties run in alphabetical order of field name, so TYPE10 sits between
		/// TYPE1 and TYPE2, and their order says nothing about a constant's Index.
		/// </summary>
		[global::Android.Runtime.Register ("ANONYMOUS")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Anonymous {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("ANONYMOUS.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("ND91")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Nd91 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("ND91.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("QQ")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Qq {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("QQ.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("QQ_WEIBO")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType QqWeibo {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("QQ_WEIBO.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("REGISTERED")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Registered {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("REGISTERED.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("SINA_WEIBO")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType SinaWeibo {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("SINA_WEIBO.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// The TYPE fields are bound one per number from 1 to 10. Each field string must match the
		/// Java field exactly, including the type descriptor after the dot.
		/// </summary>
		[global::Android.Runtime.Register ("TYPE1")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type1 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE1.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE10")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type10 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE10.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE2")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type2 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE2.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE3")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type3 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE3.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE4")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type4 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE4.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE5")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type5 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE5.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE6")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type6 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE6.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE7")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type7 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE7.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE8")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type8 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE8.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("TYPE9")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Type9 {
			get {
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("TYPE9.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		[global::Android.Runtime.Register ("WEIXIN")]
		public static global::Com.Tendcloud.Tenddata.TalkingDataProfileType Weixin {
			get {
				// Last bound constant. A constant added on the Java side gets no property until
				// one like these is written, but Values() would still return it.
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataProfileType> (_members.StaticFields.GetObjectValue ("WEIXIN.Lcom/tendcloud/tenddata/TalkingDataProfileType;").Handle, JniHandleOwnership.TransferLocalRef);
			}
		}
	}
}
