/*
 * Adds a language key and two ids to a download resource; DicKey combines lang_key, "at" when Type
 * is 2, and Path.
 */
using System;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	class ModuleDownloadResourceInfo : DownloadResourceInfo
	{
		public string lang_key = "";

		public uint res_id;

		public uint link_to;

		public string DicKey
		{
			get
			{
				return GetDicKey(this.lang_key, this.Type, this.Path);
			}
		}

		/// <summary>
		/// Example: ("cn", 2, "/a.png") gives "cnat/a.png"; ("cn", 1, "/a.png") gives "cn/a.png".
		/// </summary>
		public static string GetDicKey(string lang_key, int type, string path)
		{
			return lang_key + (type == 2 ? "at" : "") + path;
		}
	}
}
