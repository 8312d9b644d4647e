// Stands in for the Android platform (Android.Views, Android.Widget and Android.Webkit of
// Mono.Android): the views the app builds, and a web view that serves its page through the app's
// WebViewClient and keeps the objects it hands to the page's JavaScript.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.Views
{
    [Flags]
    public enum GravityFlags
    {
        Center = 17
    }

    public interface IViewParent
    {
    }

    public class View : Java.Lang.Object
    {
        internal string IdName;

        public View(Context context)
        {
        }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public IViewParent Parent { get; internal set; }

        /// <summary>
        /// Queues the action on the UI thread.
        /// </summary>
        public bool Post(Java.Lang.IRunnable action)
        {
            // Always true here; Android gives false when the message could not be queued.
            HostPlatform.Post(action.Run);
            return true;
        }

        internal virtual View FindViewById(string idName)
        {
            return IdName == idName ? this : null;
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; private set; }
            public int Height { get; private set; }
        }

        public void AddView(View child)
        {
            children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            foreach (var child in children)
            {
                child.Parent = null;
            }
            children.Clear();
        }

        internal override View FindViewById(string idName)
        {
            return base.FindViewById(idName) ?? children.Select(c => c.FindViewById(idName)).FirstOrDefault(v => v != null);
        }
    }

    /// <summary>
    /// Builds the views of a layout file in the app's Resources/layout folder.
    /// </summary>
    internal static class LayoutInflater
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static View Inflate(Context context, int layoutId)
        {
            var name = HostPlatform.ResourceName("Layout", layoutId);
            return Build(context, XDocument.Load(HostPlatform.AppPath("Resources", "layout", name + ".xml")).Root);
        }

        static View Build(Context context, XElement element)
        {
            View view;
            switch (element.Name.LocalName)
            {
                case "LinearLayout":
                    view = new Widget.LinearLayout(context);
                    break;
                default:
                    throw new InvalidOperationException("No stand-in for the view " + element.Name.LocalName);
            }
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                // Views are found by the name after the slash, so "@+id/main" is kept as "main",
                // not as a number from the Resource class.
                view.IdName = id.Substring(id.IndexOf('/') + 1);
            }
            foreach (var child in element.Elements())
            {
                ((ViewGroup)view).AddView(Build(context, child));
            }
            return view;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    /// <summary>
    /// Shows a toast by printing it.
    /// </summary>
    public class Toast : Java.Lang.Object
    {
        string text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast { text = text };
        }

        /// <summary>
        /// Ignored here, since a printed toast has no position.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
        {
        }

        public void Show()
        {
            HostPlatform.Print("toast: " + text);
        }
    }
}

namespace Android.Webkit
{
    using Android.Views;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public enum CacheModes
    {
        Default = -1,
        NoCache = 2
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
        public CacheModes CacheMode { get; set; }
    }

    public interface IWebResourceRequest
    {
        Net.Uri Url { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        public string MimeType { get; private set; }
        public string Encoding { get; private set; }
        public Stream Data { get; private set; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return false;
        }

        /// <summary>
        /// Null lets the web view fetch the URL itself.
        /// </summary>
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            return null;
        }
    }

    /// <summary>
    /// Renders nothing: a page load asks the WebViewClient and prints what came back; a
    /// "javascript:" URL prints the call. The objects added for the page's JavaScript are kept
    /// under their names, where the host program's bridge finds them.
    /// </summary>
    public class WebView : ViewGroup
    {
        static readonly List<WebView> liveViews = new List<WebView>();

        readonly Dictionary<string, Java.Lang.Object> javascriptInterfaces = new Dictionary<string, Java.Lang.Object>();
        WebViewClient client = new WebViewClient();
        string lastUrl;

        public WebView(Context context) : base(context)
        {
            Settings = new WebSettings();
            lock (liveViews)
            {
                liveViews.Add(this);
            }
        }

        public WebSettings Settings { get; private set; }

        /// <summary>
        /// The object that the page of a live web view reaches under this name, or null.
        /// </summary>
        public static Java.Lang.Object FindJavascriptInterface(string name)
        {
            lock (liveViews)
            {
                Java.Lang.Object obj = null;
                liveViews.FirstOrDefault(v => v.javascriptInterfaces.TryGetValue(name, out obj));
                return obj;
            }
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string name)
        {
            lock (liveViews)
            {
                javascriptInterfaces[name] = obj;
            }
            HostPlatform.Print("web view: javascript interface " + name + " added");
        }

        public void SetWebViewClient(WebViewClient client)
        {
            this.client = client;
        }

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:"))
            {
                HostPlatform.Print("web view: " + url);
                return;
            }
            lastUrl = url;
            var response = client.ShouldInterceptRequest(this, url);
            // On null nothing is fetched here, whereas Android would load the URL itself.
            if (response == null)
            {
                HostPlatform.Print("web view: load " + url + ": nothing came back");
                return;
            }
            var body = new MemoryStream();
            using (var data = response.Data)
            {
                data.CopyTo(body);
            }
            HostPlatform.Print(string.Format("web view: load {0}: {1}, {2} bytes", url, response.MimeType, body.Length));
        }

        public void Reload()
        {
            if (lastUrl != null)
            {
                LoadUrl(lastUrl);
            }
        }

        /// <summary>
        /// No history is kept here, so there is nothing to clear.
        /// </summary>
        public void ClearHistory()
        {
        }

        public void Destroy()
        {
            lock (liveViews)
            {
                liveViews.Remove(this);
            }
        }
    }
}
