/*
 * Keeps a local resource cache filled in the background. A single worker thread loops while a flag
 * is set. On each pass it reaps finished downloaders and batches their results into the cache
 * check file. When due, it rescans the static resource map every two hours to rebuild the queue of
 * missing or mismatched files. It then starts new downloaders from that queue up to a concurrency
 * limit. The queue is a shared dictionary keyed by resource path, guarded by its own lock and fed
 * by DynamicAddRes and the rescan; the downloader list has a separate lock. Start must come before
 * any work, Stop halts the downloaders and drops the thread, and Reset runs both with the scan
 * state cleared in between. Downloads run only while auto-download is on and the connection is
 * Wi-Fi, and leaving Wi-Fi stops the active downloaders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Java.Net;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    /// <summary>
    /// All members are static, so the process has one shared worker thread, one queue and one
    /// downloader list.
    /// </summary>
    class BackgroundResourceCacheService
    {
        /// <summary>
        /// 下载器超时时间（分钟）
        /// </summary>
        const int DownloaderTimeout = 2;

        /// <summary>
        /// 最大下载并发数
        /// </summary>
        static int MaxDownloadThreadCount = Config.SystemConfig.DownloadCacheMaxThreadCount;

        /// <summary>
        /// 后台下载器退出事件
        /// </summary>
        static AutoResetEvent DownloaderExitEvent = new AutoResetEvent(false);

        /// <summary>
        /// 后台下载器列表
        /// </summary>
        static List<BackgroundResourceDownloader> DownloaderList = new List<BackgroundResourceDownloader>();

        /// <summary>
        /// 下载器列表线程锁
        /// </summary>
        static Mutex ThreadLocker_DownloaderList = new Mutex(true);
        
        /// <summary>
        /// 上一次扫描静态资源时间
        /// </summary>
        static DateTime LastScanStaticResourceTime = new DateTime();

        /// <summary>
        /// 测速服务器地址
        /// </summary>
        static string SpeedServerAddr = string.Empty;

        /// <summary>
        /// 无校验需要记录缓存文件列表
        /// </summary>
        static List<BackgroundResourceDownloader> UnsavedCacheCheckDownloader = new List<BackgroundResourceDownloader>();
        
        //===================================================

        /// <summary>
        /// 后台需要下载的资源
        /// </summary>
        public static Dictionary<string, DownloadResourceInfo> NeedDownloadResource = new Dictionary<string, DownloadResourceInfo>();
        
        /// <summary>
        /// 后台需要下载的资源 线程锁
        /// </summary>
        public static Mutex ThreadLocker_NeedDownloadResource = new Mutex(true);

        /// <summary>
        /// 后台下载线程
        /// </summary>
        static Thread WorkThread = null;

        /// <summary>
        /// 工作标志
        /// </summary>
        static bool _working = false;

        //===================================================
        //===================================================
        //===================================================

        /// <summary>
        /// 是否可下载
        /// </summary>
        static bool EnableDownload
        {
            get
            {
                // Checked only when the worker is about to create new downloaders; downloaders
                // already running are stopped by the connectivity handler, not by this property.
                return ModuleConfig.AutoDownloadCache && NetworkInfoManager.NowConnectivityType == NetworkConnectivityType.WIFI;
            }
        }

        //==========================================================================

        /// <summary>
        /// 是否启用代理
        /// </summary>
        static bool _EnableProxy = false;
        /// <summary>
        /// Used only as the monitor object for the lock statements in EnableProxy, so reads and
        /// writes from the worker and from callers are serialized.
        /// </summary>
        static Mutex VariableThreadLock_EnableProxy = new Mutex(true);

        /// <summary>
        /// 是否启用代理
        /// </summary>
        public static bool EnableProxy
        {
            get
            {
                lock (VariableThreadLock_EnableProxy)
                {
                    return _EnableProxy;
                }
            }
            set
            {
                lock (VariableThreadLock_EnableProxy)
                {
                    _EnableProxy = value;
                }
            }
        }

        //==========================================================================

        /// <summary>
        /// 代理服务器组
        /// </summary>
        static DownloadProxyServerGroupInfo _DownloadProxyServerGroup = new DownloadProxyServerGroupInfo();
        /// <summary>
        /// Monitor object for ProxyServerGroup; the lock covers only swapping or reading the
        /// reference, not changes made inside the returned group object.
        /// </summary>
        static Mutex VariableThreadLock_DownloadProxyServerGroup = new Mutex(true);

        /// <summary>
        /// 代理服务器组
        /// </summary>
        public static DownloadProxyServerGroupInfo ProxyServerGroup
        {
            get
            {
                lock (VariableThreadLock_DownloadProxyServerGroup)
                {
                    return _DownloadProxyServerGroup;
                }
            }
            set
            {
                lock (VariableThreadLock_DownloadProxyServerGroup)
                {
                    _DownloadProxyServerGroup = value;
                }
            }
        }

        //==========================================================================
        //==========================================================================
        //==========================================================================
        //==========================================================================

        /// <summary>
        /// 开始工作
        /// </summary>
        public static void Start()
        {
            // The flag is set before the thread starts so the worker's while loop does not exit on
            // its first test.
            _working = true;

            if (WorkThread == null)
            {
                WorkThread = new Thread(Work);
            }
            // A thread that is sleeping reports WaitSleepJoin rather than Running, and a finished
            // thread cannot be restarted; in both cases Start throws and the empty catch swallows
            // it.
            if (WorkThread.ThreadState != ThreadState.Running)
            {
                try
                {
                    WorkThread.Start();
                }
                catch { }
            }

            // Stop removes this subscription again before it halts the downloaders.
            NetworkInfoManager.NetworkConnectivityChangeEvent += NetworkInfoManager_NetworkConnectivityChangeEvent;
        }

        /// <summary>
        /// 网络状态发生改变事件
        /// </summary>
        /// <param name="ConnType"></param>
        static void NetworkInfoManager_NetworkConnectivityChangeEvent(NetworkConnectivityType ConnType)
        {
            //如果状态改变 且当前不是wifi
            //应当停止已经正在下载列表内的下载器
            if (ConnType != NetworkConnectivityType.WIFI)
            {
                // The list lock keeps the worker from adding or reaping downloaders while they are
                // being stopped. Returning to Wi-Fi needs no handling here, because the worker
                // creates downloaders again once EnableDownload is true.
                lock (ThreadLocker_DownloaderList)
                {
                    GameCacheDownloaderHelper.StopDownloaderList(DownloaderList);
                }
            }
        }
        
        /// <summary>
        /// 停止工作
        /// </summary>
        public static void Stop()
        {
            // Clearing the flag first lets the worker loop end at its next check even if the abort
            // below does not reach it.
            _working = false;

            NetworkInfoManager.NetworkConnectivityChangeEvent -= NetworkInfoManager_NetworkConnectivityChangeEvent;

            lock (ThreadLocker_DownloaderList)
            {
                // Stopped under the list lock for the same reason as in the connectivity handler.
                GameCacheDownloaderHelper.StopDownloaderList(DownloaderList);
            }
            
            if (WorkThread != null)
            {
                // The reference is dropped first: when the worker stops itself, the abort ends
                // this call on its own thread.
                Thread thread = WorkThread;
                WorkThread = null;
                try
                {
                    // Abort can throw if the thread never started or is already gone; failures are
                    // ignored.
                    thread.Abort();
                }
                catch { }
            }
        }

        /// <summary>
        /// 重置缓存
        /// </summary>
        public static void Reset()
        {
            // Stop clears WorkThread, so the Start below builds a new thread instead of trying to
            // restart the old one.
            Stop();
            // A default DateTime lies far in the past, so the two-hour test in Work passes and the
            // next pass rescans when CheckNoExpires is set.
            LastScanStaticResourceTime = new DateTime();
            // Held at -1 until a rescan in Work assigns the counted total.
            ModuleStaticData.StaticResourceCachedCount = -1;
            Start();
        }

        /// <summary>
        /// 动态添加需要下载的资源
        /// </summary>
        /// <param name="info"></param>
        public static void DynamicAddRes(DownloadResourceInfo info)
        {
            lock (ThreadLocker_NeedDownloadResource)
            {
                // The first entry for a path wins, and a later duplicate is ignored even if its
                // size or timestamp differs. A rescan in Work clears the queue and re-adds only
                // entries from the resource map, so a path added here that the map lacks is
                // dropped at that point.
                if (!NeedDownloadResource.ContainsKey(info.Path))
                {
                    //添加后台下载
                    NeedDownloadResource.Add(info.Path, info);
                }
            }
        }

        /// <summary>
        /// 工作
        /// </summary>
        public static void Work()
        {
            // Epoch used to turn file write times into second counts comparable with LastModified
            // values.
            var startTime = new DateTime(1970, 1, 1);
            // One CRC instance is reused for every file and reset before each hash.
            Crc32 crc = new Crc32();

            // Each pass reaps downloaders, flushes check records in batches, rescans if due, and
            // then either starts downloaders and waits up to about 31 seconds or sleeps for a
            // minute when the queue is empty.
            while (_working)
            {
                //扫描已下载资源
                //清理下载器列表中已下载完成的资源 并做记录
                lock (ThreadLocker_DownloaderList)
                {
                    // The helper receives the timeout in minutes and the queue together with its
                    // lock; the worker itself uses only the returned list of finished downloaders.
                    var finishDownloaderList = GameCacheDownloaderHelper.CleanDownloaderList(DownloaderList, DownloaderTimeout, ThreadLocker_NeedDownloadResource, NeedDownloadResource);

                    // Each finished download adds one to the cached count between rescans, and the
                    // next rescan replaces the total with its own count.
                    ModuleStaticData.StaticResourceCachedCount += finishDownloaderList.Count;

                    foreach (var obj in finishDownloaderList)
                    {
                        // Held for the batched write below; only this worker thread reads or
                        // changes this list.
                        UnsavedCacheCheckDownloader.Add(obj);
                    }
                    finishDownloaderList.Clear();
                }

                // A local write failure reported by the downloaders ends the service: Stop runs on
                // this very thread, so its abort ends the worker, and the return covers the case
                // where it does not.
                if (LocalFileWriteErrorManager.BackgroundResourceDownloaderWriteLocalFileError)
                {
                    Stop();
                    return;
                }

                //如果未写入校验文件缓存大于100个则立即存储
                if (UnsavedCacheCheckDownloader.Count >= 100)
                {
                    // Load comes before Set, so this batch is added to the records already saved
                    // instead of replacing the file with only the new entries.
                    var newCheck = new GameCacheCheckSave(ModuleConstants.GameCacheCheckSavePath);
                    newCheck.Load();
                    foreach (var obj in UnsavedCacheCheckDownloader)
                    {
                        var info = new FileInfo(obj._LocalFilePath);
                        // A downloader whose file is missing is dropped from the batch without a
                        // record.
                        if (info.Exists)
                        {
                            uint timestamp = 0;
                            // The map's LastModified is preferred so the record matches what the
                            // rescan checks. The file's own write time, in seconds since the
                            // epoch, is the fallback for a path the map lacks, such as one queued
                            // through DynamicAddRes.
                            if (ModuleStaticData.StaticResourceMap.ContainsKey(obj.DownloaderObjectKey))
                            {
                                timestamp = ModuleStaticData.StaticResourceMap[obj.DownloaderObjectKey].LastModified;
                            }
                            else
                            {
                                timestamp = Convert.ToUInt32((info.LastWriteTimeUtc - startTime).TotalSeconds);
                            }
                            newCheck.Set(obj._LocalFilePath, (int)info.Length, timestamp);
                        }
                    }
                    newCheck.Save();
                    UnsavedCacheCheckDownloader.Clear();
                }

                // Rescans happen only while CheckNoExpires is set; otherwise the worker only reaps
                // downloaders and downloads whatever is already queued.
                if (StaticData.CheckNoExpires)
                {
                    //每2小时重新扫描资源列表
                    if (
                        (DateTime.Now - LastScanStaticResourceTime).TotalHours > 2
                        )
                    {
                        // Declared outside the try so the finally block can reach them; finally
                        // only drops the references.
                        GameCacheCheckSave cacheCheckLoad = null;
                        GameCacheCheckSave cacheCheckSave = null;

                        try
                        {
                            //扫描静态资源
                            ModuleServerApi.LoadKanColleStaticResourceMap();

                            //载入已缓存资源校验文件
                            cacheCheckLoad = new GameCacheCheckSave(ModuleConstants.GameCacheCheckSavePath);
                            // cacheCheckLoad holds the previous records for lookup. cacheCheckSave
                            // starts empty through New and receives only entries confirmed in this
                            // scan, so records for resources no longer in the map are gone once it
                            // is saved.
                            cacheCheckLoad.Load();

                            //写入资源校验文件（会写入新的不存在的资源）
                            cacheCheckSave = new GameCacheCheckSave(ModuleConstants.GameCacheCheckSavePath);
                            cacheCheckSave.New();

                            // Counts resources confirmed as cached; this total becomes
                            // StaticResourceCachedCount.
                            var counter = 0;

                            //比对校验文件是否完整 （是否都缓存了，因为有些文件已缓存但未记录）
                            if (ModuleStaticData.StaticResourceMap.Count > 0)
                            {
                                lock (ThreadLocker_NeedDownloadResource)
                                {
                                    // Emptied under the queue lock and refilled below with one
                                    // entry for each resource not confirmed on disk.
                                    NeedDownloadResource.Clear();
                                }

                                // A copy of the values is iterated, so the loop does not enumerate
                                // the live map directly.
                                List<DownloadResourceInfo> staticResources = new List<DownloadResourceInfo>(ModuleStaticData.StaticResourceMap.Values);
                                foreach (var fileInfo in staticResources)
                                {
                                    bool isExists = false;

                                    var localName = KanColleResHack.GetResLocalPath(fileInfo.Path);
                                    // A matching record in the old check file is accepted without
                                    // reading the disk, which keeps the rescan cheap for files
                                    // verified earlier.
                                    if (cacheCheckLoad.Check(localName, fileInfo.FileSize, fileInfo.LastModified))
                                    {
                                        //已记录的文件直接写入记录列表
                                        counter++;
                                        cacheCheckSave.Set(localName, fileInfo.FileSize, fileInfo.LastModified);
                                    }
                                    else
                                    {
                                        if (File.Exists(localName))
                                        {
                                            var info = new FileInfo(localName);
                                            //长度相同
                                            if (info.Length == fileInfo.FileSize)
                                            {
                                                //修改时间相同
                                                uint localmtime = Convert.ToUInt32((info.LastWriteTimeUtc - startTime).TotalSeconds);
                                                // A write time within 2 seconds either side counts
                                                // as a match; for example, LastModified 1000 accepts
                                                // local times from 998 to 1002. Otherwise, when the
                                                // map gives a non-zero CRC, the file is hashed and
                                                // compared instead.
                                                if (localmtime <= (fileInfo.LastModified + 2) &&
                                                    localmtime >= (fileInfo.LastModified - 2))
                                                {
                                                    isExists = true;
                                                }
                                                else if (fileInfo.Crc32 != 0)
                                                {
                                                    //计算文件CRC32
                                                    var fileBuffer = File.ReadAllBytes(info.FullName);

                                                    crc.Reset();
                                                    crc.Crc(fileBuffer);
                                                    var unsignedValue = crc.Value;
                                                    if (unsignedValue == fileInfo.Crc32)
                                                    {
                                                        isExists = true;
                                                    }
                                                }
                                            }

                                            if (isExists)
                                            {
                                                counter++;
                                                // The record stores the map's LastModified, not the
                                                // disk time, so Check on this record matches in the
                                                // next rescan.
                                                cacheCheckSave.Set(localName, (int)info.Length, fileInfo.LastModified);
                                            }
                                            else
                                            {
                                                // A file that fails both tests is deleted, and the
                                                // code below queues a fresh download for it.
                                                Tools.ExDeleteFile(info.FullName);
                                            }
                                        }

                                        //文件添加到请求列表
                                        if (!isExists)
                                        {
                                            lock (ThreadLocker_NeedDownloadResource)
                                            {
                                                // A path queued meanwhile by DynamicAddRes is
                                                // replaced by the listed entry.
                                                NeedDownloadResource[fileInfo.Path] = new DownloadResourceInfo()
                                                {
                                                    Path = fileInfo.Path,
                                                    Type = fileInfo.Type,
                                                    FileSize = fileInfo.FileSize,
                                                    LastModified = fileInfo.LastModified
                                                };
                                            }
                                        }
                                    }
                                }

                                //保存静态资源已缓存数量
                                ModuleStaticData.StaticResourceCachedCount = counter;

                                // Saved only when the map has entries; an empty map leaves the
                                // check file and the queue as they were, though the scan time is
                                // still updated.
                                cacheCheckSave.Save();
                            }

                            // Set only after a scan that threw nothing; after a failure the catch
                            // makes the worker retry in 10 seconds instead of two hours.
                            LastScanStaticResourceTime = DateTime.Now;
                        }
                        catch
                        {
                            //操作出错，则等待10秒钟
                            Thread.Sleep(10000);
                            // continue skips the proxy check and the download step for this pass,
                            // and the finally block still runs.
                            continue;
                        }
                        finally
                        {
                            if (cacheCheckLoad != null)
                            {
                                cacheCheckLoad = null;
                            }
                            if (cacheCheckSave != null)
                            {
                                cacheCheckSave = null;
                            }
                        }

                        // Proxy use is switched on once the cached share reaches the group's
                        // threshold. For example, 950 cached of 1000 gives 0.95, which enables it
                        // when UseProxyCachePercent is 0.95 or lower. This file only ever sets the
                        // value to true.
                        if (StaticData.Country == "CN" && 
                            ((double)ModuleStaticData.StaticResourceCachedCount / (double)ModuleStaticData.StaticResourceMap.Count) >= ProxyServerGroup.UseProxyCachePercent)
                        {
                            EnableProxy = true;
                        }
                    }
                }

                // A non-empty queue leads to a short wait after starting downloads; an empty queue
                // leads to a one-minute sleep.
                if (NeedDownloadResource.Count > 0)
                {
                    int maxCount = MaxDownloadThreadCount;
                    // The proxy group's own concurrency limit replaces the configured one only
                    // when proxying is on, the group lists download servers and no remote proxy is
                    // in use. CreateDownloader attaches a proxy under the first and last of these
                    // conditions.
                    if (
                        EnableProxy &&
                        ProxyServerGroup.DownloadServerList.Count > 0 &&
                        RemoteSolvoMexManager.RemoteSolvoMexProxy == null
                        )
                    {
                        maxCount = ProxyServerGroup.MaxDownloadThreadCount;
                    }

                    //判断下载量，判断防止错误，防止下载已下载好的资源
                    lock (ThreadLocker_DownloaderList)
                    {
                        // New downloaders start only while downloads are allowed and the list is
                        // below the limit; the loop below checks the limit after each creation.
                        if (EnableDownload && DownloaderList.Count < maxCount)
                        {
                            // The fastest server is measured once and kept in SpeedServerAddr;
                            // Reset does not clear it.
                            if (string.IsNullOrWhiteSpace(SpeedServerAddr))
                            {
                                CheckSpeedServerAddr();
                            }

                            // If no address was found, for example because the server list is
                            // empty, this pass starts nothing and the next pass measures again.
                            if (!string.IsNullOrWhiteSpace(SpeedServerAddr))
                            {
                                lock (ThreadLocker_NeedDownloadResource)
                                {
                                    //如果存在mainD2.swf，则优先下载
                                    if (NeedDownloadResource.ContainsKey("/kcs/mainD2.swf"))
                                    {
                                        // mainD2.swf is started ahead of the rest; when the loop
                                        // reaches it, CreateDownloader finds its downloader in the
                                        // list and skips it.
                                        CreateDownloader(NeedDownloadResource["/kcs/mainD2.swf"]);
                                    }

                                    // Queue entries stay in place when their downloader starts,
                                    // and the path check in CreateDownloader keeps the same path
                                    // from getting a second downloader.
                                    foreach (var kv in NeedDownloadResource)
                                    {
                                        DownloadResourceInfo info = kv.Value;

                                        CreateDownloader(info);

                                        if (DownloaderList.Count >= maxCount)
                                        { break; }
                                    }
                                }
                            }
                        }
                    }

                    Thread.Sleep(1000);
                    // After a 1-second pause, the worker waits up to 30 seconds on the exit event
                    // that every downloader receives, so a downloader can wake the loop early.
                    DownloaderExitEvent.WaitOne(30000);
                }
                else
                {
                    //无下载任务，则等待1分钟
                    Thread.Sleep(60000);
                }
            }
        }

        /// <summary>
        /// 创建下载器，和固定下载目标主机信息
        /// </summary>
        /// <param name="res_info"></param>
        static void CreateDownloader(DownloadResourceInfo res_info)
        {
            // Linear search of the running list by path. The callers hold the list lock, which
            // this method relies on because it both reads and adds to DownloaderList.
            bool hasDownloader = false;
            foreach (var obj in DownloaderList)
            {
                if (obj.DownloaderObjectKey == res_info.Path)
                {
                    hasDownloader = true;
                    break;
                }
            }
            if (!hasDownloader)
            {
                var lastModified = Tools.UnixTimestampToUtcDateTime(res_info.LastModified);
                var speedServer = SpeedServerAddr;
                // The server is chosen by precedence: the measured speed server by default, the
                // static download server for paths in InNewServerStaticPathList, and
                // GadgetServerAddr for Type 2. GadgetServerAddr wins over both because it is
                // checked last.
                if (ModuleConstants.InNewServerStaticPathList.Contains(res_info.Path))
                {
                    speedServer = ModuleStaticData.KanColleStaticResourceDownloadServer;
                }
                if (res_info.Type == 2)
                {
                    speedServer = ModuleConstants.GadgetServerAddr;
                }
                // The _t query carries the current Unix timestamp, so each request URL differs
                // from earlier ones for the same path.
                var resUrl = String.Format("http://{0}{1}?_t={2}", speedServer, res_info.Path, Tools.GetNowUnixTimestamp());
                // The file goes to the same local path that the rescan and GameCacheChecker
                // verify.
                var localPath = KanColleResHack.GetResLocalPath(res_info.Path);

                var downloader = new BackgroundResourceDownloader(resUrl, localPath, res_info.Path);
                downloader.FileLastModified = lastModified;
                // Sharing the service's event lets the downloader signal the worker's WaitOne.
                downloader.DownloaderExitEvent = DownloaderExitEvent;

                //下载资源代理服务器（如果不是局域网转发下载）
                if (
                    EnableProxy &&
                    RemoteSolvoMexManager.RemoteSolvoMexProxy == null
                    )
                {
                    // Each new downloader asks the group for a proxy, filtered by the
                    // AllowDownload flag.
                    downloader.DownloadProxy = ProxyServerGroup.GetNextProxy(DownloadProxyServerFlag.AllowDownload);
                }

                //异步下载需要请不要使用using创建资源，并且需要自己进行资源的释放
                //否则将阻塞HttpURLConnection的全局静态锁，阻塞AndroidHttpClient HURLConnection而产生死锁
                downloader.Start();

                // Added only after Start, so every entry in the list is a downloader that has been
                // started.
                DownloaderList.Add(downloader);
            }
        }

        /// <summary>
        /// 检查测速服务器地址
        /// </summary>
        public static void CheckSpeedServerAddr()
        {
            // With an empty server list nothing is chosen, SpeedServerAddr stays blank and Work
            // skips downloading.
            if (ModuleStaticData.ServerList.Count > 0)
            {
                // Timing is skipped only for CN clients under CheckNoExpires whose cache is more
                // than 95% filled, for example 960 of 1000; they fall through to the static
                // download server below.
                if (!StaticData.CheckNoExpires ||
                    StaticData.Country != "CN" ||
                    ((double)ModuleStaticData.StaticResourceCachedCount / (double)ModuleStaticData.StaticResourceMap.Count) <= 0.95)
                {
                    // maxSpeed sets the probe size: the Range header asks for bytes 0 to 1024, and
                    // a body shorter than 1024 bytes counts as a failure.
                    int maxSpeed = 1024;
                    string speedCheckPath = String.Empty;

                    // The first path in the resource map serves as the probe file for every
                    // server; an empty map returns here without setting even the fallback.
                    foreach (var kv in ModuleStaticData.StaticResourceMap)
                    {
                        speedCheckPath = kv.Value.Path;
                        break;
                    }

                    if (String.IsNullOrWhiteSpace(speedCheckPath))
                    {
                        return;
                    }

                    System.Diagnostics.Stopwatch speedWatch = new System.Diagnostics.Stopwatch();

                    // Starting at the largest value ensures the first successful probe is taken.
                    long minTime = Int64.MaxValue;

                    var time_header = new HttpHeaderMapInfo();
                    time_header.Set("Range", String.Format("bytes=0-{0}", maxSpeed));

                    foreach (var server in ModuleStaticData.ServerList)
                    {
                        var checkUrl = String.Format("http://{0}{1}", server, speedCheckPath);

                        var hasErr = false;

                        // Timing covers both sending the request and reading the body.
                        speedWatch.Reset();
                        speedWatch.Start();

                        try
                        {
                            using (var Http = HttpHelper.HttpSend(HttpRequestMethod.GET, checkUrl, time_header, null, 10000))
                            {
                                var testdata = HttpHelper.ReadAllByResponse(Http, false, null, 10 * 1000 * 2);
                                if (
                                    testdata == null ||
                                    testdata.Length < maxSpeed
                                    )
                                {
                                    // A missing or short body is turned into an exception so it is
                                    // handled the same way as network errors.
                                    throw new Exception();
                                }
                            }
                        }
                        catch
                        {
                            hasErr = true;
                        }

                        speedWatch.Stop();

                        // Only probes without errors compete, and the host of the fastest one is
                        // stored. For example, times of 300 ms, failed and 120 ms pick the third
                        // server.
                        if (
                            !hasErr &&
                            speedWatch.ElapsedMilliseconds < minTime
                            )
                        {
                            minTime = speedWatch.ElapsedMilliseconds;
                            SpeedServerAddr = server;
                        }
                    }
                }

                //如果上述方法没有找到测速服务器，则默认使用数据下载服务器
                if (String.IsNullOrWhiteSpace(SpeedServerAddr))
                {
                    // Reached when no probe succeeded or timing was skipped.
                    SpeedServerAddr = ModuleStaticData.KanColleStaticResourceDownloadServer;
                }
            }
        }
    }
}
