/*
 * Runs process-wide setup once and the server-side initialisation on a background thread. Init,
 * guarded by IsFirstInit, sets up logging, crash handlers, Predefine, Constants, the native
 * manager, global HTTP and thread-pool settings, config and modules. ReInitialize starts
 * Initialize on a new thread. Initialize gets the local IP, fetches initialisation data until it
 * succeeds, and then resets the VPN routes. GetUserInfo turns the login state in StaticData into a
 * JSON object.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Net;
using System;
using System.Net;
using HtmlAgilityPack;
using System.Net.Security;
using Java.Lang;
using SolvoMex.AndroidCore.Modules;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class ServiceInitManager
    {
        /// <summary>
        /// Holds the latest initialisation thread; a new ReInitialize call replaces the reference
        /// without stopping an earlier thread.
        /// </summary>
        static System.Threading.Thread InitializeThread = null;

        /// <summary>
        /// The flag is cleared only at the end. An exception partway through leaves it true, so the
        /// next call repeats the whole sequence.
        /// </summary>
        public static void Init(ContextWrapper conw)
        {
            if(IsFirstInit)
            {
                AppAnalyticsService.Init();

                LogWriter.Init(conw);
                AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
                System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                try
                {
                    Predefine.Init(conw);
                }
                catch
                {
                    // Any failure in Predefine.Init leaves Init as a PredefineInitException.
                    throw new PredefineInitException();
                }
                Constants.Initialization();

                NativeManager.StopAllNativeProcessLoop();
                NativeManager.Init(conw);
                NativeManager.StopAllNativeProcessLoop();
                // Process-wide .NET HTTP settings: a high connection limit, no Expect
                // 100-continue, no TCP keep-alive, TLS 1.2 only, and certificate checks through
                // HttpHelper.
                ServicePointManager.DefaultConnectionLimit = 65534;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SetTcpKeepAlive(false, 0, 0);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(HttpHelper.RemoteCertificateValidationCallback);
                // Turns off keep-alive on the Java HTTP stack as well.
                JavaSystem.SetProperty("http.keepAlive", "false");
                ThreadPool.SetMaxThreads(10000, 10000);
                ThreadPool.SetMinThreads(200, 200);
                try
                {
                    // Config load errors are ignored, but a failure in LoadUserLoginToken or
                    // ReloadModules propagates and leaves IsFirstInit true.
                    Config.LoadSystemConfig();
                }
                catch
                {
                }
                Config.LoadUserLoginToken();
                ModuleManager.ReloadModules(conw);
                IsFirstInit = false;
            }
        }

        static bool IsFirstInit = true;

        /// <summary>
        /// Logs the exception, then kills the process unless Predefine.GlobalIOException is set, in
        /// which case the app keeps running.
        /// </summary>
        private static void AndroidEnvironment_UnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs e)
        {
            if (e != null && e.Exception != null)
            {
                try
                {
                    LogWriter.WriteErrorLog("Disastrous failure =>\n" + e.Exception.ToString());
                }
                catch
                {

                }
            }
            else
            {
                try
                {
                    LogWriter.WriteErrorLog("Disastrous failure => ????");
                }
                catch
                {

                }
            }
            if(Predefine.GlobalIOException)
            {
                return;
            }
            else
            {
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                return;
            }
        }

        /// <summary>
        /// Does the same for exceptions that reach the AppDomain. ExceptionObject may not be an
        /// Exception, which gives the placeholder log line.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            System.Exception ex = null;
            ex = e.ExceptionObject as System.Exception;
            if (ex != null)
            {
                try
                {
                    LogWriter.WriteErrorLog("Disastrous failure =>\n" + ex.ToString());
                }
                catch
                {

                }
            }
            else
            {
                try
                {
                    LogWriter.WriteErrorLog("Disastrous failure => ????");
                }
                catch
                {

                }
            }
            if (Predefine.GlobalIOException)
            {
                return;
            }
            else
            {
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                return;
            }
        }

        /// <summary>
        /// By default it resets LastInitializeTime to a zero-tick DateTime, which Initialize reads
        /// as a first initialisation.
        /// </summary>
        public static void ReInitialize(bool ResetLastInitializeTime = true)
        {
            if(ResetLastInitializeTime)
            {
                StaticData.LastInitializeTime = new DateTime();
            }
            InitializeThread = new System.Threading.Thread(new System.Threading.ThreadStart(Initialize));
            InitializeThread.Start();
        }

        /// <summary>
        /// Makes up to 3 attempts, 2 seconds apart, to get the local IP; an empty result is still
        /// passed on. It then retries GetInitializeData every 2 seconds with no limit. A failure is
        /// logged only when its type or message differs from the previous one, so a repeating error
        /// is logged once. VersionTooOldException ends the thread with that exception.
        /// </summary>
        private static void Initialize()
        {
            if (StaticData.MainWindow?.MainWebWindowJSInterface != null)
            {
                if(StaticData.LastInitializeTime.Ticks == 0)
                {
                    StaticData.MainWindow.MainWebWindowJSInterface.FirstInitializing = true;
                }
            }
            string ExLast = "";
            string MsLast = "";
            string LocalIpAddress = "";
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    LocalIpAddress = ServerApi.GetLocalIpAddress();
                }
                catch(VersionTooOldException ex)
                {
                    throw ex;
                }
                catch (System.Exception ex)
                {
                    if (ex.GetType().Name != ExLast || ex.Message != MsLast)
                    {
                        ExLast = ex.GetType().Name;
                        MsLast = ex.Message;
                        LogWriter.WriteErrorLog("Initialize Exception =>\n" + ex.ToString());
                    }
                }
                if (!string.IsNullOrEmpty(LocalIpAddress))
                    break;
                System.Threading.Thread.Sleep(2 * 1000);
            }
            while (true)
            {
                try
                {
                    ServerApi.GetInitializeData(LocalIpAddress);
                    break;
                }
                catch(VersionTooOldException ex)
                {
                    throw ex;
                }
                catch (System.Exception ex)
                {
                    if(ex.GetType().Name != ExLast || ex.Message != MsLast)
                    {
                        ExLast = ex.GetType().Name;
                        MsLast = ex.Message;
                        LogWriter.WriteErrorLog("Initialize Exception =>\n" + ex.ToString());
                    }
                }
                System.Threading.Thread.Sleep(2 * 1000);
            }
            // Reached only after GetInitializeData succeeds; the route table is rebuilt and the
            // host flag map cleared after each successful initialisation.
            StaticData.LastInitializeTime = DateTime.UtcNow;
            VpnRouteManager.Init();
            StaticData.HttpHackFlagHostMap.Clear();
            if (StaticData.MainWindow?.MainWebWindowJSInterface != null)
            {
                StaticData.MainWindow.MainWebWindowJSInterface.FirstInitializing = false;
            }
        }

        /// <summary>
        /// Returns only NoLogin true when not logged in. Otherwise it gives the account, the expiry
        /// as a local "yyyy-MM-dd HH:mm:ss" string, Expired as the inverse of CheckNoExpires, and a
        /// region label.
        /// </summary>
        public static LitJson.JsonData GetUserInfo()
        {
            LitJson.JsonData result = new LitJson.JsonData();
            if(StaticData.IsLogined)
            {
                result["NoLogin"] = false;
                result["LoginAccount"] = StaticData.UserEmail;
                result["UserExpires"] = StaticData.UserExpires.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                result["Expired"] = !StaticData.CheckNoExpires;
                if (StaticData.Country == "CN" && StaticData.IsChinaMobile)
                {
                    result["LocalArea"] = "中国移动";
                }
                else
                {
                    try
                    {
                        // RegionInfo needs a valid country or region code; an invalid or empty
                        // Country gives "N/A".
                        result["LocalArea"] = new System.Globalization.RegionInfo(StaticData.Country).DisplayName;
                    }
                    catch
                    {
                        result["LocalArea"] = "N/A";
                    }
                }
            }
            else
            {
                result["NoLogin"] = true;
            }
            return result;
        }
    }
}
