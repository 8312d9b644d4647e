/*
 * Keeps process-wide runtime state shared across threads. This includes the current activity or
 * service context, local proxy and relay servers with their ports, login session data, and several
 * host and app lists. Each scalar property has its own lock object, so reads and writes of one
 * value never wait on another. ApiServerToken is the only setter with side effects, and IsLogined
 * and CheckNoExpires are derived from it and UserExpires. The collection fields at the end are
 * exposed directly rather than through locked properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;

namespace SolvoMex.AndroidCore
{
	internal class StaticData
	{
		private static MainActivity _MainWindow = null;

		/// <summary>
		/// Each lock object here is used only as a monitor for the C# lock statement around one
		/// backing field. The same pattern repeats for every property in this class.
		/// </summary>
		private static Mutex ThreadLocker_MainWindow = new Mutex(true);

		public static MainActivity MainWindow
		{
			get
			{
				lock (ThreadLocker_MainWindow)
				{
					return _MainWindow;
				}
			}

			set
			{
				lock (ThreadLocker_MainWindow)
				{
					_MainWindow = value;
				}
			}
		}

		/// <summary>
		/// Falls back to the running NetworkHookService when no MainActivity is registered, so code
		/// can still get a context while only the service is alive. It returns null when neither is
		/// available.
		/// </summary>
		public static ContextWrapper MainContextWrapper
		{
			get
			{
				if (MainWindow != null)
				{
					return MainWindow;
				}

				if (Services.NetworkHookService.Self != null)
				{
					return Services.NetworkHookService.Self;
				}

				return null;
			}
		}

		/// <summary>
		/// The port stays 0 until something assigns it.
		/// </summary>
		private static ushort _LocalDnsServerPort = 0;

		private static Mutex ThreadLocker_LocalDnsServerPort = new Mutex(true);

		public static ushort LocalDnsServerPort
		{
			get
			{
				lock (ThreadLocker_LocalDnsServerPort)
				{
					return _LocalDnsServerPort;
				}
			}

			set
			{
				lock (ThreadLocker_LocalDnsServerPort)
				{
					_LocalDnsServerPort = value;
				}
			}
		}

		/// <summary>
		/// The default DateTime is DateTime.MinValue, which compares earlier than any real time
		/// until a value is set.
		/// </summary>
		private static DateTime _LastInitializeTime = new DateTime();

		private static Mutex VariableThreadLock_LastInitializeTime = new Mutex(true);

		public static DateTime LastInitializeTime
		{
			get
			{
				lock (VariableThreadLock_LastInitializeTime)
				{
					return _LastInitializeTime;
				}
			}

			set
			{
				lock (VariableThreadLock_LastInitializeTime)
				{
					_LastInitializeTime = value;
				}
			}
		}

		private static DateTime _LastLoginTime = new DateTime();

		private static Mutex VariableThreadLock_LastLoginTime = new Mutex(true);

		public static DateTime LastLoginTime
		{
			get
			{
				lock (VariableThreadLock_LastLoginTime)
				{
					return _LastLoginTime;
				}
			}

			set
			{
				lock (VariableThreadLock_LastLoginTime)
				{
					_LastLoginTime = value;
				}
			}
		}

		private static string _LoginValidateCodeSession = string.Empty;

		private static Mutex VariableThreadLock_LoginValidateCodeSession = new Mutex(true);

		public static string LoginValidateCodeSession
		{
			get
			{
				lock (VariableThreadLock_LoginValidateCodeSession)
				{
					return _LoginValidateCodeSession;
				}
			}

			set
			{
				lock (VariableThreadLock_LoginValidateCodeSession)
				{
					_LoginValidateCodeSession = value;
				}
			}
		}

		private static string _UserEmail = string.Empty;

		private static Mutex VariableThreadLock_UserEmail = new Mutex(true);

		public static string UserEmail
		{
			get
			{
				lock (VariableThreadLock_UserEmail)
				{
					return _UserEmail;
				}
			}

			set
			{
				lock (VariableThreadLock_UserEmail)
				{
					_UserEmail = value;
				}
			}
		}

		private static string _ApiServerToken = string.Empty;

		private static Mutex VariableThreadLock_ApiServerToken = new Mutex(true);

		public static string ApiServerToken
		{
			get
			{
				lock (VariableThreadLock_ApiServerToken)
				{
					return _ApiServerToken;
				}
			}

			set
			{
				lock (VariableThreadLock_ApiServerToken)
				{
					// Assigning the same token again does nothing. A changed token is stored, and
					// only an empty or null one triggers the cleanup below.
					if (value != _ApiServerToken)
					{
						_ApiServerToken = value;
						// Clearing the token deletes the saved token file, with any delete error
						// ignored, and shows a login-status notification. This is how a logout is
						// both saved and announced.
						if (string.IsNullOrEmpty(value))
						{
							try
							{
								File.Delete(Predefine.ServerLoginTokenFilePath);
							}
							catch
							{
							}

							NotifyIconManager.ShowMessage(Lang.get(Resource.String.Line_utd_Predefine_Cs_30), Lang.get(Resource.String.Line_utd_Predefine_Cs_35), NotifyMessageType.UserLoginStatus);
						}
					}
				}
			}
		}

		public static bool CheckNoExpires
		{
			get
			{
				// Requires a non-empty token and an expiry that has not passed. The expiry is
				// compared with UtcNow, so it must be stored as UTC. Since UserExpires starts at
				// DateTime.MinValue, this is false until an expiry is set.
				if (IsLogined && UserExpires >= DateTime.UtcNow)
				{
					return true;
				}

				return false;
			}
		}

		public static bool IsLogined
		{
			get
			{
				return !string.IsNullOrEmpty(ApiServerToken);
			}
		}

		private static DateTime _UserExpires = new DateTime();

		private static Mutex VariableThreadLock_UserExpires = new Mutex(true);

		public static DateTime UserExpires
		{
			get
			{
				lock (VariableThreadLock_UserExpires)
				{
					return _UserExpires;
				}
			}

			set
			{
				lock (VariableThreadLock_UserExpires)
				{
					_UserExpires = value;
				}
			}
		}

		private static string _Country = "";

		private static Mutex VariableThreadLock_Country = new Mutex(true);

		public static string Country
		{
			get
			{
				lock (VariableThreadLock_Country)
				{
					return _Country;
				}
			}

			set
			{
				lock (VariableThreadLock_Country)
				{
					_Country = value;
				}
			}
		}

		private static bool _IsChinaMobile = false;

		private static Mutex VariableThreadLock_IsChinaMobile = new Mutex(true);

		public static bool IsChinaMobile
		{
			get
			{
				lock (VariableThreadLock_IsChinaMobile)
				{
					return _IsChinaMobile;
				}
			}

			set
			{
				lock (VariableThreadLock_IsChinaMobile)
				{
					_IsChinaMobile = value;
				}
			}
		}

		private static int _LocalSocksPort = 0;

		private static Mutex VariableThreadLock_LocalSocksPort = new Mutex(true);

		public static int LocalSocksPort
		{
			get
			{
				lock (VariableThreadLock_LocalSocksPort)
				{
					return _LocalSocksPort;
				}
			}

			set
			{
				lock (VariableThreadLock_LocalSocksPort)
				{
					_LocalSocksPort = value;
				}
			}
		}

		private static int _LocalSocksDirectPort = 0;

		private static Mutex VariableThreadLock_LocalSocksDirectPort = new Mutex(true);

		public static int LocalSocksDirectPort
		{
			get
			{
				lock (VariableThreadLock_LocalSocksDirectPort)
				{
					return _LocalSocksDirectPort;
				}
			}

			set
			{
				lock (VariableThreadLock_LocalSocksDirectPort)
				{
					_LocalSocksDirectPort = value;
				}
			}
		}

		private static LocalProxyServer _LocalProxyServer = null;

		private static Mutex VariableThreadLock_LocalProxyServer = new Mutex(true);

		public static LocalProxyServer LocalProxyServer
		{
			get
			{
				lock (VariableThreadLock_LocalProxyServer)
				{
					return _LocalProxyServer;
				}
			}

			set
			{
				lock (VariableThreadLock_LocalProxyServer)
				{
					_LocalProxyServer = value;
				}
			}
		}

		private static System.Threading.Thread _LocalProxyServerThread = null;

		private static Mutex VariableThreadLock_LocalProxyServerThread = new Mutex(true);

		public static System.Threading.Thread LocalProxyServerThread
		{
			get
			{
				lock (VariableThreadLock_LocalProxyServerThread)
				{
					return _LocalProxyServerThread;
				}
			}

			set
			{
				lock (VariableThreadLock_LocalProxyServerThread)
				{
					_LocalProxyServerThread = value;
				}
			}
		}

		private static UdpRelayServer _LocalUdpRelayServer = null;

		private static Mutex VariableThreadLock_LocalUdpRelayServer = new Mutex(true);

		public static UdpRelayServer LocalUdpRelayServer
		{
			get
			{
				lock (VariableThreadLock_LocalUdpRelayServer)
				{
					return _LocalUdpRelayServer;
				}
			}

			set
			{
				lock (VariableThreadLock_LocalUdpRelayServer)
				{
					_LocalUdpRelayServer = value;
				}
			}
		}

		private static DateTime _MediaSocketJpProxyChinaJumpLastAllErrorTime = new DateTime();

		private static Mutex VariableThreadLock_MediaSocketJpProxyChinaJumpLastAllErrorTime = new Mutex(true);

		public static DateTime MediaSocketJpProxyChinaJumpLastAllErrorTime
		{
			get
			{
				lock (VariableThreadLock_MediaSocketJpProxyChinaJumpLastAllErrorTime)
				{
					return _MediaSocketJpProxyChinaJumpLastAllErrorTime;
				}
			}

			set
			{
				lock (VariableThreadLock_MediaSocketJpProxyChinaJumpLastAllErrorTime)
				{
					_MediaSocketJpProxyChinaJumpLastAllErrorTime = value;
				}
			}
		}

		/// <summary>
		/// The Hashtable is wrapped by Synchronized, so single calls are thread-safe. Sequences of
		/// calls, such as a check followed by an add, still need outside locking.
		/// </summary>
		public static Hashtable HttpHackFlagHostMap = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Unlike the properties above, these two lists have no lock around them. Any code that
		/// changes them from several threads must coordinate on its own.
		/// </summary>
		public static List<string> BlackAppList = new List<string>();

		public static List<string> TrustedCerts = new List<string>();

		private static string _ServerHostSuffix = ".calvalor.com";

		private static readonly Mutex VariableThreadLock_ServerHostSuffix = new Mutex(true);

		public static string ServerHostSuffix
		{
			get
			{
				lock (VariableThreadLock_ServerHostSuffix)
				{
					return _ServerHostSuffix;
				}
			}

			set
			{
				lock (VariableThreadLock_ServerHostSuffix)
				{
					_ServerHostSuffix = value;
				}
			}
		}
	}
}
