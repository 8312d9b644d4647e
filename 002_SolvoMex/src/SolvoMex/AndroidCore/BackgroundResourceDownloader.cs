/*
 * Fetches one URL with a GET request on its own background thread. With DownloadProxy set, the
 * request goes to the proxy's download URL; otherwise, with a remote peer set, it goes through
 * that peer as an HTTP proxy; otherwise it goes direct. The body streams into a ".download" file
 * beside the target, which replaces the target only after the whole body has been written.
 * DownloadProxy, FileLastModified and DownloaderExitEvent are read on the thread, so they must be
 * set before Start. The exit event is set when the thread ends, whatever the outcome.
 */
using System;
using System.IO;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Downloads one game resource to its local cache file on a thread of its own: through the
    /// download proxy's URL when one is set, or through the LAN peer chosen as relay.
    /// </summary>
    internal class BackgroundResourceDownloader
    {
        readonly string url;
        readonly Thread thread;

        public string _LocalFilePath;
        public string DownloaderObjectKey;
        public DateTime FileLastModified;
        /// <summary>
        /// Set once in Work's finally block, after cleanup; when it is null, nothing is signalled.
        /// </summary>
        public AutoResetEvent DownloaderExitEvent;
        public DownloadProxyServerInfo DownloadProxy;
        /// <summary>
        /// Set only on a 404 reply; any other failure leaves it false.
        /// </summary>
        public bool FileNotFound;
        /// <summary>
        /// Updated at start, after each chunk written and at exit, so its age shows how long since
        /// data last arrived.
        /// </summary>
        public DateTime LastGetDataTime = DateTime.Now;

        public BackgroundResourceDownloader(string url, string localPath, string key)
        {
            this.url = url;
            _LocalFilePath = localPath;
            DownloaderObjectKey = key;
            // A background thread does not keep the process alive.
            thread = new Thread(Work) { IsBackground = true };
        }

        public ThreadState ThreadState
        {
            get { return thread.ThreadState; }
        }

        public void Start()
        {
            LastGetDataTime = DateTime.Now;
            // A Thread can be started only once, so a second Start call throws.
            thread.Start();
        }

        public void Stop()
        {
            if (thread.IsAlive)
            {
                // The abort raises inside Work, whose finally block still removes the temp file
                // and sets the exit event.
                thread.Abort();
            }
        }

        /// <summary>
        /// False, with the write error recorded for the page, when the local file can't be
        /// written.
        /// </summary>
        static bool WriteLocal(Action write)
        {
            try
            {
                write();
                return true;
            }
            catch
            {
                // This flag is static, so it is shared by every downloader.
                LocalFileWriteErrorManager.BackgroundResourceDownloaderWriteLocalFileError = true;
                return false;
            }
        }

        void Work()
        {
            var temp_path = _LocalFilePath + ".download";
            Java.Net.HttpURLConnection conn = null;
            try
            {
                var uri = new Uri(url);
                var headers = new HttpHeaderMapInfo();
                Java.Net.Proxy proxy = null;
                var remote = RemoteSolvoMexManager.RemoteSolvoMexProxy;
                if (DownloadProxy != null)
                {
                    // Keeps the original path and query but takes the proxy's host, so the Host
                    // header is set to match the rewritten URL.
                    uri = new Uri(DownloadProxy.GetDownloadUrl(uri.AbsolutePath, uri.Query));
                    headers.Set("Host", uri.Authority);
                }
                else if (remote != null)
                {
                    // The peer's address is used as a plain HTTP proxy for the request.
                    proxy = new Java.Net.Proxy(Java.Net.Proxy.Type.Http, new Java.Net.InetSocketAddress(remote.Address.Host, remote.Address.Port));
                }

                // 30 s connect and read timeouts.
                conn = HttpHelper.HttpSend(HttpRequestMethod.GET, uri.ToString(), headers, null, 30 * 1000, proxy);
                if ((int)conn.ResponseCode == 404)
                {
                    FileNotFound = true;
                    return;
                }
                // Any other non-200 reply ends quietly; finally still disconnects and cleans up.
                if ((int)conn.ResponseCode != 200)
                {
                    return;
                }

                Stream output = null;
                if (!WriteLocal(() =>
                {
                    // Creates the target's folder; the temp file sits in it too, so the later move
                    // stays in one directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(_LocalFilePath));
                    output = new FileStream(temp_path, FileMode.Create, FileAccess.Write);
                }))
                {
                    return;
                }
                using (output)
                using (var input = conn.InputStream)
                {
                    var buffer = new byte[20480];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (!WriteLocal(() => output.Write(buffer, 0, read)))
                        {
                            return;
                        }
                        // A write failure returns before this line, so the time only moves on
                        // after a successful write.
                        LastGetDataTime = DateTime.Now;
                    }
                }
                WriteLocal(() =>
                {
                    // The timestamp is set on the temp file before the move, so the final file
                    // appears with it.
                    File.SetLastWriteTimeUtc(temp_path, FileLastModified);
                    if (File.Exists(_LocalFilePath))
                    {
                        // File.Move won't overwrite an existing file, so the old copy is deleted
                        // first.
                        File.Delete(_LocalFilePath);
                    }
                    File.Move(temp_path, _LocalFilePath);
                });
            }
            catch
            {
            }
            finally
            {
                if (conn != null)
                {
                    conn.Disconnect();
                    conn.Dispose();
                }
                // After a successful move the temp file is already gone; after any failure its
                // partial data is removed here.
                if (File.Exists(temp_path))
                {
                    try
                    {
                        File.Delete(temp_path);
                    }
                    catch
                    {
                    }
                }
                LastGetDataTime = DateTime.Now;
                DownloaderExitEvent?.Set();
            }
        }
    }
}
