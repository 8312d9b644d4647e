// Stands in for the Java side of the analytics SDK (com.tendcloud.tenddata), which is not rebuilt:
// the classes and members the binding calls, registered with the JNI stand-in through
// JNIEnv.RegisterClasses. TCAgent records and prints the calls it gets; nothing is sent anywhere.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Java.Interop;

namespace TalkingDataSdk
{
    [JavaClass("org/json/JSONArray")]
    public class JavaJsonArray
    {
        protected readonly List<Dictionary<string, object>> Items = new List<Dictionary<string, object>>();

        /// <summary>
        /// Only backslashes and double quotes are escaped, whereas org.json also escapes control
        /// characters such as newlines, so a value holding one gives different text here.
        /// </summary>
        static string Quote(object value)
        {
            return value is string ? "\"" + ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : value.ToString();
        }

        /// <summary>
        /// Only the string form of a JSONArray is imitated: unlike org.json's class, there is no
        /// put, get or length, and every item is an object written from a dictionary.
        /// </summary>
        public override string ToString()
        {
            return "[" + string.Join(",", Items.Select(item => "{" + string.Join(",", item.Select(p => Quote(p.Key) + ":" + Quote(p.Value))) + "}")) + "]";
        }
    }

    [JavaClass("com/tendcloud/tenddata/TalkingDataShoppingCart")]
    public class ShoppingCart : JavaJsonArray
    {
        [JavaMember("createShoppingCart.()Lcom/tendcloud/tenddata/TalkingDataShoppingCart;")]
        public static ShoppingCart CreateShoppingCart()
        {
            return new ShoppingCart();
        }

        [JavaMember("addItem.(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;II)Lcom/tendcloud/tenddata/TalkingDataShoppingCart;")]
        public ShoppingCart AddItem(string itemId, string category, string name, int unitPrice, int amount)
        {
            Items.Add(new Dictionary<string, object>
            {
                { "itemId", itemId }, { "category", category }, { "name", name }, { "unitPrice", unitPrice }, { "amount", amount },
            });
            return this;
        }
    }

    [JavaClass("com/tendcloud/tenddata/TalkingDataProfileType")]
    public sealed class ProfileType
    {
        static readonly ProfileType[] constants = new[]
        {
            "ANONYMOUS", "REGISTERED", "SINA_WEIBO", "QQ", "QQ_WEIBO", "ND91", "WEIXIN",
            "TYPE1", "TYPE2", "TYPE3", "TYPE4", "TYPE5", "TYPE6", "TYPE7", "TYPE8", "TYPE9", "TYPE10",
        }.Select((name, index) => new ProfileType(name, index)).ToArray();

        readonly string name;
        readonly int index;

        ProfileType(string name, int index)
        {
            this.name = name;
            this.index = index;
        }

        static ProfileType Constant(string name)
        {
            return constants.First(c => c.name == name);
        }

        [JavaMember("index.()I")]
        public int Index()
        {
            return index;
        }

        [JavaMember("valueOf.(Ljava/lang/String;)Lcom/tendcloud/tenddata/TalkingDataProfileType;")]
        public static ProfileType ValueOf(string name)
        {
            var constant = constants.FirstOrDefault(c => c.name == name);
            if (constant == null)
            {
                throw new Java.Lang.IllegalArgumentException("No enum constant com.tendcloud.tenddata.TalkingDataProfileType." + name);
            }
            return constant;
        }

        [JavaMember("values.()[Lcom/tendcloud/tenddata/TalkingDataProfileType;")]
        public static ProfileType[] Values()
        {
            return (ProfileType[])constants.Clone();
        }

        [JavaMember("ANONYMOUS.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType ANONYMOUS { get { return Constant("ANONYMOUS"); } }
        [JavaMember("REGISTERED.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType REGISTERED { get { return Constant("REGISTERED"); } }
        [JavaMember("SINA_WEIBO.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType SINA_WEIBO { get { return Constant("SINA_WEIBO"); } }
        [JavaMember("QQ.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType QQ { get { return Constant("QQ"); } }
        [JavaMember("QQ_WEIBO.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType QQ_WEIBO { get { return Constant("QQ_WEIBO"); } }
        [JavaMember("ND91.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType ND91 { get { return Constant("ND91"); } }
        [JavaMember("WEIXIN.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType WEIXIN { get { return Constant("WEIXIN"); } }
        [JavaMember("TYPE1.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE1 { get { return Constant("TYPE1"); } }
        [JavaMember("TYPE2.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE2 { get { return Constant("TYPE2"); } }
        [JavaMember("TYPE3.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE3 { get { return Constant("TYPE3"); } }
        [JavaMember("TYPE4.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE4 { get { return Constant("TYPE4"); } }
        [JavaMember("TYPE5.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE5 { get { return Constant("TYPE5"); } }
        [JavaMember("TYPE6.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE6 { get { return Constant("TYPE6"); } }
        [JavaMember("TYPE7.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE7 { get { return Constant("TYPE7"); } }
        [JavaMember("TYPE8.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE8 { get { return Constant("TYPE8"); } }
        [JavaMember("TYPE9.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE9 { get { return Constant("TYPE9"); } }
        [JavaMember("TYPE10.Lcom/tendcloud/tenddata/TalkingDataProfileType;")] public static ProfileType TYPE10 { get { return Constant("TYPE10"); } }

        public override string ToString()
        {
            return name;
        }
    }

    /// <summary>
    /// The SDK's record of what the app told it, newest last.
    /// </summary>
    public static class Recorded
    {
        public static readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

        internal static void Add(string call)
        {
            Calls.Enqueue(call);
            HostPlatform.Print("analytics: " + call);
        }
    }

    /// <summary>
    /// Unlike the SDK's receiver, which is a BroadcastReceiver, this is a plain class, and
    /// OnReceive does nothing but record the intent's "referrer" extra.
    /// </summary>
    [JavaClass("com/tendcloud/tenddata/TalkingDataReferralReceiver")]
    public class ReferralReceiver
    {
        [JavaMember("()V")]
        public ReferralReceiver()
        {
        }

        [JavaMember("onReceive.(Landroid/content/Context;Landroid/content/Intent;)V")]
        public void OnReceive(Context context, Intent intent)
        {
            Recorded.Add("referral " + intent.GetStringExtra("referrer"));
        }
    }

    [JavaClass("com/tendcloud/tenddata/TCAgent")]
    public static class Agent
    {
        /// <summary>
        /// The flag is only stored; no method in this stub reads it, so setting it changes nothing
        /// printed or recorded.
        /// </summary>
        [JavaMember("LOG_ON.Z")]
        public static bool LOG_ON { get; set; }

        [JavaMember("init.(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V")]
        public static void Init(Context context, string appId, string channelId)
        {
            Recorded.Add("init " + appId + " " + channelId);
        }

        [JavaMember("setReportUncaughtExceptions.(Z)V")]
        public static void SetReportUncaughtExceptions(bool enabled)
        {
            Recorded.Add("report uncaught exceptions " + enabled.ToString().ToLowerInvariant());
        }

        [JavaMember("onLogin.(Ljava/lang/String;Lcom/tendcloud/tenddata/TalkingDataProfileType;Ljava/lang/String;)V")]
        public static void OnLogin(string accountId, ProfileType type, string name)
        {
            Recorded.Add("login " + accountId + " " + type + " " + name);
        }

        [JavaMember("setGlobalKV.(Ljava/lang/String;Ljava/lang/Object;)V")]
        public static void SetGlobalKV(string key, object value)
        {
            Recorded.Add("global " + key + "=" + value);
        }

        [JavaMember("onEvent.(Landroid/content/Context;Ljava/lang/String;Ljava/lang/String;)V")]
        public static void OnEvent(Context context, string eventId, string eventLabel)
        {
            Recorded.Add("event " + eventId + " " + eventLabel);
        }
    }
}
