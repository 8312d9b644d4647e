/*
 * Plugs one game into the host app's module framework: it syncs server-provided config sections
 * with local files, shows settings and status on the module page, and intercepts the game's HTTP
 * traffic passing through the local proxy. Initialize receives the server's reply to the data
 * built by GetInitializePostInfo and fills ModuleStaticData with server hosts, picture book
 * entries, cache proxy groups and the web app manifest, which handleHttpRequest later reads.
 * handleHttpRequest only looks at requests to game hosts. Calls under /kcsapi/ go to
 * handleKanColleAPI. It answers from caches or a local handler, or sends the call upstream
 * directly or through an API proxy with retries. It then lets handleKanColleApiReturnValue rewrite
 * the reply before writing it to the client. Static GETs may be redirected to a remote game cache
 * proxy chosen per network line.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using HtmlAgilityPack;
using Ionic.Zlib;
using Java.Net;
using LitJson;
using SolvoMex.AndroidCore.Modules;
using SolvoMex.AndroidCore.Modules.KanColle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Configuration = System.Configuration;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    [ObfuscationAttribute(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleCore : ModuleCoreBase
    {
        public ModuleCore(string ModuleKey) : base(ModuleKey) { }

        /// <summary>
        /// Start and Close bracket the background resource cache service's run for the module's
        /// lifetime.
        /// </summary>
        public override void Start()
        {
            BackgroundResourceCacheService.Start();
        }

        public override void Close()
        {
            BackgroundResourceCacheService.Stop();
        }

        public override JsonData GetInitializePostInfo()
        {
            // For each config section this reports the tag of the copy saved in ModuleDataPath.
            // The tag is 0 when the file is missing, unreadable or has no integer tag. Initialize
            // treats the reply for a section as new data unless it carries not_modified or lacks a
            // tag.
            JsonData InitializePostInfo = new JsonData();

            InitializePostInfo["GAME_SERVER_LIST"] = new JsonData();
            InitializePostInfo["GAME_SERVER_LIST"]["tag"] = 0;
            // Any read or parse error is swallowed, so a damaged file just leaves this section's
            // tag at 0.
            try
            {
                string DataFilePath = Path.Combine(this.ModuleDataPath, "game_servers.json");
                if (File.Exists(DataFilePath))
                {
                    string GameServersJson = File.ReadAllText(DataFilePath);
                    JsonData GameServers = JsonMapper.ToObject(GameServersJson);
                    if (GameServers.ContainsKeyPath("tag") && GameServers["tag"].IsInt)
                    {
                        InitializePostInfo["GAME_SERVER_LIST"]["tag"] = (int)GameServers["tag"];
                    }
                }
            }
            catch { }

            InitializePostInfo["PICTURE_BOOK"] = new JsonData();
            InitializePostInfo["PICTURE_BOOK"]["tag"] = 0;
            try
            {
                string DataFilePath = Path.Combine(this.ModuleDataPath, "picture_book.json");
                if (File.Exists(DataFilePath))
                {
                    string PictureBookJson = File.ReadAllText(DataFilePath);
                    JsonData PictureBook = JsonMapper.ToObject(PictureBookJson);
                    if (PictureBook.ContainsKeyPath("tag") && PictureBook["tag"].IsInt)
                    {
                        InitializePostInfo["PICTURE_BOOK"]["tag"] = (int)PictureBook["tag"];
                    }
                }
            }
            catch { }

            // GAME_CACHE_PROXY is never saved to disk, so its tag is always 0 and Initialize only
            // uses it when the reply includes it.
            InitializePostInfo["GAME_CACHE_PROXY"] = new JsonData();
            InitializePostInfo["GAME_CACHE_PROXY"]["tag"] = 0;

            InitializePostInfo["WEB_APP_INFO"] = new JsonData();
            InitializePostInfo["WEB_APP_INFO"]["tag"] = 0;
            try
            {
                string DataFilePath = Path.Combine(this.ModuleDataPath, "webapp_info.json");
                if (File.Exists(DataFilePath))
                {
                    string WebAppInfo = File.ReadAllText(DataFilePath);
                    JsonData WebApp = JsonMapper.ToObject(WebAppInfo);
                    if (WebApp.ContainsKeyPath("tag") && WebApp["tag"].IsInt)
                    {
                        InitializePostInfo["WEB_APP_INFO"]["tag"] = (int)WebApp["tag"];
                    }
                }
            }
            catch { }

            return InitializePostInfo;
        }

        /// <summary>
        /// Every file-backed section follows one rule. When the reply says not_modified or has no
        /// tag, the local file, if present, replaces that section of info; otherwise the new
        /// section is written to the file. The sections are then loaded into shared static state in
        /// a fixed order, so a server list that throws stops the later sections from loading in
        /// this call.
        /// </summary>
        public override void Initialize(JsonData info)
        {
            string DataFilePath = "";

            DataFilePath = Path.Combine(this.ModuleDataPath, "game_servers.json");
            if (info.ContainsKeyPath("GAME_SERVER_LIST", "not_modified") || !info.ContainsKeyPath("GAME_SERVER_LIST", "tag"))
            {
                if (File.Exists(DataFilePath))
                {
                    string GameServersJson = File.ReadAllText(DataFilePath);
                    info["GAME_SERVER_LIST"] = JsonMapper.ToObject(GameServersJson);
                }
            }
            else
            {
                File.WriteAllText(DataFilePath, info["GAME_SERVER_LIST"].ToJson());
            }

            JsonData GameServers = info["GAME_SERVER_LIST"];
            // A missing, non-array or empty servers value throws here, leaving the picture book,
            // cache proxies and manifest unloaded for this call.
            if (!GameServers.ContainsKeyPath("servers") || !GameServers["servers"].IsArray || GameServers["servers"].Count < 1)
            {
                throw new Exception();
            }
            // The list is rebuilt from scratch on each call, and non-string entries are dropped.
            ModuleStaticData.ServerList.Clear();
            foreach (JsonData HostName in GameServers["servers"])
            {
                if (HostName.IsString)
                {
                    ModuleStaticData.ServerList.Add(HostName.ToString());
                }
            }
            // The hosts are also appended to HostConstants.OtherPacHosts, skipping duplicates.
            // That list is not cleared here, so hosts from earlier calls stay in it.
            foreach (string HostName in ModuleStaticData.ServerList)
            {
                if (!HostConstants.OtherPacHosts.Contains(HostName))
                {
                    HostConstants.OtherPacHosts.Add(HostName);
                }
            }

            DataFilePath = Path.Combine(this.ModuleDataPath, "picture_book.json");
            if (info.ContainsKeyPath("PICTURE_BOOK", "not_modified") || !info.ContainsKeyPath("PICTURE_BOOK", "tag"))
            {
                if (File.Exists(DataFilePath))
                {
                    string PictureBookJson = File.ReadAllText(DataFilePath);
                    info["PICTURE_BOOK"] = JsonMapper.ToObject(PictureBookJson);
                }
            }
            else
            {
                File.WriteAllText(DataFilePath, info["PICTURE_BOOK"].ToJson());
            }

            JsonData PictureBook = info["PICTURE_BOOK"];
            if (PictureBook.ContainsKeyPath("ship_list") && PictureBook["ship_list"].IsArray)
            {
                // Entries are keyed by api_index_no. Zero or negative numbers are skipped, and the
                // first entry wins on duplicates. An entry that throws, for example on a missing
                // or non-numeric api_index_no, is skipped alone.
                KanColleApiHack.ShipInfoMapByAlbumNo.Clear();
                foreach (JsonData ShipJson in PictureBook["ship_list"])
                {
                    try
                    {
                        int ApiIndexNo = Convert.ToInt32(ShipJson["api_index_no"].ToString());
                        if (ShipJson.ContainsKeyPath("api_state") && ShipJson["api_state"].IsArray)
                        {
                            // Every element of each nested array in api_state is set to 1 before
                            // the entry is stored, so later lookups see every state set.
                            foreach (JsonData ItemJson in ShipJson["api_state"])
                            {
                                if (ItemJson.IsArray)
                                {
                                    for (int i = 0; i < ItemJson.Count; ++i)
                                    {
                                        ItemJson[i] = 1;
                                    }
                                }
                            }
                        }
                        if (ApiIndexNo > 0 && !KanColleApiHack.ShipInfoMapByAlbumNo.ContainsKey(ApiIndexNo))
                        {
                            KanColleApiHack.ShipInfoMapByAlbumNo.Add(ApiIndexNo, ShipJson);
                        }
                    }
                    catch { }
                }
            }

            // Key "all" refills the shared fallback group in place. Every other key is taken as a
            // network line name and gets a freshly built group that replaces any earlier one for
            // that line. Groups for lines absent from this reply are kept.
            if (info.ContainsKeyPath("GAME_CACHE_PROXY"))
            {
                JsonData GameCacheProxyInfo = info["GAME_CACHE_PROXY"];

                if (GameCacheProxyInfo.IsObject)
                {
                    IDictionary json_obj = GameCacheProxyInfo;
                    foreach (string Key in json_obj.Keys)
                    {
                        if (Key == "all")
                        {
                            ModuleStaticData.GameCacheProxyServerGroupAll.Clear();
                            ModuleStaticData.GameCacheProxyServerGroupAll.LoadServersFromJson(GameCacheProxyInfo[Key]);
                        }
                        else
                        {
                            DownloadProxyServerGroupInfo ServerGroupInfo = new DownloadProxyServerGroupInfo();
                            ServerGroupInfo.LoadServersFromJson(GameCacheProxyInfo[Key]);
                            ModuleStaticData.GameCacheProxyServerGroupByLine[Key] = ServerGroupInfo;
                        }
                    }
                }
            }

            DataFilePath = Path.Combine(this.ModuleDataPath, "webapp_info.json");
            if (info.ContainsKeyPath("WEB_APP_INFO", "not_modified") || !info.ContainsKeyPath("WEB_APP_INFO", "tag"))
            {
                if (File.Exists(DataFilePath))
                {
                    string WebAppInfo = File.ReadAllText(DataFilePath);
                    info["WEB_APP_INFO"] = JsonMapper.ToObject(WebAppInfo);
                }
            }
            else
            {
                File.WriteAllText(DataFilePath, info["WEB_APP_INFO"].ToJson());
            }

            JsonData WebApp = info["WEB_APP_INFO"];
            // The manifest arrives as a JSON string inside the section and is parsed separately. A
            // parse failure keeps the previous ModuleStaticData.WebAppManifest.
            if (WebApp.ContainsKeyPath("manifest") && WebApp["manifest"].IsString)
            {
                try
                {
                    ModuleStaticData.WebAppManifest = JsonMapper.ToObject(WebApp["manifest"].ToString());
                }
                catch { }
            }
        }

        /// <summary>
        /// Appends one entry for this module's page. It holds the app label of the first package in
        /// ModuleConstants.AppPackNames, the HTML template and the option checkboxes that start
        /// ticked. Any failure, such as the package not being found, is logged and nothing is
        /// appended.
        /// </summary>
        public override void GetModulePageInfo(ref JsonData PageInfos)
        {
            try
            {
                JsonData PageInfo = new JsonData();

                string AppPackName = ModuleConstants.AppPackNames[0];
                PageInfo["ICON_PACKAGE_NAME"] = AppPackName;
                ApplicationInfo AppInfo = StaticData.MainContextWrapper.PackageManager.GetApplicationInfo(AppPackName, PackageInfoFlags.Activities);
                PageInfo["MODULE_NAME"] = StaticData.MainContextWrapper.PackageManager.GetApplicationLabel(AppInfo);
                PageInfo["MODULE_TAG"] = "KanColle";

                string ContentTemplateBase = this.GetModuleTextResource("InfoPageTemplate.html");
                PageInfo["CONTENT_TEMPLATE"] = ContentTemplateBase;

                // Built from the text [] so the value is a JSON array even when no option is
                // enabled.
                PageInfo["SELECT_CHECKBOX"] = JsonMapper.ToObject("[]");
                if (ModuleConfig.UseRemoteCache)
                    PageInfo["SELECT_CHECKBOX"].Add("UseRemoteCache");
                if (ModuleConfig.LocalHack_UseFullBook)
                    PageInfo["SELECT_CHECKBOX"].Add("LocalHack_UseFullBook");

                JsonData PageInfos1 = new JsonData();
                PageInfos1["MODULE_KEY"] = "KanColle";
                PageInfos1["MODULE_INFO"] = PageInfo;
                PageInfos.Add(PageInfos1);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog(ex.ToString());
            }
        }

        /// <summary>
        /// Supplies the live text for the page element named AvoidNetErrCount. It is the count of
        /// failed upstream API attempts, raised in handleKanColleAPI and CheckRetryBattleShipsInfo.
        /// Errors are swallowed, and then nothing is appended.
        /// </summary>
        public override void GetModulePageRefreshInfo(ref JsonData PageRefreshInfos)
        {
            try
            {
                JsonData ModuleInfos = new JsonData();

                JsonData PageRefreshInfo = new JsonData();
                PageRefreshInfo["MODULE_TAG"] = "KanColle";
                PageRefreshInfo["NAME_CHANGE"] = new JsonData();
                JsonData NameChange1 = new JsonData();
                NameChange1["NAME"] = "AvoidNetErrCount";
                NameChange1["TEXT"] = ModuleStaticData.ServerApiAvoidanceNetErrorCount.ToString();
                PageRefreshInfo["NAME_CHANGE"].Add(NameChange1);
                ModuleInfos.Add(PageRefreshInfo);

                JsonData PageRefreshInfos1 = new JsonData();
                PageRefreshInfos1["MODULE_KEY"] = "KanColle";
                PageRefreshInfos1["MODULE_INFO"] = ModuleInfos;
                PageRefreshInfos.Add(PageRefreshInfos1);
            }
            catch { }
        }

        /// <summary>
        /// Only the two known keys change config, and ModuleTag is not consulted. The module config
        /// is saved only when a key matched, and the return value tells the caller whether one did.
        /// </summary>
        public override bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
        {
            bool RetValue = false;

            if (ConfigKey == "UseRemoteCache")
            {
                ModuleConfig.UseRemoteCache = IsChecked;
                RetValue = true;
            }
            else if (ConfigKey == "LocalHack_UseFullBook")
            {
                ModuleConfig.LocalHack_UseFullBook = IsChecked;
                RetValue = true;
            }

            if (RetValue)
            {
                Config.SaveModuleConfig(typeof(ModuleConfig).Namespace);
            }
            return RetValue;
        }

        public override string GetWebAppManifestData(JsonData info)
        {
            // Serializing and re-parsing gives a separate copy, so setting start_url does not
            // change the shared manifest in ModuleStaticData. The info argument is not used.
            JsonData WebAppManifest = JsonMapper.ToObject(ModuleStaticData.WebAppManifest.ToJson());
            WebAppManifest["start_url"] = "http://www.dmm.com/netgame/social/-/gadgets/=/app_id=854854/?WebApp";

            return WebAppManifest.ToJson();
        }

        /// <summary>
        /// Returns true only when handleKanColleAPI has taken the request. False lets the caller
        /// carry on, possibly after this method has changed Url, the request headers or
        /// ResponseSetExHeaders. Only requests made while logged in and aimed at the gadget server
        /// or a host from the server list are considered. Any exception yields false.
        /// </summary>
        public override bool handleHttpRequest(HttpRequestMethod method, HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders)
        {
            try
            {
                if (StaticData.IsLogined)
                {
                    if (Url.Host == ModuleConstants.GadgetServerAddr || ModuleStaticData.ServerList.Contains(Url.Host))
                    {
                        if (handleKanColleAPI(method, Url, p))
                        {
                            return true;
                        }

                        //script类请求需要使用网络加速
                        if (Path.GetExtension(Url.AbsolutePath) == ".php" && StaticData.CheckNoExpires && ModuleConfig.UseNetAccelAndAvoidError)
                        {
                            // The header marks the request for the caller's web proxy, and
                            // returning false leaves the request with the caller.
                            p.httpHeaders.Set("SolvoMex-Need-Web-Proxy", "1");
                            return false;
                        }

                        if (method == HttpRequestMethod.GET)
                        {
                            string LocalResPath = KanColleResHack.GetResLocalPath(Url.AbsolutePath);
                            if (StaticData.CheckNoExpires)
                            {
                                string LowerAbsolutePath = Url.AbsolutePath.ToLower();
                                // Listed static paths are matched exactly after lowercasing, and
                                // they go to the web proxy before the remote cache step is
                                // reached.
                                if (ModuleConstants.NoCacheStaticPathList.Contains(LowerAbsolutePath))
                                {
                                    p.httpHeaders.Set("SolvoMex-Need-Web-Proxy", "1");
                                    return false;
                                }

                                if (ModuleConfig.UseRemoteCache && PathIsNeedCache(Url.AbsolutePath))
                                {
                                    DownloadProxyServerInfo GameCacheProxy = null;
                                    // The group for the configured network line is preferred;
                                    // without one, the shared group loaded from key "all" is used.
                                    // A null proxy leaves the request unchanged.
                                    if (ModuleStaticData.GameCacheProxyServerGroupByLine.ContainsKey(Config.SystemConfig.NetworkLine))
                                    {
                                        GameCacheProxy = ModuleStaticData.GameCacheProxyServerGroupByLine[Config.SystemConfig.NetworkLine].GetNextProxy(DownloadProxyServerFlag.AllowDirect);
                                    }
                                    else
                                    {
                                        GameCacheProxy = ModuleStaticData.GameCacheProxyServerGroupAll.GetNextProxy(DownloadProxyServerFlag.AllowDirect);
                                    }
                                    if (GameCacheProxy != null)
                                    {
                                        // Rewrites Url, the request headers and the extra response
                                        // headers in place for the chosen cache proxy. The method
                                        // still returns false, so the caller continues with the
                                        // rewritten values.
                                        GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(GameCacheProxy, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Takes every request whose path starts with /kcsapi/ and returns true for all of them,
        /// including when an exception ends it early. False only means the path was not an API
        /// call. The client gets a response only when some source produced bytes.
        /// </summary>
        public static bool handleKanColleAPI(HttpRequestMethod method, Uri Url, HttpProcessor p)
        {
            try
            {
                if (Url.AbsolutePath.StartsWith("/kcsapi/"))
                {
                    AppAnalyticsService.onEvent("KanColle", "MATCH_HTTP_RULE");

                    byte[] RetBytes = null;
                    HttpHeaderMapInfo ResponseHeadersInfo = null;
                    long PostSize = 0;
                    JsonData RetJson = null;
                    int Retry = 0;

                    // The body is read using Content-Length. An absent or non-numeric header gives
                    // 0 and an empty body.
                    if (p.httpHeaders.ContainsKey("content-length"))
                    {
                        try
                        {
                            PostSize = Convert.ToInt64(p.httpHeaders.Get("content-length"));
                        }
                        catch { }
                    }
                    string KanColleToken = string.Empty;
                    byte[] PostData = ReadPostData(p.inputStream, PostSize);
                    if (PostData.Length > 0)
                    {
                        // The token is taken from the URL-decoded, lowercased body, so it is
                        // always lowercase. Example: for api_verno=1&api_token=AB12&api_port=5,
                        // the start moves past the 10-character api_token= and the end is the next
                        // &, giving ab12. With no later & the token runs to the end of the body.
                        string PostInfo = UrlUtility.UrlDecode(Encoding.ASCII.GetString(PostData)).ToLower();
                        int TokenStart = PostInfo.IndexOf("api_token=");
                        if (TokenStart > -1)
                        {
                            TokenStart += 10;
                            int TokenEnd = PostInfo.IndexOf('&', TokenStart);
                            if (TokenEnd < 0)
                            {
                                TokenEnd = PostInfo.Length;
                            }
                            if (TokenEnd > TokenStart)
                            {
                                KanColleToken = PostInfo.Substring(TokenStart, TokenEnd - TokenStart);
                            }
                        }
                    }

                    if (RetBytes == null)
                    {
                        bool IsGetRes = Url.AbsolutePath.Substring(0, 16) == "/kcsapi/api_get_";
                        string RetryFlag = string.Empty;
                        bool StartSkipBattleUpdateShips = false;

                        // Only these two battle endpoints get the ship-state check before each
                        // attempt.
                        bool ApiRetry = Url.AbsolutePath.ToLower() == "/kcsapi/api_req_sortie/battle" || Url.AbsolutePath.ToLower() == "/kcsapi/api_req_battle_midnight/battle";

                        // One id serves each incoming request and all its retries, so the proxy's
                        // echo in solvomex_api_post_id can be matched to this request.
                        long ApiPostId = ModuleStaticData.KanColleServerApiPostId++;

                        ProxyServerInfo KanColleApiProxyServer = null;
                        // An API proxy is used only when CheckNoExpires and
                        // UseNetAccelAndAvoidError are both on; otherwise attempts go straight to
                        // the game server.
                        if (StaticData.CheckNoExpires && ModuleConfig.UseNetAccelAndAvoidError)
                        {
                            KanColleApiProxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
                        }

                        uint ApiMaxAge = GetApiCacheMaxTime(Url.AbsolutePath);
                        bool IsNeedSaveCache = IsNeedSaveApiCache(Url.AbsolutePath);
                        // Each pass tries sources in order: the one-read prefetch cache, the timed
                        // cache, the local handler, then the network. The loop ends on a reply
                        // with api_result or when the client disconnects. It also ends after the
                        // first failure unless CheckNoExpires and UseNetAccelAndAvoidError are
                        // both on; with both on it retries with no count limit.
                        while (true)
                        {
                            RetJson = null;
                            try
                            {
                                if (!p.ClientIsConnected) break;

                                if (!StaticData.CheckNoExpires && Retry > 0) break;

                                if (!string.IsNullOrWhiteSpace(KanColleToken))
                                {
                                    // These entries are filled from next_list in
                                    // ModuleServerApi.ProxyKanColleAPI.
                                    RetBytes = GameApiCacheManager.GetOneReadCache(KanColleToken, Url.AbsolutePath, 30000);
                                }
                                if (RetBytes != null) break;

                                // An entry in the timed cache older than ApiMaxAge seconds is
                                // removed, and the request falls through to the next source.
                                // Example: with 7200, an entry saved 7201 seconds ago is dropped,
                                // while one saved 60 seconds ago is returned as it is.
                                if (ApiMaxAge > 0 && !string.IsNullOrWhiteSpace(KanColleToken) && ModuleStaticData.ServerApiCacheMap.ContainsKey(KanColleToken))
                                {
                                    Dictionary<string, KanColleServerApiCacheInfo> CachelPart = ModuleStaticData.ServerApiCacheMap[KanColleToken];
                                    if (CachelPart.ContainsKey(Url.AbsolutePath))
                                    {
                                        KanColleServerApiCacheInfo ApiCacheInfo = CachelPart[Url.AbsolutePath];
                                        if ((DateTime.Now - ApiCacheInfo.Time).TotalSeconds > ApiMaxAge)
                                        {
                                            CachelPart.Remove(Url.AbsolutePath);
                                        }
                                        else
                                        {
                                            RetBytes = ApiCacheInfo.Content;
                                        }
                                    }
                                }
                                if (RetBytes != null) break;

                                // A non-null result from the local handler answers the request
                                // without any network call. The handler may also rewrite PostData
                                // for the send below.
                                RetBytes = handleKanColleApiPostInfo(Url, p.httpHeaders.Clone(), KanColleToken, ref PostData);
                                if (RetBytes != null) break;

                                byte[] _subdata = null;
                                HttpHeaderMapInfo SendHeaders = p.httpHeaders.Clone();
                                SendHeaders.Set("Content-Length", PostData.Length.ToString());
                                // Once a ship check fails for this request, later attempts skip
                                // the check and carry MUST_CACHE.
                                if (ModuleStaticData.IsNeedCheckRetryBattleShipsInfo && ApiRetry && !StartSkipBattleUpdateShips)
                                {
                                    if (!CheckRetryBattleShipsInfo(Url, p, KanColleToken, Retry, ref RetryFlag))
                                    {
                                        StartSkipBattleUpdateShips = true;
                                    }
                                }
                                if (StartSkipBattleUpdateShips)
                                {
                                    SendHeaders.SetRalmetraHeader("MUST_CACHE", "1");
                                }
                                if (KanColleApiProxyServer != null && ApiIsNeedToProxy(Url))
                                {
                                    SendHeaders.SetRalmetraHeader("API_POST_ID", ApiPostId.ToString());
                                    SendHeaders.SetRalmetraHeader("API_RETRY", Retry.ToString());
                                    // The proxy receives the request id, the retry number and a
                                    // Crc32 value of the body as extra headers.
                                    Crc32 hashProvider = new Crc32();
                                    hashProvider.Crc(PostData);
                                    uint uiCrcResult = hashProvider.Value;
                                    SendHeaders.SetRalmetraHeader("POST_HASH", uiCrcResult.ToString());
                                    _subdata = ModuleServerApi.ProxyKanColleAPI(method, Url.Host, Url.PathAndQuery, KanColleApiProxyServer, KanColleToken, ref ResponseHeadersInfo, SendHeaders, new MemoryStream(PostData));
                                }
                                else
                                {
                                    _subdata = HttpHelper.HttpSendReadAll(method, p.http_url, p.httpHeaders, new MemoryStream(PostData), 30000, 20000);
                                }
                                if (_subdata != null && _subdata.Length > 0)
                                {
                                    RetBytes = _subdata;
                                }
                                // Bytes that do not parse to JSON with api_result count as a
                                // failure and are cleared below. Any api_result ends the loop, but
                                // only a value of 1 is cached.
                                if (RetBytes != null)
                                {
                                    RetJson = KanColleApiReturnToJson(RetBytes);
                                    if (RetJson != null && RetJson.ContainsKeyPath("api_result"))
                                    {
                                        if (RetJson["api_result"].IsInt && (int)RetJson["api_result"] == 1)
                                        {
                                            try
                                            {
                                                // The reply is stored per token and path and
                                                // overwrites an older entry. The questlist reply is
                                                // stored even when its max age is 0.
                                                if (ApiMaxAge != 0 || IsNeedSaveCache)
                                                {
                                                    if (!string.IsNullOrWhiteSpace(KanColleToken))
                                                    {
                                                        if (!ModuleStaticData.ServerApiCacheMap.ContainsKey(KanColleToken))
                                                        {
                                                            ModuleStaticData.ServerApiCacheMap.Add(KanColleToken, new Dictionary<string, KanColleServerApiCacheInfo>());
                                                        }
                                                        Dictionary<string, KanColleServerApiCacheInfo> CachelPart = ModuleStaticData.ServerApiCacheMap[KanColleToken];
                                                        KanColleServerApiCacheInfo ApiCacheInfo = new KanColleServerApiCacheInfo()
                                                        {
                                                            Content = RetBytes,
                                                            Time = DateTime.Now
                                                        };
                                                        if (CachelPart.ContainsKey(Url.AbsolutePath))
                                                        {
                                                            CachelPart[Url.AbsolutePath] = ApiCacheInfo;
                                                        }
                                                        else
                                                        {
                                                            CachelPart.Add(Url.AbsolutePath, ApiCacheInfo);
                                                        }
                                                    }
                                                }
                                            }
                                            catch { }
                                        }
                                        // The reply is re-encoded from the parsed JSON with the
                                        // svdata= prefix, so any text around the outer braces is
                                        // replaced.
                                        RetBytes = Encoding.UTF8.GetBytes("svdata=" + RetJson.ToJson());
                                        if (KanColleApiProxyServer != null)
                                        {
                                            KanColleApiProxyServer.Succeed();
                                        }
                                        break;
                                    }
                                }
                            }
                            catch { }
                            // Reached only on failure: an exception, no bytes, or no api_result.
                            RetBytes = null;

                            if (!StaticData.CheckNoExpires || !ModuleConfig.UseNetAccelAndAvoidError) break;

                            // A failed proxy is reported, and another host is taken from the
                            // normal HTTP proxy line for the next attempt.
                            if (KanColleApiProxyServer != null)
                            {
                                KanColleApiProxyServer.Fail();
                                KanColleApiProxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
                            }
                            ++ModuleStaticData.ServerApiAvoidanceNetErrorCount;

                            // api_get_ calls sleep 50 ms after retries 1 to 4 and 1000 ms from
                            // retry 5 on. All other calls always sleep 1000 ms.
                            ++Retry;
                            if (Retry < 5 & IsGetRes)
                            {
                                Thread.Sleep(50);
                            }
                            else
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }

                    // Cached, local and network replies all pass through the return handler before
                    // being sent as text/plain with status 200. With no bytes nothing is written,
                    // but true is still returned.
                    if (RetBytes != null)
                    {
                        handleKanColleApiReturnValue(Url, p.httpHeaders.Clone(), KanColleToken, PostData, ref RetBytes, RetJson);
                        if (ResponseHeadersInfo == null)
                        {
                            ResponseHeadersInfo = new HttpHeaderMapInfo();
                        }
                        ResponseHeadersInfo.Set("Content-Type", "text/plain");
                        p.writeClientReturn(HttpStatusCode.OK, ResponseHeadersInfo, RetBytes);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Reads at most size bytes in chunks of up to 8192 and stops early at end of stream, so
        /// the result can be shorter than size. Example: size 20000 takes reads of 8192, 8192 and
        /// 3616 bytes when the stream supplies them.
        /// </summary>
        private static byte[] ReadPostData(Stream input, long size)
        {
            if (size <= 0)
            {
                return new byte[0];
            }
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                long remaining = size;
                while (remaining > 0)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0)
                    {
                        break;
                    }
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Fetches the member ship list with the same token and compares it between battle
        /// attempts. On the first attempt (BattleRetry 0) it stores the reply JSON in LastShipsInfo
        /// and returns true. On later attempts it returns true only if the text is identical. It
        /// returns false on disconnect, on an api_result other than 1, or on a mismatch. Network
        /// failures are retried with no count limit while CheckNoExpires is on.
        /// </summary>
        public static bool CheckRetryBattleShipsInfo(Uri OrgUrl, HttpProcessor p, string KanColleToken, int BattleRetry, ref string LastShipsInfo)
        {
            byte[] RetBytes = null;
            HttpHeaderMapInfo ResponseHeadersInfo = null;
            JsonData RetJson = null;

            int Retry = 0;
            Uri ShipUrl = new Uri(OrgUrl.Scheme + "://" + OrgUrl.Host + "/kcsapi/api_get_member/ship2");
            // The POST body is built here with the caller's token. The request id comes from its
            // own counter, separate from the main API ids.
            byte[] PostData = Encoding.UTF8.GetBytes(string.Format("spi_sort_order=2&api_verno=1&api_token={0}&api_sort_key=5", KanColleToken));
            long ApiPostId = ModuleStaticData.KanColleServerApiCheckRetryBattleShipsInfoPostId++;
            ProxyServerInfo KanColleApiProxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
            while (true)
            {
                RetJson = null;
                try
                {
                    if (!p.ClientIsConnected) return false;

                    if (!StaticData.CheckNoExpires && Retry > 0) return false;

                    byte[] _subdata = null;
                    HttpHeaderMapInfo SendHeaders = p.httpHeaders.Clone();
                    SendHeaders.Set("Content-Length", PostData.Length.ToString());
                    if (KanColleApiProxyServer != null && ApiIsNeedToProxy(ShipUrl))
                    {
                        SendHeaders.SetRalmetraHeader("API_CHECK_RETRY_BATTLE_SHIP_INFO_POST_ID", ApiPostId.ToString());
                        SendHeaders.SetRalmetraHeader("API_RETRY", Retry.ToString());
                        _subdata = ModuleServerApi.ProxyKanColleAPI(HttpRequestMethod.POST, ShipUrl.Host, ShipUrl.PathAndQuery, KanColleApiProxyServer, KanColleToken, ref ResponseHeadersInfo, SendHeaders, new MemoryStream(PostData));
                    }
                    else
                    {
                        _subdata = HttpHelper.HttpSendReadAll(HttpRequestMethod.POST, ShipUrl.ToString(), SendHeaders, new MemoryStream(PostData), 30000, 20000);
                    }
                    if (_subdata != null && _subdata.Length > 0)
                    {
                        RetBytes = _subdata;
                    }
                    if (RetBytes != null)
                    {
                        RetJson = KanColleApiReturnToJson(RetBytes);
                        if (RetJson != null && RetJson.ContainsKeyPath("api_result"))
                        {
                            // Any reply with api_result counts as proxy success, even when the
                            // result is not 1.
                            if (KanColleApiProxyServer != null)
                            {
                                KanColleApiProxyServer.Succeed();
                            }
                            if (RetJson["api_result"].IsInt && (int)RetJson["api_result"] == 1)
                            {
                                // The comparison covers the whole serialized reply, so any
                                // difference in it counts as a mismatch.
                                string data = RetJson.ToJson();
                                if (BattleRetry == 0)
                                {
                                    LastShipsInfo = data;
                                    return true;
                                }
                                else if (LastShipsInfo == data)
                                {
                                    return true;
                                }
                                return false;
                            }
                            return false;
                        }
                    }
                }
                catch { }
                RetBytes = null;

                if (KanColleApiProxyServer != null)
                {
                    KanColleApiProxyServer.Fail();
                    KanColleApiProxyServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
                }
                ++ModuleStaticData.ServerApiAvoidanceNetErrorCount;

                ++Retry;
                // Same back-off as the caller's api_get_ case: 50 ms for retries 1 to 4, then 1000
                // ms.
                if (Retry < 5)
                {
                    Thread.Sleep(50);
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Lets local handlers answer the ship and item creation calls. They get the body by ref
        /// and can replace it. Other paths and any exception give null, which sends the request
        /// upstream.
        /// </summary>
        public static byte[] handleKanColleApiPostInfo(Uri Url, HttpHeaderMapInfo PostHeaders, string KanColleToken, ref byte[] PostData)
        {
            byte[] RetBytes = null;
            try
            {
                if (Url.AbsolutePath == "/kcsapi/api_req_kousyou/createship")
                {
                    RetBytes = KanColleApiHack.api_req_kousyou__createship(KanColleToken, ref PostData);
                }
                else if (Url.AbsolutePath == "/kcsapi/api_req_kousyou/createitem")
                {
                    RetBytes = KanColleApiHack.api_req_kousyou__createitem(KanColleToken, ref PostData);
                }
            }
            catch { }
            return RetBytes;
        }

        /// <summary>
        /// Runs once a reply is obtained. For the port call, the parsed reply goes to
        /// KanCollePortInformationArrange. For picture_book, the hack may change the JSON, and only
        /// then is ReturnContent rebuilt as svdata= plus the JSON. Errors leave ReturnContent
        /// unchanged.
        /// </summary>
        public static void handleKanColleApiReturnValue(Uri Url, HttpHeaderMapInfo PostHeaders, string KanColleToken, byte[] PostData, ref byte[] ReturnContent, JsonData json)
        {
            try
            {
                // Replies from caches or local handlers arrive without parsed JSON, so they are
                // parsed here.
                if (json == null)
                {
                    json = KanColleApiReturnToJson(ReturnContent);
                }
                bool IsModify = false;

                if (Url.AbsolutePath == "/kcsapi/api_port/port")
                {
                    KanCollePortInformationArrange Arranger = new KanCollePortInformationArrange(KanColleToken, json);
                    Arranger.StartArrange();
                }
                else if (Url.AbsolutePath == "/kcsapi/api_get_member/picture_book")
                {
                    IsModify = KanColleApiHack.api_get_member__picture_book(KanColleToken, PostData, ref json);
                }

                if (IsModify)
                {
                    string kal = "svdata=" + json.ToJson();
                    ReturnContent = System.Text.Encoding.UTF8.GetBytes(kal);
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the text from the first { to the last } and parses it, which strips a prefix such
        /// as svdata=. Example: svdata={"api_result":1} parses {"api_result":1}. Returns null when
        /// the braces are absent or out of order, or when parsing fails.
        /// </summary>
        public static JsonData KanColleApiReturnToJson(byte[] ReturnContent)
        {
            JsonData json = null;
            string body = System.Text.Encoding.UTF8.GetString(ReturnContent).Trim();
            int jsonStart = body.IndexOf('{');
            int jsonEnd = body.LastIndexOf('}');
            if (jsonStart > -1 && jsonEnd > -1 && jsonEnd > jsonStart)
            {
                body = body.Substring(jsonStart, jsonEnd - jsonStart + 1);
                try
                {
                    json = JsonMapper.ToObject(body);
                }
                catch { }
            }
            return json;
        }

        /// <summary>
        /// Decides which static game files may use the remote cache. The prefix match is
        /// case-sensitive, while the extension is lowercased first. Example: /kcs2/img/a.PNG is
        /// cacheable, but /kcs2/img/a.mp4 and /KCS2/a.png are not.
        /// </summary>
        public static bool PathIsNeedCache(string path)
        {
            string ext = Path.GetExtension(path).ToLower();
            if (path.StartsWith("/kcs/") || path.StartsWith("/kca/") || path.StartsWith("/kcs2/") || path.StartsWith("/kca2/"))
            {
                if (ext == ".js" || ext == ".json" || ext == ".woff2" || ext == ".css" || ext == ".swf" || ext == ".mp3" || ext == ".png")
                {
                    return true;
                }
            }
            else if (path.StartsWith("/gadget/") || path.StartsWith("/gadget_html5/") || path.StartsWith("/kcscontents/"))
            {
                if (ext == ".html" || ext == ".js" || ext == ".css" || ext == ".png")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A case-insensitive prefix check that also needs something after the prefix, so /kcsapi/
        /// alone returns false.
        /// </summary>
        public static bool ApiIsNeedToProxy(Uri url)
        {
            if (url.AbsolutePath.Length > 8 && url.AbsolutePath.Substring(0, 8).ToLower() == "/kcsapi/")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the maximum age in seconds, 7200 being two hours, for paths listed exactly in
        /// NeedCacheApiPathList. A result of 0 turns off the timed cache read for that path.
        /// </summary>
        public static uint GetApiCacheMaxTime(string path)
        {
            if (ModuleConstants.NeedCacheApiPathList.Contains(path))
            {
                return 7200;
            }
            return 0;
        }

        /// <summary>
        /// Marks paths to save in ServerApiCacheMap even with a max age of 0. The cache read in
        /// handleKanColleAPI needs a nonzero age, so such entries are written there but not served
        /// there.
        /// </summary>
        public static bool IsNeedSaveApiCache(string path)
        {
            if (path == "/kcsapi/api_get_member/questlist")
            {
                return true;
            }
            return false;
        }
    }
}
