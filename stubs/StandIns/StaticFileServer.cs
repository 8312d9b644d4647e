// Part of the stand-ins for servers that can't be had here: serves the files of a folder, as a
// game's file or translation server does.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace StandIns
{
    public class StaticFileServer : LoopbackServer
    {
        readonly string folder;

        /// <summary>
        /// Each path asked for, oldest first.
        /// </summary>
        public readonly ConcurrentQueue<string> Served = new ConcurrentQueue<string>();

        public StaticFileServer(string folder, int port = 0) : base(port)
        {
            this.folder = folder;
        }

        protected override void Handle(NetworkStream stream)
        {
            string method, target;
            List<KeyValuePair<string, string>> headers;
            if (!ReadRequest(stream, out method, out target, out headers))
            {
                return;
            }
            Handle(stream, method, target.Split('?')[0], headers, ReadBody(stream, headers));
        }

        protected virtual void Handle(NetworkStream stream, string method, string path, List<KeyValuePair<string, string>> headers, byte[] body)
        {
            Served.Enqueue(path);
            var file = Path.Combine(folder, path.TrimStart('/'));
            if (File.Exists(file))
            {
                WriteResponse(stream, 200, "OK", new[] { new KeyValuePair<string, string>("Content-Type", "application/octet-stream") }, File.ReadAllBytes(file));
            }
            else
            {
                WriteResponse(stream, 404, "Not Found", new KeyValuePair<string, string>[0], new byte[0]);
            }
        }
    }
}
