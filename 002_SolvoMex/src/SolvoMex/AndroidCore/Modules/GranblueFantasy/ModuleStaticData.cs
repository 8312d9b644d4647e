/*
 * Shared static values for this module. Each has a private backing field and a property whose
 * getter and setter lock on that field's own Mutex object. The lock covers only a single read or a
 * single replacement of the value. A change such as incrementing a counter takes a separate locked
 * get and a locked set, and callers working on the returned dictionary or group object do so
 * outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    #pragma warning disable 1591

    // 模块静态数据类
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleStaticData
    {

        /// <summary>
        /// new DateTime() is DateTime.MinValue, so until the first set the last check time reads as
        /// the earliest possible date.
        /// </summary>
        static DateTime _LastGameCheckTime = new DateTime();
        static Mutex VariableThreadLock_LastGameCheckTime = new Mutex(true);
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public static DateTime LastGameCheckTime
        {
            get { lock (VariableThreadLock_LastGameCheckTime) { return _LastGameCheckTime; } }
            set { lock (VariableThreadLock_LastGameCheckTime) { _LastGameCheckTime = value; } }
        }

        #pragma warning disable 0219
        /// <summary>
        /// Starts at 1, not 0. Advancing it means reading then setting, as two separately locked
        /// calls.
        /// </summary>
        static long _ServerApiPostId = 1;
        static Mutex VariableThreadLock_ServerApiPostId = new Mutex(true);
        public static long ServerApiPostId
        {
            get { lock (VariableThreadLock_ServerApiPostId) { return _ServerApiPostId; } }
            set { lock (VariableThreadLock_ServerApiPostId) { _ServerApiPostId = value; } }
        }

        /// <summary>
        /// Starts at 0 and changes only through the setter, so a read and then a write from two
        /// threads can interleave.
        /// </summary>
        static long _ServerApiAvoidanceNetErrorCount = 0;
        static Mutex VariableThreadLock_ServerApiAvoidanceNetErrorCount = new Mutex(true);
        public static long ServerApiAvoidanceNetErrorCount
        {
            get { lock (VariableThreadLock_ServerApiAvoidanceNetErrorCount) { return _ServerApiAvoidanceNetErrorCount; } }
            set { lock (VariableThreadLock_ServerApiAvoidanceNetErrorCount) { _ServerApiAvoidanceNetErrorCount = value; } }
        }

        /// <summary>
        /// The lock guards only getting or replacing the dictionary reference. Adding or reading
        /// entries happens on the returned object without this lock.
        /// </summary>
        static Dictionary<string, string> _PlayerNickNameMap = new Dictionary<string, string>();
        static Mutex VariableThreadLock_PlayerNickNameMap = new Mutex(true);
        public static Dictionary<string, string> PlayerNickNameMap
        {
            get { lock (VariableThreadLock_PlayerNickNameMap) { return _PlayerNickNameMap; } }
            set { lock (VariableThreadLock_PlayerNickNameMap) { _PlayerNickNameMap = value; } }
        }

        /// <summary>
        /// Initialised to a fresh instance, so the getter never returns null unless null is set
        /// explicitly.
        /// </summary>
        static DownloadProxyServerGroupInfo _GameCacheProxyServerGroup = new DownloadProxyServerGroupInfo();
        static Mutex VariableThreadLock_GameCacheProxyServerGroup = new Mutex(true);
        public static DownloadProxyServerGroupInfo GameCacheProxyServerGroup
        {
            get { lock (VariableThreadLock_GameCacheProxyServerGroup) { return _GameCacheProxyServerGroup; } }
            set { lock (VariableThreadLock_GameCacheProxyServerGroup) { _GameCacheProxyServerGroup = value; } }
        }

        /// <summary>
        /// A second, independent group with its own instance and its own lock object. Setting one
        /// group has no effect on the other.
        /// </summary>
        static DownloadProxyServerGroupInfo _GameCacheProxyServerGroupCN = new DownloadProxyServerGroupInfo();
        static Mutex VariableThreadLock_GameCacheProxyServerGroupCN = new Mutex(true);
        public static DownloadProxyServerGroupInfo GameCacheProxyServerGroupCN
        {
            get { lock (VariableThreadLock_GameCacheProxyServerGroupCN) { return _GameCacheProxyServerGroupCN; } }
            set { lock (VariableThreadLock_GameCacheProxyServerGroupCN) { _GameCacheProxyServerGroupCN = value; } }
        }
    }

    #pragma warning restore 1591
}
