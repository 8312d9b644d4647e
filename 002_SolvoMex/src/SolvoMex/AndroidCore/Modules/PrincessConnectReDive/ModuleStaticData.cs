/*
 * Holds the Princess Connect module's shared static state: download-proxy groups for the game
 * cache (one for all lines plus per-line groups), the group for translated files, the two
 * translation file indexes, and the cache of rewritten story manifests. ModuleCore.Initialize
 * fills the groups and indexes, and handleHttpRequest reads them and fills the manifest cache.
 * Each value sits behind a property whose getter and setter lock a dedicated Mutex object. That
 * lock only covers reading or replacing the reference, so clearing or adding to a returned
 * collection happens outside it.
 */
using System.Collections.Generic;
using System.Threading;


namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
    // 这个类用于存储模块静态变量数据
    class ModuleStaticData
    {
        #region 游戏文件缓存源站数据

        /// <summary>
        /// Group loaded from the "all" key of GAME_CACHE_PROXY; used when the configured network
        /// line has no group of its own.
        /// </summary>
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
        /// Per-line groups keyed by the other GAME_CACHE_PROXY keys and looked up by
        /// Config.SystemConfig.NetworkLine.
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

        #region 台服资源汉化

        /// <summary>
        /// Group for downloads of translated files, loaded from TW_INFO server_list and asked for
        /// proxies with direct access allowed.
        /// </summary>
        private static DownloadProxyServerGroupInfo _GameCnCacheProxyServerGroupAll = new DownloadProxyServerGroupInfo();
        private static Mutex VariableThreadLock_GameCnCacheProxyServerGroupAll = new Mutex(true);
        public static DownloadProxyServerGroupInfo GameCnCacheProxyServerGroupAll
        {
            get
            {
                lock (VariableThreadLock_GameCnCacheProxyServerGroupAll)
                {
                    return _GameCnCacheProxyServerGroupAll;
                }
            }
            set
            {
                lock (VariableThreadLock_GameCnCacheProxyServerGroupAll)
                {
                    _GameCnCacheProxyServerGroupAll = value;
                }
            }
        }

        /// <summary>
        /// Keyed by platform key and lower-cased path, such as "android/a/b.ab"; supplies the hash
        /// and size written into story manifest rows.
        /// </summary>
        private static Dictionary<string, JpToTwFileInfo> _JpToTwFileMap = new Dictionary<string, JpToTwFileInfo>();
        private static Mutex VariableThreadLock_JpToTwFileMap = new Mutex(true);
        public static Dictionary<string, JpToTwFileInfo> JpToTwFileMap
        {
            get
            {
                lock (VariableThreadLock_JpToTwFileMap)
                {
                    return _JpToTwFileMap;
                }
            }
            set
            {
                lock (VariableThreadLock_JpToTwFileMap)
                {
                    _JpToTwFileMap = value;
                }
            }
        }

        /// <summary>
        /// Maps a file hash to its platform/path in the original case. A requested pool file name
        /// found here is served from that path instead.
        /// </summary>
        private static Dictionary<string, string> _JpToTwFileHashMap = new Dictionary<string, string>();
        private static Mutex VariableThreadLock_JpToTwFileHashMap = new Mutex(true);
        public static Dictionary<string, string> JpToTwFileHashMap
        {
            get
            {
                lock (VariableThreadLock_JpToTwFileHashMap)
                {
                    return _JpToTwFileHashMap;
                }
            }
            set
            {
                lock (VariableThreadLock_JpToTwFileHashMap)
                {
                    _JpToTwFileHashMap = value;
                }
            }
        }

        /// <summary>
        /// Rewritten story manifest bytes, keyed by a request path that includes version and
        /// platform. Entries are added while the main manifest is served and read when the story
        /// manifest itself is requested.
        /// </summary>
        private static Dictionary<string, byte[]> _TwFileCacheMap = new Dictionary<string, byte[]>();
        private static Mutex VariableThreadLock_TwFileCacheMap = new Mutex(true);
        public static Dictionary<string, byte[]> TwFileCacheMap
        {
            get
            {
                lock (VariableThreadLock_TwFileCacheMap)
                {
                    return _TwFileCacheMap;
                }
            }
            set
            {
                lock (VariableThreadLock_TwFileCacheMap)
                {
                    _TwFileCacheMap = value;
                }
            }
        }

        #endregion
    }
}
