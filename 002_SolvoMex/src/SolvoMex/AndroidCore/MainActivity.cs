/*
 * Hosts the app's single portrait screen, a WebView showing a local page, and a JavaScript bridge
 * exposed to that page as Core, through which the page reads and writes settings, switches the
 * VPN-based proxy, logs in and drives modules. OnCreate records the activity in static fields and,
 * on Android M and later, may hold off Init until storage permission is granted. Init sets up
 * services, binds NetworkHookService and starts a watcher thread. The connection callback stores
 * the service and signals an event that the watcher waits on for 500 ms. The WebView is built in
 * OnResume and destroyed in OnPause, so code that talks to the page checks MainWebWindow for null
 * first.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Interop;
using LitJson;
using SolvoMex.AndroidCore.Modules;
using SolvoMex.AndroidCore.Lib;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Launcher activity locked to portrait with no title bar; the ActionView filter with the
    /// default category lets view intents start it as well.
    /// </summary>
    [Activity(Label = "@string/ApplicationName", MainLauncher = true, Icon = "@drawable/icon", Theme = "@android:style/Theme.NoTitleBar", ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault })]
    public class MainActivity : Activity
    {
        // Set in OnCreate to the instance created last; the bridge and other static callers reach
        // the activity through it.
        public static MainActivity Self;
        Thread Thread_RefreshUI;
        LinearLayout LinearLayout_BasePanel;
        public WebView MainWebWindow;
        public MainActivityJSInterface MainWebWindowJSInterface;
        Intent VpnServiceIntent;
        Services.NetworkHookService _vpnService; //这玩意儿时断时续，文档也没写到底什么时候为空的，保险起见做个多线程排斥
        private Mutex ThreadLocker_vpnService = new Mutex(true);
        // The field is written from the binding callback and read from the watcher thread and the
        // bridge thread, so both accessors lock the same object.
        public Services.NetworkHookService vpnService
        {
            get
            {
                lock (ThreadLocker_vpnService)
                    return _vpnService;
            }
            set
            {
                lock (ThreadLocker_vpnService)
                    _vpnService = value;
            }
        }
        Services.NetworkHookServiceConnection vpnServiceConnection; //VPN服务连接工具
        // Set by OnNetworkHookServiceConnected and waited on by WaitVpnServiceConnect, which gives
        // up after 500 ms.
        private AutoResetEvent waitVpnServiceConnectEvent = new AutoResetEvent(false); //等待自动重置事件，默认非激活状态

        // Passed to StartActivityForResult for the VPN consent screen and matched in
        // OnActivityResult; ActivateSystemProxy also passes it directly when consent already
        // exists.
        private const int ActivityRequestCode_VpnService = 443;
        protected override void OnCreate(Bundle bundle)
        {
            // When an earlier instance exists, an OpenUrl event in the intent extras is forwarded
            // as an ActionView intent for its URL. The type extra is removed first so the same
            // intent is not handled twice. This instance then still replaces Self and carries on
            // with normal startup.
            if (Self != null && Self != this)
            {
                var EventType = (NotifyIconClickEventType)Intent.GetIntExtra("EVENT_TYPE", (int)NotifyIconClickEventType.None);
                if (EventType == NotifyIconClickEventType.OpenUrl)
                {
                    Intent.RemoveExtra("EVENT_TYPE");
                    var Url = Intent.GetStringExtra("EVENT_URL");
                    if (string.IsNullOrEmpty(Url) == false)
                    {
                        var Action = new Intent();
                        Action.SetAction(Intent.ActionView);
                        var uri = Android.Net.Uri.Parse(Url);
                        Action.SetData(uri);
                        StartActivity(Action);
                    }
                }
            }
            //重写OnCreate，基本是制造静态化的上下文参考
            Self = this;
            StaticData.MainWindow = this;
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.Main);
            //请求获得存储文件读写权限
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // Without write permission, the request is made and OnCreate returns before Init;
                // OnRequestPermissionsResult with code 1 runs Init once every entry is granted.
                // Below M, permissions are granted at install time and Init runs directly.
                if (this.CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
                {
                    RequestPermissions(new string[] { Android.Manifest.Permission.WriteExternalStorage }, 1);
                    return;
                }
            }
            Init();
        }

        /// <summary>
        /// 初始化应用
        /// </summary>
        void Init()
        {
            // Only a PredefineInitException with Predefine.GlobalIOException set is handled: a
            // toast is shown, the activity finishes, and a background thread kills the process
            // after 5 seconds, leaving the long toast on screen until then. Any other
            // PredefineInitException is thrown again.
            try
            {
                ServiceInitManager.Init(this);
            }
            catch (PredefineInitException ex)
            {
                if (Predefine.GlobalIOException)
                {
                    NotifyIconManager.ShowToast("创建工作文件夹失败\r\n请确认给予了 岛风GO 文件读写权限");
                    new Thread(() =>
                    {
                        Thread.Sleep(5000);
                        Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                    }).Start();
                    Finish();
                    return;
                }
                else
                    throw ex;
            }
            LinearLayout_BasePanel = this.FindViewById<LinearLayout>(Resource.Id.basePanel);
            // The null check keeps a second Init on the same instance from replacing the
            // connection object and the bridge the page is already using.
            if (vpnServiceConnection == null)
            {
                vpnServiceConnection = new Services.NetworkHookServiceConnection(this);
                MainWebWindowJSInterface = new MainActivityJSInterface(ApplicationContext);
            }
            // Binding with flags 0 does not create the service, so the callback only arrives if
            // the service is already running; the watcher thread covers the case where it is not.
            VpnServiceIntent = new Intent(this, typeof(Services.NetworkHookService));
            BindService(VpnServiceIntent, vpnServiceConnection, 0);
            new Thread(WaitVpnServiceConnect).Start();
        }

        /// <summary>
        /// 守候Vpn服务正常连接，如果错过回调则采用软连接方式
        /// </summary>
        void WaitVpnServiceConnect()
        {
            // Returns at once if the callback fired within 500 ms. Otherwise it starts the version
            // checker, and if more than 2 hours have passed since StaticData.LastInitializeTime it
            // reinitialises and reloads the page. Example: no callback and a last initialise 3
            // hours ago gives TotalHours 3 > 2, so ReInitialize(false) and then Reload run; at 1.5
            // hours only the version checker starts.
            if (waitVpnServiceConnectEvent.WaitOne(500))
                return;
            BackgroundNewVersionChecker.Start();
            if ((DateTime.UtcNow - StaticData.LastInitializeTime).TotalHours > 2)
            {
                //距离上次运行过去超过2小时，进行重新初始化业务逻辑
                ServiceInitManager.ReInitialize(false);
                //刷新页面
                if (MainWebWindow != null)
                {
                    // Posted to the WebView's own thread because this code runs on the watcher
                    // thread; any exception from Reload is ignored.
                    MainWebWindow.Post(new Java.Lang.Runnable(() =>
                    {
                        try
                        {
                            MainWebWindow.Reload();
                        }
                        catch { }
                    }));
                }
            }
        }

        /// <summary>
        /// Vpn服务连接后回调函数
        /// </summary>
        /// <param name="service"></param>
        public void OnNetworkHookServiceConnected(Services.NetworkHookService service)
        {
            // Stores the service, wakes the watcher so it skips its fallback work, and reloads the
            // page if one is showing. The reload is posted to the view's thread.
            vpnService = service;
            waitVpnServiceConnectEvent.Set(); //触发等待事件
            if (MainWebWindow != null)
            {
                MainWebWindow.Post(new Java.Lang.Runnable(() =>
                {
                    try
                    {
                        MainWebWindow.Reload();
                    }
                    catch { }
                }));
            }
        }


        // The WebView is torn down on every pause and rebuilt in OnResume, so while the activity
        // is in the background there is no page, and bridge callbacks see MainWebWindow as null.
        protected override void OnPause()
        {
            CloseMainWebWindow();
            System.GC.Collect();
            base.OnPause();
        }

        // Tells the service this activity is leaving before unbinding, so the service is notified
        // while the connection still exists.
        protected override void OnDestroy()
        {
            if (vpnService != null)
                vpnService.MainActivityDisconnected(this);
            if (vpnServiceConnection != null)
                UnbindService(vpnServiceConnection);
            if (Thread_RefreshUI != null)
            {
                try
                {
                    Thread_RefreshUI.Abort();
                }
                catch { }
                Thread_RefreshUI = null;
            }
            base.OnDestroy();
        }
        protected override void OnResume()
        {
            // Self is set in OnCreate before any early return. ShowMainWebWindow still builds
            // nothing until Init has found the base panel.
            if (Self != null)
            {
                ShowMainWebWindow();
            }
            base.OnResume();
        }


        //以下是各种UI操作
        public void ShowMainWebWindow()
        {
            // Builds the view only when none exists and the panel is known. JavaScript and the
            // Core bridge are in place before the page loads, so its scripts can call the bridge
            // from the start. The cache is disabled, so each build loads the page fresh.
            if (MainWebWindow == null && LinearLayout_BasePanel != null)
            {
                MainWebWindow = new WebView(ApplicationContext);
                MainWebWindow.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                LinearLayout_BasePanel.AddView(MainWebWindow);
                MainWebWindow.Settings.JavaScriptEnabled = true;
                MainWebWindow.Settings.LoadWithOverviewMode = true;
                MainWebWindow.Settings.UseWideViewPort = true;
                MainWebWindow.Settings.CacheMode = CacheModes.NoCache;
                MainWebWindow.AddJavascriptInterface(MainWebWindowJSInterface, "Core");
                MainWebWindow.SetWebViewClient(new Lib.GuiWebViewClient());
                MainWebWindow.LoadUrl("http://localhost.com/MainWindow.html");
            }
        }
        public void CloseMainWebWindow()
        {
            if (MainWebWindow != null)
            {
                // Detaches the view from its parent before Destroy, then clears the field so the
                // next ShowMainWebWindow builds a new one.
                MainWebWindow.RemoveAllViews();
                ((ViewGroup)MainWebWindow.Parent).RemoveView(MainWebWindow);
                MainWebWindow.ClearHistory();
                MainWebWindow.Destroy();
                MainWebWindow = null;
            }
        }
        public void MainWebWindowOnLoaded()
        {
        }

        public void ActivateSystemProxy()
        {
            // Does nothing while the service already has a VpnServiceIntent. Prepare returns an
            // intent when user consent is still needed; that dialog reports back through
            // OnActivityResult. A null result means consent was already given, so OnActivityResult
            // is called directly with Ok to take the same start path.
            if (Services.NetworkHookService.VpnServiceIntent == null)
            {
                Intent intent = Android.Net.VpnService.Prepare(this);
                if (intent != null)
                {
                    StartActivityForResult(intent, ActivityRequestCode_VpnService);
                    return;
                }
                else
                {
                    OnActivityResult(ActivityRequestCode_VpnService, Result.Ok, null);//已经授权了
                }
            }
        }
        public void CloseSystemProxy()
        {
            Services.NetworkHookService.StopService();
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Starts the service only on an Ok result for the VPN request code and only when it is
            // not already running. It then asks the page to run its RefreshUI function on the
            // view's thread.
            if (resultCode == Result.Ok && requestCode == ActivityRequestCode_VpnService)
            {
                if (Services.NetworkHookService.VpnServiceIntent == null)
                {
                    Services.NetworkHookService.StartService(this);
                    if (MainWebWindow != null)
                    {
                        MainWebWindow.Post(new Java.Lang.Runnable(() =>
                        {
                            try
                            {
                                MainWebWindow.LoadUrl("javascript:RefreshUI();");
                            }
                            catch { }
                        }));
                    }
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Request code 1 is the storage request from OnCreate. Any denied entry shows a toast,
            // finishes, and kills the process after 5 seconds. Init runs only when no entry is
            // denied; an empty results array skips the loop, so Init runs.
            if (requestCode == 1)
            {
                foreach (var grantResult in grantResults)
                {
                    if (grantResult != Permission.Granted)
                    {
                        NotifyIconManager.ShowToast("请确认给予了 岛风GO 文件读写权限，否则无法正常使用");
                        new Thread(() =>
                        {
                            Thread.Sleep(5000);
                            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                        }).Start();
                        Finish();
                        return;
                    }
                }
                Init();
            }
            else
            {
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }
    }

    /// <summary>
    /// Members marked Export and JavascriptInterface are callable from the page as Core methods.
    /// WebView runs them on a background thread, so UI work goes through RunOnUiThread or Post.
    /// Results are JSON text, and an empty string stands for nothing to show.
    /// </summary>
    public class MainActivityJSInterface : Java.Lang.Object
    {
        Context context;
        public MainActivityJSInterface(Context context)
        {
            this.context = context;
        }
        [Export, JavascriptInterface]
        public string GetVersionString()
        {
            return Predefine.SoftwareVersionString;
        }
        [Export, JavascriptInterface]
        public string GetServerRootDomain()
        {
            return "service-root.example";
        }
        [Export, JavascriptInterface]
        public string GetNewVersionInfo()
        {
            // Returns code, name and URL as JSON only when the checker has seen a higher version
            // code than the installed one; otherwise it returns an empty string.
            if (BackgroundNewVersionChecker.LastCheckVersionCode > BackgroundNewVersionChecker.NowVersionCode)
            {
                var retJson = JsonMapper.ToObject("{}");
                retJson["VersionCode"] = BackgroundNewVersionChecker.LastCheckVersionCode;
                retJson["VersionString"] = BackgroundNewVersionChecker.LastCheckVersionName;
                retJson["VersionUrl"] = BackgroundNewVersionChecker.LastCheckNewVersionUrl;
                return retJson.ToJson();
            }
            else
                return "";
        }
        [Export, JavascriptInterface]
        public void PageLoaded()
        {
            MainActivity.Self.MainWebWindowOnLoaded();
        }

        private Mutex ThreadLocker_FirstInitializing = new Mutex(true);
        bool _FirstInitializing;
        public bool FirstInitializing
        {
            get
            {
                lock (ThreadLocker_FirstInitializing)
                    return _FirstInitializing;
            }
            set
            {
                lock (ThreadLocker_FirstInitializing)
                    _FirstInitializing = value;
            }
        }

        [Export, JavascriptInterface]
        public bool IsFirstInitializing()
        {
            return FirstInitializing;
        }

        [Export, JavascriptInterface]
        public void ReInitialize()
        {
            ServiceInitManager.ReInitialize(true);
        }

        [Export, JavascriptInterface]
        public bool IsDebug()
        {
            return false;
        }
        [Export, JavascriptInterface]
        public bool IsShowDnsConfig()
        {
            // True only below Lollipop; from Lollipop on, the page is told to hide DNS settings.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                return false;
            else
                return true;
        }
        /// <summary>
        /// 系统配置
        /// </summary>
        /// <returns></returns>
        [Export, JavascriptInterface]
        public string GetSystemConfig()
        {
            // Reflects over every public instance property of SystemConfig. Int, uint and enum
            // values are widened to Int64, with enums giving their underlying number; bools stay
            // booleans; everything else goes through ToString. Widening keeps a uint such as
            // 4000000000 exact, because it would not fit in an int.
            var retJson = JsonMapper.ToObject("{}");
            var Type = typeof(SystemConfig);
            var PropertyInfos = Type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var PropertyInfo in PropertyInfos)
            {
                if (PropertyInfo.PropertyType == typeof(int) || PropertyInfo.PropertyType == typeof(uint) || PropertyInfo.PropertyType.IsEnum)
                    retJson[PropertyInfo.Name] = Convert.ToInt64(PropertyInfo.GetValue(Config.SystemConfig));
                else if (PropertyInfo.PropertyType == typeof(bool))
                    retJson[PropertyInfo.Name] = (bool)PropertyInfo.GetValue(Config.SystemConfig);
                else
                    retJson[PropertyInfo.Name] = PropertyInfo.GetValue(Config.SystemConfig).ToString();
            }
            return retJson.ToJson();
        }
        /// <summary>
        /// 系统配置
        /// </summary>
        /// <param name="configstr"></param>
        [Export, JavascriptInterface]
        public string SetSystemConfig(string configstr)
        {
            // Works on a clone, so a parse or validation failure leaves the live config untouched.
            // Only keys present in the posted JSON overwrite clone properties: Int32 and UInt32
            // (and enums with those underlying types) are converted from the value's string form,
            // bool is cast directly, and anything else takes its string. Any exception returns an
            // object with an error key holding the message; success returns an empty object.
            var retJson = JsonMapper.ToObject("{}");
            try
            {
                var newConfig = Config.SystemConfig.Clone();
                var inPostData = JsonMapper.ToObject(configstr);
                //按原有格式将数据拷贝至newConfig
                var Type = typeof(SystemConfig);
                var PropertyInfos = Type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                foreach (var PropertyInfo in PropertyInfos)
                {
                    if (inPostData.ContainsKeyPath(PropertyInfo.Name))
                    {
                        if (PropertyInfo.PropertyType == typeof(Int32) || (PropertyInfo.PropertyType.IsEnum && PropertyInfo.PropertyType.GetEnumUnderlyingType() == typeof(Int32)))
                            PropertyInfo.SetValue(newConfig, Convert.ToInt32(inPostData[PropertyInfo.Name].ToString()));
                        else if (PropertyInfo.PropertyType == typeof(UInt32) || (PropertyInfo.PropertyType.IsEnum && PropertyInfo.PropertyType.GetEnumUnderlyingType() == typeof(UInt32)))
                            PropertyInfo.SetValue(newConfig, Convert.ToUInt32(inPostData[PropertyInfo.Name].ToString()));
                        else if (PropertyInfo.PropertyType == typeof(Boolean))
                            PropertyInfo.SetValue(newConfig, (Boolean)inPostData[PropertyInfo.Name]);
                        else
                            PropertyInfo.SetValue(newConfig, inPostData[PropertyInfo.Name].ToString());
                    }
                }

                //检查数据合法性
                IPAddress ctm = null;
                // With a custom DNS setting, the address must parse as an IP literal; a host name
                // fails TryParse and throws, so nothing is saved.
                if (newConfig.DnsUseType == DnsUseType.Custom)
                {
                    if (string.IsNullOrEmpty(newConfig.CustomDnsServerAddress) || !IPAddress.TryParse(newConfig.CustomDnsServerAddress, out ctm))
                    {
                        throw new Exception("必须填写自定义DNS服务器的地址");
                    }
                }

                // Compared before the copy-back, while the live config still holds the old values;
                // a change in any of the three DNS settings marks the DNS as changed.
                bool ConfigDnsChanged = false;//Dns相关配置是否改变
                if (newConfig.DnsUseType != Config.SystemConfig.DnsUseType
                    || newConfig.CustomDnsServerAddress != Config.SystemConfig.CustomDnsServerAddress
                    || newConfig.UseWifiDefaultDNS != Config.SystemConfig.UseWifiDefaultDNS)
                {
                    ConfigDnsChanged = true;
                }

                // Copies values property by property into the existing object, ignoring
                // per-property failures, so holders of Config.SystemConfig see the new values. The
                // config is saved afterwards.
                foreach (var PropertyInfo in PropertyInfos)
                {
                    try
                    {
                        PropertyInfo.SetValue(Config.SystemConfig, PropertyInfo.GetValue(newConfig));
                    }
                    catch { }
                }

                Config.SaveSystemConfig();

                //是否需要立刻触发服务器函数
                if (ConfigDnsChanged)
                {
                    // The reset runs only when a service is bound; with vpnService null it is
                    // skipped.
                    MainActivity.Self.vpnService?.StaticResetDnsServer();
                }
            }
            catch (Exception ex)
            {
                retJson["error"] = ex.Message;
            }
            return retJson.ToJson();
        }
        /// <summary>
        /// 获取线路信息
        /// </summary>
        /// <returns></returns>
        [Export, JavascriptInterface]
        public string GetProxyLineInfos()
        {
            // Returns the current NetworkLine as select and an array of key/name pairs as list.
            // Setting the array type makes list serialise as [] even when there are no lines.
            var retJson = new JsonData();
            retJson["select"] = Config.SystemConfig.NetworkLine;
            retJson["list"] = new JsonData();
            retJson["list"].SetJsonType(JsonType.Array);
            var ProxyLineInfoList = HttpHackConfig.GetAllNormalProxyLine();
            foreach (var _line in ProxyLineInfoList)
            {
                var _line_json = new JsonData();
                _line_json["key"] = _line.Key;
                _line_json["name"] = _line.Name;
                retJson["list"].Add(_line_json);
            }
            return retJson.ToJson();
        }
        /// <summary>
        /// 选择线路
        /// </summary>
        /// <param name="key"></param>
        [Export, JavascriptInterface]
        public void SelectProxyLine(string key)
        {
            // The key is saved as given and persisted immediately.
            Config.SystemConfig.NetworkLine = key;
            Config.SaveSystemConfig();
        }

        /// <summary>
        /// 获取系统代理状态
        /// </summary>
        /// <returns></returns>
        [Export, JavascriptInterface]
        public bool SystemProxyActivated()
        {
            // The proxy counts as active exactly when the service's static VpnServiceIntent is
            // set; the activity's start path tests the same value.
            return Services.NetworkHookService.VpnServiceIntent != null;
        }
        /// <summary>
        /// 激活系统代理
        /// </summary>
        [Export, JavascriptInterface]
        public void ActivateSystemProxy()
        {
            MainActivity.Self.ActivateSystemProxy();
        }
        /// <summary>
        /// 关闭系统代理
        /// </summary>
        [Export, JavascriptInterface]
        public void CloseSystemProxy()
        {
            MainActivity.Self.CloseSystemProxy();
        }

        /// <summary>
        /// 获取模块页面信息
        /// </summary>
        [Export, JavascriptInterface]
        public string GetModulesPageInfo()
        {
            // Each module appends its entries by ref to one shared JsonData. Only a non-empty
            // array is returned; a JsonData that nothing was added to is not an array, so no
            // entries give an empty string.
            var ModuleMap = Modules.ModuleManager.ModuleMap;
            var retJson = new JsonData();
            foreach (var module_key in ModuleMap.Keys)
            {
                ModuleMap[module_key].GetModulePageInfo(ref retJson);
            }
            if (retJson.IsArray && retJson.Count > 0)
                return retJson.ToJson();
            return "";
        }

        [Export, JavascriptInterface]
        public string GetModulesPageRefreshInfo()
        {
            var ModuleMap = Modules.ModuleManager.ModuleMap;
            var retJson = new JsonData();
            foreach (var module_key in ModuleMap.Keys)
            {
                ModuleMap[module_key].GetModulePageRefreshInfo(ref retJson);
            }
            if (retJson.IsArray && retJson.Count > 0)
                return retJson.ToJson();
            return "";
        }

        [Export, JavascriptInterface]
        public string GetRemoteSolvoMexInfo()
        {
            // Null, a non-array and an empty array all give an empty string.
            var remote_data = RemoteSolvoMexManager.GetRemoteSolvoMexInfos();
            if (remote_data == null)
                return "";
            if (remote_data.IsArray == false)
                return "";
            if (remote_data.Count <= 0)
                return "";
            return remote_data.ToJson();
        }

        [Export, JavascriptInterface]
        public void StartApp(string module_package_name)
        {
            try
            {
                // Any failure to find or start the package's launch activity is swallowed, so the
                // page gets no feedback.
                var intent = MainActivity.Self.PackageManager.GetLaunchIntentForPackage(module_package_name);
                MainActivity.Self.StartActivity(intent);
            }
            catch { }
        }

        [Export, JavascriptInterface]
        public string GetErrorMessage()
        {
            string ret = "";

            // One line per raised error flag, each ending in a newline; only the resource
            // downloader flag is checked, so the result is either empty or that single message.
            if (LocalFileWriteErrorManager.BackgroundResourceDownloaderWriteLocalFileError == true)
            {
                ret += Lang.get(Resource.String.LANG_Message_Error_BackgroundResourceDownloaderWriteLocalFileError) + "\n";
            }

            return ret;
        }

        /// <summary>
        /// 开始检查游戏缓存
        /// </summary>
        /// <returns></returns>
        [Export, JavascriptInterface]
        public bool StartCheckGameCache(string module_key, string module_tag)
        {
            try
            {
                // module_key must name a ModuleKeys member present in ModuleMap. A parse failure
                // or an exception from StartCheck returns false. StartCheck receives the original
                // strings, not the parsed key.
                var key = (Modules.ModuleKeys)Enum.Parse(typeof(Modules.ModuleKeys), module_key);
                if (Modules.ModuleManager.ModuleMap.ContainsKey(key))
                {
                    return GameCacheCheckBase.StartCheck(module_key, module_tag);
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// 结束检查游戏缓存
        /// </summary>
        [Export, JavascriptInterface]
        public void StopCheckGameCache()
        {
            GameCacheCheckBase.StopCheck();
        }
        /// <summary>
        /// 获取游戏缓存检查状态
        /// </summary>
        [Export, JavascriptInterface]
        public string GetCheckGameCacheStatus()
        {
            var json = GameCacheCheckBase.GetWorkInfo();
            if (json == null)
                return "";
            // Empty unless the work info exists and contains a WORKING key.
            if (json.ContainsKeyPath("WORKING") == false)
                return "";
            return json.ToJson();
        }

        [Export, JavascriptInterface]
        public void SelectRemoteSolvoMex(string addr)
        {
            RemoteSolvoMexManager.SelectRemoteSolvoMex(addr);
        }

        [Export, JavascriptInterface]
        public string GetUserInfo()
        {
            return ServiceInitManager.GetUserInfo().ToJson();
        }

        /// <summary>
        /// 登陆
        /// </summary>
        /// <param name="email"></param>
        /// <param name="passwd"></param>
        [Export, JavascriptInterface]
        public void UserLogin(string email, string passwd)
        {
            // Validation runs on the calling thread, so an empty email or password throws back to
            // the script. The login itself runs on the thread pool and reports through the page.
            email = email.Trim();
            passwd = passwd.Trim();
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(passwd))
            {
                throw new Exception(MainActivity.Self.GetString(Resource.String.LANG_Message_Error_EmailOrPasswordEmpty));
            }
            Task.Run(new Action(() => { LoginWork(email, passwd); }));
        }

        /// <summary>
        /// On success, closes the login window and refreshes user info through page script. On
        /// failure, it passes the message to ShowLoginError and also shows a toast. Both branches
        /// use RunOnUiThread because LoadUrl and Toast need the UI thread, and ?. skips the page
        /// calls when no WebView exists.
        /// </summary>
        void LoginWork(string email, string passwd)
        {
            try
            {
                //连接服务器
                ServerApi.Login(email, passwd, "");
                // In the background the page is gone; it shows the signed-in user when it loads again.
                MainActivity.Self.RunOnUiThread(() =>
                {
                    MainActivity.Self.MainWebWindow?.LoadUrl("javascript:CloseLoginWindow();");
                    MainActivity.Self.MainWebWindow?.LoadUrl("javascript:ResetUserInfo();");
                });
            }
            catch (Exception ex)
            {
                MainActivity.Self.RunOnUiThread(() =>
                {
                    // With true, JavaScriptStringEncode adds the surrounding double quotes and
                    // escapes the text, so a message He said "no" becomes the literal "He said
                    // \"no\"", and the script call stays well formed.
                    MainActivity.Self.MainWebWindow?.LoadUrl("javascript:ShowLoginError(" + System.Web.HttpUtility.JavaScriptStringEncode(ex.Message ?? "", true) + ");");
                    Toast.MakeText(MainActivity.Self, ex.Message, ToastLength.Short).Show();
                });
            }
        }

        [Export, JavascriptInterface]
        public bool ModuleConfigCheckBoxChange(string module_key, string module_tag, string config_key, bool is_checked)
        {
            try
            {
                // Uses the same key parsing as StartCheckGameCache; the module's handler decides
                // the result, and unknown keys or exceptions give false.
                var key = (Modules.ModuleKeys)Enum.Parse(typeof(Modules.ModuleKeys), module_key);
                if (Modules.ModuleManager.ModuleMap.ContainsKey(key))
                {
                    return Modules.ModuleManager.ModuleMap[key].ModuleConfigCheckBoxChange(module_tag, config_key, is_checked);
                }
            }
            catch { }
            return false;
        }
    }
}
