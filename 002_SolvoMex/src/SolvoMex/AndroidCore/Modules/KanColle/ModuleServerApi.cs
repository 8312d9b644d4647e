/*
 * Talks to the app's own backend for the game module. ProxyKanColleAPI forwards one game API call
 * through a chosen proxy server and unwraps its JSON envelope. It checks that the envelope belongs
 * to the given token and request id, and it queues any prefetched replies in GameApiCacheManager.
 * The other two methods fetch the static resource list into ModuleStaticData and report files
 * missing from it. Every call carries StaticData.ApiServerToken as a custom header.
 */
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Java.Net;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    class ModuleServerApi
    {
        /// <summary>
        /// Returns the game reply bytes, or null when the proxy answered non-200, the read failed,
        /// or the envelope did not pass its checks. Status 903 also clears
        /// StaticData.ApiServerToken before failing. The connection is closed in finally whenever
        /// one was opened.
        /// </summary>
        public static byte[] ProxyKanColleAPI(HttpRequestMethod method, string host, string path, ProxyServerInfo KanColleApiProxyServer, string KanColleToken, ref HttpHeaderMapInfo ResponseHeadersInfo, HttpHeaderMapInfo Headers = null, Stream PostStream = null, Proxy Proxy = null)
        {
            byte[] RetBytes = null;
            HttpURLConnection httpConn = null;

            try
            {
                // The caller's headers are cloned and Host is dropped. Gzip replaces whatever
                // encoding the client asked for.
                HttpHeaderMapInfo headers = Headers != null ? Headers.Clone() : new HttpHeaderMapInfo();
                headers.SetRalmetraHeader("Token", StaticData.ApiServerToken);
                headers.Remove("Host");
                headers.Remove("accept-encoding");
                headers.Set("Accept-Encoding", "gzip");
                // The URL is the proxy base and the module name, then the game host and path as
                // query values h and p. The current tick count in _t makes each URL differ.
                httpConn = HttpHelper.HttpSend(method, string.Format("{0}/{1}/proxyKanColleApi?h={2}&p={3}&_t={4}", KanColleApiProxyServer.ServerUrlBase, "KanColle", host, path, DateTime.Now.Ticks.ToString()), headers, PostStream, 10000, Proxy);
                if (httpConn != null)
                {
                    //处理状态码
                    if ((int)httpConn.ResponseCode != 200)
                    {
                        if ((int)httpConn.ResponseCode == 903)
                        {
                            StaticData.ApiServerToken = "";
                            throw new Exception(Lang.get("Message_ERROR_LoginLapsed"));
                        }
                        else if ((int)httpConn.ResponseCode == 504)
                        {
                            throw new Exception(Lang.get("Message_ERROR_ConnectionTimeout"));
                        }
                        else
                        {
                            throw new Exception(Lang.get("Message_ERROR_UnknownError"));
                        }
                    }

                    ResponseHeadersInfo = HttpHelper.GetCleanedHeaderByResponse(httpConn);
                    RetBytes = HttpHelper.ReadAllByResponse(httpConn, false, null, 20000);
                }
            }
            catch { }
            finally
            {
                if (httpConn != null)
                {
                    httpConn.Disconnect();
                    httpConn.Dispose();
                    httpConn = null;
                }
            }

            // When a token is given, the envelope must name the same game_token, ignoring case.
            // When a request id was sent, the envelope must echo it in solvomex_api_post_id.
            if (RetBytes != null && RetBytes.Length > 0)
            {
                try
                {
                    JsonData ResObj = JsonMapper.ToObject(Encoding.UTF8.GetString(RetBytes));
                    if (ResObj != null)
                    {
                        if (!string.IsNullOrEmpty(KanColleToken))
                        {
                            if (!ResObj.ContainsKeyPath("game_token") || ResObj["game_token"].ToString().ToLower() != KanColleToken.ToLower())
                            {
                                throw new Exception();
                            }
                        }
                        // A ship check sends its post id under its own name.
                        string ApiPostId = Headers.RalmetraHeaderMap.ContainsKey("API_POST_ID") ? Headers.RalmetraHeaderMap["API_POST_ID"] : Headers.RalmetraHeaderMap["API_CHECK_RETRY_BATTLE_SHIP_INFO_POST_ID"];
                        if (!string.IsNullOrEmpty(ApiPostId))
                        {
                            if (!ResObj.ContainsKeyPath("solvomex_api_post_id") || ResObj["solvomex_api_post_id"].ToString().ToLower() != ApiPostId.ToLower())
                            {
                                throw new Exception();
                            }
                        }

                        // When content is a string it becomes the reply; otherwise the envelope
                        // bytes are returned as they are.
                        if (ResObj.ContainsKeyPath("content") && ResObj["content"].IsString)
                        {
                            RetBytes = Encoding.UTF8.GetBytes(ResObj["content"].ToString());
                        }

                        // Each next_list key is a path whose reply is stored for this token, so
                        // handleKanColleAPI can answer a later call to it without the network.
                        if (!string.IsNullOrWhiteSpace(KanColleToken) && ResObj.ContainsKeyPath("next_list") && ResObj["next_list"].IsObject)
                        {
                            IDictionary json_obj = ResObj["next_list"];
                            if (json_obj != null)
                            {
                                foreach (string Key in json_obj.Keys)
                                {
                                    if (!string.IsNullOrWhiteSpace(Key))
                                    {
                                        GameApiCacheManager.AddOneReadCache(KanColleToken, Key, Encoding.UTF8.GetBytes(json_obj[Key].ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // An envelope that fails its checks is no reply.
                    RetBytes = null;
                }
            }
            return RetBytes;
        }

        /// <summary>
        /// The server's list of the game's static files ({"download_server": host, "list":
        /// [{"path", "type", "size", "mtime", "crc32"}]}) into ModuleStaticData.
        /// </summary>
        public static void LoadKanColleStaticResourceMap()
        {
            var headers = new HttpHeaderMapInfo();
            headers.SetRalmetraHeader("Token", StaticData.ApiServerToken);
            var reply = JsonMapper.ToObject(Encoding.UTF8.GetString(HttpHelper.HttpSendReadAll(HttpRequestMethod.GET, ServerBaseNodeManager.GetBaseServerUrlBase() + "/KanColle/resourceList", headers, null, 10000, 60000)));
            // Errors are not caught here, so a failed request or a missing field throws to the
            // caller. The new map is assigned only after the whole list is read, so a failure
            // keeps the old map. Duplicate paths keep the last entry.
            var map = new Dictionary<string, DownloadResourceInfo>();
            foreach (JsonData item in reply["list"])
            {
                var info = new DownloadResourceInfo
                {
                    Path = item["path"].ToString(),
                    Type = (int)item["type"],
                    FileSize = (int)item["size"],
                    LastModified = (uint)(long)item["mtime"],
                    Crc32 = (uint)(long)item["crc32"],
                };
                map[info.Path] = info;
            }
            ModuleStaticData.KanColleStaticResourceDownloadServer = reply["download_server"].ToString();
            ModuleStaticData.StaticResourceMap = map;
        }

        /// <summary>
        /// Tells the server of a file the game asked for that its list lacks.
        /// </summary>
        public static void AddKanColleStaticResourceFile(string host, string path)
        {
            var body = new JsonData();
            body["host"] = host;
            body["path"] = path;
            var headers = new HttpHeaderMapInfo();
            headers.SetRalmetraHeader("Token", StaticData.ApiServerToken);
            headers.Set("Content-Type", "application/json");
            // The reply is not examined.
            HttpHelper.HttpSendReadAll(HttpRequestMethod.POST, ServerBaseNodeManager.GetBaseServerUrlBase() + "/KanColle/addResourceFile", headers, new MemoryStream(Encoding.UTF8.GetBytes(body.ToJson())), 10000, 10000);
        }
    }
}
