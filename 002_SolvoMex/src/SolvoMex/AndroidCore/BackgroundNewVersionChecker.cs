/*
 * Polls the server for a newer app version on one background thread; when it finds one, it posts a
 * notification and asks the main web view to refresh its version info. Start launches the thread
 * once and Stop aborts it. Work reads the installed version, then wakes every ten minutes but only
 * queries the server when more than two hours have passed since the last accepted reply. The
 * public properties hold the installed version and the last version the server reported.
 * LastShowMessageTime limits repeat reminders for an already announced version to one per twelve
 * hours.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System;

namespace SolvoMex.AndroidCore
{
    class BackgroundNewVersionChecker
    {
        private static bool is_working = false;

        private static System.Threading.Thread WorkThread = null;

        /// <summary>
        /// Its default DateTime.MinValue makes the first pass query the server at once. It is set
        /// only after a reply with a positive code and a non-empty name, so failed or incomplete
        /// replies are retried on the next pass.
        /// </summary>
        private static DateTime LastCheckTime;
        /// <summary>
        /// NowVersionCode is the installed build. LastCheckVersionCode starts equal to it and then
        /// holds the newest code the server reported, so a version gets its first notice only when
        /// it first appears.
        /// </summary>
        public static long NowVersionCode { get; private set; } = 0;
        public static long LastCheckVersionCode { get; private set; } = 0;
        public static string LastCheckVersionName { get; private set; } = "";
        public static string LastCheckNewVersionUrl { get; private set; } = "";
        public static void Start()
        {
            is_working = true;
            // Calling Start again while the thread exists only sets the flag again; no second
            // thread is created.
            if (WorkThread == null)
            {
                WorkThread = new System.Threading.Thread(Work);
                WorkThread.Start();
            }
        }

        public static void Stop()
        {
            is_working = false;
            if (WorkThread != null)
            {
                try
                {
                    // Any exception from the abort is ignored, and clearing the field lets a later
                    // Start create a fresh thread.
                    WorkThread.Abort();
                }
                catch
                {

                }
                WorkThread = null;
            }
        }
        private static DateTime LastShowMessageTime;
        private static void Work()
        {
            var myAppInfo = StaticData.MainContextWrapper.PackageManager.GetPackageInfo(StaticData.MainContextWrapper.PackageName, 0);
            // API level 28 added the 64-bit LongVersionCode; older devices only expose the int
            // VersionCode.
            if ((int)Build.VERSION.SdkInt >= 28)
            {
                NowVersionCode = LastCheckVersionCode = myAppInfo.LongVersionCode;
            }
            else
            {
                NowVersionCode = LastCheckVersionCode = myAppInfo.VersionCode;
            }
            LastCheckVersionName = myAppInfo.VersionName;
            while (is_working)
            {
                // More than two hours since the last accepted reply is required before contacting
                // the server again.
                if ((DateTime.UtcNow - LastCheckTime).TotalHours > 2)
                {
                    try
                    {
                        var needUpdate = false;
                        var info = ServerApi.GetSolvoMexNewVersion();
                        int versionCode = 0;
                        string versionName = "";
                        string NewVersionUrl = "";
                        // Each field is read only when it is present with the expected type. A
                        // missing or wrong-typed code or name leaves 0 or an empty string, which
                        // skips the version comparison below.
                        if (info.ContainsKeyPath("NewVersionCode") && info["NewVersionCode"].IsInt)
                        {
                            versionCode = (int)info["NewVersionCode"];
                        }
                        if (info.ContainsKeyPath("NewVersionName") && info["NewVersionName"].IsString)
                        {
                            versionName = info["NewVersionName"].ToString();
                        }
                        if (info.ContainsKeyPath("NewVersionUrl") && info["NewVersionUrl"].IsString)
                        {
                            NewVersionUrl = info["NewVersionUrl"].ToString();
                        }

                        // A URL keyed by the device's first listed ABI, such as
                        // NewVersionUrl_arm64-v8a, overrides the generic NewVersionUrl when the
                        // reply contains it.
                        var NowAbi = Build.SupportedAbis != null && Build.SupportedAbis.Count > 0 ? Build.SupportedAbis[0] : "";

                        if (!string.IsNullOrEmpty(NowAbi))
                        {
                            if (info.ContainsKeyPath("NewVersionUrl_" + NowAbi) && info["NewVersionUrl_" + NowAbi].IsString)
                            {
                                NewVersionUrl = info["NewVersionUrl_" + NowAbi].ToString();
                            }
                        }


                        // Example with installed 10 and last seen 10: the server says 11, so the
                        // first branch notifies and stores 11. The next reply says 11 again, so
                        // the second branch notifies only if more than 12 hours have passed since
                        // the last message. A reply of 10 gives no notice.
                        if (versionCode > 0 && !string.IsNullOrEmpty(versionName))
                        {
                            if (versionCode > LastCheckVersionCode)
                            {
                                needUpdate = true;
                            }
                            else if (versionCode > NowVersionCode)
                            {
                                if ((DateTime.UtcNow - LastShowMessageTime).TotalHours > 12)
                                {
                                    needUpdate = true;
                                }
                            }

                            LastCheckVersionCode = versionCode;
                            LastCheckVersionName = versionName;
                            LastCheckNewVersionUrl = NewVersionUrl;
                            LastCheckTime = DateTime.UtcNow;
                        }

                        if (needUpdate)
                        {
                            LastShowMessageTime = DateTime.UtcNow;
                            // Without a URL the notification has no PendingIntent. With one,
                            // tapping it brings MainActivity forward with the OpenUrl event type
                            // and the URL as extras, and CancelCurrent replaces any earlier intent
                            // with request code 0.
                            PendingIntent pendingIntent = null;
                            if (!string.IsNullOrEmpty(NewVersionUrl))
                            {
                                Intent notificationIntent = new Intent(StaticData.MainContextWrapper, typeof(MainActivity));
                                notificationIntent.SetFlags(ActivityFlags.ReorderToFront |
                                    ActivityFlags.NewTask);
                                notificationIntent.PutExtra("EVENT_TYPE", (int)NotifyIconClickEventType.OpenUrl);
                                notificationIntent.PutExtra("EVENT_URL", NewVersionUrl);
                                pendingIntent = PendingIntent.GetActivity(StaticData.MainContextWrapper, 0,
                                    notificationIntent, PendingIntentFlags.CancelCurrent);
                            }
                            NotifyIconManager.ShowMessage(Lang.get(Resource.String.ApplicationName),
                                Lang.Format(Resource.String.LANG_Message_Info_HaveNewVersion, LastCheckVersionName),
                                NotifyMessageType.HaveNewVersion,
                                NotificationFlags.AutoCancel,
                                NotificationPriority.Default,
                                pendingIntent
                                );
                            // The page refresh is posted to the web view's thread.
                            // MainActivity.Self or its view may be unavailable, so failures are
                            // ignored both here and inside the runnable.
                            try
                            {
                                if (MainActivity.Self.MainWebWindow != null)
                                    MainActivity.Self.MainWebWindow.Post(new Java.Lang.Runnable(() =>
                                    {
                                        try
                                        {
                                            MainActivity.Self.MainWebWindow.LoadUrl("javascript:RefreshNewVersionInfo();");
                                        }
                                        catch
                                        {

                                        }
                                    }));
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch
                    {

                    }
                }
                // This is the ten-minute pause between passes. Errors above are swallowed, and
                // since LastCheckTime is then unchanged, the check is retried on a later pass.
                System.Threading.Thread.Sleep(600000);
            }
        }
    }
}
