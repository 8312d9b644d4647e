/*
 * Describes download proxy servers and builds request URLs for them. DownloadProxyServerInfo turns
 * a resource path and query into a full URL in the form its Type needs: plain, HTTPS, with a
 * Cloudflare suffix, or signed with an MD5 token over a fixed key, the path and a Unix time.
 * DownloadProxyServerGroupInfo loads servers from a JSON list into a download list and a direct
 * list by their flags. It hands them out in round-robin order through static indices, which all
 * group instances share.
 */
using System;
using System.Collections.Generic;

namespace SolvoMex.AndroidCore
{
    //Download 下载代理服务器实例
    class DownloadProxyServerInfo
    {
        //类型
        public DownloadProxyServerType Type;

        //主机头
        public string Host = "";

        //基础Path
        public string BasePath = "";

        //添加路径
        public string AddPath = "";

        //获取下载地址
        public string GetDownloadUrl(string path, string query = "")
        {
            // A WebProxy server takes the same URL; the request keeps its Host header for it.
            if (Type == DownloadProxyServerType.Normal || Type == DownloadProxyServerType.WebProxy)
            {
                // The query gets one leading '?' whatever it was given with: "a=1" and "?a=1" both
                // yield "...?a=1", and an empty query adds nothing.
                return "http://" + Host + BasePath + AddPath + path + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
            }
            else if (Type == DownloadProxyServerType.NormalHTTPS)
            {
                return "https://" + Host + BasePath + AddPath + path + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
            }
            else if (Type == DownloadProxyServerType.Cloudflare)
            {
                // The ".cloudflare.jar" suffix goes after the path and before the query, e.g.
                // /img/1.png becomes /img/1.png.cloudflare.jar?a=1.
                return "http://" + Host + BasePath + AddPath + path + ".cloudflare.jar" + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
            }
            else if (Type == DownloadProxyServerType.CloudflareHTTPS)
            {
                // The global ProxyUseSsl setting, not the Type, picks the scheme here.
                if (Config.SystemConfig.ProxyUseSsl)
                {
                    return "https://" + Host + BasePath + AddPath + path + ".cloudflare.jar" + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
                else
                {
                    return "http://" + Host + BasePath + AddPath + path + ".cloudflare.jar" + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
            }
            else if (Type == DownloadProxyServerType.AliyunAuthA)
            {
                //使用阿里云鉴权方式A
                string authPath = BasePath + AddPath + path;
                // The signed time is one hour ahead, so the link carries its own expiry.
                DateTime expireTime = DateTime.UtcNow.AddHours(1);
                UInt32 unixTimestamp = Tools.UtcDateTimeToUnixTimestamp(expireTime);
                // Random.Next's upper bound is exclusive, so rand is 0 to 998.
                int rand = (new Random()).Next(0, 999);
                int uid = 0;
                // The signed text is "path-timestamp-rand-uid-key", with path being BasePath +
                // AddPath + path.
                string toMd5 = string.Format("{0}-{1}-{2}-{3}-{4}", authPath, unixTimestamp, rand, uid, "ALIYUN_AUTH_KEY_PLACEHOLDER");
                string md5 = Tools.ToMd5String(toMd5);
                return "http://" + Host + authPath + string.Format("?auth_key={0}-{1}-{2}-{3}{4}", unixTimestamp, rand, uid, md5, (string.IsNullOrEmpty(query) ? "" : ("&" + query.TrimStart('?'))));
            }
            else if (Type == DownloadProxyServerType.AliyunAuthB)
            {
                //使用阿里云鉴权方式B
                throw new NotSupportedException();
            }
            else if (Type == DownloadProxyServerType.AliyunAuthC)
            {
                //使用阿里云鉴权方式C
                string authPath = BasePath + AddPath + path;
                UInt32 unixTimestamp = Tools.UtcDateTimeToUnixTimestamp(DateTime.UtcNow);
                // Signs key + path + current Unix time written as uppercase hex with no
                // separators.
                string toMd5 = string.Format("{0}{1}{2:X}", "ALIYUN_AUTH_KEY_PLACEHOLDER", authPath, unixTimestamp);
                string md5 = Tools.ToMd5String(toMd5);
                if (Config.SystemConfig.ProxyUseSsl)
                {
                    return "https://" + Host + string.Format("/{0}/{1:X}", md5, unixTimestamp) + authPath + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
                else
                {
                    return "http://" + Host + string.Format("/{0}/{1:X}", md5, unixTimestamp) + authPath + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
            }
            else if (Type == DownloadProxyServerType.unlockACGWebAuth)
            {
                //使用unlockACGWebAuth鉴权方式
                string authPath = BasePath + AddPath + path;
                UInt32 unixTimestamp = Tools.UtcDateTimeToUnixTimestamp(DateTime.UtcNow);
                // Same layout and signing as AliyunAuthC, but with its own key string.
                string toMd5 = string.Format("{0}{1}{2:X}", "WEB_AUTH_KEY_PLACEHOLDER", authPath, unixTimestamp);
                string md5 = Tools.ToMd5String(toMd5);
                if (Config.SystemConfig.ProxyUseSsl)
                {
                    return "https://" + Host + string.Format("/{0}/{1:X}", md5, unixTimestamp) + authPath + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
                else
                {
                    return "http://" + Host + string.Format("/{0}/{1:X}", md5, unixTimestamp) + authPath + (string.IsNullOrEmpty(query) ? "" : ("?" + query.TrimStart('?')));
                }
            }
            else
            {
                // Any other Type value, including one cast from an unknown JSON number, throws.
                throw new NotSupportedException();
            }
        }

        //获取额外的 http/https 附加头
        //path 为不带 http/https 等开头带斜杠的实际链接 /kcs2/img/character_full/238.png
        public Dictionary<string, string> GetAddHeaders(string path, string query = "")
        {
            // Always returns a new empty dictionary, so callers can add to it freely.
            Dictionary<string, string> Result = new Dictionary<string, string>();
            return Result;
        }

        //克隆
        public DownloadProxyServerInfo Clone()
        {
            // The copy carries Type, Host and BasePath into a new instance.
            DownloadProxyServerInfo Instance = new DownloadProxyServerInfo();
            Instance.Type = Type;
            Instance.Host = Host;
            Instance.BasePath = BasePath;
            return Instance;
        }
    }

    //Download 代理服务器组
    class DownloadProxyServerGroupInfo
    {
        //所有下载服务器实例列表
        public List<DownloadProxyServerInfo> DownloadServerList = new List<DownloadProxyServerInfo>();

        //下载线程索引
        private static int _DownloadProxyIndex = 0;
        /// <summary>
        /// The index is static, so every group instance shares one download rotation.
        /// </summary>
        private static int DownloadProxyIndex
        {
            get
            {
                lock (VariableThreadLock_DownloadProxyIndex)
                {
                    return _DownloadProxyIndex;
                }
            }
            set
            {
                lock (VariableThreadLock_DownloadProxyIndex)
                {
                    _DownloadProxyIndex = value;
                }
            }
        }
        /// <summary>
        /// These objects serve only as lock targets for the index properties and for GetNextProxy.
        /// </summary>
        private static System.Threading.Mutex VariableThreadLock_DownloadProxyIndex = new System.Threading.Mutex(true);

        //所有直接连接服务器实例列表
        public List<DownloadProxyServerInfo> DirectServerList = new List<DownloadProxyServerInfo>();

        //直连线程索引
        private static int _DirectProxyIndex = 0;
        /// <summary>
        /// A separate static rotation for the direct list, moving independently of the download
        /// index.
        /// </summary>
        private static int DirectProxyIndex
        {
            get
            {
                lock (VariableThreadLock_DirectProxyIndex)
                {
                    return _DirectProxyIndex;
                }
            }
            set
            {
                lock (VariableThreadLock_DirectProxyIndex)
                {
                    _DirectProxyIndex = value;
                }
            }
        }
        private static System.Threading.Mutex VariableThreadLock_DirectProxyIndex = new System.Threading.Mutex(true);

        //最大下载线程
        public int MaxDownloadThreadCount = 10;

        //使用本地缓存的概率 [0.0 ~ 1.0]
        public double UseProxyCachePercent = 1;

        //清空所有代理服务器
        public void Clear()
        {
            // The indices are left as they are; GetNextProxy wraps them back to 0 once the lists
            // are refilled.
            DownloadServerList.Clear();
            DirectServerList.Clear();
        }

        //加载代理服务器列表
        public void LoadServersFromJson(LitJson.JsonData ProxyList)
        {
            // Each entry is an object with "t" as an int type, "h" as the host, and optional "p"
            // as the base path and "f" as a flag mask; an entry missing "t" or "h", or of the
            // wrong kind, throws and is skipped.
            foreach (LitJson.JsonData JsonObj in ProxyList)
            {
                try
                {
                    DownloadProxyServerInfo ProxyInfo = new DownloadProxyServerInfo();
                    // No range check is made here, so an unknown number becomes a Type that
                    // GetDownloadUrl rejects.
                    ProxyInfo.Type = (DownloadProxyServerType)(int)JsonObj["t"];
                    ProxyInfo.Host = JsonObj["h"].ToString();
                    if (JsonObj.ContainsKeyPath("p"))
                    {
                        ProxyInfo.BasePath = JsonObj["p"].ToString();
                    }
                    // Without "f" a server joins both lists.
                    DownloadProxyServerFlag Flag = DownloadProxyServerFlag.AllowDownload | DownloadProxyServerFlag.AllowDirect;
                    if (JsonObj.ContainsKeyPath("f"))
                    {
                        Flag = (DownloadProxyServerFlag)(int)JsonObj["f"];
                    }
                    // With both flags, the same instance sits in both lists, so changing it
                    // affects both rotations.
                    if ((Flag & DownloadProxyServerFlag.AllowDownload) > 0)
                    {
                        DownloadServerList.Add(ProxyInfo);
                    }
                    if ((Flag & DownloadProxyServerFlag.AllowDirect) > 0)
                    {
                        DirectServerList.Add(ProxyInfo);
                    }
                }
                catch
                { }
            }
        }

        //获取下一个服务器
        public DownloadProxyServerInfo GetNextProxy(DownloadProxyServerFlag flag)
        {
            // The flag must equal one value exactly; a combined mask such as AllowDownload |
            // AllowDirect matches neither branch and returns null.
            if (flag == DownloadProxyServerFlag.AllowDownload)
            {
                if (DownloadServerList.Count > 0)
                {
                    // The index wraps to 0 once it passes the list end, which also covers a list
                    // that has shrunk since the last call. Check, read and step happen under one
                    // lock, so threads calling at once cannot pass the end.
                    lock (VariableThreadLock_DownloadProxyIndex)
                    {
                        if (DownloadProxyIndex >= DownloadServerList.Count)
                        {
                            DownloadProxyIndex = 0;
                        }

                        // With three servers the calls return items 0, 1, 2 and then 0 again,
                        // because the index reaches 3 and wraps.
                        DownloadProxyServerInfo Info = DownloadServerList[DownloadProxyIndex];

                        DownloadProxyIndex += 1;
                        return Info;
                    }
                }
            }
            else if (flag == DownloadProxyServerFlag.AllowDirect)
            {
                if (DirectServerList.Count > 0)
                {
                    lock (VariableThreadLock_DirectProxyIndex)
                    {
                        if (DirectProxyIndex >= DirectServerList.Count)
                        {
                            DirectProxyIndex = 0;
                        }

                        DownloadProxyServerInfo Info = DirectServerList[DirectProxyIndex];

                        DirectProxyIndex += 1;
                        return Info;
                    }
                }
            }
            // Null when the flag matches neither list or the chosen list is empty.
            return null;
        }
    }
}
