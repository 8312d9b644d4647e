/*
 * Groups concurrent requests that share a game token into batches. The first caller for a token to
 * take its monitor becomes the leader: it publishes its post id, waits 100 ms while other callers
 * queue their requests in _wait_post_list, then returns the whole queue as its batch. A caller
 * that fails to take the monitor reads the leader's id into WaitPostId and blocks on that leader's
 * event until Unlock is called with the id; it then returns only its own request. Each shared
 * dictionary has its own lock object, and requests without a token skip all of this.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    /// <summary>
    /// 游戏接口API
    /// </summary>
    class GameApiThreadManager
    {

        /// <summary>
        /// 线程锁词典
        /// </summary>
        private static Dictionary<string, object> _locker_list = new Dictionary<string, object>();
        //线程读取锁
        private static Mutex _locker_readlockerlist = new Mutex(true);

        /// <summary>
        /// 内部自增唯一发包ID
        /// </summary> 
        private static uint _post_id = 1;
        private static Mutex _locker_post_id = new Mutex(true);

        /// <summary>
        /// 当前等待执行对象 (by GameToken)
        /// </summary>
        private static Dictionary<string, uint> _wait_post_id = new Dictionary<string, uint>();
        /// <summary>
        /// Holds the leader's post id for each token while the leader collects, and 0 once it is
        /// done. Ids start at 1, so 0 never names a batch.
        /// </summary>
        private static Mutex _locker_wait_post_id = new Mutex(true);


        /// <summary>
        /// 等待发送请求封包群集(根据GameToken分类)
        /// </summary>
        private static Dictionary<string, Dictionary<uint, GameApiPostInfo>> _wait_post_list = new Dictionary<string, Dictionary<uint, GameApiPostInfo>>();
        private static Mutex _locker_wait_post_list = new Mutex(true);

        /// <summary>
        /// 等待发送请求封包触发事件
        /// </summary>
        private static Dictionary<uint, ManualResetEvent> _wait_post_events = new Dictionary<uint, ManualResetEvent>();
        private static Mutex _locker_wait_post_events = new Mutex(true);


        public static GameApiPostInfo[] Lock(string GameToken, HttpRequestMethod method, string host, string path, string query, HttpHeaderMapInfo headers, byte[] PostData = null)
        {

            uint _tmp_post_id = 0;
            // Every request gets a new id first, even one with no token.
            _tmp_post_id = GetNewPostId();


            GameApiPostInfo TmpInfo = new GameApiPostInfo { Method = method, Host = host, Path = path, Query = query, RawHeaders = headers, PostData = PostData, PostId = _tmp_post_id };

            // Without a token there is nothing to batch by, so the request is returned alone at
            // once and never queued.
            if (string.IsNullOrEmpty(GameToken))
            {
                return new GameApiPostInfo[] { TmpInfo };
            }


            // The request is queued before the monitor is tried, so a leader that is already
            // collecting can pick it up.
            lock (GameApiThreadManager._locker_wait_post_list)
            {
                if (!GameApiThreadManager._wait_post_list.ContainsKey(GameToken))
                {
                    GameApiThreadManager._wait_post_list.Add(GameToken, new Dictionary<uint, GameApiPostInfo>());
                }
                GameApiThreadManager._wait_post_list[GameToken][_tmp_post_id] = TmpInfo;
            }


            object _token_locker;
            // One monitor object per token is created on first use and kept for all later calls.
            lock (GameApiThreadManager._locker_readlockerlist)
            {
                if (!GameApiThreadManager._locker_list.ContainsKey(GameToken))
                {
                    GameApiThreadManager._locker_list.Add(GameToken, new object());
                }
                _token_locker = GameApiThreadManager._locker_list[GameToken];
            }



            //判断线程锁状态
            if (Monitor.TryEnter(_token_locker))
            {
                //将自己ID写入队列
                lock (GameApiThreadManager._locker_wait_post_id)
                {
                    GameApiThreadManager._wait_post_id[GameToken] = _tmp_post_id;
                }


                // The event starts unset and is stored under the leader's id. Waiters block on it
                // until Unlock is called with that id.
                ManualResetEvent _event = new ManualResetEvent(false);
                lock (GameApiThreadManager._locker_wait_post_events)
                {
                    GameApiThreadManager._wait_post_events[_tmp_post_id] = _event;
                }

                // The 100 ms pause is the collection window: requests for this token queued during
                // it join the leader's batch. For example, two more calls arriving in that time
                // make the leader return three requests, its own included.
                Thread.Sleep(100);


                GameApiPostInfo[] _post_info_list = null;
                lock (GameApiThreadManager._locker_wait_post_list)
                {
                    // The batch is every request queued for the token. Clearing the queue keeps
                    // them out of the next leader's batch.
                    _post_info_list = GameApiThreadManager._wait_post_list[GameToken].Values.ToArray();
                    GameApiThreadManager._wait_post_list[GameToken].Clear();
                }

                lock (GameApiThreadManager._locker_wait_post_id)
                {
                    GameApiThreadManager._wait_post_id[GameToken] = 0;
                }

                // The monitor is released before Unlock, so a new call for this token can become
                // the next leader while this batch's event is still stored. The leader's PostId
                // must later be passed to Unlock, or its waiters block with no timeout.
                Monitor.Exit(_token_locker);


                return _post_info_list;

            }
            else
            {
                // Waiting threads record which batch of their token they joined, and block until
                // Unlock is called for that id; if no event is found they return at once.
                lock (GameApiThreadManager._locker_wait_post_id)
                {
                    uint _leader_post_id;
                    GameApiThreadManager._wait_post_id.TryGetValue(GameToken, out _leader_post_id);
                    TmpInfo.WaitPostId = _leader_post_id;
                }
                ManualResetEvent _wait_event = null;
                lock (GameApiThreadManager._locker_wait_post_events)
                {
                    if (GameApiThreadManager._wait_post_events.ContainsKey(TmpInfo.WaitPostId))
                    {
                        _wait_event = GameApiThreadManager._wait_post_events[TmpInfo.WaitPostId];
                    }
                }

                if (_wait_event != null)
                {
                    try
                    {
                        _wait_event.WaitOne();
                    }
                    catch (System.ObjectDisposedException)
                    {
                        // Unlock closes the event only after setting it: the batch is done.
                    }
                }

                // A request queued after the leader took its batch is still queued: it is taken
                // out here and sent alone, so no later batch sends it again.
                lock (GameApiThreadManager._locker_wait_post_list)
                {
                    GameApiThreadManager._wait_post_list[GameToken].Remove(_tmp_post_id);
                }

                // WaitPostId holds the leader id read above, or 0 when no leader was set for the
                // token.
                return new GameApiPostInfo[] { TmpInfo };
            }

        }


        /// <summary>
        /// 获取一个新的唯一发包ID
        /// </summary>
        /// <returns></returns>
        public static uint GetNewPostId()
        {
            // The lock makes the read and the increment one step, so concurrent callers never
            // receive the same id.
            lock (GameApiThreadManager._locker_post_id)
            {
                return GameApiThreadManager._post_id++;
            }
        }

        public static void Unlock(uint _wait_post_id)
        {
            // Set releases every thread waiting on the event at once, since a ManualResetEvent
            // stays signaled. Close then disposes it, and removing the entry makes later waiters
            // for this id return without waiting. An unknown id does nothing.
            lock (GameApiThreadManager._locker_wait_post_events)
            {
                if (GameApiThreadManager._wait_post_events.ContainsKey(_wait_post_id))
                {
                    GameApiThreadManager._wait_post_events[_wait_post_id].Set();
                    GameApiThreadManager._wait_post_events[_wait_post_id].Close();
                    GameApiThreadManager._wait_post_events.Remove(_wait_post_id);
                }
            }
        }

    }
}
