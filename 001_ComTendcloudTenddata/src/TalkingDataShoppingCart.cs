/*
 * Wraps the Java class com.tendcloud.tenddata.TalkingDataShoppingCart, which extends
 * org.json.JSONArray, so managed code can create a cart and add items to it through JNI. Calls
 * from C# go through _members, which resolves the Java class and looks up each method by name and
 * JNI signature. CreateShoppingCart yields a cart, and AddItem returns a cart, so calls can be
 * chained. When Java calls addItem, the connector named in AddItem's Register attribute supplies a
 * delegate to n_AddItem, which unwraps the JNI arguments and calls the virtual AddItem.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Com.Tendcloud.Tenddata {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataShoppingCart']"
	[global::Android.Runtime.Register ("com/tendcloud/tenddata/TalkingDataShoppingCart", DoNotGenerateAcw=true)]
	public class TalkingDataShoppingCart : global::Org.Json.JSONArray {
		/// <summary>
		/// `new` hides JSONArray's class_ref, so this member returns this class's JNI handle rather
		/// than the base class's.
		/// </summary>
		internal new static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// The runtime uses this constructor to wrap an existing Java object; transfer says whether
		/// the wrapper takes over that reference.
		/// </summary>
		[global::System.Diagnostics.CodeAnalysis.SuppressMessage ("CodeQuality", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
		protected TalkingDataShoppingCart (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Returning this class's _members makes inherited code resolve methods against
			// TalkingDataShoppingCart rather than JSONArray.
			get { return _members; }
		}

		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			// Gives the runtime this class's JNI handle so it can tell instances of this exact
			// class from instances of derived types.
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Holds the callback delegate for addItem, built on first request and reused afterwards.
		/// </summary>
		static Delegate cb_addItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II;
#pragma warning disable 0169
		static Delegate GetAddItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_IIHandler ()
		{
			if (cb_addItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II == null)
				cb_addItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPLLLII_L) n_AddItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II);
			return cb_addItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II;
		}

		/// <summary>
		/// Entry point Java uses for addItem; jnienv and native__this are supplied by JNI.
		/// </summary>
		static IntPtr n_AddItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_II (IntPtr jnienv, IntPtr native__this, IntPtr native_itemId, IntPtr native_category, IntPtr native_name, int unitPrice, int amount)
		{
			global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart __this = global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// The string handles belong to the Java caller, so they are read with DoNotTransfer
			// and not freed here.
			string itemId = JNIEnv.GetString (native_itemId, JniHandleOwnership.DoNotTransfer)!;
			string category = JNIEnv.GetString (native_category, JniHandleOwnership.DoNotTransfer)!;
			string name = JNIEnv.GetString (native_name, JniHandleOwnership.DoNotTransfer)!;
			// Dispatches through the virtual AddItem, so a managed override runs instead of the
			// base call.
			global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart __ret = __this.AddItem (itemId, category, name, unitPrice, amount);
			// The result is handed back to Java as a new local reference.
			return JNIEnv.ToLocalJniHandle (__ret);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataShoppingCart']/method[@name='addItem' and count(parameter)=5 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.String'] and parameter[3][@type='java.lang.String'] and parameter[4][@type='int'] and parameter[5][@type='int']]"
		[global::Android.Runtime.Register ("addItem", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;II)Lcom/tendcloud/tenddata/TalkingDataShoppingCart;", "GetAddItem_Ljava_lang_String_Ljava_lang_String_Ljava_lang_String_IIHandler")]
		public virtual unsafe global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart AddItem (string itemId, string category, string name, int unitPrice, int amount)
		{
			// Each NewString creates a local reference, which must be released in the finally
			// block below.
			IntPtr native_itemId = JNIEnv.NewString (itemId);
			IntPtr native_category = JNIEnv.NewString (category);
			IntPtr native_name = JNIEnv.NewString (name);
			try {
				// Five argument slots on the stack, in the order the signature declares: three
				// strings, then two ints.
				JniArgumentValue* __args = stackalloc JniArgumentValue [5];
				__args [0] = new JniArgumentValue (native_itemId);
				__args [1] = new JniArgumentValue (native_category);
				__args [2] = new JniArgumentValue (native_name);
				__args [3] = new JniArgumentValue (unitPrice);
				__args [4] = new JniArgumentValue (amount);
				// A virtual invocation, so an override of addItem in a Java subclass is the one
				// that runs.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod ("addItem.(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;II)Lcom/tendcloud/tenddata/TalkingDataShoppingCart;", this, __args);
				// TransferLocalRef makes the wrapper take ownership of the returned local
				// reference.
				return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			} finally {
				// The local references are released even if the Java call throws, so they do not
				// pile up in the local reference table.
				JNIEnv.DeleteLocalRef (native_itemId);
				JNIEnv.DeleteLocalRef (native_category);
				JNIEnv.DeleteLocalRef (native_name);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.tendcloud.tenddata']/class[@name='TalkingDataShoppingCart']/method[@name='createShoppingCart' and count(parameter)=0]"
		[global::Android.Runtime.Register ("createShoppingCart", "()Lcom/tendcloud/tenddata/TalkingDataShoppingCart;", "")]
		public static unsafe global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart CreateShoppingCart ()
		{
			// A static call with no arguments, so null is passed for the argument array; the
			// returned reference is wrapped and owned by the wrapper.
			return global::Java.Lang.Object.GetObject<global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart> (_members.StaticMethods.InvokeObjectMethod ("createShoppingCart.()Lcom/tendcloud/tenddata/TalkingDataShoppingCart;", null).Handle, JniHandleOwnership.TransferLocalRef)!;
		}

		/// <summary>
		/// Binds the JNI class name to this managed type; every lookup and call above goes through
		/// this object.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/tendcloud/tenddata/TalkingDataShoppingCart", typeof (global::Com.Tendcloud.Tenddata.TalkingDataShoppingCart));
	}
}

internal delegate IntPtr _JniMarshal_PPI_L (IntPtr jnienv, IntPtr klass, int p0);
internal delegate IntPtr _JniMarshal_PPLLII_L (IntPtr jnienv, IntPtr klass, IntPtr p0, IntPtr p1, int p2, int p3);
/// <summary>
/// Its parameters match n_AddItem: the environment, the instance, three object references and two
/// ints, returning an object reference.
/// </summary>
internal delegate IntPtr _JniMarshal_PPLLLII_L (IntPtr jnienv, IntPtr klass, IntPtr p0, IntPtr p1, IntPtr p2, int p3, int p4);
internal delegate void _JniMarshal_PPLL_V (IntPtr jnienv, IntPtr klass, IntPtr p0, IntPtr p1);
internal delegate IntPtr _JniMarshal_PPL_L (IntPtr jnienv, IntPtr klass, IntPtr p0);
