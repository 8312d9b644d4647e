/*
 * Links MainActivity to NetworkHookService through Android's bound-service mechanism. When the
 * system reports the connection, the connection object casts the received IBinder to
 * NetworkHookServiceBinder to reach the service instance. It then hands the activity to the
 * service before notifying the activity. On disconnection it drops the binder and marks itself
 * disconnected.
 */
using System;

using Android.Content;
using Android.OS;

namespace SolvoMex.AndroidCore.Services
{
    internal class NetworkHookServiceBinder : Binder
    {
        public NetworkHookServiceBinder(NetworkHookService service)
        {
            this.Service = service;
        }
        public NetworkHookService Service { get; private set; }
    }

    internal class NetworkHookServiceConnection : Java.Lang.Object, IServiceConnection
    {
        private MainActivity mainActivity;

        public NetworkHookServiceConnection(MainActivity activity)
        {
            this.IsConnected = false;
            this.Binder = null;
            this.mainActivity = activity;
        }

        public bool IsConnected { get; private set; }
        public NetworkHookServiceBinder Binder { get; private set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // The cast gives null for any other binder type, which leaves IsConnected false and
            // skips both callbacks.
            Binder = service as NetworkHookServiceBinder;
            IsConnected = this.Binder != null;

            if (IsConnected)
            {
                // The service learns about the activity first, so the activity's callback receives
                // a service that already holds the activity.
                Binder.Service.MainActivityConnected(mainActivity);
                mainActivity.OnNetworkHookServiceConnected(Binder.Service);
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Android calls this when the service's process is lost unexpectedly, so the stale
            // binder is dropped; Android does not call it for a normal unbind.
            IsConnected = false;
            Binder = null;
        }
    }
}
