#pragma warning disable 1591

namespace SolvoMex.AndroidCore {
	
	
	/// <summary>
	///  AAPT 生成的有关应用程序中资源的类。必须包括旨在提供直接访问应用程序中包含的资源的定义。
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.0.0.73")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f010000
			public const int Icon = 2130771968;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f020000
			public const int basePanel = 2130837504;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f030000
			public const int Main = 2130903040;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}

        public partial class String
        {

            // aapt resource value: 0x7f040000
            public const int ApplicationName = 2130968576;
            
            // aapt resource value: 0x7f040001
            public const int LANG_Message_Error_BackgroundResourceDownloaderWriteLocalFileError = 2130968577;
            
            // aapt resource value: 0x7f040002
            public const int LANG_Message_Error_ConnectionTimeout = 2130968578;
            
            // aapt resource value: 0x7f040003
            public const int LANG_Message_Error_EmailOrPasswordEmpty = 2130968579;
            
            // aapt resource value: 0x7f040004
            public const int LANG_Message_Error_EmailOrPasswordError = 2130968580;
            
            // aapt resource value: 0x7f040005
            public const int LANG_Message_Error_LocalPortListenFailed = 2130968581;
            
            // aapt resource value: 0x7f040006
            public const int LANG_Message_Error_LoginLapsed = 2130968582;
            
            // aapt resource value: 0x7f040007
            public const int LANG_Message_Error_LoginServiceOff = 2130968583;
            
            // aapt resource value: 0x7f040008
            public const int LANG_Message_Error_LoginTooFast = 2130968584;
            
            // aapt resource value: 0x7f040009
            public const int LANG_Message_Error_UnknownError = 2130968585;
            
            // aapt resource value: 0x7f04000a
            public const int LANG_Message_Error_VersionTooOld = 2130968586;
            
            // aapt resource value: 0x7f04000b
            public const int LANG_Message_Info_HaveNewVersion = 2130968587;
            
            // aapt resource value: 0x7f04000c
            public const int LANG_Message_VpnServiceActivated = 2130968588;
            
            // aapt resource value: 0x7f04000d
            public const int LANG_Message_VpnServiceNotActivated = 2130968589;
            // aapt resource value: 0x7f04000e
            public const int Line_utd_Predefine_Cs_30 = 2130968590;
            // aapt resource value: 0x7f04000f
            public const int Line_utd_Predefine_Cs_35 = 2130968591;
            
            static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7f050000
			public const int network_security_config = 2131034112;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
