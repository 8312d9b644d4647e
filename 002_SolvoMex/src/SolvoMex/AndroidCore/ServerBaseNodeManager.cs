/*
 * Picks which relay host the app talks to and rotates to the next one when a node fails. A static
 * index into the host list is chosen at random when the type loads. GetBaseServerHost reads that
 * index and NodeError advances it, both under the same lock, so a reader never sees it mid-change.
 * GetBaseServerUrlBase builds an https URL from the current host.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class ServerBaseNodeManager
    {
        public const string BASE_HOST = "api.relay-service.example";
        static string[] BASE_HOST_LINE_MASK_LIST = new string[] {
            "line1.relay-service.example"
        };
        /// <summary>
        /// Random.Next excludes its upper bound, so with the one-entry list this is Next(0, 0),
        /// which returns 0.
        /// </summary>
        static int NowLineNameId = new Random().Next(0, BASE_HOST_LINE_MASK_LIST.Length - 1);
        static int retry = 0;

        static Mutex NowLineNameIdLockMutex = new Mutex(true);

        public static string GetBaseServerHost()
        {
            lock(NowLineNameIdLockMutex)
            {
                string result = BASE_HOST_LINE_MASK_LIST[NowLineNameId];
                return result;
            }
        }

        public static string GetBaseServerUrlBase()
        {
            return "https://" + ServerBaseNodeManager.GetBaseServerHost();
        }

        public static void NodeError()
        {
            lock(NowLineNameIdLockMutex)
            {
                retry++;
                // The index wraps to 0 past the end: with one host it goes 0, 1, then back to 0.
                NowLineNameId++;
                if (NowLineNameId >= BASE_HOST_LINE_MASK_LIST.Length)
                {
                    NowLineNameId = 0;
                }
                return;
            }
        }
    }
}
