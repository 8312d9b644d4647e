/*
 * Steers a WebView: links to the host localhost.com stay in the WebView, and any other link goes
 * to an external app through an ACTION_VIEW intent. Requests to localhost.com are answered
 * locally: /AppIcon/<package> with that app's icon drawn to PNG, any other path from the WebAssets
 * asset folder, with a MIME type looked up by extension and text/html as fallback. Whatever is not
 * served here falls through to the base WebViewClient.
 */
using System;
using System.IO;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Webkit;


namespace SolvoMex.AndroidCore.Lib {
    class GuiWebViewClient : WebViewClient {

        /// <summary>
        /// Returning false lets the WebView load the URL itself; returning true keeps the WebView
        /// on its current page.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) {
            if (request is null || request.Url is null) {
                return false;
            }

            string url = request.Url.ToString();
            Uri uri = new Uri(url);

            // 若访问的是本地HTTP Server，则由WebView自己处理
            if (uri.Host == "localhost.com") {
                return false;
            }

            // 其余链接都放过系统浏览器处理
            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
            // Any app that accepts ACTION_VIEW for this URL opens it, started from the main
            // window; a link that no app handles does nothing.
            try {
                StaticData.MainWindow.StartActivity(intent);
            } catch { }
            // True is returned even when StartActivity threw, so the WebView never follows such a
            // link.
            return true;
        }

        [Obsolete]
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url) {
            Uri uri = new Uri(url);
            string extName = "";

            // 处理本地HTTP Server请求
            if (uri.Host == "localhost.com") {

                Stream stream = null;
                // 通过URL获取App的图标Bitmap
                if (uri.AbsolutePath.StartsWith("/AppIcon/")) {
                    // Example: /AppIcon/com.example.app splits to ["AppIcon", "com.example.app"],
                    // so split[1] is the package; a bare /AppIcon/ gives one entry and no icon.
                    string[] split = uri.AbsolutePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (split.Length > 1) {
                        string packageName = split[1];
                        Drawable drawable = null;
                        try {
                            // An unknown package throws; the catch leaves drawable null, so the
                            // request falls through to the base handler.
                            drawable = StaticData.MainContextWrapper.PackageManager.GetApplicationIcon(packageName);
                        } catch { }

                        if (drawable != null) {
                            Bitmap bitmap = Bitmap.CreateBitmap(drawable.IntrinsicWidth, drawable.IntrinsicHeight, Bitmap.Config.Argb8888);
                            Canvas canvas = new Canvas(bitmap);
                            drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
                            drawable.Draw(canvas);

                            stream = new MemoryStream();
                            // PNG is lossless, so the quality argument 0 has no effect; the stream
                            // is then rewound so the WebView reads from the start.
                            bitmap.Compress(Bitmap.CompressFormat.Png, 0, stream);
                            stream.Position = 0;
                            extName = ".png";
                            bitmap.Dispose();
                            drawable.Dispose();
                        }
                    }
                }
                else {   // 其余访问文件读取位本地文件
                    try {
                        // Example: /js/app.js opens asset WebAssets/js/app.js; a missing asset
                        // throws, the exception is swallowed and stream stays null.
                        stream = StaticData.MainContextWrapper.Assets.Open("WebAssets" + uri.AbsolutePath, Android.Content.Res.Access.Buffer);
                    } catch { }
                }

                if (stream != null) {
                    if (string.IsNullOrEmpty(extName)) {
                        extName = Path.GetExtension(uri.AbsolutePath).ToLower();
                    }

                    string mime = null;
                    if (Constants.ContentTypeByExtensionMap.ContainsKey(extName)) {
                        mime = Constants.ContentTypeByExtensionMap[extName];
                    }
                    else {
                        mime = "text/html";  // 未知文件通常是HTML
                    }

                    return new WebResourceResponse(mime, "UTF-8", stream);
                }
            }

            return base.ShouldInterceptRequest(view, url);
        }
    }
}
