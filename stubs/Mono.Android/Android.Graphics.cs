// Stands in for the Android platform (Android.Graphics of Mono.Android). Nothing is rendered: an
// app icon is a PNG file, drawn onto a bitmap by handing its bytes on, and compressed to PNG as it
// came.
using System;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        Color(int argb)
        {
            this.argb = argb;
        }

        public static Color Red
        {
            get { return new Color(unchecked((int)0xFFFF0000)); }
        }

        public int ToArgb()
        {
            return argb;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        internal readonly Bitmap Bitmap;

        public Canvas(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public int Width
        {
            get { return Bitmap.Width; }
        }

        public int Height
        {
            get { return Bitmap.Height; }
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        internal int Width;
        internal int Height;
        internal byte[] Png;

        public sealed class Config : Java.Lang.Object
        {
            public static readonly Config Argb8888 = new Config();
        }

        public enum CompressFormat
        {
            Jpeg = 0,
            Png = 1
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap { Width = width, Height = height };
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format != CompressFormat.Png || Png == null)
            {
                return false;
            }
            stream.Write(Png, 0, Png.Length);
            return true;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        readonly byte[] png;

        /// <summary>
        /// A PNG image; its size comes from the IHDR chunk (width and height, big-endian, at bytes
        /// 16 and 20).
        /// </summary>
        internal Drawable(byte[] png)
        {
            this.png = png;
            IntrinsicWidth = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
            IntrinsicHeight = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
        }

        public int IntrinsicWidth { get; private set; }
        public int IntrinsicHeight { get; private set; }

        public void SetBounds(int left, int top, int right, int bottom)
        {
        }

        public void Draw(Canvas canvas)
        {
            canvas.Bitmap.Png = png;
        }
    }
}
