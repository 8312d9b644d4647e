/*
 * Static helpers shared across the app. They cover Unix timestamp conversion, progress text, MD5
 * and SHA-1 hex digests, GZip inflation, local path normalisation, URL query splitting and
 * merging, and byte-array search with single replacement. They also cover file deletion with a
 * rename fallback, recursive file listing, and reading user-installed certificate serials from the
 * Android CA store. Two members call Windows libraries through P/Invoke: shell32 for command-line
 * splitting and wininet for refreshing internet settings. ReplaceBytes builds on FindBytes and
 * FindLastBytes, and the URL helpers rely on UrlUtility for encoding and decoding.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Android.OS;

namespace SolvoMex.AndroidCore
{
    class Tools
    {
        // 导入函数CommandLineToArgvW
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out Int32 pNumArgs);

        //记录当前系统大小写习惯
        public static TextInfo CultureTextInfo = Thread.CurrentThread.CurrentCulture.TextInfo;

        #region Unix时间戳转换
        /// <summary>
        /// UNIX时间戳转换为UTC时间
        /// </summary>
        /// <param name="UnixTimestamp">UNIX时间戳</param>
        /// <returns></returns>
        public static DateTime UnixTimestampToUtcDateTime(uint UnixTimestamp)
        {
            //转换为DateTime时，秒部分应使用double类型
            DateTime dt = new DateTime(1970, 1, 1);//UNIX元年
            // Seconds are added to the epoch built above; for example, 86400 yields exactly one
            // day after it. The returned value's Kind is Unspecified, not Utc.
            dt = dt.AddSeconds((double)UnixTimestamp);
            return dt;
        }
        /// <summary>
        /// UTC时间转换为Unix时间戳
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static uint UtcDateTimeToUnixTimestamp(DateTime dt)
        {
            // The difference from Constants.UnixTimestampStartTime is rounded to whole seconds by
            // Convert.ToUInt32. Convert.ToUInt32 throws OverflowException for times before that
            // start or past the uint range. dt is used as given; no Kind conversion happens here.
            return Convert.ToUInt32((dt - Constants.UnixTimestampStartTime).TotalSeconds);
        }
        /// <summary>
        /// 取当前UTC时间对应的Unix时间戳
        /// </summary>
        /// <returns></returns>
        public static uint GetNowUnixTimestamp()
        {
            return UtcDateTimeToUnixTimestamp(DateTime.UtcNow);
        }
        #endregion

        /// <summary>
        /// 格式化下载进度文本（处理百分比可能会进位到 100% 的 falsy 情况）
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        public static string FormatProgressPercentText(double progress)
        {
            // Values that would round up to 100.00% under F formatting are nudged down, so an
            // unfinished download doesn't show 100%. For example, 0.99996 becomes 0.99986 and
            // prints as 99.99%. Values above 1 are clamped to 1, exactly 1 prints 100.00%, and
            // negative values pass through unchanged.
            if (progress >= 0.99995 && progress < 1)
            {
                progress -= 0.0001;
            }
            else if (progress > 1)
            {
                progress = 1;
            }
            return string.Format("{0:F}%", progress * 100);
        }

        public static void DebugWrite(string text)
        {
        }

        #region Md5
        /// <summary>
        /// 文本转Md5字符串
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ToMd5String(string str)
        {
            // The text is hashed as UTF-8 bytes.
            return ToMd5String(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// 从字节数据到Md5
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string ToMd5String(byte[] data)
        {
            using (MD5 valid = new MD5CryptoServiceProvider())
            {
                // BitConverter produces dash-separated pairs. Removing the dashes and lowering the
                // case gives a 32-character lowercase hex digest.
                return BitConverter.ToString(valid.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }
        #endregion

        #region Gzip
        /// <summary>
        /// GZip解压
        /// </summary>
        /// <param name="gzdata"></param>
        /// <returns></returns>
        public static byte[] UnGzip(byte[] gzdata)
        {
            using (MemoryStream ms = new MemoryStream(gzdata))
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
                {

                    byte[] buffer = new byte[1024];
                    using (MemoryStream resultStream = new MemoryStream())
                    {
                        // Decompressed data is read in 1024-byte chunks until Read returns 0 at
                        // end of stream, then gathered into one array. Data that isn't valid GZip
                        // makes the stream throw.
                        int r = gzip.Read(buffer, 0, buffer.Length);
                        while (r > 0)
                        {
                            resultStream.Write(buffer, 0, r);
                            r = gzip.Read(buffer, 0, buffer.Length);
                        }
                        resultStream.Flush();
                        return resultStream.ToArray();
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// 格式化本地路径
        /// </summary>
        /// <param name="org">待格式化的路径</param>
        /// <param name="toRelativePath">转换为相对路径</param>
        /// <returns></returns>
        public static string FormatLocalPath(string org, bool toRelativePath = false)
        {
            string result = org;
            if (result != null && result.Length > 0)
            {
                // The path is split on both separator kinds and empty segments are dropped, so
                // doubled or trailing separators vanish. The segments are rejoined with a
                // backslash when Predefine.IsUnixOS is false and with '/' otherwise. For example,
                // on a Unix OS "a//b\c/" becomes "a/b/c".
                string[] orgp = result.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (!Predefine.IsUnixOS)
                {
                    result = string.Join("\\", orgp);
                }
                else
                {
                    result = string.Join("/", orgp);
                }
                // A leading separator in the input is kept for absolute output, so "/a/b" stays
                // "/a/b", while toRelativePath=true gives "a/b". Null or empty input is returned
                // unchanged.
                if (!toRelativePath)
                {
                    if (org[0] == '/' || org[0] == '\\')
                    {
                        if (!Predefine.IsUnixOS)
                        {
                            result = "\\" + result;
                        }
                        else
                        {
                            result = "/" + result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 将一个字符串作为命令行解析并转换为数组
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns></returns>
        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            // CommandLineToArgvW returns a native block of argc pointers to UTF-16 strings. Each
            // pointer is read at offset i × IntPtr.Size and copied into a managed string.
            var argv = CommandLineToArgvW(commandLine, out argc);
            // A zero pointer means the call failed. Win32Exception picks up the error code that
            // SetLastError=true preserved.
            if (argv == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }

                return args;
            }
            finally
            {
                // The finally frees the native block whether or not the copying succeeded.
                Marshal.FreeHGlobal(argv);
            }
        }

        /// <summary>
        /// 分隔URL中的参数
        /// </summary>
        /// <param name="query">查询字符串</param>
        /// <returns></returns>
        public static Dictionary<string, string> SplitUrlQuery(string query)
        {
            Dictionary<string, string> queryNameValuePairs = new Dictionary<string, string>();
            // Everything up to and including the first '?' is dropped, so both a full URL and a
            // bare query work. Empty segments, as from "&&", are skipped by the split.
            int iof = query.IndexOf('?');
            if (iof > -1)
            {
                query = query.Substring(iof + 1);
            }
            string[] keyValuePairs = query.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);


            foreach (string keyValuePair in keyValuePairs)
            {
                string key = string.Empty;
                string value = string.Empty;
                // Only the first "=" splits, so "a=b=c" gives the value "b=c"; "=x" has an empty key
                // and is skipped.
                string[] pairs = keyValuePair.Split(new char[] { '=' }, 2);
                if (pairs.Length > 0)
                {
                    key = UrlUtility.UrlDecode(pairs[0].Trim());
                }
                if (pairs.Length > 1)
                {
                    value = UrlUtility.UrlDecode(pairs[1].Trim());
                }

                // Keys that are blank after decoding are ignored, and for a repeated key the first
                // value wins. For example, "?a=1&a=2&b" gives a=1 and b with an empty value.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    if (!queryNameValuePairs.ContainsKey(key))
                    {
                        queryNameValuePairs.Add(key, value);
                    }
                }
            }

            return queryNameValuePairs;
        }

        /// <summary>
        /// 拼接URL中的参数为字符串
        /// </summary>
        /// <param name="args">待拼接的参数</param>
        /// <returns></returns>
        public static string MergeUrlQuery(Dictionary<string, string> args)
        {
            string result = string.Empty;
            if (args.Count > 0)
            {
                foreach (var q in args)
                {
                    // Each key and value is URL-encoded and prefixed with '&', and the single
                    // leading '&' is trimmed afterwards. Pairs appear in dictionary enumeration
                    // order, and an empty dictionary yields an empty string.
                    result += "&" + UrlUtility.UrlEncode(q.Key) + "=" + UrlUtility.UrlEncode(q.Value);
                }
                result = result.TrimStart('&');
            }
            return result;
        }

        #region 字节查找/替换
        /// <summary>
        /// 在字节数组中查找另一个字节数组索引
        /// </summary>
        /// <param name="src">源字节数组</param>
        /// <param name="find">要查找的字节数组</param>
        /// <param name="startIndex">起始位置索引</param>
        /// <returns>索引未找到时返回 -1</returns>
        public static int FindBytes(byte[] src, byte[] find, int startIndex = 0)
        {
            int index = -1;
            int matchIndex = 0;
            // This is a plain scan with restart. find must hold at least one byte, since find[0]
            // is read.
            for (int i = startIndex; i < src.Length; i++)
            {
                if (src[i] == find[matchIndex])
                {
                    if (matchIndex == (find.Length - 1))
                    {
                        // Subtracting the matched count turns the position of the last matched
                        // byte into the start of the match.
                        index = i - matchIndex;
                        break;
                    }
                    matchIndex++;
                }
                else
                {
                    // After a partial match fails, i moves back by the matched count so the loop's
                    // i++ resumes one byte after where that attempt began. For example, with src
                    // {1,1,2} and find {1,2}, the attempt from 0 fails at 1, scanning restarts at
                    // 1, and 1 is returned.
                    i -= matchIndex;
                    matchIndex = 0;
                }
            }
            return index;
        }

        /// <summary>
        /// 在字节数组中反向查找另一个字节数组索引
        /// </summary>
        /// <param name="src">源字节数组</param>
        /// <param name="find">要查找的字节数组</param>
        /// <returns>索引未找到时返回 -1</returns>
        public static int FindLastBytes(byte[] src, byte[] find)
        {
            int index = -1;
            // This mirrors FindBytes from the end: find is matched from its last byte backwards,
            // and the index returned is where its first byte lies.
            int matchIndex = find.Length - 1;
            for (int i = src.Length - 1; i > -1; i--)
            {
                if (src[i] == find[matchIndex])
                {
                    if (matchIndex == 0)
                    {
                        index = i;
                        break;
                    }
                    matchIndex--;
                }
                else
                {
                    // On a mismatch, i moves forward by the count already matched so the loop's
                    // i-- resumes one byte before that attempt's end. For example, with src
                    // {1,2,2} and find {1,2}, the attempt ending at 2 fails at 1, scanning resumes
                    // at 1, and 0 is returned.
                    i += find.Length - 1 - matchIndex;
                    matchIndex = find.Length - 1;
                }
            }
            return index;
        }

        /// <summary>
        /// 替换字节数据
        /// </summary>
        /// <param name="src">源字节数组</param>
        /// <param name="search">要搜寻并替换的字节数组</param>
        /// <param name="repl">替换的字节数组</param>
        /// <returns>如果在原数组中找不到 search，那么返回原数组</returns>
        public static byte[] ReplaceBytes(byte[] src, byte[] search, byte[] repl, bool ReplaceLast = false)
        {
            byte[] dst = src;
            // Only one occurrence is replaced: the first one, or the last when ReplaceLast is set.
            // When search is absent, the same src instance is returned rather than a copy.
            int index = ReplaceLast ? FindLastBytes(src, search) : FindBytes(src, search);
            if (index > -1)
            {
                // For example, 10 source bytes, a 3-byte search found at 4 and a 5-byte repl give
                // 12 bytes. Bytes 0–3 are copied, repl fills 4–8, and source bytes 7–9 move to
                // 9–11.
                dst = new byte[src.Length - search.Length + repl.Length];
                Buffer.BlockCopy(src, 0, dst, 0, index);
                Buffer.BlockCopy(repl, 0, dst, index, repl.Length);
                Buffer.BlockCopy(src, index + search.Length, dst, index + repl.Length, src.Length - (index + search.Length));
            }
            return dst;
        }
        #endregion

        /// <summary>
        /// 安全删除文件(相当于我擅自为你们备份原来的文件（大雾）)
        /// </summary>
        /// <param name="FilePath">文件路径</param>
        public static void ExDeleteFile(string FilePath)
        {
            // A missing file is ignored.
            if (File.Exists(FilePath))
            {
                try
                {
                    File.Delete(FilePath);
                }
                catch
                {
                    // If deleting fails, the file is renamed aside instead. The candidate names
                    // are FilePath.old, then .old2, .old3 and so on.
                    string newfname = FilePath + ".old";
                    for (int i = 1; i < int.MaxValue; i++)
                    {
                        string current = newfname;
                        if (i > 1)
                            current += i.ToString();
                        // An existing candidate is deleted first; if that deletion fails too, the
                        // next number is tried.
                        if (File.Exists(current))
                        {
                            try
                            {
                                File.Delete(current);
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        if (!File.Exists(current))
                        {
                            try
                            {
                                // Once a free name exists, one Move is attempted and the loop ends
                                // whether it succeeds or not. Every exception is swallowed, so the
                                // caller gets no signal either way.
                                File.Move(FilePath, current);
                                break;
                            }
                            catch
                            {
                                break;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// 深度搜索文件路径（忽略空路径）
        /// </summary>
        /// <param name="DirPath">路径</param>
        /// <returns></returns>
        public static List<string> EnumFiles(string DirPath)
        {
            List<string> FileList = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(DirPath);
            // Returns paths relative to DirPath. Files directly inside are listed as bare names,
            // and deeper files are prefixed with their subdirectory chain through Path.Combine,
            // such as "sub/inner/f.txt" on Unix. Empty subdirectories add nothing, and a missing
            // DirPath yields an empty list.
            if (dir.Exists)
            {
                foreach (FileInfo f in dir.GetFiles())
                {
                    FileList.Add(f.Name);
                }
                foreach (DirectoryInfo d in dir.GetDirectories())
                {
                    List<string> SubDirFiles = EnumFiles(d.FullName);
                    if(SubDirFiles.Count>0)
                    {
                        foreach (String s in SubDirFiles)
                        {
                            FileList.Add(Path.Combine(d.Name, s));
                        }
                    }
                }
            }
            return FileList;
        }

        /// <summary>
        /// 计算文件哈希(进程锁定)
        /// </summary>
        /// <param name="FilePath">文件路径</param>
        /// <returns></returns>
        public static string FileHashSHA1(string FilePath)
        {
            // The stream is opened for reading with FileStream's default sharing, so other handles
            // may read but not write while the hash runs. The digest is 40 lowercase hex
            // characters.
            using (FileStream s = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
            {
                HashAlgorithm hash = new SHA1CryptoServiceProvider();
                byte[] HashBytes = hash.ComputeHash(s);
                return BitConverter.ToString(HashBytes).Replace("-", "").ToLower(); ;
            }
        }

        /// <summary>
        /// 计算文件哈希
        /// </summary>
        /// <param name="data">数据</param>
        /// <returns></returns>
        public static string HashSha1(byte[] data)
        {
            // Uses the same digest format as FileHashSHA1, computed over an in-memory byte array.
            HashAlgorithm hash = new SHA1CryptoServiceProvider();
            byte[] HashBytes = hash.ComputeHash(data);
            return BitConverter.ToString(HashBytes).Replace("-", "").ToLower(); ;
        }

        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        /// <summary>
        /// 刷新 InternetSettings
        /// </summary>
        public static void RefreshInternetSettings()
        {
            // The settings-changed option is sent first and the refresh option second, both
            // through InternetSetOption with no handle and no buffer.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// 获取安卓手机导入的证书序列号列表
        /// </summary>
        /// <returns></returns>
        public static List<object> GetAndroidCertificateList()
        {
            List<object> Serials = new List<object>();
            // Loads the AndroidCAStore key store and walks all of its aliases. Only X.509
            // certificates whose alias begins with "user:" are kept.
            Java.Security.KeyStore ks = Java.Security.KeyStore.GetInstance("AndroidCAStore");
            ks.Load(null, null);
            var aliasl = ks.Aliases();
            Java.Lang.Object ItemCursor = null;
            while (aliasl.HasMoreElements)
            {
                ItemCursor = aliasl.NextElement();
                var cert = ks.GetCertificate(ItemCursor.ToString());
                if (cert.Type == "X.509" && ItemCursor.ToString().StartsWith("user:"))
                {
                    Java.Security.Cert.X509Certificate Xcert = cert as Java.Security.Cert.X509Certificate;
                    // Java's BigInteger.toByteArray is big-endian two's complement, so a serial
                    // whose top bit is set gains a leading zero byte; for example, 0x80 becomes
                    // "0080". Each serial is stored as a lowercase hex string boxed as object.
                    byte[] SN = Xcert.SerialNumber.ToByteArray();
                    Serials.Add(BitConverter.ToString(SN).Replace("-", "").ToLower());
                }
            }
            return Serials;
        }
    }
}
