// Stands in for KanColle's game server, which can't be had here: /kcsapi/ calls are answered with
// "svdata=" JSON built from the request (the port call with a fleet and its flagship), and the
// game's static files are served from data/kancolle_files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using LitJson;

namespace StandIns
{
    public class KanColleGameServer : StaticFileServer
    {
        public KanColleGameServer(string dataDirectory, int port = 0) : base(Path.Combine(dataDirectory, "kancolle_files"), port)
        {
        }

        protected override void Handle(NetworkStream stream, string method, string path, List<KeyValuePair<string, string>> headers, byte[] body)
        {
            if (!path.StartsWith("/kcsapi/"))
            {
                base.Handle(stream, method, path, headers, body);
                return;
            }
            var reply = new JsonData();
            reply["api_result"] = 1;
            reply["api_result_msg"] = "成功";
            reply["api_data"] = path == "/kcsapi/api_port/port" ? JsonMapper.ToObject(
                "{\"api_basic\":{\"api_level\":120,\"api_fcoin\":1000},\"api_deck_port\":[{\"api_ship\":[7]}],\"api_ship\":[{\"api_id\":7,\"api_ship_id\":50}]}") : Echo(path, body);
            WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "text/plain") }, Encoding.UTF8.GetBytes("svdata=" + reply.ToJson()));
        }

        /// <summary>
        /// The call's path and its form fields, as the server got them.
        /// </summary>
        static JsonData Echo(string path, byte[] body)
        {
            var data = new JsonData();
            data["api_path"] = path;
            data["api_post"] = new JsonData();
            data["api_post"].SetJsonType(JsonType.Object);
            foreach (var pair in Encoding.ASCII.GetString(body).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=');
                data["api_post"][Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return data;
        }
    }
}
