/*
 * Wraps Android notifications and toasts around StaticData.MainContextWrapper. The
 * NotifyMessageType value doubles as the notification id, so showing the same type again replaces
 * the earlier notification and CloseMessage cancels it by that id.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Interop;

namespace SolvoMex.AndroidCore
{
    class NotifyIconManager
    {
        /// <summary>
        /// 显示气泡提示
        /// </summary>
        /// <param name="Title"></param>
        /// <param name="Message"></param>
        /// <param name="NotificationType"></param>
        /// <param name="ClickEventIntent"></param>
        public static void ShowMessage(String Title, String Message, NotifyMessageType NotificationType, NotificationFlags Flags = 0, Android.App.NotificationPriority Priority = Android.App.NotificationPriority.Default, PendingIntent ClickEventIntent = null)
        {
            // Does nothing when no context wrapper has been set.
            if (StaticData.MainContextWrapper != null)
            {
                Android.App.NotificationManager manager = StaticData.MainContextWrapper.GetSystemService(Android.Content.Context.NotificationService) as Android.App.NotificationManager;

                string chanel_id = StaticData.MainContextWrapper.PackageName + ".message";
                string chanel_name = Lang.get(Resource.String.ApplicationName) + "通知";
                // On Android O and later, a high-importance channel is registered under the
                // package name plus ".message" before posting; registering an existing channel id
                // again does not create a second channel.
                if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                {
                    var channel = new NotificationChannel(chanel_id, chanel_name, NotificationImportance.High);
                    channel.SetShowBadge(false);
                    channel.EnableLights(false);
                    channel.LightColor = Android.Graphics.Color.Red.ToArgb();
                    channel.LockscreenVisibility = NotificationVisibility.Public;
                    NotificationManager manager1 = (NotificationManager)StaticData.MainContextWrapper.GetSystemService(Android.Content.Context.NotificationService);
                    manager1.CreateNotificationChannel(channel);
                }
                var builder = new Android.App.Notification.Builder(StaticData.MainContextWrapper, chanel_id);
                builder.SetContentTitle(Title);
                builder.SetContentText(Message);
                builder.SetSmallIcon(Resource.Drawable.Icon);
                if (Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.O)
                {
                    builder.SetChannelId(chanel_id);
                }
                if (ClickEventIntent != null)
                    builder.SetContentIntent(ClickEventIntent);
                var notification = builder.Build();
                // Replaces whatever flags the builder set; the default of 0 clears them.
                notification.Flags = Flags;
                // Using the type as the id means, for example, two messages of the same type leave
                // only the newer one showing.
                manager.Notify((int)NotificationType, notification);
            }
        }
        /// <summary>
        /// 关闭气泡提示
        /// </summary>
        /// <param name="NotificationType"></param>
        public static void CloseMessage(NotifyMessageType NotificationType)
        {
            Android.App.NotificationManager manager = StaticData.MainContextWrapper.GetSystemService(Android.Content.Context.NotificationService) as Android.App.NotificationManager;
            manager.Cancel((int)NotificationType);
        }
        /// <summary>
        /// 用于向UI线程发送消息
        /// </summary>
        /// <param name="Message"></param>
        public static void ShowToast(String Message)
        {
            // Long toast centred on screen, built from the same context wrapper as the
            // notifications.
            Android.Widget.Toast ToastText = Android.Widget.Toast.MakeText(StaticData.MainContextWrapper, Message, ToastLength.Long);
            ToastText.SetGravity(GravityFlags.Center, 0, 0);
            ToastText.Show();
        }
    }
}
