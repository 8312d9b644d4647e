/*
 * Abstract TCP listener base for an HTTP-style server. The constructor binds and starts listening
 * at once. listen() blocks the caller, accepting clients and handing each one to an HttpProcessor
 * on the thread pool. Subclasses supply one handler per request method, and Stop() ends the accept
 * loop.
 */
using Android.Webkit;
using Java.IO;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    abstract class HttpServer
    {
        protected IPAddress ip;
        private TcpListener listener;
        /// <summary>
        /// Fixed at construction and defaults to Http.
        /// </summary>
        public readonly ProxyServerWorkType ProxyType;
        public abstract void handleCONNECTRequest(HttpProcessor p);
        public abstract void handleHEADRequest(HttpProcessor p);
        public abstract void handleGETRequest(HttpProcessor p);
        public abstract void handlePOSTRequest(HttpProcessor p);
        public abstract void handleOPTIONSRequest(HttpProcessor p);
        public abstract void handlePUTRequest(HttpProcessor p);
        public abstract void handleDELETERequest(HttpProcessor p);
        /// <summary>
        /// Stop clears this flag, so listen's loop ends after its current iteration.
        /// </summary>
        public bool is_active = true;

        public HttpServer(IPAddress ip, int port, ProxyServerWorkType type = ProxyServerWorkType.Http)
        {
            ProxyType = type;
            this.ip = ip;
            listener = new TcpListener(ip, port);
            // The port is bound here, before listen is called; passing port 0 lets the system
            // choose one, which ListenPort then reports.
            listener.Start();
        }

        /// <summary>
        /// Reads the actually bound port from the listener, so it is correct even when 0 was passed
        /// in.
        /// </summary>
        public int ListenPort => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Stop()
        {
            is_active = false;
            // Stopping the listener makes a blocked AcceptTcpClient throw. The catch in listen
            // swallows that, then the loop sees is_active false and returns.
            listener.Stop();
        }

        public void listen()
        {
            while (is_active)
            {
                try
                {
                    TcpClient s = listener.AcceptTcpClient();
                    HttpProcessor processor = new HttpProcessor(s, this);
                    // Each connection runs on a thread-pool thread, so this loop only accepts
                    // connections.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(processor.process));
                }
                catch (Exception) { }
                Thread.Sleep(1);
            }
        }
    }
}
