// A stand-in for Android: Android.Graphics and Android.Media, the members that the app calls.
// Images are decoded by SkiaSharp, the library Android's own decoder is built on; there is no video
// codec, so a retriever's frames are null.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object
    {
        private readonly SKBitmap bitmap;

        private Bitmap(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        internal static Bitmap Of(SKBitmap bitmap)
        {
            return bitmap == null ? null : new Bitmap(bitmap);
        }

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;
        public int AllocationByteCount => bitmap.ByteCount;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            return Of(src.bitmap.Resize(new SKImageInfo(dstWidth, dstHeight), new SKSamplingOptions(filter ? SKFilterMode.Linear : SKFilterMode.Nearest)));
        }
    }

    public static class BitmapFactory
    {
        /// <summary>
        /// Null when the stream holds no image that can be decoded.
        /// </summary>
        public static Bitmap DecodeStream(Stream stream)
        {
            return Bitmap.Of(SKBitmap.Decode(stream));
        }
    }

    public struct Color
    {
        /// <summary>
        /// "#RRGGBB" or "#AARRGGBB". Nothing is drawn here, so only the format is checked.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            Convert.ToUInt32(colorString.Substring(1), 16);
            return new Color();
        }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode
        {
            Multiply = 13,
        }
    }
}

namespace Android.Media
{
    public abstract class MediaDataSource : Java.Lang.Object
    {
        public abstract long Size { get; }
        public abstract int ReadAt(long position, byte[] buffer, int offset, int size);
        public abstract void Close();
    }

    public class MediaMetadataRetriever : Java.Lang.Object
    {
        private MediaDataSource source;

        public void SetDataSource(MediaDataSource dataSource)
        {
            source = dataSource;
        }

        /// <summary>
        /// No video codec here: there is no frame to give.
        /// </summary>
        public Graphics.Bitmap GetFrameAtTime(long timeUs)
        {
            return null;
        }

        public void Release()
        {
            source?.Close();
        }
    }
}
