/*
 * Runs a full check of the local resource cache against the static resource map, then rebuilds the
 * background download queue and the cache check file from the result. A mapped resource counts as
 * present when its size matches and either its non-zero CRC32 or, lacking one, its write time
 * within 2 seconds agrees. Otherwise its local copy is deleted and its path queued. Files on disk
 * that no present resource claimed are deleted unless their last or inner extension marks them as
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    /// <summary>
    /// Overrides Checking from GameCacheCheckBase and signals completion by setting the inherited
    /// working flag to false on both exits.
    /// </summary>
    class GameCacheChecker : GameCacheCheckBase
    {
        /// <summary>
        /// 工作项目序号
        /// </summary>
        double WorkIndex = 0;

        /// <summary>
        /// 执行校验
        /// </summary>
        protected override void Checking()
        {
            // With no map entries there is nothing to compare, so the method ends without touching
            // the queue or the disk.
            if (ModuleStaticData.StaticResourceMap.Count < 1)
            {
                working = false;
                return;
            }

            Dictionary<string, DownloadResourceInfo> NeedDownloadResource = new Dictionary<string, DownloadResourceInfo>();

            //载入本地缓存文件列表
            //应当放在文件缓存目录 kcs 下，但是有的文件放在了 kcs/swf/ 下
            var localFiles = Tools.EnumFiles(Path.Combine(ModuleConstants.LocalResCacheDirectory, "kcs"));
            // The enumerated names are joined with the kcs directory so they can be matched
            // against GetResLocalPath results by the Contains and Remove calls below.
            for (int i = 0; i < localFiles.Count; i++)
            {
                localFiles[i] = Path.Combine(ModuleConstants.LocalResCacheDirectory, "kcs", localFiles[i]);
            }

            var startTime = new DateTime(1970, 1, 1);
            var existsFileCount = 0L;
            var getCacheCheckSave = new GameCacheCheckSave(ModuleConstants.GameCacheCheckSavePath);
            // New starts an empty record set, so the saved file lists only files verified in this
            // run.
            getCacheCheckSave.New();

            Crc32 crc = new Crc32();

            List<DownloadResourceInfo> staticResources = new List<DownloadResourceInfo>(ModuleStaticData.StaticResourceMap.Values);
            foreach(var fileInfo in staticResources)
            {
                bool isExists = false;

                var localName = KanColleResHack.GetResLocalPath(fileInfo.Path);
                if (File.Exists(localName))
                {
                    var info = new FileInfo(localName);
                    //长度相同
                    if (info.Length == fileInfo.FileSize)
                    {
                        // Unlike the background rescan, this check uses the CRC first and falls
                        // back to the write time only when the CRC is zero; a size mismatch marks
                        // the file missing without either test.
                        if (fileInfo.Crc32 != 0)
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
                        else
                        {
                            //修改时间相同
                            uint localmtime = Convert.ToUInt32((info.LastWriteTimeUtc - startTime).TotalSeconds);
                            isExists = (
                                localmtime <= (fileInfo.LastModified + 2) &&
                                localmtime >= (fileInfo.LastModified - 2)
                                );
                        }
                    }

                    //在文件存在的情况下
                    if (isExists)
                    {
                        existsFileCount++;
                        // Removing each verified file leaves in localFiles only the files no
                        // resource claimed, and the cleanup below deletes those.
                        if (localFiles.Contains(localName))
                        {
                            localFiles.Remove(localName);
                        }
                        //文件添加到记录列表
                        getCacheCheckSave.Set(localName, (int)info.Length, fileInfo.LastModified);
                    }
                    else
                    {
                        Tools.ExDeleteFile(info.FullName);
                    }
                }

                //文件添加到请求列表
                if (!isExists)
                {
                    lock (BackgroundResourceCacheService.ThreadLocker_NeedDownloadResource)
                    {
                        // Entries go into a local dictionary that is swapped into the service at
                        // the end, so the service's queue is not rebuilt piece by piece during the
                        // long scan.
                        NeedDownloadResource.Add(fileInfo.Path, new DownloadResourceInfo()
                        {
                            Path = fileInfo.Path,
                            Type = fileInfo.Type,
                            FileSize = fileInfo.FileSize,
                            LastModified = fileInfo.LastModified
                        });
                    }
                }

                WorkIndex++;
                {
                    // Progress is resources processed over map size; for example, 250 of 1000
                    // gives 0.25.
                    double progress = WorkIndex / ModuleStaticData.StaticResourceMap.Count;
                    ProgressText = Tools.FormatProgressPercentText(progress);
                }
            }

            //将剩余遍历到的非仓库管理系统文件排除 防止误删了正常文件（有后台下载到了swf未复制的文件，判断 hack.swf 后缀的文件）
            foreach (var localFile in localFiles)
            {
                // Both the last extension and the one before it are checked: a.swf.hack is kept by
                // its last extension and a.hack.swf by its inner one.
                var extName = Path.GetExtension(localFile).ToLower();
                if (extName == ".hack" || extName == ".2d" ||  extName == ".ini")
                {
                    continue;
                }

                var subextname = Path.GetExtension(Path.GetFileNameWithoutExtension(localFile)).ToLower();
                if (subextname == ".hack" || subextname == ".2d")
                {
                    continue;
                }
                
                try
                {
                    File.Delete(localFile);
                }
                catch { }
            }

            // The queue and the cached count are replaced together under the service's queue lock.
            lock (BackgroundResourceCacheService.ThreadLocker_NeedDownloadResource)
            {
                BackgroundResourceCacheService.NeedDownloadResource.Clear();
                BackgroundResourceCacheService.NeedDownloadResource = new Dictionary<string, DownloadResourceInfo>(NeedDownloadResource);
                ModuleStaticData.StaticResourceCachedCount = existsFileCount;
            }

            // Written after the swap; because the set began with New, it holds only files verified
            // in this run.
            getCacheCheckSave.Save();

            working = false;
        }

    }
}
