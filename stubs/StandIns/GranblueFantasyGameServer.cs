// Stands in for GranblueFantasy's game server, which can't be had here: the game's page ("/"),
// and JSON for its API calls, with the Japanese names the translation data knows.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    public class GranblueFantasyGameServer : LoopbackServer
    {
        public GranblueFantasyGameServer(int port = 0) : base(port)
        {
        }

        protected override void Handle(NetworkStream stream)
        {
            string method, target;
            List<KeyValuePair<string, string>> headers;
            if (!ReadRequest(stream, out method, out target, out headers))
            {
                return;
            }
            ReadBody(stream, headers);
            var path = target.Split('?')[0];
            if (path == "/")
            {
                WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "text/html; charset=UTF-8") },
                    Encoding.UTF8.GetBytes("<html><body><div class=\"name\">ヴィーラ</div></body></html>"));
            }
            else
            {
                WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "application/json") },
                    Encoding.UTF8.GetBytes("{\"name\":\"ヴィーラ\",\"members\":[\"カタリナ\"],\"path\":\"" + path + "\",\"method\":\"" + method + "\"}"));
            }
        }
    }
}
