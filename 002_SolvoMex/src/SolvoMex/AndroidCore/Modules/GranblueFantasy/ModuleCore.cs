/*
 * Plugs the game into the shared proxy. At startup, GetInitializePostInfo loads the locally cached
 * translation info and API redirect rules and reports their tags. Initialize then applies the
 * server's answer: it refreshes the cache server groups, downloads newer translation data, saves
 * the rules, and registers the game hosts in the PAC lists. After that, handleHttpRequest decides
 * for each request whether to send it to remote cache servers through LoadRemoteCacheToClient,
 * forward it to the redirect endpoint or the batched ModuleServerApi.ProxyGameAPI, or return false
 * so the generic processor handles it. Responses may be rewritten for Chinese translation. The
 * info page checkboxes toggle ModuleConfig.
 */
using LitJson;
using System;
using System.Reflection;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content.PM;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	[Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
	class ModuleCore :ModuleCoreBase
	{
		public ModuleCore(string ModuleKey)
			: base(ModuleKey)
		{
		}

		/// <summary>
		/// 模块初始化时调用的接口 优先用于组织初始化POST上来的信息
		/// 从服务器端请求过来的数据应当都保存到本地文件所用 以免出现因为意外断电澡机等问题导致数据更新丢失
		/// </summary>
		/// <returns></returns>
		public override JsonData GetInitializePostInfo()
		{
			// Each node carries a tag, 0 when nothing is cached, so the server can tell which
			// version the client already holds.
			JsonData PostInfos = new JsonData();
			// 可用的代理服务器列表节点
			PostInfos["GAME_CACHE_PROXY"] = new JsonData();
			// The proxy list is never cached locally, so its tag always stays 0.
			PostInfos["GAME_CACHE_PROXY"]["tag"] = 0;
			// 中国翻译相关的数据节点
			PostInfos["GAME_CN_INFO"] = new JsonData();
			PostInfos["GAME_CN_INFO"]["tag"] = 0;
			string FilePath = Path.Combine(ModuleDataPath, ModuleConstants.CN_INFO_FILE_NAME);
			if (File.Exists(FilePath))
			{
				// 增加从本地缓存载入中国区域更新信息
				string OldTagValue = File.ReadAllText(FilePath);
				// If the cached text fails to load, the exception is swallowed and the tag keeps
				// the 0 set above.
				try
				{
					CnInfoManager.LoadInfo(OldTagValue);
					// The tag is read only after LoadInfo succeeds, so it matches the data
					// actually loaded.
					PostInfos["GAME_CN_INFO"]["tag"] = CnInfoManager.UpdateTag;
				}
				catch
				{

				}
			}
			// API接口指向缓存可用性节点
			PostInfos["GAME_API_NO_REDIRECT_RULE"] = new JsonData();
			PostInfos["GAME_API_NO_REDIRECT_RULE"]["tag"] = 0;
			// 增加从本地缓存API接口指向缓存可用性规则
			FilePath = Path.Combine(ModuleDataPath, ModuleConstants.API_NO_REDIRECT_RULE_FILE_NAME);
			if (File.Exists(FilePath))
			{
				string OldTagValue = File.ReadAllText(FilePath);
				try
				{
					// The file holds the whole node that Initialize saved: a "tag" value and a
					// "rule" array.
					JsonData ApiNoRedirectRule = JsonMapper.ToObject(OldTagValue);
					if (ApiNoRedirectRule.ContainsKeyPath("tag"))
					{
						// A cached tag is sent as a string, while the default is the number 0.
						PostInfos["GAME_API_NO_REDIRECT_RULE"]["tag"] = ApiNoRedirectRule["tag"].ToString();
					}
					if (ApiNoRedirectRule.ContainsKeyPath("rule"))
					{
						// Rules are applied from the cache right away, so redirect checks work
						// even before Initialize runs.
						ApiRedirectManager.LoadRuleByJson(ApiNoRedirectRule["rule"]);
					}
				}
				catch
				{

				}
			}
			return PostInfos;
		}

		/// <summary>
		/// 初始化游戏服务器
		/// 你需要这里按照服务器传递下来的数据来初始化模块自身所属参数
		/// </summary>
		public override void Initialize(JsonData info)
		{
			string SaveFilePath = "";
			// Every section is optional; a missing or malformed section leaves the current state
			// as it is.
			if (info.ContainsKeyPath("GAME_CACHE_PROXY"))
			{
				JsonData RemoteItemList = info["GAME_CACHE_PROXY"];
				if (RemoteItemList.IsObject && RemoteItemList.ContainsKeyPath("all") && RemoteItemList["all"].IsArray)
				{
					// Clearing and reloading replaces the whole group, but only when "all" is an
					// array, so a bad answer keeps the old servers.
					ModuleStaticData.GameCacheProxyServerGroup.Clear();
					ModuleStaticData.GameCacheProxyServerGroup.LoadServersFromJson(RemoteItemList["all"]);
				}
			}
			SaveFilePath = Path.Combine(ModuleDataPath, ModuleConstants.CN_INFO_FILE_NAME);
			if (info.ContainsKeyPath("GAME_CN_INFO"))
			{
				JsonData RemoteItemList = info["GAME_CN_INFO"];
				// The file servers for CN assets go into a separate group, which
				// LoadRemoteCacheToClient uses for assets_cn paths.
				if (RemoteItemList.ContainsKeyPath("file_server") && RemoteItemList.IsObject && RemoteItemList.ContainsKeyPath("file_server", "all") && RemoteItemList["file_server"]["all"].IsArray)
				{
					ModuleStaticData.GameCacheProxyServerGroupCN.Clear();
					ModuleStaticData.GameCacheProxyServerGroupCN.LoadServersFromJson(RemoteItemList["file_server"]["all"]);
				}
				string path = "";
				if (RemoteItemList.ContainsKeyPath("new_info_path") && RemoteItemList["new_info_path"].IsString)
				{
					path = RemoteItemList["new_info_path"].ToString();
				}
				// New translation data is downloaded only when the server names a path; otherwise
				// the copy loaded in GetInitializePostInfo stays.
				if (!string.IsNullOrEmpty(path))
				{
					// Retries without limit every 2 seconds and reports a node error each time, so
					// Initialize blocks until download, parse and save all succeed. LoadInfo runs
					// before the write, so data that fails to parse is never saved.
					while (true)
					{
						try
						{
							byte[] responseBody = HttpHelper.HttpSendReadAll(HttpRequestMethod.GET, ServerBaseNodeManager.GetBaseServerUrlBase() + path, null, null, 0, 60 * 1000);
							string dataString = Encoding.ASCII.GetString(responseBody);
							CnInfoManager.LoadInfo(dataString);
							File.WriteAllText(SaveFilePath, dataString);
						}
						catch
						{
							ServerBaseNodeManager.NodeError();
							Thread.Sleep(2000);
							continue;
						}
						break;
					}
				}
			}
			SaveFilePath = Path.Combine(ModuleDataPath, ModuleConstants.API_NO_REDIRECT_RULE_FILE_NAME);
			if (info.ContainsKeyPath("GAME_API_NO_REDIRECT_RULE"))
			{
				JsonData GameApiNoRedirectRule = info["GAME_API_NO_REDIRECT_RULE"];
				// The saved file is the whole node, tag included, which is the format
				// GetInitializePostInfo reads back.
				if (GameApiNoRedirectRule.ContainsKeyPath("tag") && GameApiNoRedirectRule.ContainsKeyPath("rule") && GameApiNoRedirectRule["rule"].IsArray)
				{
					// 保存至文件并更新
					File.WriteAllText(SaveFilePath, GameApiNoRedirectRule.ToJson());
					ApiRedirectManager.LoadRuleByJson(GameApiNoRedirectRule["rule"]);
				}
			}

			// A host is added only if it is absent, so repeated Initialize calls do not create
			// duplicates in the shared PAC lists.
			string[] NewPacHosts = { "aimg-link.gree.net", "link.gree.net", "cdn-connect.mobage.jp" };
			foreach(string host in NewPacHosts)
			{
				if(!HostConstants.OtherPacHosts.Contains(host))
				{
					HostConstants.OtherPacHosts.Add(host);
				}
			}

			string[] NewPacHostPostfixs = { "mbga.jp", "granbluefantasy.jp" };
			foreach (string postfix in NewPacHostPostfixs)
			{
				if (!HostConstants.OtherPacHostPostfixs.Contains(postfix))
				{
					HostConstants.OtherPacHostPostfixs.Add(postfix);
				}
			}
		}

		/// <summary>
		/// 获得模块对应的PAGE页面
		/// 用于信息页加载 返回的是包含一个模块页面的JsonData数组
		/// </summary>
		/// <returns></returns>
		public override void GetModulePageInfo(ref JsonData PageInfos)
		{
			try
			{
				JsonData Info = new JsonData();
				// 自动判断目前使用哪个APP版本的图标
				string CurAppPackName = ModuleConstants.AppPackNames[0];
				// Probes every listed package and keeps the last one found installed. Lookups for
				// missing packages throw, and the catch ignores them.
				foreach (string pn in ModuleConstants.AppPackNames)
				{
					try
					{
						ApplicationInfo pi = StaticData.MainContextWrapper.PackageManager.GetApplicationInfo(pn, PackageInfoFlags.Activities);
						if (pi != null)
						{
							CurAppPackName = pn;
						}
					}
					catch
					{
						
					}
				}
				Info["ICON_PACKAGE_NAME"] = CurAppPackName;
				Info["MODULE_NAME"] = "碧蓝幻想";
				Info["MODULE_TAG"] = "GranblueFantasy";
				string html = GetModuleTextResource("InfoPageTemplate.html");
				Info["CONTENT_TEMPLATE"] = html;
				// Holds the keys of the enabled options, the same keys ModuleConfigCheckBoxChange
				// accepts.
				Info["SELECT_CHECKBOX"] = JsonMapper.ToObject("[]");
				if(ModuleConfig.UseRemoteCache){
					Info["SELECT_CHECKBOX"].Add("UseRemoteCache");
				}
				if(ModuleConfig.UseNetAccel){
					Info["SELECT_CHECKBOX"].Add("UseNetAccel");
				}
				if(ModuleConfig.TranslateCN){
					Info["SELECT_CHECKBOX"].Add("TranslateCN");
				}

				JsonData PageInfo = new JsonData();
				PageInfo["MODULE_KEY"] = "GranblueFantasy";
				PageInfo["MODULE_INFO"] = Info;
				PageInfos.Add(PageInfo);
			}
			catch (Exception err)
			{
				// On any failure the error is logged and no page entry is added.
				LogWriter.WriteErrorLog(err.ToString());
			}
		}

		/// <summary>
		/// 页面按钮按下时触发
		/// </summary>
		/// <param name="ConfigKey"></param>
		/// <param name="IsChecked"></param>
		/// <returns></returns>
		public override bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
		{
			bool result = false;
			if (ConfigKey == "UseRemoteCache")
			{
				ModuleConfig.UseRemoteCache = IsChecked;
				result = true;
			}
			else if(ConfigKey == "UseNetAccel")
			{
				ModuleConfig.UseNetAccel = IsChecked;
				result = true;
			}
			else if (ConfigKey == "TranslateCN")
			{
				ModuleConfig.TranslateCN = IsChecked;
				result = true;
			}
			// Config is saved only when a known key matched; an unknown key returns false and
			// changes nothing.
			if (result)
			{
				Config.SaveModuleConfig(typeof(ModuleConfig).Namespace);
			}
			return result;
		}

		/// <summary>
		/// 实施请求转发处理
		/// p为客户端请求信息对象 可以对其进行信息修改或者服务器请求处理转发
		/// </summary>
		/// <param name="method">HTTP请求类别</param>
		/// <param name="p">客户端HTTP请求信息对象</param>
		/// <param name="Url">请求的Url地址信息实例 可以设置为另一个Url对象进行重定向 不过需要注意的是 返回的host必须和客户端请求的host一致</param>
		/// <param name="ResponseSetExHeaders">返回特殊设置的Header信息 用于这个链接使用特殊的Header信息来返回处理 不放入这个则使用默认返回的header信息调用服务器返回数据</param>
		/// <returns>返回真表明对该路由进行了处理 HttpProcesserUrlProcesser不会尝试使用自身处理器处理该路由 如果返回假 那么HttpProcesserUrlProcesser将会使用自身处理器处理该请求</returns>
		public override bool handleHttpRequest(HttpRequestMethod method, HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders)
		{
			JsonData json = null;
			try
			{
				// These three link hosts are handled specially for GET only. Other methods fall
				// through to the checks below and end with a false return.
				if (Url.Host == "aimg-link.gree.net" || Url.Host == "link.gree.net" || Url.Host == "cdn-connect.mobage.jp")
				{
					if (method == HttpRequestMethod.GET)
					{
						if (Url.Host == "aimg-link.gree.net")
						{
							// 网页代理请求
							bool is_https = true;
							// 获得代理服务器信息
							ProxyServerInfo head_http_info = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
							Java.Net.HttpURLConnection client = null;
							try
							{
								// The client's headers are forwarded unchanged, and the upstream
								// status code is passed back as is.
								client = HttpHelper.HttpSendByRalvaRoWeb(head_http_info, method, p.http_url, p.httpHeaders, null, 30 * 1000, null);
								// 状态代码如实返回
								HttpHeaderMapInfo ResponseHeader = HttpHelper.GetCleanedHeaderByResponse(client);
								byte[] ResponseBody = HttpHelper.ReadAllByResponse(client, is_https, null, 20 * 1000);
								p.writeClientReturn((HttpStatusCode)(int)client.ResponseCode, ResponseHeader, ResponseBody);
							}
							finally
							{
								if (client != null)
								{
									client.Disconnect();
									client.Dispose();
									client = null;
								}
							}
							return true;
						}
						else if (Url.Host == "cdn-connect.mobage.jp" || Url.Host == "link.gree.net")
						{
							// 强制HTTP改为HTTPS访问 主机端迁移到HTTPS
							p.httpHeaders.Set("SolvoMex-Need-Web-Proxy", "1");
							// Url is passed by ref, so when LoadRemoteCacheToClient declines (as
							// for link.gree.net), the generic processor continues with the https
							// URL and the added header.
							Url = new Uri("https://" + Url.Host + Url.PathAndQuery);
							if (LoadRemoteCacheToClient(p, ref Url, ref ResponseSetExHeaders, false))
							{
								return true;
							}
							return false;
						}
					}
				}
				else if (!Url.Host.EndsWith(".mbga.jp") || !Url.Host.StartsWith("gbf.game"))
				{
					// Only hosts shaped like gbf.game*.mbga.jp or game*.granbluefantasy.jp go
					// further; every other host is left to the generic processor.
					if (!Url.Host.EndsWith(".granbluefantasy.jp") || !Url.Host.StartsWith("game"))
					{
						return false;
					}
				}
				// When CheckNoExpires is false, no game handling happens and the method returns
				// false.
				if (StaticData.CheckNoExpires)
				{
					if (method == HttpRequestMethod.GET)
					{
						if (ModuleConfig.TranslateCN)
						{
							// 非静态资源使用WOFF字体重定向到404
							if (Url.AbsolutePath.StartsWith("/assets/font/scene/") && Path.GetExtension(Url.AbsolutePath) == ".woff")
							{
								p.writeClientReturn(HttpStatusCode.NotFound, new HttpHeaderMapInfo(), null);
								return true;
							}
						}

						bool isCnFile = false;
						List<string> PathList = new List<string>(Url.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
						// Example: /assets_cn/img/a.png splits into three segments starting with
						// "assets_cn", so it counts as a CN file; /assets_cn/a.png has only two
						// and does not.
						if (PathList.Count > 0 && PathList.Count > 2 && PathList[0] == "assets_cn")
						{
							isCnFile = true;
						}

						// Remote cache is used only in the CN region, either because
						// UseRemoteCache is on or always for assets_cn files.
						if (StaticData.Country == "CN" && (ModuleConfig.UseRemoteCache || isCnFile))
						{
							// If the path is not cacheable or the load declines, the request falls
							// through to the API handling below.
							if (PathIsNeedCache(Url.AbsolutePath) && LoadRemoteCacheToClient(p, ref Url, ref ResponseSetExHeaders, isCnFile))
							{
								return true;
							}
						}
					}

					bool isMatchHttpRule = false;
					if (ModuleConfig.UseNetAccel)
					{
						// Acceleration covers only these two exact hosts and only non-static
						// paths; static paths end with a false return.
						if (Url.Host == "gbf.game.mbga.jp" || Url.Host == "game.granbluefantasy.jp")
						{
							// 图片/JS/CSS/MP3 需要使用图片带宽加速服务器
							if (!PathIsNeedCache(Url.AbsolutePath))
							{
								isMatchHttpRule = true;
							}
						}
					}

					if (isMatchHttpRule)
					{
						AppAnalyticsService.onEvent(ModuleConstants.ModuleKey, "MATCH_HTTP_RULE");
						// GameToken
						string ContentType = "";
						byte[] ResponseBody = null;
						string GameToken = "";
						byte[] ClientPostData = null;
						// 尝试从Query里寻找GameToken
						string ClientQuery = Url.Query.TrimStart('?');
						System.Collections.Specialized.NameValueCollection GetParams = UrlUtility.ParseQueryString(ClientQuery);
						if (GetParams.AllKeys.Contains("uid"))
						{
							GameToken = GetParams["uid"];
						}

						List<string> ResponseHeaderStrs = new List<string>();
						// 不带游戏缓存的请求
						ProxyServerInfo Apiserver = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
						// There are two routes. Without translation, or when
						// ApiRedirectManager.Check passes, the request streams through the
						// redirectGameApi endpoint; otherwise it goes through the batched JSON
						// API.
						if (!ModuleConfig.TranslateCN || ApiRedirectManager.Check(Url))
						{
							// The full client URL is encoded with a custom 64-character alphabet
							// and then URL-encoded into the p parameter.
							LibBase64 SecurtBase64 = new LibBase64("HwVG5hPTnQRElSp3/O7XvxA0dscat26gbo8jCqDI4Wr9NZJU+ufKLeFiyzY1mkMB");
							string Base64EncodedUrl = new string(SecurtBase64.Base64Encode(Encoding.UTF8.GetBytes(p.http_url)));
							string ProxyUrl = string.Format("{0}/{1}/redirectGameApi?p={2}", Apiserver.ServerUrlBase, ModuleConstants.ModuleKey, UrlUtility.UrlEncode(Base64EncodedUrl));
							HttpHeaderMapInfo NewHeader = p.httpHeaders.Clone();
							// 增加服务器Token
							if (!string.IsNullOrEmpty(StaticData.ApiServerToken))
							{
								NewHeader.SetRalmetraHeader("Token", StaticData.ApiServerToken);
							}
							// 先移除Host 交由服务器端自动处理
							NewHeader.Remove("Host");
							Java.Net.HttpURLConnection client = null;
							try
							{
								// The client's request body stream is forwarded unchanged.
								client = HttpHelper.HttpSend(method, ProxyUrl, NewHeader, p.inputStream, 0, null);
								HttpHeaderMapInfo ResponseHeader = HttpHelper.GetHeaderByResponse(client);
								ResponseBody = HttpHelper.ReadAllByResponse(client, false, ResponseHeader, 60 * 1000);
								ContentType = ResponseHeader.Get("Content-Type");

								// The status line is rebuilt here because the reply is finally
								// written raw, as header lines plus body.
								ResponseHeaderStrs.Add(string.Format("HTTP/1.1 {0} {1}", (int)client.ResponseCode, client.ResponseMessage));
								foreach (string k in ResponseHeader.GetAllOrgKeys())
								{
									if (!Constants.HttpResponseBlackHeaderKeys.Contains(k.ToLower()))
									{
										if (k == "Set-Cookie")
										{
											// The joined value is split on commas, and pieces are
											// glued back while an "expires=" has no following ';'.
											// Example: "a=1; expires=Wed, 01 Jan; path=/,b=2"
											// becomes "a=1; expires=Wed, 01 Jan; path=/" and
											// "b=2". The last piece is always emitted.
											string[] mulitSetCookieHeaders = ResponseHeader.Get(k).Split(',');
											string setCookieString = "";
											for (int i = 0; i < mulitSetCookieHeaders.Length; i++)
											{
												setCookieString += mulitSetCookieHeaders[i];
												int pos = setCookieString.IndexOf("expires=");
												if (pos > -1 && setCookieString.IndexOf(";", pos) == -1 && i < mulitSetCookieHeaders.Length - 1)
												{
													setCookieString += ",";
												}
												else
												{
													if (!string.IsNullOrEmpty(setCookieString))
													{
														ResponseHeaderStrs.Add(k + ": " + setCookieString);
													}
													setCookieString = "";
												}
											}
										}
										else
										{
											ResponseHeaderStrs.Add(k + ": " + ResponseHeader.Get(k));
										}
									}
								}
							}
							finally
							{
								if (client != null)
								{
									client.Disconnect();
									client.Dispose();
									client = null;
								}
							}
						}
						else
						{
							// 将最新的数据返回至客户端
							int retryTime = 0;
							// The body is read in full because it is Base64-encoded into the JSON
							// batch.
							ClientPostData = p.ReadHttpAllPostData();
							// 不支持多线程 sqlite写多线程会报错 但比SQLSERVER要简单得多 不过由于多线程还会出现时间延迟 所以先强制单线程了
							bool isMultiThread = false;
							GameApiPostInfo[] SearchInfos = null;
							if (isMultiThread)
							{
								SearchInfos = GameApiThreadManager.Lock(GameToken, method, Url.Host, Url.AbsolutePath, ClientQuery, p.httpHeaders.Clone(), ClientPostData);
							}
							else
							{
								// Each request gets a fresh PostId, which ProxyGameAPI uses to
								// pick this request's answer out of the batch.
								SearchInfos = new GameApiPostInfo[1];
								SearchInfos[0] = new GameApiPostInfo()
								{
									Method = method,
									Host = Url.Host,
									Path = Url.AbsolutePath,
									Query = ClientQuery,
									RawHeaders = p.httpHeaders.Clone(),
									PostData = ClientPostData,
									PostId = GameApiThreadManager.GetNewPostId()
								};
							}
							uint lockPostId = SearchInfos[0].PostId;
							// 最小化服务器访问 进行多线程模拟请求 只查找第一个结果返回数据即可
							// 之后将剩余请求放到读取池
							try
							{
								// Each pass first checks the read cache, which holds answers
								// stored by earlier batches, then asks the server; an answer
								// counts only with both head and content. With a token on a
								// non-raid path, up to 7 attempts are made (retryTime 0 to 6) with
								// 1 s between them.
								while (true)
								{
									try
									{
										if (!string.IsNullOrWhiteSpace(GameToken))
										{
											json = GameApiCacheManager.GetOneReadCache(SearchInfos[0].PostId);
										}
										if (json != null)
										{
											break;
										}
										// 去除时间戳 让缓存一直保留到下次访问
										HttpHeaderMapInfo PrivateHeaders = new HttpHeaderMapInfo();
										PrivateHeaders.SetRalmetraHeader("API_RETRY", retryTime.ToString());
										PrivateHeaders.SetRalmetraHeader("GameToken", GameToken);
										HttpHeaderMapInfo ResponseHeadersInfo = new HttpHeaderMapInfo();
										JsonData cache_json = ModuleServerApi.ProxyGameAPI(SearchInfos, Apiserver, GameToken, ref ResponseHeadersInfo, PrivateHeaders);
										if (cache_json != null)
										{
											if (cache_json.ContainsKeyPath("head") && cache_json.ContainsKeyPath("content"))
											{
												json = cache_json;
												break;
											}
										}
									}
									catch
									{

									}
									// Reaching here means no usable answer, whether from an
									// exception or an incomplete reply, so the proxy line is
									// marked failed and replaced.
									if (Apiserver != null)
									{
										Apiserver.Fail();
										Apiserver = HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).GetNextHost();
									}
									// 请求失败 换用其他节点再次尝试读取缓存中的Json数据
									ModuleStaticData.ServerApiAvoidanceNetErrorCount++;
									if (string.IsNullOrEmpty(GameToken))
									{
										break;
									}
									json = null;
									// 请求会有一定概率失败 此处同其他页面Api同理 增加一定时间后再重试
									if (!StaticData.CheckNoExpires || Url.AbsolutePath.StartsWith("/rest/raid/") || Url.AbsolutePath.StartsWith("/rest/multiraid/") || retryTime > 5)
									{
										break;
									}
									retryTime++;
									Thread.Sleep(1000);
								}
							}
							finally
							{
								// Unlock runs on every exit from the loop.
								GameApiThreadManager.Unlock(lockPostId);
							}
							if (json != null && json.ContainsKeyPath("head") && json.ContainsKeyPath("content"))
							{
								// "head" holds raw header lines. Line endings are normalized,
								// blacklisted headers are dropped, Content-Type is captured, and
								// lines without ": " are kept as they are.
								string[] responseHeaders = json["head"].ToString().Replace("\r\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
								if (responseHeaders.Length > 0)
								{
									foreach (string responseHeader in responseHeaders)
									{
										int pos = responseHeader.IndexOf(": ");
										if (pos > -1)
										{
											string k = responseHeader.Substring(0, pos);
											if (Constants.HttpResponseBlackHeaderKeys.Contains(k.ToLower()))
											{
												continue;
											}
											else if (k == "Content-Type")
											{
												ContentType = responseHeader.Substring(pos + 2);
											}
										}
										ResponseHeaderStrs.Add(responseHeader);
									}
								}
								// The content string is re-encoded as UTF-8; when it is missing,
								// the body is empty.
								string ResponseContent = "";
								ResponseBody = new byte[] { };
								if (json.ContainsKeyPath("content") && json["content"].IsString)
								{
									ResponseContent = json["content"].ToString();
									ResponseBody = Encoding.UTF8.GetBytes(ResponseContent);
								}
							}
						}
						// 检查是不是返回的Json数据 是就进行翻译操作
						if (ContentType == "application/json")
						{
							if (ModuleConfig.TranslateCN)
							{
								// 会有不是JSON的情况出现 需要catch
								JsonData OrgJson = null;
								string OrgJsonStr = Encoding.UTF8.GetString(ResponseBody);
								try
								{
									OrgJson = JsonMapper.ToObject(OrgJsonStr);
								}
								catch
								{
									
								}
								if (OrgJson != null)
								{
									// The body is replaced only when translation or the socket
									// handler reports a change.
									if (handleGameApiReturnValue(GameToken, Url, p.httpHeaders.Clone(), ClientPostData, ref OrgJsonStr, OrgJson))
									{
										ResponseBody = Encoding.UTF8.GetBytes(OrgJsonStr);
									}
								}
							}
						}
						else if (ContentType.IndexOf("text/html") > -1)
						{
							string OrgHTML = Encoding.UTF8.GetString(ResponseBody);
							// The text counts as HTML only if its first non-space character is
							// '<'. The footer script is inserted before every "</html>", and the
							// https CDN prefix is turned into http, matching the http-to-https
							// upgrade for that host above.
							if (OrgHTML.Length > 0 && OrgHTML.TrimStart()[0] == '<')
							{
								handleGameHTML(GameToken, Url, p.httpHeaders.Clone(), ClientPostData, ref OrgHTML);
								string addHTML = "<script type=\"text/javascript\">\r\n";
								addHTML += ResourceHelper.GetJavascript("all_footer.js") + "\r\n";
								addHTML += "</script>";
								OrgHTML = OrgHTML.Replace("</html>", addHTML + "</html>");
								OrgHTML = OrgHTML.Replace("https://cdn-connect.mobage.jp", "http://cdn-connect.mobage.jp");
								ResponseBody = Encoding.UTF8.GetBytes(OrgHTML);
							}
						}
						else if(Url.AbsolutePath.EndsWith(".woff"))
						{
							// Other .woff responses get a one-day immutable cache header,
							// max-age=86400.
							ResponseHeaderStrs.Add("Cache-Control: immutable, max-age="+ModuleConstants.BrowserResCacheTime);
						}
						// Content-Length is recomputed after any rewrite, and headers and body are
						// sent as one raw response.
						ResponseHeaderStrs.Add(string.Format("Content-Length: {0}", ResponseBody.Length));
						List<byte> PackDatas = new List<byte>();
						PackDatas.AddRange(Encoding.UTF8.GetBytes(string.Join("\r\n", ResponseHeaderStrs.ToArray()) + "\r\n\r\n"));
						PackDatas.AddRange(ResponseBody);
						p.writeClientReturn(PackDatas.ToArray());
						return true;
					}
				}
			}
			catch
			{
				// 重复请求最终会使用模块内的Http处理来处理转发处理
			}
			return false;
		}
		/// <summary>
		/// Examples: "/favicon.ico" gives true; any "/assets_cn/..." path gives true;
		/// "/assets/x/a.mp3" gives true; a file under any other root gives false. The extension is
		/// lowercased before comparison.
		/// </summary>
		public static bool PathIsNeedCache(string path)
		{
			string ext = Path.GetExtension(path).ToLower();
			if (path == "/favicon.ico")
			{
				return true;
			}
			else if (path.StartsWith("/assets_cn/"))
			{
				return true;
			}
			else if (path.StartsWith("/assets/") || path.StartsWith("/assets_en/"))
			{
				if (ext == ".woff" || ext == ".mp3" || ext == ".ico" || ext == ".zip" || Constants.StaticFileExtensionsImage.Contains(ext) || Constants.SmallStaticFileExtensions.Contains(ext))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Expects the extension with its dot and compares it case-sensitively, so callers pass it
		/// already lowercased.
		/// </summary>
		public static bool PathIsNeedRamCache(string ext)
		{
			if (ext == ".mp3" || ext == ".css" || ext == ".ico" || Constants.StaticFileExtensionsImage.Contains(ext))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 获得游戏缓存类型
		/// </summary>
		/// <param name="Url">游戏资源的Url链接</param>
		/// <param name="PermanentCacheKey">永久缓存时的缓存Key 时间后缀的缓存可以不传入Key</param>
		/// <returns></returns>
		private static GamePermanentCacheType GetGameCacheType(Uri Url, ref string PermanentCacheKey)
		{
			// Timestamped asset paths and favicons are Forever with no key. Otherwise:
			// "?1479982800" (length 11, a valid uint) gives key "1479982800"; "?s=" plus 32
			// characters (length 35) gives those 32 characters; "?md5sum=abc" gives "abc". Ten
			// digits above 4294967295 fail to parse and give None.
			GamePermanentCacheType result = GamePermanentCacheType.None;
			if (Url.AbsolutePath.EndsWith("/favicon.ico") || ModuleConstants.Regex_PathIsHaveTimeGameCacheFile.IsMatch(Url.AbsolutePath))
			{
				// 服务区域冰图标 强行启用永久缓存
				result = GamePermanentCacheType.Forever;
			}
			else
			{
				// 如果后缀为?+10数字或者s=+32位MD5 那么服务器文件名自带时间戳参数 也是永久缓存类型 这在HTML里用的方式很多 尤其在网页里都是这种后缀 防止缓存更新不及时
				uint TestUintNumber;
				if (Url.Query.Length == 11 && Url.Query[0] == '?' && uint.TryParse(Url.Query.Substring(1), out TestUintNumber))
				{
					result = GamePermanentCacheType.Forever;
					PermanentCacheKey = TestUintNumber.ToString();
				}
				else if (Url.Query.Length == 35 && Url.Query.StartsWith("?s="))
				{
					result = GamePermanentCacheType.Forever;
					PermanentCacheKey = Url.Query.Substring(3);
				}
				else if (Url.Query.StartsWith("?md5sum="))
				{
					result = GamePermanentCacheType.Forever;
					PermanentCacheKey = Url.Query.Substring(8);
				}
			}
			return result;
		}

		/// <summary>
		/// 加载远程缓存信息到客户端
		/// </summary>
		public static bool LoadRemoteCacheToClient(HttpProcessor p, ref Uri Url, ref Dictionary<string, string> ResponseSetExHeaders, bool isCnFile)
		{
			bool result = false;
			ProxyServerInfo apiServer = null;
			DownloadProxyServerInfo DownServer = null;
			Uri RawUrl = Url;
			HttpHeaderMapInfo newhttpheaders = p.httpHeaders.Clone();
			// && binds tighter than ||, so this matches gbf.game*.mbga.jp or any
			// *.granbluefantasy.jp host.
			if (Url.Host.EndsWith(".mbga.jp") && Url.Host.StartsWith("gbf.game") || Url.Host.EndsWith(".granbluefantasy.jp"))
			{
				if (isCnFile)
				{
					DownServer = ModuleStaticData.GameCacheProxyServerGroupCN.GetNextProxy(DownloadProxyServerFlag.AllowDirect);
				}
				else if (StaticData.Country == "CN")
				{
					DownServer = ModuleStaticData.GameCacheProxyServerGroup.GetNextProxy(DownloadProxyServerFlag.AllowDirect);
				}
				if (DownServer != null)
				{
					string permanentCacheKey = "";
					GamePermanentCacheType cacheType = GetGameCacheType(Url, ref permanentCacheKey);
					GameCacheDownloaderHelper.HandleUrlAndHeaderByDownloadProxyServer(DownServer, ref Url, ref newhttpheaders, ref ResponseSetExHeaders, cacheType, permanentCacheKey);
				}
				// result is true even without a download server, so the request is then fetched
				// directly from its own URL.
				result = true;
			}
			if (Url.Host == "cdn-connect.mobage.jp")
			{
				// IOS官方网站开放了跨域支持 所以当下不需要加入那个客户端跨域的头了
				apiServer = HttpHackConfig.GetProxyLineInfo(ProxyServerType.HttpCdnProxy).GetNextHost();
				if (Config.SystemConfig.ProxyUseSsl)
				{
					apiServer.Method = "https";
				}
				else
				{
					apiServer.Method = "http";
				}
				newhttpheaders.Set("SolvoMex-Static-Url", "1");
				result = true;
			}
			if (result)
			{
				// Built from Url after the helper may have rewritten it toward the download
				// server.
				string httpUrl = Url.Scheme + "://" + Url.Authority + Url.PathAndQuery;
				Java.Net.HttpURLConnection client = null;
				try
				{
					if (apiServer != null)
					{
						client = HttpHelper.HttpSendByRalvaRoWeb(apiServer, HttpRequestMethod.GET, httpUrl, newhttpheaders, null, 20000, null);
					}
					else
					{
						client = HttpHelper.HttpSend(HttpRequestMethod.GET, httpUrl, newhttpheaders, null, 20000, null);
					}
					// 没问题的话继续使用返回的状态 改非官网host头为游戏/CDN host头
					byte[] ResponseBody = null;
					Dictionary<string, string> newResponseHeader = new Dictionary<string, string>();
					// 使用非remoteResponse的响应头 保证状态码返回正确 防止有434错误时截断缓存
					HttpHeaderMapInfo ResponseHeader = HttpHelper.GetHeaderByResponse(client);
					// AIR程序专用的跨域头 可以避免AIR程序报错
					ResponseHeader.Set("Access-Control-Allow-Origin", "*");
					if (ResponseHeader.ContainsKey("Cache-Control"))
					{
						string Value = ResponseHeader.Get("Cache-Control");
						// Example: "max-age=3600" becomes "immutable, max-age=3600"; a value that
						// is already immutable, or has no max-age, stays unchanged.
						if (Value.IndexOf("max-age=") > -1 && Value.IndexOf("immutable") < 0)
						{
							ResponseHeader.Set("Cache-Control", "immutable, " + Value);
						}
					}
					// These headers are dropped, and Content-Length is set again below from the
					// final body.
					List<string> RemoveHeaderKeys = new List<string>() { "content-encoding", "transfer-encoding", "content-length" };
					foreach (string rk in RemoveHeaderKeys)
					{
						if (ResponseHeader.ContainsKey(rk))
						{
							ResponseHeader.Remove(rk);
						}
					}
					foreach (string lowk in ResponseHeader.GetAllLowerKeys())
					{
						// 使用原始头部信息
						newResponseHeader.Add(ResponseHeader.GetOrgKey(lowk), ResponseHeader.Get(lowk));
					}
					ResponseBody = HttpHelper.ReadAllByResponse(client, false, null, 20000);
					// If reading yields null, nothing is written to the client, yet the method
					// still returns true.
					if (ResponseBody != null)
					{
						// CN语言汉化模式-CSS
						if (ModuleConfig.TranslateCN && (int)client.ResponseCode == 200 && Path.GetExtension(RawUrl.AbsolutePath).ToLower() == ".css")
						{
							string OrgCssStr = Encoding.UTF8.GetString(ResponseBody);
							if (CnInfoManager.ResponseCssTranslate(RawUrl, ref OrgCssStr))
							{
								ResponseBody = Encoding.UTF8.GetBytes(OrgCssStr);
							}
						}
						newResponseHeader["Content-Length"] = ResponseBody.Length.ToString();
						p.writeClientReturn((HttpStatusCode)(int)client.ResponseCode, newResponseHeader, ResponseBody);
					}
				}
				finally
				{
					if (client != null)
					{
						client.Disconnect();
						client.Dispose();
						client = null;
					}
				}
				return true;
			}
			return false;
		}

		public static bool handleGameHTML(string GameToken, Uri Url, HttpHeaderMapInfo PostHeaders, byte[] PostData, ref string ReturnContent)
		{
			// Returns true and replaces the text only when a URL rule matches and the dictionary
			// changes something. Empty input or any exception leaves the content unchanged.
			bool TransFlag = false;
			try
			{
				if (ReturnContent == null || ReturnContent.Length == 0)
				{
					return TransFlag;
				}
				string newHTML = ReturnContent;
				if (ModuleConfig.TranslateCN)
				{
					CnDicMatchRule matchrule = CnInfoManager.MatchRuleByUrl(Url);
					if (matchrule.UrlRule != null && CnInfoManager.ResponseHtmlTranslateByDic(matchrule.DataRule, ref newHTML))
					{
						TransFlag = true;
					}
				}
				if (TransFlag)
				{
					ReturnContent = newHTML;
				}
			}
			catch
			{

			}
			return TransFlag;
		}
		/// <summary>
		/// 处理Api接口返回值
		/// </summary>
		/// <param name="GameToken"></param>
		/// <param name="ReturnContent"></param>
		/// <param name="json"></param>
		/// <returns></returns>
		public static bool handleGameApiReturnValue(string GameToken, Uri Url, HttpHeaderMapInfo PostHeaders, byte[] PostData, ref string ReturnContent, JsonData json)
		{
			// socket_query may alter the JSON for /socket/query, and translation can then only add
			// a change. Any change reserializes the JSON into ReturnContent.
			bool TransFlag = false;
			try
			{
				if (json == null)
				{
					return TransFlag;
				}
				// PvP状态 | SOCKET心跳
				// {"result":"pvp","status":"ok","data":null}
				if (Url.AbsolutePath == "/socket/query")
				{
					TransFlag = GameApiHack.socket_query(GameToken, PostData, ref json);
				}
				if (ModuleConfig.TranslateCN)
				{
					CnDicMatchRule matchrule = CnInfoManager.MatchRuleByUrl(Url);
					if (matchrule.UrlRule != null && CnInfoManager.ResponseJsonTranslateByDic(matchrule.DataRule, ref json))
					{
						TransFlag = true;
					}
				}
				if (TransFlag)
				{
					ReturnContent = json.ToJson();
				}
			}
			catch
			{

			}
			return TransFlag;
		}
	}
}
