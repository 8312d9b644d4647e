// Stands in for the app maker's server, which can't be had here: the routes ServerApi calls,
// answered from the data files in data/, on a host that is also a proxy line for paid accounts. Sign-in is a plain stand-in: it accepts the accounts of
// accounts.json and refuses others with the server's message; its tokens are checked against
// accounts.json, so they hold across restarts. The subscription is billing: every
// account answers unpaid (its expiry in the past) unless a test's own call to MarkPaid says
// otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LitJson;

namespace StandIns
{
    /// <summary>
    /// Answers the app's calls from the JSON files of the data directory, and relays the two games'
    /// calls to their servers. A token is a 32-character nonce followed by the SHA-256 hex of the
    /// nonce, email and password, so EmailOf rebuilds it for each account of accounts.json instead
    /// of keeping sessions. Accepts, checked by the relays and the proxy line, passes a token only
    /// while its account's expiry lies ahead, taken from MarkPaid's locked table, else from
    /// accounts.json. Init marks not_modified each section whose tag matches the app's, and codes
    /// SERVER_LIST, HOST_RULE and file maps as base64 of gzipped JSON.
    /// </summary>
    public class ApiServer : ProxyLineServer
    {
        /// <summary>
        /// Sections sent as the app's server sends them: base64 of gzipped JSON.
        /// </summary>
        static readonly HashSet<string> EncodedSections = new HashSet<string> { "SERVER_LIST", "HOST_RULE" };

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        readonly string dataDirectory;
        readonly Dictionary<string, DateTime> paid = new Dictionary<string, DateTime>();

        /// <summary>
        /// The last answer to an initialisation.
        /// </summary>
        public JsonData LastInit;

        public ApiServer(string dataDirectory, int port = 0) : base(port)
        {
            this.dataDirectory = dataDirectory;
        }

        JsonData Data(string name)
        {
            return JsonMapper.ToObject(File.ReadAllText(Path.Combine(dataDirectory, name)));
        }

        IEnumerable<JsonData> Accounts()
        {
            return ((System.Collections.IEnumerable)Data("accounts.json")).Cast<JsonData>();
        }

        /// <summary>
        /// Makes the account paid for a day, or unpaid again; only tests call this.
        /// </summary>
        public void MarkPaid(string email, bool isPaid = true)
        {
            lock (paid)
            {
                if (isPaid)
                {
                    paid[email] = DateTime.UtcNow.AddDays(1);
                }
                else
                {
                    paid.Remove(email);
                }
            }
        }

        /// <summary>
        /// The proxy line carries paid accounts only.
        /// </summary>
        protected override bool Accepts(string token)
        {
            var email = EmailOf(token);
            return email != null && Expires(email) > DateTime.UtcNow;
        }

        /// <summary>
        /// A sign-in token: a nonce and a hash of it with the account's email and password.
        /// </summary>
        static string Token(string nonce, JsonData account)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + "\n" + account["email"] + "\n" + account["passwd"]));
                return nonce + BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// The email of the account of accounts.json that the token was issued to, or null.
        /// </summary>
        string EmailOf(string token)
        {
            if (token == null || token.Length < 32)
            {
                return null;
            }
            var account = Accounts().FirstOrDefault(a => Token(token.Substring(0, 32), a) == token);
            return account == null ? null : account["email"].ToString();
        }

        DateTime Expires(string email)
        {
            lock (paid)
            {
                DateTime until;
                if (paid.TryGetValue(email, out until))
                {
                    return until;
                }
            }
            var account = Accounts().First(a => a["email"].ToString() == email);
            return Epoch.AddSeconds((long)account["expires"]);
        }

        JsonData User(string email)
        {
            var user = new JsonData();
            user["email"] = email;
            user["expires"] = (long)(Expires(email) - Epoch).TotalSeconds;
            return user;
        }

        public static string Encode(JsonData data)
        {
            var zipped = new MemoryStream();
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(data.ToJson());
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(zipped.ToArray());
        }

        protected override void HandleRequest(NetworkStream stream, string method, string target, List<KeyValuePair<string, string>> headers)
        {
            var body = ReadBody(stream, headers);
            var path = target.Split('?')[0];
            var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "";
            if (path == "/GranblueFantasy/redirectGameApi")
            {
                RedirectGameApi(stream, method, QueryValue(query, "p"), headers, body);
                return;
            }
            if (path == "/GranblueFantasy/cnInfo")
            {
                WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "text/plain") }, Encoding.ASCII.GetBytes(Encode(Data("gbf_cn_info.json"))));
                return;
            }

            JsonData reply;
            try
            {
                reply = Route(method, path, query, headers, body);
            }
            catch (KeyNotFoundException)
            {
                WriteResponse(stream, 404, "Not Found", new KeyValuePair<string, string>[0], new byte[0]);
                return;
            }
            if (reply != null)
            {
                WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "application/json") }, Encoding.UTF8.GetBytes(reply.ToJson()));
            }
        }

        static JsonData Json(byte[] body)
        {
            return JsonMapper.ToObject(Encoding.UTF8.GetString(body));
        }

        static string QueryValue(string query, string name)
        {
            foreach (var pair in query.Split('&'))
            {
                if (pair.StartsWith(name + "="))
                {
                    return Uri.UnescapeDataString(pair.Substring(name.Length + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        JsonData Route(string method, string path, string query, List<KeyValuePair<string, string>> headers, byte[] body)
        {
            switch (path)
            {
                case "/api/login":
                    return Login(Json(body));
                case "/api/ip":
                    var ip = new JsonData();
                    ip["ip"] = "127.0.0.1";
                    return ip;
                case "/api/init":
                    return Init(Header(headers, "Token"), Json(body));
                case "/api/version":
                    return Data("version.json");
                case "/KanColle/resourceList":
                    return Data("kancolle_resources.json");
                case "/KanColle/addResourceFile":
                    return new JsonData(Json(body).ToJson());
                case "/GranblueFantasy/gameApi5":
                    return GameApi5(Json(body));
                case "/KanColle/proxyKanColleApi":
                    return KanColleRelay(method, QueryValue(query, "h"), QueryValue(query, "p"), headers, body);
                default:
                    throw new KeyNotFoundException(path);
            }
        }

        /// <summary>
        /// The KanColle relay: forwards the game's call to its server and wraps the answer with the
        /// game token and the post id it was sent with.
        /// </summary>
        JsonData KanColleRelay(string method, string host, string path, List<KeyValuePair<string, string>> headers, byte[] body)
        {
            var envelope = new JsonData();
            if (!Accepts(Header(headers, "Token")))
            {
                envelope["error"] = "The token is refused.";
                return envelope;
            }
            byte[] reply;
            using (var game = Connect(host, 80))
            {
                var stream = game.GetStream();
                var head = string.Format("{0} {1} HTTP/1.1\r\nHost: {2}\r\nConnection: close\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: {3}\r\n\r\n", method, path, host, body.Length);
                var bytes = Encoding.ASCII.GetBytes(head);
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(body, 0, body.Length);
                ReadLine(stream);
                reply = ReadBody(stream, ReadHeaders(stream));
            }
            Record("KANCOLLE " + host + path);
            envelope["game_token"] = (QueryValue(Encoding.ASCII.GetString(body), "api_token") ?? "").ToLower();
            envelope["solvomex_api_post_id"] = Header(headers, "API_POST_ID") ?? "";
            envelope["content"] = Encoding.UTF8.GetString(reply);
            envelope["next_list"] = new JsonData();
            envelope["next_list"].SetJsonType(JsonType.Object);
            return envelope;
        }

        /// <summary>
        /// The alphabet of the GranblueFantasy relay's URL coding.
        /// </summary>
        const string RelayUrlAlphabet = "HwVG5hPTnQRElSp3/O7XvxA0dscat26gbo8jCqDI4Wr9NZJU+ufKLeFiyzY1mkMB";
        const string StandardAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        /// <summary>
        /// The GranblueFantasy relay: the game's call, its URL coded in "p", is sent on and its
        /// answer handed back as it came.
        /// </summary>
        void RedirectGameApi(NetworkStream stream, string method, string coded, List<KeyValuePair<string, string>> headers, byte[] body)
        {
            if (!Accepts(Header(headers, "Token")))
            {
                WriteResponse(stream, 403, "Forbidden", new KeyValuePair<string, string>[0], new byte[0]);
                return;
            }
            var standard = new string(coded.Select(c => c == '=' ? '=' : StandardAlphabet[RelayUrlAlphabet.IndexOf(c)]).ToArray());
            var url = Encoding.UTF8.GetString(Convert.FromBase64String(standard));
            Record("GBF " + url);
            using (var response = Fetch(method, new Uri(url), headers.Where(h => h.Key != "Token"), body))
            {
                var data = new MemoryStream();
                response.GetResponseStream().CopyTo(data);
                var reply_headers = new List<KeyValuePair<string, string>>();
                foreach (string key in response.Headers.AllKeys.Where(k => k != "Content-Length" && k != "Connection" && k != "Transfer-Encoding"))
                {
                    reply_headers.AddRange(response.Headers.GetValues(key).Select(v => new KeyValuePair<string, string>(key, v)));
                }
                WriteResponse(stream, (int)response.StatusCode, response.StatusDescription, reply_headers, data.ToArray());
            }
        }

        /// <summary>
        /// The GranblueFantasy batch relay: each of API_INFOS is sent on, and answered in LIST with
        /// its post id, its status line and headers, and its body.
        /// </summary>
        JsonData GameApi5(JsonData body)
        {
            var list = new JsonData();
            list.SetJsonType(JsonType.Array);
            foreach (JsonData call in body["API_INFOS"])
            {
                var url = "http://" + call["HOST"] + call["PATH"] + (call["QUERY"].ToString().Length > 0 ? "?" + call["QUERY"] : "");
                var headers = call["RAW_HEADER"].IsArray ? call["RAW_HEADER"].Cast<JsonData>().Select(h => h.ToString())
                    .Select(h => new KeyValuePair<string, string>(h.Substring(0, h.IndexOf(':')), h.Substring(h.IndexOf(':') + 1).Trim())) : new KeyValuePair<string, string>[0];
                var post = call.Keys.Contains("RAW_POST") ? Convert.FromBase64String(call["RAW_POST"].ToString()) : new byte[0];
                Record("GBF5 " + url);
                using (var response = Fetch(call["RAW_METHOD"].ToString(), new Uri(url), headers, post))
                {
                    var data = new MemoryStream();
                    response.GetResponseStream().CopyTo(data);
                    var item = new JsonData();
                    item["post_id"] = (int)(long)call["POST_ID"];
                    item["url"] = url;
                    item["head"] = "HTTP/1.1 " + (int)response.StatusCode + " " + response.StatusDescription + "\r\nContent-Type: " + response.ContentType;
                    item["content"] = Encoding.UTF8.GetString(data.ToArray());
                    list.Add(item);
                }
            }
            var reply = new JsonData();
            reply["LIST"] = list;
            return reply;
        }

        JsonData Login(JsonData body)
        {
            var email = body["email"].ToString();
            var account = Accounts().FirstOrDefault(a => a["email"].ToString() == email);
            if (account == null || account["passwd"].ToString() != body["passwd"].ToString())
            {
                var refused = new JsonData();
                refused["error"] = "The email or the password is wrong.";
                return refused;
            }
            var token = Token(Guid.NewGuid().ToString("N"), account);
            var reply = User(email);
            reply["token"] = token;
            return reply;
        }

        /// <summary>
        /// Each module's sections from data/init/&lt;module&gt;.json; a section whose tag the app
        /// already holds is answered not_modified.
        /// </summary>
        JsonData Init(string token, JsonData body)
        {
            var settings = Data("server.json");
            var reply = new JsonData();
            reply["country"] = settings["country"];
            reply["is_china_mobile"] = settings["is_china_mobile"];
            var email = EmailOf(token);
            reply["user"] = email == null ? null : User(email);

            reply["modules"] = new JsonData();
            reply["modules"].SetJsonType(JsonType.Object);
            foreach (var module in body["modules"].Keys)
            {
                var file = Path.Combine(dataDirectory, "init", module + ".json");
                if (!File.Exists(file))
                {
                    continue;
                }
                var asked = body["modules"][module];
                var sections = new JsonData();
                sections.SetJsonType(JsonType.Object);
                var data = JsonMapper.ToObject(File.ReadAllText(file));
                foreach (var section in data.Keys)
                {
                    var held = asked.IsObject && asked.Keys.Contains(section) && asked[section].IsObject && asked[section].Keys.Contains("tag") ? asked[section]["tag"] : null;
                    if (held != null && data[section].Keys.Contains("tag") && held.ToJson() == data[section]["tag"].ToJson())
                    {
                        sections[section] = new JsonData();
                        sections[section]["not_modified"] = true;
                    }
                    else
                    {
                        sections[section] = EncodedSections.Contains(section) ? new JsonData(Encode(data[section])) : data[section];
                        // A file map also comes coded.
                        if (data[section].IsObject && data[section].Keys.Contains("file_map") && data[section]["file_map"].IsObject)
                        {
                            sections[section]["file_map"] = Encode(data[section]["file_map"]);
                        }
                    }
                }
                reply["modules"][module] = sections;
            }
            LastInit = reply;
            return reply;
        }
    }
}
