/*
 * Keeps a process-wide, two-level in-memory store of byte payloads, keyed first by token and then
 * by path, where each entry can be read back at most once. AddOneReadCache stores or replaces an
 * entry stamped with the current local time. GetOneReadCache removes any entry it finds and
 * returns the bytes only if they are younger than the given age. Both methods lock the same
 * object, so adds and reads never interleave on the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    internal class GameApiCacheManager
    {
        /// <summary>
        /// The outer key is the token and the inner key is the path; an inner dictionary is created
        /// on the first add for its token and is never removed.
        /// </summary>
        private static Dictionary<string, Dictionary<string, KanColleServerApiCacheInfo>> ApiOneReadCache = new Dictionary<string, Dictionary<string, KanColleServerApiCacheInfo>>();
        private static Mutex VariableThreadLock_ApiOneReadCache = new Mutex(true);

        public static void AddOneReadCache(string token, string path, byte[] cache)
        {
            lock (VariableThreadLock_ApiOneReadCache)
            {
                KanColleServerApiCacheInfo info = new KanColleServerApiCacheInfo();
                info.Content = cache;
                info.Time = DateTime.Now;
                if (!ApiOneReadCache.ContainsKey(token))
                {
                    ApiOneReadCache.Add(token, new Dictionary<string, KanColleServerApiCacheInfo>());
                }
                Dictionary<string, KanColleServerApiCacheInfo> SubCache = ApiOneReadCache[token];
                if (SubCache.ContainsKey(path))
                {
                    SubCache[path] = info;
                }
                else
                {
                    SubCache.Add(path, info);
                }
            }
        }

        /// <summary>
        /// The entry is removed before its age is checked, so an expired entry is dropped as well.
        /// For example, bytes stored at 10:00:00.000 and read at 10:00:01.500 with expires 1000
        /// give null, and a second read also gives null. A missing token or path also gives null.
        /// </summary>
        public static byte[] GetOneReadCache(string token, string path, long expires)
        {
            lock (VariableThreadLock_ApiOneReadCache)
            {
                if (ApiOneReadCache.ContainsKey(token))
                {
                    Dictionary<string, KanColleServerApiCacheInfo> SubCache = ApiOneReadCache[token];
                    if (SubCache.ContainsKey(path))
                    {
                        KanColleServerApiCacheInfo info = SubCache[path];
                        SubCache.Remove(path);
                        if ((DateTime.Now - info.Time).TotalMilliseconds < expires)
                        {
                            return info.Content;
                        }
                    }
                }
            }
            return null;
        }

    }
}
