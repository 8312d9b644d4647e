/*
 * Applies the startup configuration bundle to the proxy, host and per-app rule tables, then routes
 * intercepted connections and HTTP requests by the rule they match. GetInitializePostInfo reports
 * the tag of each of four locally cached sections. Initialize takes each section from the reply,
 * or from its cached file when the reply marks it not_modified or gives no tag, and refills static
 * tables in HttpHackConfig, HostConstants, StaticData, NativeSocketConfig and
 * AppGenericRuleManager. The three request handlers later read those tables: they ask
 * AppGenericRuleManager for a matching rule config and act on its ProxyType.
 */
using LitJson;
using static SolvoMex.AndroidCore.ServerApi;
using System;
using SolvoMex.AndroidCore.Services;
using System.Reflection;
using Android.Content;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace SolvoMex.AndroidCore.Modules.Global
{
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleCore : ModuleCoreBase
    {
        /// <summary>
        /// The module key is passed to the base class, which supplies the ModuleDataPath that every
        /// cache file below is placed under.
        /// </summary>
        public ModuleCore(string ModuleKey) : base(ModuleKey) { }

        /// <summary>
        /// 获取程序初始化时的要上传到服务器的信息
        /// </summary>
        public override JsonData GetInitializePostInfo()
        {
            // Builds one object per cached section, each holding only a tag that starts at 0. The
            // tag stays 0 when the file is missing, unreadable or lacks an integer tag, because
            // each read sits in a try whose catch discards the error.
            JsonData info = new JsonData();

            info["SERVER_LIST"] = new JsonData();
            info["SERVER_LIST"]["tag"] = 0;
            try
            {
                // servers.json holds the base64 text of gzip-compressed UTF-8 JSON. Initialize
                // writes exactly that string, so it is decoded in the same order before the tag is
                // read.
                string ServerListFilePath = System.IO.Path.Combine(ModuleDataPath, "servers.json");
                if (System.IO.File.Exists(ServerListFilePath))
                {
                    string ServerListBase64EncodeData = System.IO.File.ReadAllText(ServerListFilePath);
                    byte[] ServerListData = Tools.UnGzip(ServerApiBase64.Base64Decode(ServerListBase64EncodeData));
                    string ServerListDataString = Encoding.UTF8.GetString(ServerListData);
                    JsonData ServerListJson = JsonMapper.ToObject(ServerListDataString);
                    // A tag that is not an integer, such as the string "7", is ignored, and 0 is
                    // reported.
                    if (ServerListJson.ContainsKeyPath("tag") && ServerListJson["tag"].IsInt)
                    {
                        info["SERVER_LIST"]["tag"] = (int)ServerListJson["tag"];
                    }
                }
            }
            catch { }

            info["HOST_RULE"] = new JsonData();
            info["HOST_RULE"]["tag"] = 0;
            try
            {
                // host_rule.json uses the same base64-of-gzip encoding as servers.json.
                string HostRuleFilePath = System.IO.Path.Combine(ModuleDataPath, "host_rule.json");
                if (System.IO.File.Exists(HostRuleFilePath))
                {
                    string HostRuleBase64EncodeData = System.IO.File.ReadAllText(HostRuleFilePath);
                    byte[] HostRuleData = Tools.UnGzip(ServerApiBase64.Base64Decode(HostRuleBase64EncodeData));
                    string HostRuleDataString = Encoding.UTF8.GetString(HostRuleData);
                    JsonData HostRuleJson = JsonMapper.ToObject(HostRuleDataString);
                    if (HostRuleJson.ContainsKeyPath("tag") && HostRuleJson["tag"].IsInt)
                    {
                        info["HOST_RULE"]["tag"] = (int)HostRuleJson["tag"];
                    }
                }
            }
            catch { }

            info["MOBILE_GENERIC_RULE"] = new JsonData();
            info["MOBILE_GENERIC_RULE"]["tag"] = 0;
            try
            {
                // Unlike the first two sections, app_generic_rule.json holds plain JSON text
                // written by Initialize with ToJson, so it is parsed directly.
                string MobileGenericFilePath = System.IO.Path.Combine(ModuleDataPath, "app_generic_rule.json");
                if (System.IO.File.Exists(MobileGenericFilePath))
                {
                    JsonData MobileGenericJson = null;
                    string MobileGenericString = System.IO.File.ReadAllText(MobileGenericFilePath);
                    MobileGenericJson = JsonMapper.ToObject(MobileGenericString);
                    if (MobileGenericJson.ContainsKeyPath("tag") && MobileGenericJson["tag"].IsInt)
                    {
                        info["MOBILE_GENERIC_RULE"]["tag"] = (int)MobileGenericJson["tag"];
                    }
                }
            }
            catch { }

            info["BLACK_APP_LIST"] = new JsonData();
            info["BLACK_APP_LIST"]["tag"] = 0;
            try
            {
                // black_app_list.json is also plain JSON. A parse failure leaves this tag at 0, as
                // for the other sections.
                string BlackAppListFilePath = System.IO.Path.Combine(ModuleDataPath, "black_app_list.json");
                if (System.IO.File.Exists(BlackAppListFilePath))
                {
                    JsonData BlackAppListJson = null;
                    string BlackAppListString = System.IO.File.ReadAllText(BlackAppListFilePath);
                    BlackAppListJson = JsonMapper.ToObject(BlackAppListString);
                    if (BlackAppListJson.ContainsKeyPath("tag") && BlackAppListJson["tag"].IsInt)
                    {
                        info["BLACK_APP_LIST"]["tag"] = (int)BlackAppListJson["tag"];
                    }
                }
            }
            catch { }

            // Example: if servers.json decodes to {"tag":7,...} and no other file exists, the
            // result has SERVER_LIST.tag 7 and tag 0 for the other three sections.
            return info;
        }

        /// <summary>
        /// 程序初始化时的模块初始化
        /// </summary>
        public override void Initialize(JsonData info)
        {
            // Set only when the native socket method or password differs from the current value.
            // It is read once, at the end, to decide whether the native loops are restarted.
            bool ServiceRestartFlag = false;
            string outfile = "";

            //-- 服务器地址列表
            outfile = System.IO.Path.Combine(ModuleDataPath, "servers.json");

            //--优化系统，数据不存在的时候从本地文件加载
            if (info.ContainsKeyPath("SERVER_LIST")
                && info["SERVER_LIST"].IsObject
                && (info.ContainsKeyPath("SERVER_LIST", "not_modified")
                    || !info.ContainsKeyPath("SERVER_LIST", "tag"))
            ) {
                // Reached when SERVER_LIST is an object that has not_modified or has no tag. The
                // cached base64 string replaces it, so the code below decodes it exactly like a
                // fresh string reply. With no cached file, the object stays and is read as parsed
                // JSON.
                if (System.IO.File.Exists(outfile)) {
                    info["SERVER_LIST"] = System.IO.File.ReadAllText(outfile);
                }
            } else {
                // Only a string reply is cached. An object that has a tag but no not_modified
                // lands here, is not written to the file, and is used below as already-parsed
                // JSON.
                if (info["SERVER_LIST"].IsString) {
                    System.IO.File.WriteAllText(outfile, info["SERVER_LIST"].ToString());
                }
            }

            // ServerInfo starts as the section itself. When the section is a string, it is
            // replaced by the decoded object.
            JsonData ServerInfo = info["SERVER_LIST"];
            if (ServerInfo.IsString)
            {
                // The decoding order mirrors GetInitializePostInfo: base64, then gunzip, then
                // UTF-8, then JSON.
                byte[] ServerListData = Tools.UnGzip(ServerApiBase64.Base64Decode(info["SERVER_LIST"].ToString()));
                string ServerListDataString = Encoding.UTF8.GetString(ServerListData);
                ServerInfo = JsonMapper.ToObject(ServerListDataString);
            }
            if (ServerInfo.IsObject && ServerInfo.ContainsKeyPath("NativeSocketConfig"))
            {
                JsonData NativeSocketConfigInfo = ServerInfo["NativeSocketConfig"];
                if (NativeSocketConfigInfo.IsObject)
                {
                    //读取method
                    if (NativeSocketConfigInfo.ContainsKeyPath("method") && NativeSocketConfigInfo["method"].IsString)
                    {
                        string NativeSocketMethod = NativeSocketConfigInfo["method"].ToString();
                        // Only a real change flags a restart. Receiving the same method again
                        // leaves the running loops alone.
                        if (NativeSocketMethod != NativeSocketConfig.Method)
                        {
                            //NativeSocket验证方式有变化，需要重启服务
                            NativeSocketConfig.Method = NativeSocketMethod;
                            ServiceRestartFlag = true;
                        }
                    }
                    //读取password
                    if (NativeSocketConfigInfo.ContainsKeyPath("password") && NativeSocketConfigInfo["password"].IsString)
                    {
                        string NativeSocketPassword = NativeSocketConfigInfo["password"].ToString();
                        if (NativeSocketPassword != NativeSocketConfig.Password)
                        {
                            //NativeSocket密码有变化，需要重启服务
                            NativeSocketConfig.Password = NativeSocketPassword;
                            ServiceRestartFlag = true;
                        }
                    }
                    //读取排除的Host
                    if (NativeSocketConfigInfo.ContainsKeyPath("excluded_hosts") && NativeSocketConfigInfo["excluded_hosts"].IsArray)
                    {
                        // The excluded-host set is replaced as a whole while its lock is held, so
                        // code taking the same lock never sees it half refilled. Non-string
                        // entries are dropped, and an empty array empties the set. If the key is
                        // absent, the previous set is kept.
                        lock (NativeSocketConfig.ThreadLocker_ExcludedHosts)
                        {
                            NativeSocketConfig.ExcludedHosts.Clear();
                            foreach (JsonData ExcludedHost in NativeSocketConfigInfo["excluded_hosts"])
                            {
                                if (ExcludedHost.IsString)
                                {
                                    NativeSocketConfig.ExcludedHosts.Add(ExcludedHost.ToString());
                                }
                            }
                        }
                    }
                    //读取排除的Host后缀
                    if (NativeSocketConfigInfo.ContainsKeyPath("excluded_host_postfixs") && NativeSocketConfigInfo["excluded_host_postfixs"].IsArray)
                    {
                        // Host suffixes follow the same rule: replaced under their own lock,
                        // keeping string entries only.
                        lock (NativeSocketConfig.ThreadLocker_ExcludedHostPostfixs)
                        {
                            NativeSocketConfig.ExcludedHostPostfixs.Clear();
                            foreach (JsonData ExcludedHostPostfix in NativeSocketConfigInfo["excluded_host_postfixs"])
                            {
                                if (ExcludedHostPostfix.IsString)
                                {
                                    NativeSocketConfig.ExcludedHostPostfixs.Add(ExcludedHostPostfix.ToString());
                                }
                            }
                        }
                    }
                }
            }
            if (ServerInfo.ContainsKeyPath("server_host_suffix") && ServerInfo["server_host_suffix"].IsString)
            {
                string TmpServerHostSuffix = ServerInfo["server_host_suffix"].ToString();
                // An empty suffix is ignored, and the previous StaticData.ServerHostSuffix stays.
                if (!string.IsNullOrEmpty(TmpServerHostSuffix))
                {
                    StaticData.ServerHostSuffix = TmpServerHostSuffix;
                }
            }
            if (ServerInfo.ContainsKeyPath("trusted_certs") && ServerInfo["trusted_certs"].IsArray)
            {
                // The list is rebuilt from scratch. Every entry is added through ToString with no
                // type filter, unlike the excluded-host lists.
                StaticData.TrustedCerts.Clear();
                foreach (JsonData TmpTrustedCert in ServerInfo["trusted_certs"])
                {
                    StaticData.TrustedCerts.Add(TmpTrustedCert.ToString());
                }
            }

            // Each object in the n array yields one normal HTTP proxy line and, when it has
            // long-connection data, one long-connection line. Both lists are cleared first, so
            // lines the server no longer sends disappear. Entries that are not objects are
            // skipped.
            if (ServerInfo.IsObject && ServerInfo.ContainsKeyPath("n") && ServerInfo["n"].IsArray)
            {
                HttpHackConfig.ClearWebProxyServerList(ProxyServerType.NormalHttpProxy);
                HttpHackConfig.ClearWebProxyServerList(ProxyServerType.LongConnectionSocketProxy);
                // Tracks whether the user's saved NetworkLine still names one of the new lines.
                bool IsHaveSelect = false;
                foreach (JsonData ProxyServerInfo in ServerInfo["n"])
                {
                    if (ProxyServerInfo != null && ProxyServerInfo.IsObject)
                    {
                        string host_mask = "";
                        ushort HostPort = 0;
                        ushort HostSslPort = 0;
                        string shost_mask = "";
                        List<string> slist = new List<string>();
                        List<string> _list = new List<string>();
                        List<ushort> socket_ports = new List<ushort>();
                        ushort ssl_socket_port = 0;
                        if (ProxyServerInfo.ContainsKeyPath("list") && ProxyServerInfo["list"].IsArray)
                        {
                            foreach (JsonData server in ProxyServerInfo["list"])
                            {
                                _list.Add(server.ToString());
                            }
                        }
                        if (ProxyServerInfo.ContainsKeyPath("host_port") && ProxyServerInfo["host_port"].IsInt)
                        {
                            // Convert.ToUInt16 throws OverflowException for ints outside 0 to
                            // 65535. Nothing in Initialize catches it, so such a port ends the
                            // whole method at this point.
                            HostPort = Convert.ToUInt16((int)ProxyServerInfo["host_port"]);
                        }
                        if (ProxyServerInfo.ContainsKeyPath("host_ssl_port") && ProxyServerInfo["host_ssl_port"].IsInt)
                        {
                            HostSslPort = Convert.ToUInt16((int)ProxyServerInfo["host_ssl_port"]);
                        }
                        if (ProxyServerInfo.ContainsKeyPath("slist") && ProxyServerInfo["slist"].IsArray)
                        {
                            foreach (JsonData server in ProxyServerInfo["slist"])
                            {
                                slist.Add(server.ToString());
                            }
                        }
                        if (ProxyServerInfo.ContainsKeyPath("socket_ports") && ProxyServerInfo["socket_ports"].IsArray)
                        {
                            foreach (JsonData port in ProxyServerInfo["socket_ports"])
                            {
                                if (port.IsInt)
                                {
                                    socket_ports.Add(Convert.ToUInt16((int)port));
                                }
                            }
                        }
                        if (ProxyServerInfo.ContainsKeyPath("ssl_socket_port") && ProxyServerInfo["ssl_socket_port"].IsInt)
                        {
                            ssl_socket_port = Convert.ToUInt16((int)ProxyServerInfo["ssl_socket_port"]);
                        }
                        if (ProxyServerInfo.ContainsKeyPath("host_mask") && ProxyServerInfo["host_mask"].IsString)
                        {
                            host_mask = ProxyServerInfo["host_mask"].ToString();
                        }
                        if (ProxyServerInfo.ContainsKeyPath("shost_mask") && ProxyServerInfo["shost_mask"].IsString)
                        {
                            shost_mask = ProxyServerInfo["shost_mask"].ToString();
                        }
                        // The normal line is registered even when every field kept its default.
                        // For example, an empty object {} gives a line with no hosts and port 0.
                        ProxyLineInfo tmpProxyLineInfo = new ProxyLineInfo(host_mask, HostPort, HostSslPort, _list.ToArray(), shost_mask, slist.ToArray(), socket_ports.ToArray(), ssl_socket_port);
                        if (ProxyServerInfo.ContainsKeyPath("key") && ProxyServerInfo["key"].IsString)
                        {
                            tmpProxyLineInfo.Key = ProxyServerInfo["key"].ToString();
                        }
                        if (ProxyServerInfo.ContainsKeyPath("name") && ProxyServerInfo["name"].IsString)
                        {
                            tmpProxyLineInfo.Name = ProxyServerInfo["name"].ToString();
                        }
                        HttpHackConfig.AddWebProxyServer(ProxyServerType.NormalHttpProxy, tmpProxyLineInfo);
                        // Matching by key lets the user's chosen line survive a refresh, as long
                        // as the server keeps sending that key.
                        if (tmpProxyLineInfo.Key == Config.SystemConfig.NetworkLine)
                        {
                            IsHaveSelect = true;
                        }

                        //长连接Socket代理服务器
                        string lc_host_mask = "";
                        List<string> lc_list = new List<string>();
                        List<ushort> lc_ports = new List<ushort>();
                        ushort lc_ssl_port = 0;
                        if (ProxyServerInfo.ContainsKeyPath("lc_list") && ProxyServerInfo["lc_list"].IsArray)
                        {
                            foreach (JsonData server in ProxyServerInfo["lc_list"])
                            {
                                lc_list.Add(server.ToString());
                            }
                        }
                        if (ProxyServerInfo.ContainsKeyPath("lc_ports") && ProxyServerInfo["lc_ports"].IsArray)
                        {
                            foreach (JsonData port in ProxyServerInfo["lc_ports"])
                            {
                                if (port.IsInt)
                                {
                                    lc_ports.Add(Convert.ToUInt16((int)port));
                                }
                            }
                        }
                        if (ProxyServerInfo.ContainsKeyPath("lc_ssl_port") && ProxyServerInfo["lc_ssl_port"].IsInt)
                        {
                            lc_ssl_port = Convert.ToUInt16((int)ProxyServerInfo["lc_ssl_port"]);
                        }
                        if (ProxyServerInfo.ContainsKeyPath("lc_host_mask") && ProxyServerInfo["lc_host_mask"].IsString)
                        {
                            lc_host_mask = ProxyServerInfo["lc_host_mask"].ToString();
                        }
                        // A long-connection line needs a host mask, at least one server and at
                        // least one port. Otherwise this entry contributes only the normal line.
                        if (!string.IsNullOrEmpty(lc_host_mask) && lc_list.Count > 0 && lc_ports.Count > 0)
                        {
                            // It takes the key and name of the same entry, so both lines built
                            // from one entry share a key.
                            ProxyLineInfo tmpLongConnectProxy = new ProxyLineInfo("", 0, 0, null, lc_host_mask, lc_list.ToArray(), lc_ports.ToArray(), lc_ssl_port);
                            if (ProxyServerInfo.ContainsKeyPath("key") && ProxyServerInfo["key"].IsString)
                            {
                                tmpLongConnectProxy.Key = ProxyServerInfo["key"].ToString();
                            }
                            if (ProxyServerInfo.ContainsKeyPath("name") && ProxyServerInfo["name"].IsString)
                            {
                                tmpLongConnectProxy.Name = ProxyServerInfo["name"].ToString();
                            }
                            HttpHackConfig.AddWebProxyServer(ProxyServerType.LongConnectionSocketProxy, tmpLongConnectProxy);
                        }
                    }
                }
                // Example: a saved NetworkLine "b" with new keys "x" and "y" becomes the key of
                // the first line that GetAllNormalProxyLine returns. If there are no lines at all,
                // the saved value stays.
                if (!IsHaveSelect)
                {
                    var NormalProxyLines = HttpHackConfig.GetAllNormalProxyLine();
                    if (NormalProxyLines != null && NormalProxyLines.Count > 0)
                    {
                        Config.SystemConfig.NetworkLine = NormalProxyLines[0].Key;
                    }
                }
            }
            // The cdn object yields exactly one HTTP CDN line, with null socket-related arguments.
            // When cdn is absent, the existing CDN list is kept.
            if (ServerInfo.ContainsKeyPath("cdn") && ServerInfo["cdn"].IsObject)
            {
                HttpHackConfig.ClearWebProxyServerList(ProxyServerType.HttpCdnProxy);
                JsonData CdnInfo = ServerInfo["cdn"];
                string host_mask = "";
                ushort HostPort = 0;
                ushort HostSslPort = 0;
                List<string> _list = new List<string>();
                ushort ssl_socket_port = 0;

                if (CdnInfo.ContainsKeyPath("host_port") && CdnInfo["host_port"].IsInt)
                {
                    HostPort = Convert.ToUInt16((int)CdnInfo["host_port"]);
                }
                if (CdnInfo.ContainsKeyPath("host_ssl_port") && CdnInfo["host_ssl_port"].IsInt)
                {
                    HostSslPort = Convert.ToUInt16((int)CdnInfo["host_ssl_port"]);
                }
                if (CdnInfo.ContainsKeyPath("list") && CdnInfo["list"].IsArray)
                {
                    foreach (JsonData server in CdnInfo["list"])
                    {
                        _list.Add(server.ToString());
                    }
                }
                if (CdnInfo.ContainsKeyPath("ssl_socket_port") && CdnInfo["ssl_socket_port"].IsInt)
                {
                    ssl_socket_port = Convert.ToUInt16((int)CdnInfo["ssl_socket_port"]);
                }
                if (CdnInfo.ContainsKeyPath("host_mask") && CdnInfo["host_mask"].IsString)
                {
                    host_mask = CdnInfo["host_mask"].ToString();
                }
                ProxyLineInfo tmpProxyLineInfo = new ProxyLineInfo(host_mask, HostPort, HostSslPort, _list.ToArray(), null, null, null, ssl_socket_port);
                HttpHackConfig.AddWebProxyServer(ProxyServerType.HttpCdnProxy, tmpProxyLineInfo);
            }
            
            // Four more proxy types share one parsing shape, and each maps to its key in the
            // server JSON. A type whose key is missing or not an object keeps its existing list.
            Dictionary<ProxyServerType, string> ProxyTypieSet = new Dictionary<ProxyServerType, string>();
            ProxyTypieSet.Add(ProxyServerType.MediaSocketJpProxy, "m");
            ProxyTypieSet.Add(ProxyServerType.MediaSocketJpProxyChinaJump, "m_cnjump2");
            ProxyTypieSet.Add(ProxyServerType.CacheSocketProxy, "c");
            ProxyTypieSet.Add(ProxyServerType.MobileBigDataProxy, "mb");
            foreach (var ReloadProxyTypeInfo in ProxyTypieSet)
            {
                ProxyServerType ProxyType = ReloadProxyTypeInfo.Key;
                string ConfigKey = ReloadProxyTypeInfo.Value;
                if (ServerInfo.IsObject && ServerInfo.ContainsKeyPath(ConfigKey) && ServerInfo[ConfigKey].IsObject)
                {
                    // The list is cleared only after the key is confirmed present, then refilled
                    // with the single line built below.
                    HttpHackConfig.ClearWebProxyServerList(ProxyType);
                    JsonData MediaInfo = ServerInfo[ConfigKey];
                    string host_mask = string.Empty;
                    ushort HostPort = 0;
                    ushort HostSslPort = 0;
                    string shost_mask = string.Empty;
                    List<string> slist = new List<string>();
                    List<string> _list = new List<string>();
                    List<ushort> socket_ports = new List<ushort>();
                    ushort ssl_socket_port = 0;

                    if (MediaInfo.ContainsKeyPath("host_port") && MediaInfo["host_port"].IsInt)
                    {
                        HostPort = Convert.ToUInt16((int)MediaInfo["host_port"]);
                    }
                    if (MediaInfo.ContainsKeyPath("host_ssl_port") && MediaInfo["host_ssl_port"].IsInt)
                    {
                        HostSslPort = Convert.ToUInt16((int)MediaInfo["host_ssl_port"]);
                    }
                    if (MediaInfo.ContainsKeyPath("list") && MediaInfo["list"].IsArray)
                    {
                        foreach (JsonData server in MediaInfo["list"])
                        {
                            _list.Add(server.ToString());
                        }
                    }
                    if (MediaInfo.ContainsKeyPath("slist") && MediaInfo["slist"].IsArray)
                    {
                        foreach (JsonData server in MediaInfo["slist"])
                        {
                            slist.Add(server.ToString());
                        }
                    }
                    if (MediaInfo.ContainsKeyPath("socket_ports") && MediaInfo["socket_ports"].IsArray)
                    {
                        foreach (JsonData port in MediaInfo["socket_ports"])
                        {
                            if (port.IsInt)
                            {
                                socket_ports.Add(Convert.ToUInt16((int)port));
                            }
                        }
                    }
                    if (MediaInfo.ContainsKeyPath("ssl_socket_port") && MediaInfo["ssl_socket_port"].IsInt)
                    {
                        ssl_socket_port = Convert.ToUInt16((int)MediaInfo["ssl_socket_port"]);
                    }
                    if (MediaInfo.ContainsKeyPath("host_mask") && MediaInfo["host_mask"].IsString)
                    {
                        host_mask = MediaInfo["host_mask"].ToString();
                    }
                    if (MediaInfo.ContainsKeyPath("shost_mask") && MediaInfo["shost_mask"].IsString)
                    {
                        shost_mask = MediaInfo["shost_mask"].ToString();
                    }
                    ProxyLineInfo tmpProxyLineInfo = new ProxyLineInfo(host_mask, HostPort, HostSslPort, _list.ToArray(), shost_mask, slist.ToArray(), socket_ports.ToArray(), ssl_socket_port);
                    // Unlike the n entries, these lines get no Key or Name from the JSON.
                    HttpHackConfig.AddWebProxyServer(ProxyType, tmpProxyLineInfo);
                }
            }
            //--END

            //-- 需要处理的域名
            outfile = System.IO.Path.Combine(ModuleDataPath, "host_rule.json");

            //--优化系统，数据不存在的时候从本地文件加载
            if (info.ContainsKeyPath("HOST_RULE")
                && info["HOST_RULE"].IsObject
                && (info.ContainsKeyPath("HOST_RULE", "not_modified")
                    || !info.ContainsKeyPath("HOST_RULE", "tag"))
            ) {
                // The same cache rule as SERVER_LIST applies: a not_modified or tagless object is
                // swapped for the cached base64 string.
                if (System.IO.File.Exists(outfile)) {
                    info["HOST_RULE"] = System.IO.File.ReadAllText(outfile);
                }
            } else
            {
                // Only a fresh string reply is written back to host_rule.json.
                if (info["HOST_RULE"].IsString)
                {
                    System.IO.File.WriteAllText(outfile, info["HOST_RULE"].ToString());
                }
            }

            // HostRuleInfo is decoded the same way as ServerInfo when it is a string.
            JsonData HostRuleInfo = info["HOST_RULE"];
            if (HostRuleInfo.IsString)
            {
                byte[] HostRuleData = Tools.UnGzip(ServerApiBase64.Base64Decode(info["HOST_RULE"].ToString()));
                string HostRuleDataString = Encoding.UTF8.GetString(HostRuleData);
                HostRuleInfo = JsonMapper.ToObject(HostRuleDataString);
            }

            // Host sets are bound by field name. Each public static field of HostConstants whose
            // name is a key of the rule JSON, whose value there is an array, and whose value is a
            // HashSet<string> is cleared and refilled. Renaming such a field stops it from being
            // updated. Sets not named in the JSON keep their contents.
            System.Reflection.FieldInfo[] HostConstantsFields = typeof(HostConstants).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (System.Reflection.FieldInfo TmpFieldInfo in HostConstantsFields)
            {
                if (HostRuleInfo.IsObject && HostRuleInfo.ContainsKeyPath(TmpFieldInfo.Name) && HostRuleInfo[TmpFieldInfo.Name].IsArray)
                {
                    HashSet<string> HostSet = TmpFieldInfo.GetValue(null) as HashSet<string>;
                    if (HostSet != null)
                    {
                        HostSet.Clear();
                        foreach (JsonData Host in HostRuleInfo[TmpFieldInfo.Name])
                        {
                            // Integer entries are kept as text, so 8080 becomes "8080". Entries of
                            // other types are dropped.
                            if (Host.IsString || Host.IsInt)
                            {
                                HostSet.Add(Host.ToString());
                            }
                        }
                    }
                }
            }
            //--END

            //-- 通用规则
            outfile = System.IO.Path.Combine(ModuleDataPath, "app_generic_rule.json");

            //--优化系统，数据不存在的时候从本地文件加载
            if (info.ContainsKeyPath("MOBILE_GENERIC_RULE", "not_modified")
                || !info.ContainsKeyPath("MOBILE_GENERIC_RULE", "tag")
            ) {
                // Unlike the first two sections, this check does not require the section to exist
                // or be an object. The cache holds plain JSON rather than base64, and it is parsed
                // back into an object here.
                if (System.IO.File.Exists(outfile)) {
                    string MobileGenericRuleString = System.IO.File.ReadAllText(outfile);
                    info["MOBILE_GENERIC_RULE"] = JsonMapper.ToObject(MobileGenericRuleString);
                }
            } else
            {
                // The whole section is saved, tag included, which is where GetInitializePostInfo
                // later reads the tag from.
                System.IO.File.WriteAllText(outfile, info["MOBILE_GENERIC_RULE"].ToJson());
            }

            JsonData MobileGenericRule = info["MOBILE_GENERIC_RULE"];
            // Rules are reloaded only when the section has a list key. Otherwise
            // AppGenericRuleManager keeps its current rules.
            if (MobileGenericRule.ContainsKeyPath("list"))
            {
                AppGenericRuleManager.Load(MobileGenericRule["list"]);
            }
            //--END

            //-- 黑名单App
            outfile = System.IO.Path.Combine(ModuleDataPath, "black_app_list.json");

            //--优化系统，数据不存在的时候从本地文件加载
            if (info.ContainsKeyPath("BLACK_APP_LIST", "not_modified")
                || !info.ContainsKeyPath("BLACK_APP_LIST", "tag")
            ) {
                if (System.IO.File.Exists(outfile)) {
                    string BlackAppListString = System.IO.File.ReadAllText(outfile);
                    info["BLACK_APP_LIST"] = JsonMapper.ToObject(BlackAppListString);
                }
            } else
            {
                // As with the generic rules, the full section is saved as plain JSON, tag
                // included.
                System.IO.File.WriteAllText(outfile, info["BLACK_APP_LIST"].ToJson());
            }

            JsonData BlackAppList = info["BLACK_APP_LIST"];
            if (BlackAppList.ContainsKeyPath("list") && BlackAppList["list"].IsArray)
            {
                // The blacklist is rebuilt from scratch with string entries only. The Contains
                // check drops duplicates, so ["a","a","b"] gives two entries.
                StaticData.BlackAppList.Clear();
                foreach (JsonData app in BlackAppList["list"])
                {
                    if (app.IsString)
                    {
                        string appPackageName = app.ToString();
                        if (!StaticData.BlackAppList.Contains(appPackageName))
                        {
                            StaticData.BlackAppList.Add(appPackageName);
                        }
                    }
                }
            }
            //--END

            if (ServiceRestartFlag && NetworkHookService.VpnServiceIntent != null)
            {
                // The restart runs after every section is loaded, and only when
                // NetworkHookService.VpnServiceIntent is set. The loops restart on the last
                // interface descriptor that NativeManager kept.
                NativeManager.StopAllNativeProcessLoop();
                NativeManager.StartAllNativeProcessLoop(NativeManager.LastInterfaceFd);
            }
        }

        public override void GetModulePageInfo(ref JsonData PageInfos)
        {
            // Page data for this module comes from AppGenericRuleManager, which holds the loaded
            // rules.
            AppGenericRuleManager.GetModulePageInfo(ref PageInfos);
        }

        public override bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
        {
            // The toggle is passed straight to AppGenericRuleManager, and its result is returned
            // unchanged.
            return AppGenericRuleManager.ModuleConfigCheckBoxChange(ModuleTag, ConfigKey, IsChecked);
        }

        private ProxyLineInfo getProxyLineByConnectProxyType(AppGenericProxyType ProxyType)
        {
            // Maps a rule's proxy type to the proxy line to route through. NormalSocket shares the
            // normal HTTP lines. The CDN types, and any type not listed, give null, which both
            // socket handlers treat as no route.
            ProxyLineInfo RouteProxyLine = null;
            switch (ProxyType)
            {
                case AppGenericProxyType.NormalHttp:
                    RouteProxyLine = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy);
                    break;
                case AppGenericProxyType.NormalSocket: //暂时复用NormalHttp的服务器列表
                    RouteProxyLine = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy);
                    break;
                case AppGenericProxyType.MediaSocketJP:
                    RouteProxyLine = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MediaSocketJpProxy);
                    break;
                case AppGenericProxyType.MobileBigData:
                    RouteProxyLine = HttpHackConfig.GetProxyLineInfo(ProxyServerType.MobileBigDataProxy);
                    break;
                case AppGenericProxyType.LongConnectionSocket:
                    RouteProxyLine = HttpHackConfig.GetProxyLineInfo(ProxyServerType.LongConnectionSocketProxy);
                    break;
            }
            return RouteProxyLine;
        }

        public override bool CheckNativeSocketProxy(string remote_addr, int remote_port, ref bool ExcludedAll, ref Socket remote_socket, out Stream NetStream)
        {
            //默认为空，读取到内部ssl hook 流的时候直接赋值，替代掉直接通过socket创建的ssl stream
            NetStream = null;
            // When StaticData.CheckNoExpires is false, no rule is applied and the connection is
            // left to the caller.
            if (!StaticData.CheckNoExpires)
            {
                return false;
            }
            AppGenericModuleTag DebugMt = null;
            AppGenericRuleMatch badAppGenericRuleMatch = default(AppGenericRuleMatch);
            // The final true selects native-socket matching, while handleConnectRequest passes
            // false to the same matcher. DebugMt and badAppGenericRuleMatch go by ref so the
            // matcher can report the tag and match that hit; both are read below.
            AppGenericRuleConfigClass MatchResult = AppGenericRuleManager.HttpsMatchsRuleConfigClass(remote_addr, remote_port, ref DebugMt, ref badAppGenericRuleMatch, true);
            if (MatchResult == null)
            {
                return false;
            }
            // An exclude-all match is reported through ExcludedAll and returns true while
            // remote_socket stays unchanged.
            if (badAppGenericRuleMatch.IsExcludedAll == AppGenericRuleBoolType.True)
            {
                ExcludedAll = true;
                return true;
            }
            // CDN rule types only rewrite plain HTTP requests in handleHttpRequest, so a native
            // socket that matches one is not proxied.
            if (MatchResult.ProxyType == AppGenericProxyType.AliyunCDN || MatchResult.ProxyType == AppGenericProxyType.NormalCDN
                || MatchResult.ProxyType == AppGenericProxyType.NormalCDN_HTTPS || MatchResult.ProxyType == AppGenericProxyType.CloudflareCDN
                || MatchResult.ProxyType == AppGenericProxyType.CloudflareCDN_HTTPS)
            {
                return false;
            }
            ProxyLineInfo RouteProxyLine = getProxyLineByConnectProxyType(MatchResult.ProxyType);
            if (RouteProxyLine != null)
            {
                if (DebugMt != null)
                {
                    // The event is sent before connecting, so it is recorded even when the
                    // connection below fails. For example, TagKey "x" logs the event "Globalx".
                    AppAnalyticsService.onEvent("Global" + DebugMt.TagKey, "MATCH_NATIVE_RULE");
                }
                if (MatchResult.ProxyType == AppGenericProxyType.MobileBigData)
                {
                    // MobileBigData lines use the fast connector, and every other type uses
                    // LocalProxyServer. The trailing true is the native-socket flag that
                    // handleConnectRequest sets to false.
                    remote_socket = HttpProxySocketConnecter.ConnectFastSocketProxy(RouteProxyLine,
                        remote_addr, remote_port, out NetStream, true);
                }
                else
                {
                    remote_socket = LocalProxyServer.ConnectSocketProxy(RouteProxyLine,
                        remote_addr, remote_port, out NetStream, true);
                }
                // A null socket falls through to the final false, even after a match and a logged
                // event.
                if (remote_socket != null)
                {
                    //如果已经ssl-hook，那么直接返回已连接
                    return true;
                }
            }
            return false;
        }

        public override bool handleConnectRequest(HttpProcessor p, string remote_addr, int remote_port, ref Socket remote_socket, out Stream NetStream)
        {
            //默认为空，读取到内部ssl hook 流的时候直接赋值，替代掉直接通过socket创建的ssl stream
            NetStream = null;
            // Follows the same flow as CheckNativeSocketProxy, minus the exclude-all and CDN
            // checks. CDN types still end in false because getProxyLineByConnectProxyType returns
            // null for them.
            if (!StaticData.CheckNoExpires)
            {
                return false;
            }

            AppGenericModuleTag DebugMt = null;
            AppGenericRuleMatch badAppGenericRuleMatch = default(AppGenericRuleMatch);
            AppGenericRuleConfigClass MatchResult = AppGenericRuleManager.HttpsMatchsRuleConfigClass(remote_addr, remote_port, ref DebugMt, ref badAppGenericRuleMatch, false);
            if (MatchResult == null)
            {
                return false;
            }

            ProxyLineInfo RouteProxyLine = getProxyLineByConnectProxyType(MatchResult.ProxyType);
            if (RouteProxyLine != null)
            {
                if (DebugMt != null)
                {
                    // Logged under MATCH_CONNECT_RULE, which separates CONNECT matches from
                    // native-socket matches in analytics.
                    AppAnalyticsService.onEvent("Global" + DebugMt.TagKey, "MATCH_CONNECT_RULE");
                }
                if (MatchResult.ProxyType == AppGenericProxyType.MobileBigData)
                {
                    // Uses the same connector choice as the native path, but passes false for the
                    // native-socket flag.
                    remote_socket = HttpProxySocketConnecter.ConnectFastSocketProxy(RouteProxyLine, 
                        remote_addr, remote_port, out NetStream, false);
                }
                else
                {
                    remote_socket = LocalProxyServer.ConnectSocketProxy(RouteProxyLine,
                        remote_addr, remote_port, out NetStream, false);
                }
                if (remote_socket != null)
                {
                    return true;
                }
            }
            
            return false;
        }

        public override bool handleHttpRequest(HttpRequestMethod method, HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders)
        {
            if (!StaticData.CheckNoExpires)
            {
                return false;
            }

            AppGenericModuleTag DebugMt = null;
            // HTTP matching receives the method, the processor and the URL, rather than an address
            // and port.
            AppGenericRuleConfigClass MatchResult = AppGenericRuleManager.HttpMatchsRuleConfigClass(method, p, Url, ref DebugMt);
            if (MatchResult == null)
            {
                return false;
            }
            if (DebugMt != null)
            {
                AppAnalyticsService.onEvent("Global" + DebugMt.TagKey, "MATCH_HTTP_RULE");
            }

            // Set before the type branches, so it applies to proxy and CDN types alike.
            if (MatchResult.MustReturnContentLength)
            {
                p.httpHeaders.Set("SolvoMex-Must-Return-Content-Length", "1");
            }

            // Every branch returns false. This handler never answers the request itself; it only
            // sets a marker header or rewrites Url and headers in place.
            if (MatchResult.ProxyType == AppGenericProxyType.NormalHttp)
            {
                p.httpHeaders.Set("SolvoMex-Need-Web-Proxy", "1");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.NormalSocket)
            {
                p.httpHeaders.Set("SolvoMex-Need-Socket-Proxy", "1");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.MediaSocketJP)
            {
                p.httpHeaders.Set("SolvoMex-Need-MediaJP-Proxy", "1");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.MobileBigData)
            {
                p.httpHeaders.Set("SolvoMex-Need-Mobile-Big-Data-Proxy", "1");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.LongConnectionSocket)
            {
                p.httpHeaders.Set("SolvoMex-Need-Long-Connection-Socket-Proxy", "1");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.NormalCDN)
            {
                // The CDN types share one shape: the rule's ProxyHost and ProxyBasePath fill a
                // DownloadProxyServerInfo. The helper receives Url, the request headers and the
                // response extra headers by ref, so it can change all three. The branches differ
                // only in the DownloadProxyServerType passed.
                DownloadProxyServerInfo TmpInfo = new DownloadProxyServerInfo();
                TmpInfo.Type = DownloadProxyServerType.Normal;
                TmpInfo.Host = MatchResult.ProxyHost;
                TmpInfo.BasePath = MatchResult.ProxyBasePath;
                GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(TmpInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.NormalCDN_HTTPS)
            {
                DownloadProxyServerInfo TmpInfo = new DownloadProxyServerInfo();
                TmpInfo.Type = DownloadProxyServerType.NormalHTTPS;
                TmpInfo.Host = MatchResult.ProxyHost;
                TmpInfo.BasePath = MatchResult.ProxyBasePath;
                GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(TmpInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.CloudflareCDN)
            {
                DownloadProxyServerInfo TmpInfo = new DownloadProxyServerInfo();
                TmpInfo.Type = DownloadProxyServerType.Cloudflare;
                TmpInfo.Host = MatchResult.ProxyHost;
                TmpInfo.BasePath = MatchResult.ProxyBasePath;
                GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(TmpInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.CloudflareCDN_HTTPS)
            {
                DownloadProxyServerInfo TmpInfo = new DownloadProxyServerInfo();
                TmpInfo.Type = DownloadProxyServerType.CloudflareHTTPS;
                TmpInfo.Host = MatchResult.ProxyHost;
                TmpInfo.BasePath = MatchResult.ProxyBasePath;
                GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(TmpInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                return false;
            }
            else if (MatchResult.ProxyType == AppGenericProxyType.AliyunCDN)
            {
                DownloadProxyServerInfo TmpInfo = new DownloadProxyServerInfo();
                TmpInfo.Type = DownloadProxyServerType.AliyunAuthC;
                TmpInfo.Host = MatchResult.ProxyHost;
                TmpInfo.BasePath = MatchResult.ProxyBasePath;
                GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(TmpInfo, ref Url, ref p.httpHeaders, ref ResponseSetExHeaders, GamePermanentCacheType.None, "");
                return false;
            }

            // Any other proxy type leaves the request unchanged, apart from the analytics event
            // and the content-length header set above.
            return false;
        }
    }
}
