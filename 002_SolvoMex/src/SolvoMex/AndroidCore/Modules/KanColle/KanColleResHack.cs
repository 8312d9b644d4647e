/*
 * Maps a resource request path to a file location under the local cache directory. GetResLocalPath
 * picks the folder with GetResLocalDir and joins it with the path formatted by
 * Tools.FormatLocalPath.
 */
using System;
using System.IO;
using LitJson;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    internal class KanColleResHack
    {
        /// <summary>
        /// 获得资源存放路径
        /// </summary>
        public static string GetResLocalPath(string org_path)
        {
            string _dir = GetResLocalDir(org_path);
            return Path.Combine(_dir, Tools.FormatLocalPath(org_path, true));
        }

        public static string GetResLocalDir(string org_path)
        {
            string[] conponents = org_path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // "/kcs2/img/a.png" starts with "kcs2", so it goes under cache/kcs; "/kcs/sound/b.mp3"
            // stays at the cache root; an empty path also gives the root.
            if (conponents.Length > 0 && conponents[0] != "kcs")
            {
                return Path.Combine(ModuleConstants.LocalResCacheDirectory, "kcs");
            }
            else
            {
                return ModuleConstants.LocalResCacheDirectory;
            }
        }
    }
}
