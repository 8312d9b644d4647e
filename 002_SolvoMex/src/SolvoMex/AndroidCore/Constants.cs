/*
 * Holds the lookup tables shared across the proxy. Most are fixed at declaration. Initialization
 * fills the content-type map and builds StaticFileExtensions as the union of the three extension
 * sets plus ".ico". Both of those tables stay empty until it runs. The sets use the default
 * case-sensitive comparer, so callers must pass lower-case keys with the leading dot.
 * Initialization locks each table on the collection itself, so a reader that needs a consistent
 * view must lock the same object.
 */
using System;
using System.Collections.Generic;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Fixed tables shared by the proxy, the modules and the page: file extensions are lower-case
    /// and keep their leading dot, header names are lower-case.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The Unix epoch in UTC; adding a count of seconds, such as a resource's LastModified,
        /// gives its UTC time.
        /// </summary>
        public static readonly DateTime UnixTimestampStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Empty until Initialization runs.
        /// </summary>
        public static Dictionary<string, string> ContentTypeByExtensionMap = new Dictionary<string, string>();

        public static HashSet<string> StaticFileExtensionsImage = new HashSet<string> { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

        public static HashSet<string> SmallStaticFileExtensions = new HashSet<string> { ".css", ".js", ".json", ".xml", ".txt", ".svg" };

        /// <summary>
        /// Large media and archive files, which plain-http requests fetch through a socket proxy.
        /// </summary>
        public static HashSet<string> NeedSocketFileExtensions = new HashSet<string> { ".mp3", ".mp4", ".ogg", ".m4a", ".flv", ".swf", ".zip", ".apk", ".unity3d", ".woff" };

        /// <summary>
        /// After Initialization this holds 6 + 6 + 10 + 1 = 23 entries, since the source sets don't
        /// overlap.
        /// </summary>
        public static HashSet<string> StaticFileExtensions = new HashSet<string>();

        /// <summary>
        /// These headers are dropped from a reply once its body has been read whole and rebuilt.
        /// </summary>
        public static HashSet<string> HttpResponseBlackHeaderKeys = new HashSet<string> { "content-length", "content-encoding", "transfer-encoding" };

        /// <summary>
        /// Fills the tables that are built from the others; run once at start-up.
        /// </summary>
        public static void Initialization()
        {
            lock (ContentTypeByExtensionMap)
            {
                // Clearing first makes a second run start from the same state rather than keep
                // stale entries.
                ContentTypeByExtensionMap.Clear();
                ContentTypeByExtensionMap[".html"] = "text/html";
                ContentTypeByExtensionMap[".htm"] = "text/html";
                ContentTypeByExtensionMap[".css"] = "text/css";
                ContentTypeByExtensionMap[".js"] = "application/javascript";
                ContentTypeByExtensionMap[".json"] = "application/json";
                ContentTypeByExtensionMap[".xml"] = "text/xml";
                ContentTypeByExtensionMap[".txt"] = "text/plain";
                ContentTypeByExtensionMap[".svg"] = "image/svg+xml";
                ContentTypeByExtensionMap[".png"] = "image/png";
                ContentTypeByExtensionMap[".jpg"] = "image/jpeg";
                ContentTypeByExtensionMap[".jpeg"] = "image/jpeg";
                ContentTypeByExtensionMap[".gif"] = "image/gif";
                ContentTypeByExtensionMap[".bmp"] = "image/bmp";
                ContentTypeByExtensionMap[".webp"] = "image/webp";
                ContentTypeByExtensionMap[".ico"] = "image/x-icon";
                // Some static extensions, such as .flv, .apk and .unity3d, have no entry, so a
                // lookup for them finds no key.
                ContentTypeByExtensionMap[".woff"] = "font/woff";
                ContentTypeByExtensionMap[".mp3"] = "audio/mpeg";
                ContentTypeByExtensionMap[".ogg"] = "audio/ogg";
                ContentTypeByExtensionMap[".m4a"] = "audio/mp4";
                ContentTypeByExtensionMap[".mp4"] = "video/mp4";
                ContentTypeByExtensionMap[".swf"] = "application/x-shockwave-flash";
                ContentTypeByExtensionMap[".zip"] = "application/zip";
            }

            lock (StaticFileExtensions)
            {
                // Rebuilt from the source sets each run, so later additions to those sets appear
                // only after another Initialization.
                StaticFileExtensions.Clear();
                StaticFileExtensions.UnionWith(StaticFileExtensionsImage);
                StaticFileExtensions.UnionWith(SmallStaticFileExtensions);
                StaticFileExtensions.UnionWith(NeedSocketFileExtensions);
                StaticFileExtensions.Add(".ico");
            }
        }
    }
}
