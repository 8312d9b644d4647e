/*
 * Two Android broadcast receivers turn system intents into plain C# events. One raises a single
 * event whenever the device idle mode changes. The other raises lock and unlock events from screen
 * and user-present broadcasts. Each receiver stores the ContextWrapper it registers with, so
 * UnregisterReceiver detaches from that same wrapper. A receiving flag makes repeated register or
 * unregister calls do nothing.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Graphics;
using Android.Content.Res;
using Android.Views;

namespace SolvoMex.AndroidCore
{
    class BroadcastReceiver_ActionDeviceIdleModeChanged : BroadcastReceiver
    {
        public delegate void ActionDeviceIdleModeChangedEventHandler();
        public event ActionDeviceIdleModeChangedEventHandler ActionDeviceIdleModeChanged;
        private ContextWrapper _obj;
        private bool receiving;

        public override void OnReceive(Context context, Intent intent)
        {
            // The event carries no state, so a handler has to read the current idle mode itself.
            ActionDeviceIdleModeChanged?.Invoke();
        }

        public void RegisterReceiver(ContextWrapper obj)
        {
            // A second call before UnregisterReceiver is ignored, and its wrapper is not stored.
            if (!receiving && obj != null)
            {
                _obj = obj;
                IntentFilter filter = new IntentFilter("android.os.action.DEVICE_IDLE_MODE_CHANGED");
                _obj.RegisterReceiver(this, filter);
                receiving = true;
            }
        }

        public void UnregisterReceiver()
        {
            if (receiving && _obj != null)
            {
                _obj.UnregisterReceiver(this);
                // Clearing the wrapper and the flag lets RegisterReceiver run again, possibly with
                // a different wrapper.
                _obj = null;
                receiving = false;
            }
        }
    }

    class BroadcastReceiver_ScreenStatusChanged : BroadcastReceiver
    {
        public delegate void ScreenStatusChangedEventHandler();
        public event ScreenStatusChangedEventHandler OnScreenLocked;
        public event ScreenStatusChangedEventHandler OnScreenUnlocked;
        private ContextWrapper _obj;
        private bool receiving;

        public void RegisterReceiver(ContextWrapper obj)
        {
            if (!receiving && obj != null)
            {
                _obj = obj;
                // All three actions share one filter, so OnReceive tells them apart by the action
                // string.
                IntentFilter filter = new IntentFilter();
                filter.AddAction("android.intent.action.SCREEN_ON");
                filter.AddAction("android.intent.action.SCREEN_OFF");
                filter.AddAction("android.intent.action.USER_PRESENT");
                _obj.RegisterReceiver(this, filter);
                receiving = true;
            }
        }

        public void UnregisterReceiver()
        {
            if (receiving && _obj != null)
            {
                _obj.UnregisterReceiver(this);
                _obj = null;
                receiving = false;
            }
        }

        public override void OnReceive(Context context, Intent intent)
        {
            string action = intent.Action;

            if (!string.IsNullOrEmpty(action))
            {
                // Screen off always reports locked, whether or not the keyguard is showing yet.
                if (action == Intent.ActionScreenOff)
                {
                    // 屏幕关闭（锁定）
                    OnScreenLocked?.Invoke();
                }
                else if (action == Intent.ActionUserPresent)
                {
                    // 用户解锁
                    OnScreenUnlocked?.Invoke();
                }
                else if (action == Intent.ActionScreenOn && Build.VERSION.SdkInt <= BuildVersionCodes.Kitkat)
                {
                    // 4.4的屏幕打开无法判断手势还是NFC点亮屏幕，所以取消息主体判断
                    KeyguardManager keyguard = (KeyguardManager)context.GetSystemService("keyguard");
                    // A null keyguard service counts as unlocked, so OnScreenUnlocked fires. On
                    // later versions SCREEN_ON alone raises nothing, and unlock waits for
                    // USER_PRESENT.
                    bool locked = keyguard != null && keyguard.InKeyguardRestrictedInputMode();

                    if (!locked)
                    {
                        OnScreenUnlocked?.Invoke();
                    }
                }
            }
        }
    }
}
