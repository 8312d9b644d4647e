/*
 * Holds process-wide static state for the KanColle module: a game server list, download-proxy
 * server groups (one for all lines plus per-line groups), a web app manifest, the static resource
 * map with its count and host, a per-server API cache, a network-error counter, and request IDs
 * and a flag for retry-battle ship checks. Most values sit behind a property whose getter and
 * setter lock a dedicated Mutex object. That lock only covers reading or replacing the reference,
 * so callers that change a returned collection do so outside it. The manifest and the three
 * static-resource members are plain public fields with no lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using LitJson;


namespace SolvoMex.AndroidCore.Modules.KanColle
{
    // 这个类用于存储模块静态变量数据
    class ModuleStaticData
    {
        #region 服务器列表数据

        /// <summary>
        /// Starts with one address, so the list is not empty before a server list is assigned. The
        /// setter replaces the whole list rather than merging into it.
        /// </summary>
        private static List<String> _ServerList = new List<string>(new string[] { "203.104.209.55" });
        /// <summary>
        /// lock() takes the monitor of this Mutex object, not the OS mutex, so the initial
        /// ownership passed to the constructor plays no part in this locking.
        /// </summary>
        private static Mutex VariableThreadLock_ServerList = new System.Threading.Mutex(true);
        public static List<String> ServerList
        {
            get
            {
                lock (VariableThreadLock_ServerList)
                {
                    return _ServerList;
                }
            }
            set
            {
                lock (VariableThreadLock_ServerList)
                {
                    _ServerList = value;
                }
            }
        }

        private static DownloadProxyServerGroupInfo _GameCacheProxyServerGroupAll = new DownloadProxyServerGroupInfo();
        private static Mutex VariableThreadLock_GameCacheProxyServerGroupAll = new Mutex(true);
        public static DownloadProxyServerGroupInfo GameCacheProxyServerGroupAll
        {
            get
            {
                lock (VariableThreadLock_GameCacheProxyServerGroupAll)
                {
                    return _GameCacheProxyServerGroupAll;
                }
            }
            set
            {
                lock (VariableThreadLock_GameCacheProxyServerGroupAll)
                {
                    _GameCacheProxyServerGroupAll = value;
                }
            }
        }

        /// <summary>
        /// Per-line proxy groups keyed by a line name string; assigning through the setter swaps
        /// the whole dictionary.
        /// </summary>
        private static Dictionary<string, DownloadProxyServerGroupInfo> _GameCacheProxyServerGroupByLine = new Dictionary<string, DownloadProxyServerGroupInfo>();
        private static Mutex VariableThreadLock_GameCacheProxyServerGroupByLine = new Mutex(true);
        public static Dictionary<string, DownloadProxyServerGroupInfo> GameCacheProxyServerGroupByLine
        {
            get
            {
                lock (VariableThreadLock_GameCacheProxyServerGroupByLine)
                {
                    return _GameCacheProxyServerGroupByLine;
                }
            }
            set
            {
                lock (VariableThreadLock_GameCacheProxyServerGroupByLine)
                {
                    _GameCacheProxyServerGroupByLine = value;
                }
            }
        }

        #endregion

        #region 全局网页清单

        /// <summary>
        /// Starts as an empty JSON object rather than null, so key lookups work before a manifest
        /// is loaded.
        /// </summary>
        public static JsonData WebAppManifest = JsonMapper.ToObject("{}");

        #endregion

        #region 静态资源列表

        /// <summary>
        /// The server's list of the game's static files, by path; filled by
        /// ModuleServerApi.LoadKanColleStaticResourceMap.
        /// </summary>
        public static Dictionary<string, DownloadResourceInfo> StaticResourceMap = new Dictionary<string, DownloadResourceInfo>();

        /// <summary>
        /// How many of them are cached and checked; -1 until counted.
        /// </summary>
        public static long StaticResourceCachedCount = -1;

        /// <summary>
        /// The host that serves the files the list names.
        /// </summary>
        public static string KanColleStaticResourceDownloadServer = "";

        #endregion

        #region 服务器 API 缓存

        /// <summary>
        /// Two levels: an outer string key maps to an inner dictionary of cache entries, also keyed
        /// by string.
        /// </summary>
        private static Dictionary<string, Dictionary<string, KanColleServerApiCacheInfo>> _ServerApiCacheMap = new Dictionary<string, Dictionary<string, KanColleServerApiCacheInfo>>();
        private static Mutex VariableThreadLock_ServerApiCacheMap = new Mutex(true);
        public static Dictionary<string, Dictionary<string, KanColleServerApiCacheInfo>> ServerApiCacheMap
        {
            get
            {
                lock (VariableThreadLock_ServerApiCacheMap)
                {
                    return _ServerApiCacheMap;
                }
            }
            set
            {
                lock (VariableThreadLock_ServerApiCacheMap)
                {
                    _ServerApiCacheMap = value;
                }
            }
        }

        /// <summary>
        /// Starts at zero. Reading and then writing the property are two separate locked steps, not
        /// one atomic increment.
        /// </summary>
        private static long _ServerApiAvoidanceNetErrorCount = 0;
        private static Mutex VariableThreadLock_ServerApiAvoidanceNetErrorCount = new Mutex(true);
        public static long ServerApiAvoidanceNetErrorCount
        {
            get
            {
                lock (VariableThreadLock_ServerApiAvoidanceNetErrorCount)
                {
                    return _ServerApiAvoidanceNetErrorCount;
                }
            }
            set
            {
                lock (VariableThreadLock_ServerApiAvoidanceNetErrorCount)
                {
                    _ServerApiAvoidanceNetErrorCount = value;
                }
            }
        }

        #endregion

        #region 服务器 API 的请求 ID

        /// <summary>
        /// Request ID counter starting at 1. A get followed by a set through the property is two
        /// separate locked steps, so the counter is not advanced atomically.
        /// </summary>
        private static long _KanColleServerApiPostId = 1;
        private static Mutex VariableThreadLock_KanColleServerApiPostId = new Mutex(true);
        public static long KanColleServerApiPostId
        {
            get
            {
                lock (VariableThreadLock_KanColleServerApiPostId)
                {
                    return _KanColleServerApiPostId;
                }
            }
            set
            {
                lock (VariableThreadLock_KanColleServerApiPostId)
                {
                    _KanColleServerApiPostId = value;
                }
            }
        }

        #endregion

        #region 战斗重试舰船信息检查

        /// <summary>
        /// Starts false and is read and written only through the locked property.
        /// </summary>
        private static bool _IsNeedCheckRetryBattleShipsInfo = false;
        private static Mutex VariableThreadLock_IsNeedCheckRetryBattleShipsInfo = new Mutex(true);
        public static bool IsNeedCheckRetryBattleShipsInfo
        {
            get
            {
                lock (VariableThreadLock_IsNeedCheckRetryBattleShipsInfo)
                {
                    return _IsNeedCheckRetryBattleShipsInfo;
                }
            }
            set
            {
                lock (VariableThreadLock_IsNeedCheckRetryBattleShipsInfo)
                {
                    _IsNeedCheckRetryBattleShipsInfo = value;
                }
            }
        }

        /// <summary>
        /// A counter separate from KanColleServerApiPostId, also starting at 1.
        /// </summary>
        private static long _KanColleServerApiCheckRetryBattleShipsInfoPostId = 1;
        private static Mutex VariableThreadLock_KanColleServerApiCheckRetryBattleShipsInfoPostId = new Mutex(true);
        public static long KanColleServerApiCheckRetryBattleShipsInfoPostId
        {
            get
            {
                lock (VariableThreadLock_KanColleServerApiCheckRetryBattleShipsInfoPostId)
                {
                    return _KanColleServerApiCheckRetryBattleShipsInfoPostId;
                }
            }
            set
            {
                lock (VariableThreadLock_KanColleServerApiCheckRetryBattleShipsInfoPostId)
                {
                    _KanColleServerApiCheckRetryBattleShipsInfoPostId = value;
                }
            }
        }

        #endregion
    }
}
