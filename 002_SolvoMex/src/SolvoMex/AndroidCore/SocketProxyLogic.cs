/*
 * Forwards the client's already-read bytes, then copies data both ways between the client socket
 * and the remote stream on two background threads. Whichever pump ends first, at end of stream or
 * on any exception, calls Close. The shared closed flag makes that teardown run once, and closing
 * the remote side and shutting down the client end the other pump's read.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Relays a tunnel: the client's bytes to the remote stream and back, each way on its own
    /// thread, until either side ends.
    /// </summary>
    internal class SocketProxyLogic
    {
        readonly Socket client;
        readonly Socket remote;
        readonly Stream remoteStream;
        int closed;

        public SocketProxyLogic(Socket client, Socket remote, Stream remoteStream)
        {
            this.client = client;
            this.remote = remote;
            this.remoteStream = remoteStream;
        }

        public bool Closed
        {
            get { return closed != 0; }
        }

        /// <summary>
        /// Sends the bytes the client has already sent, then starts relaying and returns.
        /// </summary>
        public void Start(byte[] firstBytes)
        {
            // The stream does not own the client socket, so disposing it leaves the socket open;
            // this class only shuts the socket down and never closes it.
            var clientStream = new NetworkStream(client, false);
            if (firstBytes != null && firstBytes.Length > 0)
            {
                remoteStream.Write(firstBytes, 0, firstBytes.Length);
                remoteStream.Flush();
            }
            new Thread(() => Pump(clientStream, remoteStream)) { IsBackground = true }.Start();
            new Thread(() => Pump(remoteStream, clientStream)) { IsBackground = true }.Start();
        }

        void Pump(Stream from, Stream to)
        {
            var buffer = new byte[20480];
            try
            {
                int read;
                while (!Closed && (read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read);
                    to.Flush();
                }
            }
            catch
            {
            }
            Close();
        }

        public void Close()
        {
            // Exchange returns the old value, so only the first caller, whether a pump or outside
            // code, goes on to tear down.
            if (Interlocked.Exchange(ref closed, 1) != 0)
            {
                return;
            }
            try
            {
                remoteStream.Dispose();
                remote.Close();
            }
            catch
            {
            }
            // This sits in its own try, so a failure while closing the remote side still lets the
            // client be shut down.
            try
            {
                client.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
        }
    }
}
