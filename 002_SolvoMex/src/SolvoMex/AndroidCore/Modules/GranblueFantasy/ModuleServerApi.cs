/*
 * Packs game API requests into one JSON POST to the proxy server's gameApi5 endpoint and returns
 * the answer for the main request. Answers for other post ids go into GameApiCacheManager, where
 * handleHttpRequest finds them later through GetOneReadCache. Any failure returns null.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	class ModuleServerApi
	{
		/// <summary>
		/// 模拟发送GAMEAPI请求
		/// 确保安全处理
		/// </summary>
		/// <returns></returns>
		public static JsonData ProxyGameAPI(GameApiPostInfo[] PostInfos, ProxyServerInfo ApiProxyServer, string GameToken, ref HttpHeaderMapInfo ResponseHeadersInfo, HttpHeaderMapInfo PrivateHeaders = null, WebProxy Proxy = null)
		{
			JsonData SearchedJsonData = null;
			try
			{
				// The first nonzero PostId becomes the main one whose answer is returned.
				uint MainPostId = 0;
				JsonData PostJsonData = new JsonData();
				// 要求游戏翻译的同时 切换账号时需要将账户的用户昵称发送过去 用于PVP房间翻译和显示
				if (ModuleConfig.TranslateCN)
				{
					PostJsonData["API_TRANSLATE"] = "cn";
					if (ModuleStaticData.PlayerNickNameMap.ContainsKey(GameToken))
					{
						PostJsonData["PLAYER_NICK_NAME"] = ModuleStaticData.PlayerNickNameMap[GameToken];
					}
				}
				PostJsonData["API_INFOS"] = new JsonData();
				foreach (GameApiPostInfo PostInfo in PostInfos)
				{
					if (MainPostId == 0)
					{
						MainPostId = PostInfo.PostId;
					}
					JsonData ApiData = new JsonData();
					ApiData["POST_ID"] = PostInfo.PostId;
					// 请求方式
					ApiData["RAW_METHOD"] = PostInfo.Method.ToString();
					// 请求位置
					ApiData["HOST"] = PostInfo.Host;
					ApiData["PATH"] = PostInfo.Path;
					ApiData["QUERY"] = PostInfo.Query;
					// 请求头部信息
					ApiData["RAW_HEADER"] = new JsonData();
					// These removals change the PostInfo's own header map; ModuleCore passes a
					// clone.
					PostInfo.RawHeaders.Remove("Content-Length");
					PostInfo.RawHeaders.Remove("Host");
					PostInfo.RawHeaders.Remove("accept-encoding");
					foreach (string k in PostInfo.RawHeaders.GetAllOrgKeys())
					{
						ApiData["RAW_HEADER"].Add(string.Format("{0}: {1}", k, PostInfo.RawHeaders.Get(k)));
					}
					// POST数据体
					if (PostInfo.PostData != null && PostInfo.PostData.Length > 0)
					{
						ApiData["RAW_POST"] = Convert.ToBase64String(PostInfo.PostData);
					}
					PostJsonData["API_INFOS"].Add(ApiData);
				}
				// 发过去给服务器处理
				string postUrl = string.Format("{0}/{1}/gameApi5?_t={2}", ApiProxyServer.ServerUrlBase, ModuleConstants.ModuleKey, DateTime.Now.Ticks);
				Java.Net.HttpStatus ResultCode;
				JsonData RemoteApiJson = ServerApi.Send2(HttpRequestMethod.POST, postUrl, out ResultCode, out ResponseHeadersInfo, PrivateHeaders, PostJsonData, false, 5000, 10000, null);
				// A malformed reply throws into the catch below, so the method returns null.
				if (RemoteApiJson == null || !RemoteApiJson.IsObject || !RemoteApiJson.ContainsKeyPath("LIST") || !RemoteApiJson["LIST"].IsArray)
				{
					throw new Exception();
				}
				foreach (JsonData ResponseInfo in RemoteApiJson["LIST"])
				{
					// Entries missing any required field are skipped without notice.
					if (ResponseInfo.ContainsKeyPath("post_id") && ResponseInfo["post_id"].IsInt && ResponseInfo.ContainsKeyPath("url") && ResponseInfo["url"].IsString && ResponseInfo.ContainsKeyPath("head") && ResponseInfo["head"].IsString && ResponseInfo.ContainsKeyPath("content"))
					{
						// LitJson holds the number as a long, which is then cast to uint for
						// comparison with the post ids.
						uint PostId = (uint)(long)ResponseInfo["post_id"];
						if (PostId == MainPostId)
						{
							SearchedJsonData = ResponseInfo;
						}
						else
						{
							// 其他请求放到缓存里
							GameApiCacheManager.AddOneReadCache(PostId, ResponseInfo);
						}
					}
				}
			}
			catch
			{

			}
			return SearchedJsonData;
		}
	}
}
