// Stands in for the Android platform (Android.App of Mono.Android): activities, services and
// notifications, run by HostPlatform.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; private set; }
        public string[] Categories { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Activity : ContextWrapper
    {
        public Intent Intent { get; set; }

        View contentView;

        internal void DispatchCreate()
        {
            // Always passes a null bundle, unlike Android, which hands back the saved state when
            // an activity is recreated.
            OnCreate(null);
        }

        internal void DispatchResume()
        {
            OnResume();
        }

        internal void DispatchPause()
        {
            OnPause();
        }

        internal void DispatchDestroy()
        {
            OnDestroy();
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        /// <summary>
        /// The device grants every permission the manifest asks for.
        /// </summary>
        public Permission CheckSelfPermission(string permission)
        {
            return Permission.Granted;
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No permission dialog is shown here, unlike Android; every request is answered as
            // granted, with the result posted through HostPlatform.
            var results = Array.ConvertAll(permissions, p => CheckSelfPermission(p));
            HostPlatform.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public void SetContentView(int layoutResID)
        {
            contentView = LayoutInflater.Inflate(this, layoutResID);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return contentView == null ? null : contentView.FindViewById(HostPlatform.ResourceName("Id", id)) as T;
        }

        public void Finish()
        {
            // Only prints here; on Android, Finish also ends the activity, which then gets its
            // pause and destroy callbacks.
            HostPlatform.Print("activity " + GetType().Name + ": finish");
        }

        public void RunOnUiThread(Action action)
        {
            if (HostPlatform.IsUiThread)
            {
                action();
            }
            else
            {
                HostPlatform.Post(action);
            }
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            HostPlatform.ReportActivity(intent, "start activity for result " + requestCode);
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual void OnDestroy()
        {
        }

        public void StopSelf()
        {
            HostPlatform.StopService(GetType());
        }
    }

    // ---- Notifications ----

    [Flags]
    public enum NotificationFlags
    {
        AutoCancel = 16,
        OngoingEvent = 2,
        NoClear = 32
    }

    public enum NotificationPriority
    {
        Default = 0,
        High = 1,
        Low = -1
    }

    public enum NotificationImportance
    {
        Default = 3,
        High = 4,
        Low = 2
    }

    public enum NotificationVisibility
    {
        Public = 1,
        Private = 0,
        Secret = -1
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // The importance argument is dropped here, unlike Android, which keeps it on the
            // channel.
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public int LightColor { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }

        public void SetShowBadge(bool showBadge)
        {
        }

        public void EnableLights(bool lights)
        {
        }
    }

    public class Notification : Java.Lang.Object
    {
        public string Title;
        public string Text;
        public string ChannelId;
        public PendingIntent ContentIntent;
        public NotificationFlags Flags { get; set; }

        public class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                // The icon is ignored here; on Android a notification without a valid small icon
                // is rejected when posted.
                return this;
            }

            public Builder SetChannelId(string channelId)
            {
                notification.ChannelId = channelId;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Notification Build()
            {
                return notification;
            }
        }
    }

    /// <summary>
    /// Shows notifications by printing them; a notification's tap is not simulated.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        public void Notify(int id, Notification notification)
        {
            HostPlatform.Print(string.Format("notification {0}: {1} | {2}", id, notification.Title, notification.Text));
        }

        public void Cancel(int id)
        {
            HostPlatform.Print(string.Format("notification {0}: cancelled", id));
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x08000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The request code and flags are ignored here, so every call gives a new
            // PendingIntent, unlike Android, which matches existing ones by these.
            return new PendingIntent { Intent = intent };
        }
    }

    /// <summary>
    /// The device's screen is never locked here.
    /// </summary>
    public class KeyguardManager : Java.Lang.Object
    {
        public bool InKeyguardRestrictedInputMode()
        {
            return false;
        }
    }
}
