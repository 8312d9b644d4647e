/*
 * Forwards each received broadcast, when anyone has subscribed, to NetworkChange handlers without
 * passing on the context or intent.
 */
using Android.Content;
using ConnectivityManager = Android.Net.ConnectivityManager;

namespace SolvoMex.AndroidCore
{
    internal class BroadcastReceiver_NetworkReceiver : BroadcastReceiver
    {
        public delegate void NetworkChangeEventHandler();
        public event NetworkChangeEventHandler NetworkChange;

        public override void OnReceive(Context context, Intent intent)
        {
            if (NetworkChange != null)
            {
                NetworkChange();
            }
        }
    }
}
