/*
 * Holds JSON results by post id for a single read. GetOneReadCache returns and removes the entry,
 * so a second read of the same id gets null. AddOneReadCache overwrites any unread entry under
 * that id. Both methods take the same lock around the dictionary.
 */
using System.Collections.Generic;
using System.Threading;
using LitJson;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{ 
    /// <summary>
    /// 游戏接口API
    /// </summary>
    class GameApiCacheManager
    {
        /// <summary>
        /// 接口缓存
        /// </summary>
        private static Dictionary<uint, JsonData> ApiOneReadCache = new Dictionary<uint, JsonData>();
        /// <summary>
        /// 线程锁
        /// </summary>
        private static Mutex VariableThreadLock_ApiOneReadCache = new Mutex(true);

        public static void AddOneReadCache(uint post_id, JsonData cache)
        {

            lock (GameApiCacheManager.VariableThreadLock_ApiOneReadCache)
            {
                GameApiCacheManager.ApiOneReadCache[post_id] = cache;
            }
        }

        public static JsonData GetOneReadCache(uint post_id)
        {
            lock (GameApiCacheManager.VariableThreadLock_ApiOneReadCache)
            {
                if (GameApiCacheManager.ApiOneReadCache.ContainsKey(post_id))
                {
                    JsonData cache = GameApiCacheManager.ApiOneReadCache[post_id];
                    GameApiCacheManager.ApiOneReadCache.Remove(post_id);
                    return cache;
                }
            }
            return null;
        }

    }
}
