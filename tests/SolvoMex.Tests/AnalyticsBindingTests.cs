/*
 * Checks the analytics SDK's bindings: the profile-type enum's lookup by name, the shopping cart's
 * chained adds and JSON form, and the referral receiver passing an install-referrer broadcast on
 * to the SDK, seen through its recorded calls. The class is outside the "app" collection and runs
 * without the fixture, so it registers the binding classes itself.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Com.Tendcloud.Tenddata;
using Xunit;

namespace SolvoMex.Tests
{
    public class AnalyticsBindingTests
    {
        /// <summary>
        /// Runs once before any test here; without this registration the Java-side types behind the
        /// bindings could not be resolved.
        /// </summary>
        static AnalyticsBindingTests()
        {
            Android.Runtime.JNIEnv.RegisterClasses(typeof(TalkingDataSdk.Agent).Assembly);
        }

        [Fact]
        public void ProfileTypeValueOfFindsTheConstantAndRefusesAnUnknownName()
        {
            var registered = TalkingDataProfileType.ValueOf("REGISTERED");
            Assert.Same(TalkingDataProfileType.Registered, registered);
            Assert.Equal(1, registered.Index());
            // Seventeen constants in all, with REGISTERED at index 1 among them.
            Assert.Equal(17, TalkingDataProfileType.Values().Length);
            Assert.Contains(registered, TalkingDataProfileType.Values());

            // An unknown name raises the Java exception instead of returning null.
            Assert.Throws<Java.Lang.IllegalArgumentException>(() => TalkingDataProfileType.ValueOf("NOT_A_TYPE"));
        }

        [Fact]
        public void ShoppingCartHoldsTheItemsAdded()
        {
            var cart = TalkingDataShoppingCart.CreateShoppingCart();
            // AddItem returns its own cart, so the calls chain and the second item joins the first
            // cart rather than a new one.
            var same = cart.AddItem("ship-1", "ships", "Shimakaze", 300, 1).AddItem("item-2", "items", "Bucket", 50, 3);

            Assert.Same(cart, same);
            // ToString gives a JSON array with the items in the order they were added.
            Assert.Equal("[{\"itemId\":\"ship-1\",\"category\":\"ships\",\"name\":\"Shimakaze\",\"unitPrice\":300,\"amount\":1},"
                + "{\"itemId\":\"item-2\",\"category\":\"items\",\"name\":\"Bucket\",\"unitPrice\":50,\"amount\":3}]", cart.ToString());
        }

        [Fact]
        public void ReferralBroadcastReachesTheSdk()
        {
            var receiver = new TalkingDataReferralReceiver();
            HostPlatform.ApplicationContext.RegisterReceiver(receiver, new IntentFilter("com.android.vending.INSTALL_REFERRER"));
            var intent = new Intent("com.android.vending.INSTALL_REFERRER").PutExtra("referrer", "utm_source=test");

            HostPlatform.SendBroadcast(intent);

            // The receiver hands the extra on asynchronously, so the test polls the recorded calls
            // for up to five seconds.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => TalkingDataSdk.Recorded.Calls.Contains("referral utm_source=test"), 5000));
            HostPlatform.ApplicationContext.UnregisterReceiver(receiver);
        }
    }
}
