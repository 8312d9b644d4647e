/*
 * Provides two base classes for game modules. GameCacheCheckBase runs at most one cache-check job
 * at a time. StartCheck uses reflection to find a class named GameCacheChecker in the module's
 * namespace and runs its Checking override on a new thread; GetWorkInfo and StopCheck then read
 * and clear that shared static state. ModuleCoreBase holds a module key, creates the module's data
 * folder and defines virtual hooks for lifecycle, pages, proxying and requests. It also streams
 * local files to an HttpProcessor client, preferring a ".hack" sibling file, and hashes paths into
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;

namespace SolvoMex.AndroidCore.Modules
{
    internal class GameCacheCheckBase
    {
        /// <summary>
        /// Subclasses update this text; GetWorkInfo reports it only while the worker thread is in
        /// the Running state.
        /// </summary>
        protected string ProgressText = "0.00%";

        /// <summary>
        /// Set to true before the worker thread starts and to false in StopCheck, so a subclass's
        /// check loop can see that a stop was requested.
        /// </summary>
        protected bool working = false;
        public string ModuleTag = "";

        /// <summary>
        /// Static, so there is one checker across all modules: StartCheck does nothing and returns
        /// false while this is non-null.
        /// </summary>
        private static GameCacheCheckBase NowChecker = null;

        private static System.Threading.Thread WorkThread = null;
        private static System.Threading.Mutex ThreadLocker = new System.Threading.Mutex(true);

        /// <summary>
        /// ModuleKey selects the namespace: "KanColle" resolves
        /// "SolvoMex.AndroidCore.Modules.KanColle.GameCacheChecker". Returns false when a check is
        /// already set, the type is missing, the type does not derive from this class, or any step
        /// throws. Returns true only after the thread has started.
        /// </summary>
        public static bool StartCheck(string ModuleKey, string ModuleTag)
        {
            try
            {
                if (NowChecker == null)
                {
                    var ModuleInitializeType = Type.GetType("SolvoMex.AndroidCore.Modules." + ModuleKey + ".GameCacheChecker");
                    if (ModuleInitializeType != null)
                    {
                        var ReflectObj = Activator.CreateInstance(ModuleInitializeType);
                        if (ReflectObj != null)
                        {
                            NowChecker = ReflectObj as GameCacheCheckBase;
                            if (NowChecker != null)
                            {
                                // These are set before Start, so the thread sees working as true
                                // and the tag from its first instruction.
                                NowChecker.working = true;
                                NowChecker.ModuleTag = ModuleTag;
                                WorkThread = new System.Threading.Thread(NowChecker.Checking);
                                WorkThread.Start();
                                return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears the flag before aborting the thread, then nulls both statics so StartCheck can
        /// run again.
        /// </summary>
        public static void StopCheck()
        {
            if (NowChecker != null)
            {
                NowChecker.working = false;
                NowChecker = null;
            }
            if (WorkThread != null)
            {
                try { WorkThread.Abort(); }
                catch { }
                WorkThread = null;
            }
        }

        /// <summary>
        /// Returns JSON whose WORKING flag is true only while both statics are set and the thread
        /// is running; PROGRESS_TEXT is added only in that case.
        /// </summary>
        public static LitJson.JsonData GetWorkInfo()
        {
            var ReturnJson = new LitJson.JsonData();
            lock (ThreadLocker)
            {
                if (NowChecker == null || WorkThread == null)
                {
                    ReturnJson["WORKING"] = false;
                }
                else
                {
                    // Any state other than Running, including finished or waiting in a sleep or
                    // join, counts as done, and StopCheck clears the statics.
                    if (WorkThread.ThreadState != System.Threading.ThreadState.Running)
                    {
                        ReturnJson["WORKING"] = false;
                        StopCheck();
                    }
                    else
                    {
                        ReturnJson["WORKING"] = true;
                        ReturnJson["PROGRESS_TEXT"] = NowChecker.ProgressText;
                    }
                }
            }
            return ReturnJson;
        }

        /// <summary>
        /// The subclass that StartCheck instantiates supplies the check work; this base version
        /// only throws.
        /// </summary>
        protected virtual void Checking()
        {
            throw new Exception();
        }
    }

    internal class ModuleCoreBase
    {
        /// <summary>
        /// Part of ModuleDataPath, so a different value here points every module at a separate data
        /// folder.
        /// </summary>
        public const string ModuleDataVersionString = "1.0.0.5";

        [Obfuscation(Exclude = true, Feature = "renaming")]
        public readonly string ModuleKey = "";
        /// <summary>
        /// Creates the data folder. On failure it sets Predefine.GlobalIOException and rethrows, so
        /// the module object is never constructed.
        /// </summary>
        public ModuleCoreBase(string ModuleKey)
        {
            this.ModuleKey = ModuleKey;

            try
            {
                if (!Directory.Exists(ModuleDataPath)) Directory.CreateDirectory(ModuleDataPath);
            }
            catch (Exception ex)
            {
                Predefine.GlobalIOException = true;
                throw ex;
            }
        }

        public virtual string ModuleDataPath
        {
            get
            {
                return Path.Combine(Predefine.DocumentBaseDirectory, "data", ModuleDataVersionString, ModuleKey);
            }
        }

        /// <summary>
        /// These hook defaults do nothing, or return null, false or an empty JSON object; a module
        /// overrides only the hooks it needs.
        /// </summary>
        public virtual LitJson.JsonData GetInitializePostInfo()
        {
            return null;
        }
        public virtual void Initialize(LitJson.JsonData info)
        {
        }
        public virtual void Start()
        {
        }
        public virtual void Close()
        {
        }

        public virtual void ResetModuleService()
        {
        }

        public virtual void GetModulePageInfo(ref LitJson.JsonData PageInfos)
        {
        }
        public virtual void GetModulePageRefreshInfo(ref LitJson.JsonData PageRefreshInfos)
        {
        }

        public virtual bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
        {
            return false;
        }

        public virtual string GetWebAppManifestData(LitJson.JsonData info)
        {
            return "{}";
        }

        public virtual bool CheckNativeSocketProxy(string remote_addr, int remote_port, ref bool ExcludedAll, ref Socket remote_socket, out Stream NetStream)
        {
            // An out parameter must be assigned before returning, even when the default declines.
            NetStream = null;
            return false;
        }

        public virtual bool handleConnectRequest(HttpProcessor p, string remote_addr, int remote_port, ref Socket remote_socket, out Stream NetStream)
        {
            NetStream = null;
            return false;
        }

        public virtual bool handleHttpRequest(HttpRequestMethod method, HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders)
        {
            return false;
        }

        public virtual bool handleDmmGadgetsPost(ref Uri Url, ref Dictionary<string, string> PostArgs, Uri PostUrl, ref bool UseWebProxy)
        {
            return false;
        }

        public virtual bool handleDmmGadgetsMakeRequestReturn(Dictionary<string, string> PostArgs, Uri PostUrl, ref HttpHeaderMapInfo ReturnHeaders, ref LitJson.JsonData ReturnJson)
        {
            return false;
        }

        /// <summary>
        /// Returns true after sending either a 304 or the whole file, and false when no file
        /// exists, in which case nothing is written to the client. Some headers are fixed:
        /// Content-Type, Last-Modified and Content-Length are always added. A ReturnHeader entry
        /// with one of those names therefore makes Add throw.
        /// </summary>
        protected bool LoadLocalCacheFileToClient(string LocalPath, DownloadResourceInfo StaticResourceInfo, HttpProcessor p, Dictionary<string, string> ReturnHeader = null, CheckTypeEnum CheckHackFileTime = CheckTypeEnum.Auto)
        {
            Stream inputStream = null;
            long contentLen = 0;
            FileInfo CheckFileInfo = null;

            // For "/cache/main.js" the candidate is "/cache/main.hack.js"; the directory and
            // extension are kept.
            var HackFilePath = Path.Combine(Path.GetDirectoryName(LocalPath), Path.GetFileNameWithoutExtension(LocalPath) + ".hack" + Path.GetExtension(LocalPath));
            if (CheckFileInfo == null && File.Exists(HackFilePath))
            {
                bool NeedCheckHackFileTime = false;
                // Auto compares timestamps only for .swf and .js files; any other extension uses
                // the hack file unconditionally.
                if (CheckHackFileTime == CheckTypeEnum.Auto)
                {
                    var extension = Path.GetExtension(LocalPath).ToLower();
                    if (extension == ".swf" || extension == ".js")
                    {
                        NeedCheckHackFileTime = true;
                    }
                    else NeedCheckHackFileTime = false;
                }
                else if (CheckHackFileTime == CheckTypeEnum.Check)
                {
                    NeedCheckHackFileTime = true;
                }
                else if (CheckHackFileTime == CheckTypeEnum.NoCheck)
                {
                    NeedCheckHackFileTime = false;
                }

                // The hack file is used when no time check applies, when LastModified is below 1
                // (unknown), or when the hack file was written after the resource's Unix-time
                // LastModified. Otherwise, for example when the resource changed at 12:00 UTC and
                // the hack file was written at 11:00, the method falls back to LocalPath.
                if (!NeedCheckHackFileTime || StaticResourceInfo.LastModified < 1 || File.GetLastWriteTimeUtc(HackFilePath) > Tools.UnixTimestampToUtcDateTime(StaticResourceInfo.LastModified))
                {
                    CheckFileInfo = new FileInfo(HackFilePath);
                }
            }
            if (CheckFileInfo == null && File.Exists(LocalPath))
            {
                CheckFileInfo = new FileInfo(LocalPath);
            }

            if (CheckFileInfo != null)
            {
                // Handles a conditional GET: anything after ';' is cut off, the date is parsed and
                // converted to UTC, and a difference within two seconds of the file's write time
                // sends 304 with no body. The window is needed because Last-Modified is written in
                // the R format, which drops fractions of a second.
                if (p.httpHeaders.ContainsKey("if-modified-since"))
                {
                    var IfModifiedSince = p.httpHeaders.Get("if-modified-since");
                    if (IfModifiedSince.IndexOf(";") > -1)
                    {
                        IfModifiedSince = IfModifiedSince.Substring(0, IfModifiedSince.IndexOf(";"));
                    }
                    var OodleDateTime = DateTime.Parse(IfModifiedSince);
                    var OodleDateTimeUTC = OodleDateTime.ToUniversalTime();
                    var TimeDiff = (OodleDateTimeUTC - CheckFileInfo.LastWriteTimeUtc).TotalSeconds;
                    if (TimeDiff > -2 && TimeDiff < 2)
                    {
                        p.writeClientReturn(System.Net.HttpStatusCode.NotModified, (Dictionary<string, string>)null, null);
                        return true;
                    }
                }

                // FileShare.ReadWrite lets the file be opened even while another handle is writing
                // to it.
                inputStream = new FileStream(CheckFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                contentLen = inputStream.Length;

                var addheaders = new Dictionary<string, string>();
                if (ReturnHeader != null)
                {
                    foreach (KeyValuePair<string, string> kvp in ReturnHeader)
                    {
                        addheaders.Add(kvp.Key, kvp.Value);
                    }
                }

                var extension = CheckFileInfo.Extension.ToLower();
                string MIME = string.Empty;
                // Extensions not in the map fall back to application/octet-stream. A mapped value
                // that is empty or whitespace sends no Content-Type header at all.
                if (Constants.ContentTypeByExtensionMap.ContainsKey(extension))
                {
                    MIME = Constants.ContentTypeByExtensionMap[extension];
                }
                else
                {
                    MIME = @"application/octet-stream";
                }
                if (!string.IsNullOrWhiteSpace(MIME)) addheaders.Add("Content-Type", MIME);
                addheaders.Add("Last-Modified", string.Format("{0:R}", CheckFileInfo.LastWriteTimeUtc));
                addheaders.Add("Content-Length", contentLen.ToString());
                p.writeClientReturn(HttpStatusCode.OK, addheaders, null);
            }

            if (inputStream != null)
            {
                using (inputStream)
                {
                    Stream outputStream = p.outputStream.BaseStream;
                    // The file is copied in 20 KB blocks, and the client stream is flushed after
                    // each block.
                    byte[] buf = new byte[20 * 1024];
                    int readByteCount = inputStream.Read(buf, 0, buf.Length);
                    while (readByteCount > 0)
                    {
                        // When contentLen is negative, each block is framed as an HTTP chunk: a
                        // hex size, CRLF, the data, then CRLF. For example, a 20480-byte block is
                        // prefixed with "5000\r\n", and "0\r\n\r\n" closes the body after the
                        // loop.
                        if (contentLen < 0)
                        {
                            var HexLen = System.Text.Encoding.ASCII.GetBytes(readByteCount.ToString("x") + "\r\n");
                            outputStream.Write(HexLen, 0, HexLen.Length);
                        }

                        outputStream.Write(buf, 0, readByteCount);

                        if (contentLen < 0)
                        {
                            var CRLF = System.Text.Encoding.ASCII.GetBytes("\r\n");
                            outputStream.Write(CRLF, 0, CRLF.Length);
                        }

                        p.flashClientStream();

                        readByteCount = inputStream.Read(buf, 0, buf.Length);
                    }

                    if (contentLen < 0)
                    {
                        var Byte0CRLFCRLF = System.Text.Encoding.ASCII.GetBytes("0\r\n\r\n");
                        outputStream.Write(Byte0CRLFCRLF, 0, Byte0CRLFCRLF.Length);
                    }

                    p.flashClientStream();

                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        public string GetModuleTextResource(string ResourcePath)
        {
            // Resolves to Modules/<ModuleKey>/<ResourcePath> in the resource store, so each module
            // reads from its own folder.
            return ResourceHelper.GetTextFile(Path.Combine("Modules", ModuleKey, ResourcePath));
        }

        /// <summary>
        /// SHA-1 of the path with a fixed suffix appended, encoded as UTF-8 and returned as 40
        /// lowercase hex characters without dashes. The same path always yields the same token,
        /// which fits as a token key for GameApiCacheManager.
        /// </summary>
        public static string GetCacheProxyHashToken(string path)
        {
            System.Security.Cryptography.HashAlgorithm ha = new SHA1CryptoServiceProvider();
            byte[] ba = ha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path + "e4j6TivJ"));
            return BitConverter.ToString(ba).Replace("-", "").ToLower();
        }
    }
}
