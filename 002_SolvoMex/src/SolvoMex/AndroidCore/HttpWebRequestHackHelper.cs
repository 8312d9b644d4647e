using System;
using System.Net.Sockets;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// A helper class that gets private field and method of <code>System.Net.HttpWebRequest</code> by using .NET reflection mechanism.
    /// </summary>
    internal static class HttpWebRequestHackHelper
    {
        /// <summary>
        /// Each reflected member below stays null when the runtime lacks it, and every method then
        /// returns null instead of throwing.
        /// </summary>
        private static System.Reflection.FieldInfo HttpWebRequest_WebConnection;
        private static System.Reflection.MethodInfo HttpWebRequest_GetServicePoint;
        private static System.Reflection.MethodInfo ServicePoint_GetConnectionGroup;

        /// <summary>
        /// HttpWebRequestHackHelper class static constructor.
        /// </summary>
        static HttpWebRequestHackHelper()
        {
            Type T_HttpWebRequest = typeof(System.Net.HttpWebRequest);

            // Only non-public instance members are looked up, so public members of the same name
            // are not matched.
            HttpWebRequest_WebConnection = T_HttpWebRequest.GetField("WebConnection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            HttpWebRequest_GetServicePoint = T_HttpWebRequest.GetMethod("GetServicePoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            Type T_ServicePoint = typeof(System.Net.ServicePoint);

            ServicePoint_GetConnectionGroup = T_ServicePoint.GetMethod("GetConnectionGroup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        /// <summary>
        /// Invoke HttpWebRequest.GetServicePoint method.
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static System.Net.ServicePoint? GetServicePointEx(this System.Net.HttpWebRequest web)
        {
            if (HttpWebRequest_GetServicePoint == null)
                return null;

            // Exceptions thrown inside the invoked method reach the caller wrapped in
            // TargetInvocationException.
            object? ret = HttpWebRequest_GetServicePoint.Invoke(web, new object[] { });

            if (ret == null)
                return null;

            return (System.Net.ServicePoint)ret;
        }

        /// <summary>
        /// Get the private field <code>WebConnection</code> from <code>System.Net.HttpWebRequest</code>.
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static object? GetWebConnection(this System.Net.HttpWebRequest web)
        {
            if (HttpWebRequest_WebConnection == null)
                return null;

            object? val = HttpWebRequest_WebConnection.GetValue(web);

            // fix null value by manually invoking ServicePoint.GetConnectionGroup(ConnectionGroupName).GetConnection(Request)
            if (val == null)
            {
                // The result may be null; Invoke on a null target throws for an instance method,
                // so this path can throw rather than return null.
                System.Net.ServicePoint? sp = web.GetServicePointEx();

                if (ServicePoint_GetConnectionGroup == null)
                    return null;

                // ConnectionGroupName may be null, which is passed through as the group key.
                object? cg = ServicePoint_GetConnectionGroup.Invoke(sp, new object[] { web.ConnectionGroupName });

                if (cg == null)
                    return null;

                var method_GetConnection = cg.GetType().GetMethod("GetConnection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

                if (method_GetConnection != null)
                {
                    // The second argument is passed as null; the request itself is the first.
                    val = method_GetConnection.Invoke(cg, new object[] { web, null });

                    if (val != null)
                    {
                        // fill back the field
                        HttpWebRequest_WebConnection.SetValue(web, val);
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Get the connection socket of the specified HttpWebRequest object, or null.
        /// Set <code>HttpWebRequest.KeepAlive = false</code> and <code>HttpWebRequest.Connection = ""</code> before HttpWebRequest.GetResponse() to dismiss existing connection. Otherwise the returned socket may be a connection of previous session.
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public static System.Net.Sockets.Socket? GetSocket(this System.Net.HttpWebRequest web)
        {
            // A request whose connection was reused can yield a socket from an earlier exchange,
            // as the summary warns.
            object? WebConnection = web.GetWebConnection();

            if (WebConnection == null)
                return null;

            System.Reflection.FieldInfo? Field_socket = WebConnection.GetType().GetField("socket", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (Field_socket == null)
                return null;

            // The cast throws if the field holds some other type; a null field value gives null.
            return (System.Net.Sockets.Socket)Field_socket.GetValue(WebConnection);
        }
    }
}
