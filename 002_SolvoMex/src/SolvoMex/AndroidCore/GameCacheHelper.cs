/*
 * Manages background resource downloaders and rewrites outgoing download requests to go through a
 * download proxy server. The two list methods stop downloaders and remove them from a caller-owned
 * list. CleanDownloaderList also drops finished keys from a shared pending-download dictionary
 * under the caller's lock and returns the removed downloaders that need a cache check.
 * HandleUrlAndHeaderByDownloadProxyServer edits the URL and headers in place through its ref
 * parameters, and only does so when a proxy server is supplied.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace SolvoMex.AndroidCore
{
	internal class GameCacheDownloaderHelper
	{
		/// <summary>
		/// Stops every downloader, ignoring any exception from Stop, then removes each one, so a
		/// non-null list always ends empty. Removal happens in a second loop because a List cannot
		/// be changed while foreach is enumerating it.
		/// </summary>
		public static void StopDownloaderList(List<BackgroundResourceDownloader> DownloaderList)
		{
			if (DownloaderList != null && DownloaderList.Count > 0)
			{
				List<BackgroundResourceDownloader> TempDownloaderList = new List<BackgroundResourceDownloader>();

				foreach (BackgroundResourceDownloader Downloader in DownloaderList)
				{
					try
					{
						Downloader.Stop();
					}
					catch
					{
					}

					TempDownloaderList.Add(Downloader);
				}

				foreach (BackgroundResourceDownloader Downloader in TempDownloaderList)
				{
					DownloaderList.Remove(Downloader);
				}

				TempDownloaderList.Clear();
			}
		}

		/// <summary>
		/// Keeps only downloaders whose ThreadState is Unstarted or Stopped and whose
		/// LastGetDataTime is within DownloaderTimeout minutes. Every other downloader is stopped
		/// and removed from DownloaderList. For example, with a timeout of 5, a Stopped downloader
		/// last fed 3 minutes ago is kept, but one last fed 7 minutes ago is removed, and so is any
		/// downloader in a state other than Unstarted or Stopped.
		/// </summary>
		public static List<BackgroundResourceDownloader> CleanDownloaderList(List<BackgroundResourceDownloader> DownloaderList, int DownloaderTimeout, Mutex ThreadLocker_NeedDownloadResource, Dictionary<string, DownloadResourceInfo> NeedDownloadResource)
		{
			List<BackgroundResourceDownloader> NeedCacheCheckObject = new List<BackgroundResourceDownloader>();

			if (DownloaderList.Count > 0)
			{
				List<BackgroundResourceDownloader> TempDownloaderList = new List<BackgroundResourceDownloader>();

				foreach (BackgroundResourceDownloader Downloader in DownloaderList)
				{
					if (Downloader.ThreadState == System.Threading.ThreadState.Unstarted || Downloader.ThreadState == System.Threading.ThreadState.Stopped)
					{
						if ((DateTime.Now - Downloader.LastGetDataTime).TotalMinutes <= DownloaderTimeout)
						{
							continue;
						}
					}

					try
					{
						Downloader.Stop();
					}
					catch
					{
					}

					TempDownloaderList.Add(Downloader);
					// A removed downloader counts as finished when its local file exists or the
					// server reported the file missing. Its key is then taken out of
					// NeedDownloadResource under the shared lock, and the downloader is returned
					// for a cache check. Removed downloaders that meet neither condition are
					// dropped without being returned.
					if (System.IO.File.Exists(Downloader._LocalFilePath) || Downloader.FileNotFound == true)
					{
						lock (ThreadLocker_NeedDownloadResource)
						{
							if (NeedDownloadResource.ContainsKey(Downloader.DownloaderObjectKey))
							{
								NeedDownloadResource.Remove(Downloader.DownloaderObjectKey);
							}
						}

						NeedCacheCheckObject.Add(Downloader);
					}
				}

				foreach (BackgroundResourceDownloader Downloader in TempDownloaderList)
				{
					DownloaderList.Remove(Downloader);
				}

				TempDownloaderList.Clear();
			}

			return NeedCacheCheckObject;
		}

		public static void HandleUrlAndHeaderByDownloadProxyServer(DownloadProxyServerInfo DownloadProxyServer, ref Uri url, ref HttpHeaderMapInfo headers, ref Dictionary<string, string> ResponseSetExHeaders, GamePermanentCacheType PermanentCacheType = GamePermanentCacheType.None, string PermanentCacheKey = "")
		{
			if (DownloadProxyServer != null)
			{
				// The StartsWith test also matches the "/PermanentCacheOneDay" prefix, so a base
				// path that already carries either prefix is never prefixed twice.
				if (PermanentCacheType != GamePermanentCacheType.None && (DownloadProxyServer.BasePath.StartsWith("/PermanentCache") == false))
				{
					// The local variable is pointed at the Clone() result before BasePath changes,
					// so the object the caller passed in is not the one whose path is rewritten.
					// For example, BasePath "/x" becomes "/PermanentCache/x" for Forever and
					// "/PermanentCacheOneDay/x" for OneDay. Any other non-None type is cloned but
					// left without a prefix.
					DownloadProxyServer = DownloadProxyServer.Clone();
					if (PermanentCacheType == GamePermanentCacheType.Forever)
					{
						DownloadProxyServer.BasePath = "/PermanentCache" + DownloadProxyServer.BasePath;
					}
					else if (PermanentCacheType == GamePermanentCacheType.OneDay)
					{
						DownloadProxyServer.BasePath = "/PermanentCacheOneDay" + DownloadProxyServer.BasePath;
					}
				}

				// On permanent-cache paths, If-Match is dropped only when the request has no Range
				// header. A ranged request keeps its If-Match.
				if (DownloadProxyServer.BasePath.StartsWith("/PermanentCache") && headers.ContainsKey("Range") == false)
				{
					if (headers.ContainsKey("If-Match"))
					{
						headers.Remove("If-Match");
					}
				}

				string QueryString = url.Query;
				// url.Query already includes the leading "?" when it is not empty. So "" becomes
				// "?permanent_cache_key=ab", and "?a=1" becomes "?a=1&permanent_cache_key=ab".
				if (string.IsNullOrEmpty(PermanentCacheKey) == false)
				{
					QueryString = QueryString + (string.IsNullOrEmpty(QueryString) ? "?" : "&") + "permanent_cache_key=" + UrlUtility.UrlEncode(PermanentCacheKey);
				}

				// Only the absolute path and the query carry over into the proxy URL, so any
				// fragment in the original URL is lost.
				string downloadUrl = DownloadProxyServer.GetDownloadUrl(url.AbsolutePath, QueryString);

				url = new Uri(downloadUrl);

				if (headers.ContainsKey("Cache-Control"))
				{
					headers.Remove("Cache-Control");
				}

				if (headers.ContainsKey("Pragma"))
				{
					headers.Remove("Pragma");
				}

				headers.Set("SolvoMex-Need-Http-Client", "1");

				// The request's Origin is echoed as the allowed origin in the response, but only
				// when the caller supplied a dictionary for extra response headers.
				if (ResponseSetExHeaders != null && headers.ContainsKey("Origin"))
				{
					ResponseSetExHeaders["Access-Control-Allow-Origin"] = headers.Get("Origin");
				}

				// The Host header is kept only for the WebProxy server type.
				if (DownloadProxyServer.Type != DownloadProxyServerType.WebProxy)
				{
					headers.Remove("Host");
				}
			}
		}
	}

	internal class GameCacheHelper
	{
	}
}
