using System;
using System.IO;
using System.Linq;
using System.Text;
using LitJson;
using SolvoMex.AndroidCore.Modules;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The calls to the app's server, at the base node ServerBaseNodeManager gives. Each request
    /// is JSON, carries the account's token and the app's version, and is answered with JSON; an
    /// "error" in the answer is the server's message to the user, and status 426 says that the
    /// server no longer serves this version.
    /// </summary>
    internal static class ServerApi
    {
        /// <summary>
        /// The coding of the server's blobs (base64 of gzipped JSON).
        /// </summary>
        public static readonly LibBase64 ServerApiBase64 = new LibBase64();

        const int TimeoutMs = 20 * 1000;

        static HttpHeaderMapInfo RequestHeaders(HttpHeaderMapInfo privateHeaders)
        {
            var headers = privateHeaders != null ? privateHeaders.Clone() : new HttpHeaderMapInfo();
            headers.Set("Content-Type", "application/json; charset=UTF-8");
            headers.Set("SolvoMex-Version", Predefine.SoftwareVersionString);
            headers.Set("SolvoMex-Platform", Predefine.PLATFORM.ToString());
            headers.SetRalmetraHeader("Token", StaticData.ApiServerToken);
            return headers;
        }

        /// <summary>
        /// Asks the base node; when it can't be reached, the next node (and scheme) is tried once.
        /// </summary>
        static JsonData Request(HttpRequestMethod method, string path, JsonData body)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    HttpHeaderMapInfo headers;
                    Java.Net.HttpStatus status;
                    return Send2(method, ServerBaseNodeManager.GetBaseServerUrlBase() + path, out status, out headers, null, body, true, TimeoutMs, TimeoutMs, null);
                }
                catch (Java.IO.IOException)
                {
                    ServerBaseNodeManager.NodeError();
                    if (attempt > 0)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the JSON body and returns the JSON answer. With throwOnError false, a failure
        /// gives null instead of an exception.
        /// </summary>
        public static JsonData Send2(HttpRequestMethod method, string url, out Java.Net.HttpStatus status, out HttpHeaderMapInfo responseHeaders, HttpHeaderMapInfo privateHeaders, JsonData body, bool throwOnError, int connectTimeoutMs, int readTimeoutMs, Java.Net.Proxy proxy)
        {
            status = 0;
            responseHeaders = null;
            Java.Net.HttpURLConnection conn = null;
            try
            {
                var data = body == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(body.ToJson()));
                conn = HttpHelper.HttpSend(method, url, RequestHeaders(privateHeaders), data, connectTimeoutMs, proxy);
                conn.ReadTimeout = readTimeoutMs;
                status = conn.ResponseCode;
                if ((int)status == 426)
                {
                    throw new VersionTooOldException(Lang.get(Resource.String.LANG_Message_Error_VersionTooOld));
                }
                responseHeaders = HttpHelper.GetCleanedHeaderByResponse(conn);
                var reply = JsonMapper.ToObject(Encoding.UTF8.GetString(HttpHelper.ReadAllByResponse(conn, false, null, readTimeoutMs)));
                if (reply.ContainsKeyPath("error"))
                {
                    throw new Exception(reply["error"].ToString());
                }
                return reply;
            }
            catch when (!throwOnError)
            {
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Disconnect();
                    conn.Dispose();
                }
            }
        }

        static void SetAccount(JsonData user)
        {
            StaticData.UserEmail = user["email"].ToString();
            StaticData.UserExpires = Tools.UnixTimestampToUtcDateTime((uint)(long)user["expires"]);
        }

        /// <summary>
        /// Signs in; the token is kept for the next start in the session file. A refusal throws
        /// with the server's message.
        /// </summary>
        public static void Login(string email, string passwd, string code)
        {
            var body = new JsonData();
            body["email"] = email;
            body["passwd"] = passwd;
            body["code"] = code;
            var reply = Request(HttpRequestMethod.POST, "/api/login", body);

            var token = reply["token"].ToString();
            File.WriteAllText(Predefine.ServerLoginTokenFilePath, token);
            StaticData.ApiServerToken = token;
            StaticData.LastLoginTime = DateTime.UtcNow;
            SetAccount(reply);
            AppAnalyticsService.onLogin(StaticData.UserEmail);
        }

        /// <summary>
        /// This device's address as the server sees it.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            return Request(HttpRequestMethod.GET, "/api/ip", null)["ip"].ToString();
        }

        /// <summary>
        /// Sends each module's request, keyed by module, and hands each module its part of the
        /// answer, the Global module first: its host rules reset the host lists the others add to.
        /// The answer also carries the country, and the account when the token is still valid.
        /// </summary>
        public static void GetInitializeData(string localIp)
        {
            var body = new JsonData();
            body["local_ip"] = localIp;
            body["modules"] = new JsonData();
            body["modules"].SetJsonType(JsonType.Object);
            var modules = ModuleManager.ModuleMap.Values.OrderBy(m => m.ModuleKey != ModuleKeys.Global.ToString()).ToList();
            foreach (var module in modules)
            {
                var info = module.GetInitializePostInfo();
                if (info != null)
                {
                    body["modules"][module.ModuleKey] = info;
                }
            }

            var token = StaticData.ApiServerToken;
            var reply = Request(HttpRequestMethod.POST, "/api/init", body);

            StaticData.Country = reply["country"].ToString();
            StaticData.IsChinaMobile = (bool)reply["is_china_mobile"];
            if (reply.ContainsKeyPath("user"))
            {
                SetAccount(reply["user"]);
            }
            else if (!string.IsNullOrEmpty(token) && StaticData.ApiServerToken == token)
            {
                // The server no longer knows the token it was sent: the login has lapsed.
                StaticData.ApiServerToken = "";
            }

            foreach (var module in modules)
            {
                if (reply.ContainsKeyPath("modules", module.ModuleKey))
                {
                    module.Initialize(reply["modules"][module.ModuleKey]);
                }
            }
        }

        /// <summary>
        /// The newest version the server offers: NewVersionCode, NewVersionName, NewVersionUrl and
        /// a NewVersionUrl_&lt;abi&gt; for each build.
        /// </summary>
        public static JsonData GetSolvoMexNewVersion()
        {
            return Request(HttpRequestMethod.GET, "/api/version", null);
        }
    }
}
