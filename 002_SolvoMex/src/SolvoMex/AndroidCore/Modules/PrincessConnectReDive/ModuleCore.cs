/*
 * Connects the Princess Connect module to the framework. It reports the locally saved translation
 * tag to the server, loads proxy groups and a translation file map from the server's reply, and
 * then steers network traffic. Initialize fills ModuleStaticData, which handleHttpRequest reads
 * later, so it has to run first. Socket connections to the API and node hosts go through proxy
 * lines. GET requests to the cache host may be pointed at a proxy or at translated files, and the
 * two asset manifests are fetched, rewritten and written straight back to the client.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

using Java.Net;
using Android.Content;
using Android.Content.PM;

using LitJson;


namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleCore : ModuleCoreBase
    {
        public ModuleCore(String ModuleKey) : base(ModuleKey) { }

        /// <summary>
        /// Builds the info sent ahead of Initialize: both sections carry tag 0, and TW_INFO's tag
        /// becomes the integer tag from the saved tw_info.json when one is present. Any read or
        /// parse error is swallowed, which leaves tag 0.
        /// </summary>
        public override JsonData GetInitializePostInfo()
        {
            JsonData InfoData = new JsonData();
            InfoData["GAME_CACHE_PROXY"] = new JsonData();
            InfoData["GAME_CACHE_PROXY"]["tag"] = 0;
            InfoData["TW_INFO"] = new JsonData();
            InfoData["TW_INFO"]["tag"] = 0;
            try
            {
                string tw_info_path = Path.Combine(ModuleDataPath, ModuleConstants.TW_INFO_FILE_NAME);
                if (File.Exists(tw_info_path))
                {
                    string tw_info_json = File.ReadAllText(tw_info_path);
                    JsonData tw_info_json_data = JsonMapper.ToObject(tw_info_json);
                    if (tw_info_json_data.ContainsKeyPath("tag") && tw_info_json_data["tag"].IsInt)
                    {
                        InfoData["TW_INFO"]["tag"] = (int)tw_info_json_data["tag"];
                    }
                }
            }
            catch
            {
            }
            return InfoData;
        }

        public override void Initialize(JsonData info)
        {
            string saveFilePath = "";

            // Reads the server reply that answers GetInitializePostInfo.
            if (info.ContainsKeyPath("GAME_CACHE_PROXY"))
            {
                JsonData proxyData = info["GAME_CACHE_PROXY"];
                if (proxyData.IsObject)
                {
                    // The key "all" refills the shared group in place. Every other key becomes a
                    // new group stored under that line name, replacing any earlier group for that
                    // line, while lines absent from this reply keep their old groups.
                    IDictionary d = proxyData as IDictionary;
                    foreach (string key in d.Keys)
                    {
                        if (key == "all")
                        {
                            ModuleStaticData.GameCacheProxyServerGroupAll.Clear();
                            ModuleStaticData.GameCacheProxyServerGroupAll.LoadServersFromJson(proxyData[key]);
                        }
                        else
                        {
                            DownloadProxyServerGroupInfo tmpServerGroup = new DownloadProxyServerGroupInfo();
                            tmpServerGroup.LoadServersFromJson(proxyData[key]);
                            ModuleStaticData.GameCacheProxyServerGroupByLine[key] = tmpServerGroup;
                        }
                    }
                }
            }

            saveFilePath = Path.Combine(ModuleDataPath, ModuleConstants.TW_INFO_FILE_NAME);
            // If the server marks TW_INFO as not_modified or sends no tag, the saved copy (when
            // the file exists) replaces info["TW_INFO"]. Otherwise the received TW_INFO is written
            // to disk for next time.
            if (info.ContainsKeyPath("TW_INFO", "not_modified") || !info.ContainsKeyPath("TW_INFO", "tag"))
            {
                if (File.Exists(saveFilePath))
                {
                    string json = File.ReadAllText(saveFilePath);
                    info["TW_INFO"] = JsonMapper.ToObject(json);
                }
            }
            else
            {
                File.WriteAllText(saveFilePath, info["TW_INFO"].ToJson());
            }
            JsonData TW_INFO_HashMap = info["TW_INFO"];
            // Without translation data the file map is left out; the download acceleration stays.
            if (TW_INFO_HashMap.ContainsKeyPath("file_map") && TW_INFO_HashMap["file_map"].IsString)
            {
                // file_map is Base64 text of gzip data holding JSON: an object whose platform keys
                // each hold an array of "path,hash,size" strings.
                JsonData TW_FILE_MAP = JsonMapper.ToObject(Encoding.UTF8.GetString(Tools.UnGzip(ServerApi.ServerApiBase64.Base64Decode(TW_INFO_HashMap["file_map"].ToString()))));
                // Both indexes are cleared only when a new file_map arrives, so they are rebuilt
                // from scratch rather than merged.
                ModuleStaticData.JpToTwFileMap.Clear();
                ModuleStaticData.JpToTwFileHashMap.Clear();
                foreach (string platform_key in ModuleConstants.GamePlatformList)
                {
                    if (TW_FILE_MAP.ContainsKeyPath(platform_key) && TW_FILE_MAP[platform_key].IsArray)
                    {
                        foreach (JsonData file_info in TW_FILE_MAP[platform_key])
                        {
                            if (!file_info.IsString)
                                continue;
                            // Entries that don't split into exactly three non-empty parts are
                            // skipped, and an entry whose size Convert.ToInt32 rejects is dropped
                            // by the catch.
                            string[] file_info_split = file_info.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
                            if (file_info_split.Length == 3)
                            {
                                try
                                {
                                    JpToTwFileInfo tmp_jti = new JpToTwFileInfo()
                                        {
                                            FilePath = file_info_split[0],
                                            FileHash = file_info_split[1],
                                            FileSize = Convert.ToInt32(file_info_split[2]),
                                        };
                                    // Two indexes are built. The first is keyed by platform and
                                    // lower-cased path, for rewriting the manifest. The second
                                    // maps each hash to platform/path in its original case, for
                                    // redirecting pool files. For example, "a/B.ab,abc,12" under
                                    // android gives the key "android/a/b.ab" and maps "abc" to
                                    // "android/a/B.ab". A later duplicate path or hash overwrites
                                    // the earlier entry.
                                    ModuleStaticData.JpToTwFileMap[platform_key + "/" + tmp_jti.FilePath.ToLower()] = tmp_jti;
                                    ModuleStaticData.JpToTwFileHashMap[tmp_jti.FileHash] = platform_key + "/" + tmp_jti.FilePath;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            // The group for translated files is refilled only when server_list is present and is
            // an array; otherwise it keeps its earlier servers.
            if (TW_INFO_HashMap.ContainsKeyPath("server_list") && TW_INFO_HashMap["server_list"].IsArray)
            {
                JsonData proxyData = TW_INFO_HashMap["server_list"];
                ModuleStaticData.GameCnCacheProxyServerGroupAll.Clear();
                ModuleStaticData.GameCnCacheProxyServerGroupAll.LoadServersFromJson(proxyData);
            }

            // Adds the three game hosts to the PAC host list once each, so repeated Initialize
            // calls don't add duplicates.
            if (!HostConstants.OtherPacHosts.Contains(ModuleConstants.GameCacheServerHost)) { HostConstants.OtherPacHosts.Add(ModuleConstants.GameCacheServerHost); }
            if (!HostConstants.OtherPacHosts.Contains(ModuleConstants.GameApiServerHost)) { HostConstants.OtherPacHosts.Add(ModuleConstants.GameApiServerHost); }
            if (!HostConstants.OtherPacHosts.Contains(ModuleConstants.GameNodeServerHost)) { HostConstants.OtherPacHosts.Add(ModuleConstants.GameNodeServerHost); }

            return;
        }

        /// <summary>
        /// Appends one entry describing this module's page: icon package, display name, HTML
        /// template and the checkboxes that are currently on.
        /// </summary>
        public override void GetModulePageInfo(ref JsonData PageInfos)
        {
            try
            {
                JsonData ModuleConfigInfo = new JsonData();

                string PackageName = ModuleConstants.AppPackNames[0];

                ModuleConfigInfo["ICON_PACKAGE_NAME"] = PackageName;

                // If the game package can't be found, GetApplicationInfo throws. The error is
                // logged and no entry is appended.
                ApplicationInfo appInfo = StaticData.MainContextWrapper.PackageManager.GetApplicationInfo(
                    PackageName,
                    PackageInfoFlags.Activities
                    );

                ModuleConfigInfo["MODULE_NAME"] = "公主连接";
                ModuleConfigInfo["MODULE_TAG"] = ModuleConstants.ModuleKey;

                string ModuleInfoPageContent = GetModuleTextResource("InfoPageTemplate.html");
                ModuleConfigInfo["CONTENT_TEMPLATE"] = ModuleInfoPageContent;

                // Holds the keys of the options that are on; each key is one that
                // ModuleConfigCheckBoxChange handles.
                ModuleConfigInfo["SELECT_CHECKBOX"] = JsonMapper.ToObject("[]");
                if (ModuleConfig.DataDownloadAccel)
                {
                    ModuleConfigInfo["SELECT_CHECKBOX"].Add("DataDownloadAccel");
                }
                if (ModuleConfig.NetAccel)
                {
                    ModuleConfigInfo["SELECT_CHECKBOX"].Add("NetAccel");
                }
                if (ModuleConfig.TranslateCN)
                {
                    ModuleConfigInfo["SELECT_CHECKBOX"].Add("TranslateCN");
                }

                JsonData ModulePageInfo = new JsonData();
                ModulePageInfo["MODULE_KEY"] = ModuleConstants.ModuleKey;
                ModulePageInfo["MODULE_INFO"] = ModuleConfigInfo;

                PageInfos.Add(ModulePageInfo);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorLog(ex.ToString());
            }
        }

        public override bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
        {
            // The config is saved only when the key is one of the three options. The return value
            // tells the caller whether the key was handled.
            bool IsHandle = false;
            if (ConfigKey == "DataDownloadAccel")
            {
                ModuleConfig.DataDownloadAccel = IsChecked;
                IsHandle = true;
            }
            if (ConfigKey == "NetAccel")
            {
                ModuleConfig.NetAccel = IsChecked;
                IsHandle = true;
            }
            if (ConfigKey == "TranslateCN")
            {
                ModuleConfig.TranslateCN = IsChecked;
                IsHandle = true;
            }
            if (IsHandle)
            {
                Config.SaveModuleConfig(typeof(ModuleConfig).Namespace);
            }
            return IsHandle;
        }

        /* 在这个方法中，你应该检查一个远程连接，
         * 如果需要特殊处理，那么返回 true
         * 还应该至少设置 remote_socket 远程连接结果
         * 该函数用于接管初始连接阶段
         * 游戏 API 服务器走普通 HTTP 代理线路
         * 游戏节点服务器走长连接 Socket 代理线路
         */
        public override bool CheckNativeSocketProxy(string remote_addr, int remote_port, ref bool ExcludedAll, ref Socket remote_socket, out System.IO.Stream NetStream)
        {
            NetStream = null;
            ProxyLineInfo tmpProxyLineInfo = null;
            // The API host gets the normal HTTP proxy line and the node host the long-connection
            // socket line. Any other host returns false and is left to the framework. A failed
            // connect also returns false, with remote_socket set to the null result.
            if (remote_addr == ModuleConstants.GameApiServerHost)
            {
                tmpProxyLineInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy);
            }
            else if (remote_addr == ModuleConstants.GameNodeServerHost)
            {
                tmpProxyLineInfo = HttpHackConfig.GetProxyLineInfo(ProxyServerType.LongConnectionSocketProxy);
            }
            if (tmpProxyLineInfo != null)
            {
                remote_socket = LocalProxyServer.ConnectSocketProxy(tmpProxyLineInfo, remote_addr, remote_port, out NetStream, true);
                if (remote_socket != null)
                {
                    return true;
                }
            }
            return false;
        }

        /* 在这个方法中，你应该检查一个当前 HTTP 请求
         * 如果需要特殊处理，那么你应该直接获取网络数据后写入客户端返回，写入完成之后返回 true
         * method 代表请求类型，
         * p.httpHeaders 是从客户端发送，经本地转发之后的请求头
         * ResponseSetExHeaders 以 Header Key => Value 格式存放设置返回响应给客户端的HTTP头
         * 另外你还可以给 Url 重新赋值，然后 return false 通知框架读取远程数据，返回客户端
         */
        public override bool handleHttpRequest(HttpRequestMethod method, HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders)
        {
            try
            {
                Uri BeforeHandleUrl = Url;
                // Only GET requests to the cache host are handled, and only while
                // StaticData.CheckNoExpires is set; everything else falls through to return false.
                if (StaticData.CheckNoExpires && Url.Host == ModuleConstants.GameCacheServerHost && method == HttpRequestMethod.GET)
                {
                    GamePathType tmpPathType = GamePathType.None;
                    string AssetbundleVersion = "";
                    string GameAppPlatform = "";
                    string GameAppPlatformKey = "";
                    string GameAssetFilePath = "";
                    // For example,
                    // /dl/Resources/10006002/Jpn/AssetBundles/Android/manifest/manifest_assetmanifest
                    // gives version 10006002, platform Android (key android) and file
                    // manifest_assetmanifest, which is typed as the main hash list.
                    Match match = ModuleConstants.Regex_GameFilePath_manifest.Match(Url.AbsolutePath);
                    if (match != null && match.Success)
                    {
                        AssetbundleVersion = match.Groups[1].Value;
                        GameAppPlatform = match.Groups[2].Value;
                        if (GameAppPlatform == "Windows" || GameAppPlatform == "PC")
                        {
                            GameAppPlatformKey = "pc";
                        }
                        else if (GameAppPlatform == "Android")
                        {
                            GameAppPlatformKey = "android";
                        }
                        GameAssetFilePath = match.Groups[3].Value;
                        if (GameAssetFilePath == "manifest_assetmanifest")
                        {
                            tmpPathType = GamePathType.FileMainHashList;
                        }
                        else if (GameAssetFilePath == "storydata_assetmanifest")
                        {
                            tmpPathType = GamePathType.FileStoryDataHashList;
                        }
                        else
                        {
                            tmpPathType = GamePathType.FileOtherHashList;
                        }
                    }
                    else if (Url.AbsolutePath.StartsWith("/dl/pool/"))
                    {
                        // For pool downloads, the last path segment is looked up among the
                        // translation hashes below.
                        GameAssetFilePath = Path.GetFileName(Url.AbsolutePath);
                    }
                    DownloadProxyServerInfo tmpCacheProxyServerInfo = null;
                    if (ModuleConfig.TranslateCN && !string.IsNullOrEmpty(GameAssetFilePath) && ModuleStaticData.JpToTwFileHashMap.ContainsKey(GameAssetFilePath))
                    {
                        Url = new Uri("http://" + Url.Host + "/" + ModuleStaticData.JpToTwFileHashMap[GameAssetFilePath]);
                        tmpCacheProxyServerInfo = ModuleStaticData.GameCnCacheProxyServerGroupAll.GetNextProxy(DownloadProxyServerFlag.AllowDirect);
                    }
                    else if (ModuleConfig.DataDownloadAccel && StaticData.Country == "CN")
                    {
                        // 中国地区直接使用代理服务器
                        if (ModuleStaticData.GameCacheProxyServerGroupByLine.ContainsKey(Config.SystemConfig.NetworkLine))
                        {
                            tmpCacheProxyServerInfo = ModuleStaticData.GameCacheProxyServerGroupByLine[Config.SystemConfig.NetworkLine].GetNextProxy(DownloadProxyServerFlag.AllowDirect);
                        }
                        else
                        {
                            tmpCacheProxyServerInfo = ModuleStaticData.GameCacheProxyServerGroupAll.GetNextProxy(DownloadProxyServerFlag.AllowDirect);
                        }
                    }
                    // A chosen proxy rewrites Url and the request and response headers; without
                    // one, Url stays as set above.
                    if (tmpCacheProxyServerInfo != null)
                    {
                        GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(tmpCacheProxyServerInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                    }
                    if (ModuleConfig.TranslateCN)
                    {
                        // Only the two manifests are rewritten here. Any other file returns false
                        // after the URL change, so the framework fetches it.
                        if (tmpPathType == GamePathType.FileMainHashList || tmpPathType == GamePathType.FileStoryDataHashList)
                        {
                            byte[] responseBody = null;
                            HttpHeaderMapInfo ResponseMap = null;
                            HttpHeaderMapInfo Headers = p.httpHeaders.Clone();
                            HttpURLConnection responseConn = null;
                            // Fetches the manifest from the possibly rewritten Url, using a copy
                            // of the client headers.
                            responseConn = HttpHelper.HttpSend(method, Url.ToString(), Headers, null, 0, null);
                            if (responseConn != null && (int)responseConn.ResponseCode == 200)
                            {
                                ResponseMap = HttpHelper.GetCleanedHeaderByResponse(responseConn);
                                responseBody = HttpHelper.ReadAllByResponse(responseConn);
                                responseConn.Disconnect();
                                // Content-Length is removed because the body is rewritten and its
                                // length changes.
                                ResponseMap.Remove("Content-Length");
                                if (tmpPathType == GamePathType.FileMainHashList)
                                {
                                    // The main manifest lists storydata_assetmanifest with a hash
                                    // and a size. The story manifest is therefore obtained first,
                                    // from the cache or by fetching and rewriting it, so that its
                                    // values can be put into that row.
                                    string tmp_Path = "/dl/Resources/" + AssetbundleVersion + "/Jpn/AssetBundles/" + GameAppPlatform + "/manifest/storydata_assetmanifest";
                                    byte[] replaceValue = null;
                                    // Cached by a path that includes version and platform, so each
                                    // story manifest is fetched and rewritten once per process.
                                    if (ModuleStaticData.TwFileCacheMap.ContainsKey(tmp_Path))
                                    {
                                        replaceValue = ModuleStaticData.TwFileCacheMap[tmp_Path];
                                    }
                                    if (replaceValue == null)
                                    {
                                        var tmp_uri = new Uri("http://" + ModuleConstants.GameCacheServerHost + tmp_Path);
                                        if (tmpCacheProxyServerInfo != null)
                                        {
                                            GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(tmpCacheProxyServerInfo, ref tmp_uri, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                                        }
                                        HttpURLConnection responseConn2 = null;
                                        responseConn2 = HttpHelper.HttpSend(method, tmp_uri.ToString(), Headers, null, 0, null);
                                        byte[] responseBody2 = HttpHelper.ReadAllByResponse(responseConn2);
                                        responseConn2.Disconnect();
                                        // CRLF is normalised to LF, then rows are split on
                                        // newlines with blank lines dropped.
                                        string[] tmp_txt_Rows = Encoding.UTF8.GetString(responseBody2).Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
                                        using (var ms = new System.IO.MemoryStream())
                                        {
                                            using (var sw = new StreamWriter(ms))
                                            {
                                                foreach (string tmp_Row in tmp_txt_Rows)
                                                {
                                                    string[] tmp_Row_CSV = tmp_Row.Split(',');
                                                    // The key uses the lower-case platform name. An
                                                    // unknown platform leaves GameAppPlatformKey empty,
                                                    // so no row matches.
                                                    if (tmp_Row_CSV.Length == 5 && ModuleStaticData.JpToTwFileMap.ContainsKey(GameAppPlatformKey + "/" + tmp_Row_CSV[0].ToLower()))
                                                    {
                                                        JpToTwFileInfo tmp_hi = ModuleStaticData.JpToTwFileMap[GameAppPlatformKey + "/" + tmp_Row_CSV[0].ToLower()];
                                                        // Columns 1 and 3 take the translated hash and size,
                                                        // and the other columns stay. For example,
                                                        // "a/B,h,x,10,y" matching a file with hash abc and
                                                        // size 12 becomes "a/B,abc,x,12,y".
                                                        tmp_Row_CSV[1] = tmp_hi.FileHash;
                                                        tmp_Row_CSV[3] = tmp_hi.FileSize.ToString();
                                                        sw.WriteLine(string.Join(",", tmp_Row_CSV));
                                                    }
                                                    else
                                                    {
                                                        sw.WriteLine(tmp_Row);
                                                    }
                                                }
                                                // Flush before ToArray, because StreamWriter
                                                // buffers. StreamWriter over a stream defaults to
                                                // UTF-8 without a BOM.
                                                sw.Flush();
                                                replaceValue = ms.ToArray();
                                            }
                                        }
                                        // The rewritten story manifest is stored even when no row
                                        // matched.
                                        ModuleStaticData.TwFileCacheMap[tmp_Path] = replaceValue;
                                    }
                                    string[] txt_Rows = Encoding.UTF8.GetString(responseBody).Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);

                                    using (var ms = new System.IO.MemoryStream())
                                    {
                                        using (var sw = new StreamWriter(ms))
                                        {
                                            foreach (string tmp_Row in txt_Rows)
                                            {
                                                string[] tmp_Row_CSV = tmp_Row.Split(',');
                                                // Only the storydata_assetmanifest row changes:
                                                // column 1 becomes the MD5 of the rewritten story
                                                // manifest and column 3 its byte length, so the
                                                // listed values match the bytes served for that
                                                // file.
                                                if (tmp_Row_CSV.Length == 5 && tmp_Row_CSV[0] == "manifest/storydata_assetmanifest")
                                                {
                                                    tmp_Row_CSV[1] = Tools.ToMd5String(replaceValue);
                                                    tmp_Row_CSV[3] = replaceValue.Length.ToString();
                                                    sw.WriteLine(string.Join(",", tmp_Row_CSV));
                                                }
                                                else
                                                {
                                                    sw.WriteLine(tmp_Row);
                                                }
                                            }
                                            sw.Flush();
                                            responseBody = ms.ToArray();
                                        }
                                    }
                                }
                                else if (tmpPathType == GamePathType.FileStoryDataHashList)
                                {
                                    // Expects the main manifest for the same version and platform
                                    // to have been served first. Without a cache entry the indexer
                                    // throws, the catch swallows it, and the method returns false.
                                    string tmp_Path = "/dl/Resources/" + AssetbundleVersion + "/Jpn/AssetBundles/" + GameAppPlatform + "/manifest/storydata_assetmanifest";
                                    byte[] replaceValue = ModuleStaticData.TwFileCacheMap[tmp_Path];
                                    responseBody = replaceValue;
                                }
                                if (responseBody != null)
                                {
                                    // Writes the status, which is 200 on this path, plus the
                                    // cleaned headers and the rewritten body straight to the
                                    // client. Returning true tells the framework the request is
                                    // finished.
                                    p.writeClientReturn((System.Net.HttpStatusCode)(int)responseConn.ResponseCode, ResponseMap, responseBody);
                                    return true;
                                }
                            }
                            else if (responseConn != null)
                            {
                                // A non-200 reply is disconnected and false is returned, so the
                                // framework fetches the Url set above itself.
                                responseConn.Disconnect();
                            }
                        }
                    }
                }
            }
            catch { }
            // Also reached after any swallowed exception, in which case the request goes back to
            // the framework with whatever Url had been set before the failure.
            return false;
        }
    }
}
