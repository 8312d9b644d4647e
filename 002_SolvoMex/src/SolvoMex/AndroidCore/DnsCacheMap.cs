/*
 * Keeps two kinds of DNS memory: a short-lived in-memory answer cache keyed by name and record
 * type, and two lasting maps that lead from an IPv4 address or a canonical name back to the host
 * name that was queried. SetCache stores each answer. When the answer holds new A addresses or
 * CNAME records, it updates the maps and rewrites the matching JSON file in the user's Personal
 * folder. Init reloads both files into the maps. GetCache serves an answer only while it is
 * younger than TIME_OUT. Every file error is swallowed, so persistence never breaks a lookup.
 */
using System;
using System.Net.Sockets;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using LitJson;
using System.IO;

namespace SolvoMex.AndroidCore
{
    //手动缓存恢复 与 Dns 服务缓存
    class DnsCacheMap
    {
        /// <summary>
        /// Ip2HostMap is saved here as one JSON object; CName2HostMap has its own file beside it in
        /// the same folder.
        /// </summary>
        private static string Ip2HostMapSaveFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ip2host");
        private static Mutex ThreadLocker_Ip2HostMapSaveFile = new Mutex(true);

        //IP 与 域名的对应关系列表
        public static ConcurrentDictionary<UInt32, string> Ip2HostMap = new ConcurrentDictionary<UInt32, string>();

        private static string CName2HostMapSaveFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "cname2host");
        private static Mutex ThreadLocker_CName2HostMapSaveFile = new Mutex(true);

        //CName 与 域名的对应关系列表
        public static ConcurrentDictionary<string, string> CName2HostMap = new ConcurrentDictionary<string, string>();

        //Dns Cache 数据结构
        private class DnsCacheInfo
        {
            /// <summary>
            /// The record list as passed to SetCache; GetCache returns this same list, not a copy
            /// made here.
            /// </summary>
            public IList<IResourceRecord> Data;
            /// <summary>
            /// UTC time of storing, compared with TIME_OUT on every read.
            /// </summary>
            public DateTime SetTime;
        }
        //Dns 内存数据缓冲字典
        private static ConcurrentDictionary<string, DnsCacheInfo> DnsCache = new ConcurrentDictionary<string, DnsCacheInfo>();

        //初始化
        public static void Init()
        {
            // Loading merges file entries into the maps and overwrites any same keys already
            // there; a missing or unreadable file leaves the maps unchanged.
            LoadIp2HostMapFromFile();
            LoadCName2HostMapFromFile();
        }

        //Dns缓存 有效时间间隔
        public static readonly TimeSpan TIME_OUT = new TimeSpan(0, 10, 0);

        //设置Cache
        public static void SetCache(Domain domain, RecordType type, IList<IResourceRecord> data)
        {
            // The key joins name and type, e.g. "example.com<A>"; the name is not lowercased, so
            // differently cased queries get separate entries.
            string key = string.Format("{0}<{1}>", domain.ToString(), type.ToString());
            DnsCacheInfo info = new DnsCacheInfo() { Data = data, SetTime = DateTime.UtcNow };
            // Storing again under the same key replaces the entry and restarts its ten-minute
            // life.
            DnsCache[key] = info;

            bool newIpCache = false;
            bool newCNameCache = false;

            // Only A and AAAA answers feed the maps, and a CNAME inside either of them is recorded
            // too.
            if ((type == RecordType.A) || (type == RecordType.AAAA))
            {
                // Map values are always lowercase so lookups by host do not depend on the case of
                // the query.
                string hostname = domain.ToString().ToLower();
                foreach (IResourceRecord record in data)
                {
                    if (record == null)
                    {
                        continue;
                    }

                    if (record is IPAddressResourceRecord)
                    {
                        IPAddressResourceRecord ipRecord = record as IPAddressResourceRecord;

                        // IPv6 addresses are skipped, because the map key holds only four bytes.
                        if (ipRecord.IPAddress.AddressFamily == AddressFamily.InterNetwork)
                        {
                            UInt32 ip = BitConverter.ToUInt32(ipRecord.IPAddress.GetAddressBytes(), 0);
                            Ip2HostMap[ip] = hostname;
                            newIpCache = true;
                        }
                    }
                    else if (record is CanonicalNameResourceRecord)
                    {
                        CanonicalNameResourceRecord cnameRecord = record as CanonicalNameResourceRecord;
                        CName2HostMap[cnameRecord.CanonicalDomainName.ToString().ToLower()] = hostname;
                        newCNameCache = true;
                    }
                }
            }

            // Each save rewrites the whole map, so it runs at most once per call and only when a
            // new entry was set.
            if (newIpCache)
            {
                SaveIp2HostMapToFile();
            }

            if (newCNameCache)
            {
                SaveCName2HostMapToFile();
            }
        }

        //获取Cache
        public static IList<IResourceRecord> GetCache(Domain domain, RecordType type)
        {
            string key = string.Format("{0}<{1}>", domain.ToString(), type.ToString());

            IList<IResourceRecord> result = null;

            DnsCacheInfo info;
            if (DnsCache.TryGetValue(key, out info))
            {

                // An entry counts as fresh only while it is under ten minutes old; an older entry
                // is ignored but not removed, and it stays until overwritten or cleared.
                if ((DateTime.UtcNow - info.SetTime) < TIME_OUT)
                {
                    result = info.Data;
                }
            }

            // Null means a miss or an expired entry, and the caller must then resolve again.
            return result;
        }

        //保存IP映射到文件
        public static void SaveIp2HostMapToFile()
        {
            JsonData JsonData = null;
            try
            {
                // An empty map writes nothing, so any earlier file stays on disk.
                if (Ip2HostMap.Count > 0)
                {
                    JsonData = new JsonData();

                    foreach (KeyValuePair<UInt32, string> item in Ip2HostMap)
                    {
                        JsonData[item.Key.ToString()] = item.Value;
                    }

                    string json = JsonData.ToJson();

                    lock (ThreadLocker_Ip2HostMapSaveFile)
                    {
                        // The whole file is replaced with the new JSON text.
                        File.WriteAllText(Ip2HostMapSaveFile, json);
                    }
                }
            }
            catch
            { }
            finally
            {
                // Clears the temporary JSON tree whether or not the write succeeded.
                if (JsonData != null)
                {
                    JsonData.Clear();
                    JsonData = null;
                }
            }
        }

        //从文件加载IP映射
        public static void LoadIp2HostMapFromFile()
        {
            try
            {
                if (!File.Exists(Ip2HostMapSaveFile)) return;

                string json = File.ReadAllText(Ip2HostMapSaveFile);

                JsonData JsonData = JsonMapper.ToObject(json);

                if (JsonData.IsObject)
                {
                    System.Collections.IDictionary KeyDict = JsonData as System.Collections.IDictionary;
                    if (KeyDict != null)
                    {
                        foreach (string key in KeyDict.Keys)
                        {
                            try
                            {
                                // A key that is not a decimal number within UInt32 range throws
                                // here; the inner catch drops only that entry and loading goes on.
                                UInt32 ip = Convert.ToUInt32(key);
                                string host = JsonData[key].ToString();

                                // Address 0 is never loaded.
                                if ((ip != 0) && (host != null))
                                {
                                    Ip2HostMap[ip] = host.ToLower();
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            catch
            { }
        }

        //保存CName映射到文件
        public static void SaveCName2HostMapToFile()
        {
            JsonData JsonData = null;
            try
            {
                if (CName2HostMap.Count > 0)
                {
                    JsonData = new JsonData();

                    foreach (KeyValuePair<string, string> item in CName2HostMap)
                    {
                        JsonData[item.Key] = item.Value;
                    }

                    string json = JsonData.ToJson();

                    lock (ThreadLocker_CName2HostMapSaveFile)
                    {
                        File.WriteAllText(CName2HostMapSaveFile, json);
                    }
                }
            }
            catch
            { }
            finally
            {
                if (JsonData != null)
                {
                    JsonData.Clear();
                    JsonData = null;
                }
            }
        }

        //从文件加载CName映射
        public static void LoadCName2HostMapFromFile()
        {
            try
            {
                if (!File.Exists(CName2HostMapSaveFile)) return;

                string json = File.ReadAllText(CName2HostMapSaveFile);

                JsonData JsonData = JsonMapper.ToObject(json);

                if (JsonData.IsObject)
                {
                    System.Collections.IDictionary KeyDict = JsonData as System.Collections.IDictionary;
                    if (KeyDict != null)
                    {
                        foreach (string key in KeyDict.Keys)
                        {
                            try
                            {
                                string host = JsonData[key].ToString();

                                // Both sides are lowercased on load, matching how SetCache writes
                                // them.
                                CName2HostMap[key.ToLower()] = host.ToLower();
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            catch
            { }
        }

        //清空Dns Cache
        //高带宽消耗时
        public static void ClearCache()
        {
            // Only the answer cache is emptied; both maps and their files are kept.
            DnsCache.Clear();
        }
    }
}
