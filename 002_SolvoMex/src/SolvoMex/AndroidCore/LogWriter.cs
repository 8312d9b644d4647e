/*
 * Appends timestamped entries to error.log and debug.log under the app's external files directory,
 * and can also post text to a remote proxy over HTTP. Init must succeed first to create the two
 * static writers; until then WriteErrorLog and WriteDebugLog write nothing. Each LogWriter keeps
 * one StreamWriter open for its lifetime and writes each entry as a single locked block.
 * PrintAndWriteDebugLog sends the same text to both the debug file and the remote endpoint.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;


namespace SolvoMex.AndroidCore
{
    class LogWriter
    {
        private string _logFilePath = string.Empty;
        public LogWriter(string logfilepath)
        {
            _logFilePath = logfilepath;
            this.WriteLock = new Mutex(true);
            // The parent directory is created when missing, so the writer can open a file in a
            // directory that does not exist yet.
            if (!Directory.Exists(Path.GetDirectoryName(_logFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            }
            // Append mode keeps earlier log content across runs instead of truncating the file.
            this.LogStream = new StreamWriter(_logFilePath, true);
        }
        Mutex WriteLock;
        /// <summary>
        /// 写入日志流
        /// </summary>
        StreamWriter LogStream;

        public void Writer(string text)
        {
            // The Mutex object serves here only as the lock key, so the header, text, blank line
            // and Flush of one entry are not interleaved with another thread's entry on the same
            // writer.
            lock (WriteLock)
            {
                // Each entry is a header line with the local time as yyyy/MM/dd HH:mm:ss and a
                // dashed rule, then the text, then a blank line. Flushing after each entry puts it
                // in the file at once.
                this.LogStream.WriteLine(string.Format("{0} ---------------------------------------------", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                this.LogStream.WriteLine(text);
                this.LogStream.WriteLine();
                this.LogStream.Flush();
            }
        }

        static LogWriter ErrorLogFile;
        static LogWriter DebugLogFile;

        public static void Init(ContextWrapper conw)
        {
            // GetExternalFilesDir can return null while storage is unavailable. This waits up to
            // 10 × 200 ms = 2 s. If it is still null, file logging is skipped.
            for (int i = 0; i < 10; i++)
            {
                if (conw.GetExternalFilesDir(null) != null)
                {
                    break;
                }
                Thread.Sleep(200);
            }
            if (conw.GetExternalFilesDir(null) == null)
            {
                return;
            }
            // Repeated Init calls keep the first writers. Log calls made without a writer write
            // nothing.
            if (ErrorLogFile == null)
            {
                ErrorLogFile = new LogWriter(Path.Combine(conw.GetExternalFilesDir(null).AbsolutePath, "error.log"));
            }
            if (DebugLogFile == null)
            {
                DebugLogFile = new LogWriter(Path.Combine(conw.GetExternalFilesDir(null).AbsolutePath, "debug.log"));
            }
        }

        public static void WriteErrorLog(string text)
        {
            ErrorLogFile?.Writer(text);
        }

        public static void WriteDebugLog(string text)
        {
            DebugLogFile?.Writer(text);
        }

        public static void WriteLogToRemoteSolvoMex(string text)
        {
            // Nothing is sent while no proxy is set.
            if (RemoteSolvoMexManager.RemoteSolvoMexProxy != null)
            {
                // Each call starts its own thread, so the caller never waits on the network.
                new System.Threading.Thread(new ThreadStart(() =>
                {
                    try
                    {
                        var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
                        // The text is posted as UTF-8 to /SolvoMexRemoteLog on the proxy's host
                        // and port. Any error is swallowed.
                        var res = HttpHelper.HttpSend(HttpRequestMethod.POST, "http://" + RemoteSolvoMexManager.RemoteSolvoMexProxy.Address.Host + ":" + RemoteSolvoMexManager.RemoteSolvoMexProxy.Address.Port.ToString() + "/SolvoMexRemoteLog", null, stream, 10000, null);
                        HttpHelper.ReadAllByResponse(res, false, null, 20000);
                    }
                    catch
                    {
                    }
                })).Start();
            }
        }

        public static void PrintAndWriteDebugLog(string text)
        {
            WriteDebugLog(text);
            WriteLogToRemoteSolvoMex(text);
        }
    }
}
