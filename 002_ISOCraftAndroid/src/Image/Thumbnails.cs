using System;
using System.IO;
using Android.Graphics;
using Android.Media;
using ISOCraft.Model;

namespace ISOCraft.Android.Image
{
    /// <summary>
    /// Small previews of the image and video entries shown in the file list.
    /// </summary>
    public static class Thumbnails
    {
        private const int SIZE = 96;

        /// <summary>
        /// Null when the entry holds no image that can be decoded.
        /// </summary>
        public static Bitmap GetImageThumbnail(ISOFile file)
        {
            using (Stream stream = file.GetInputStream())
            {
                Bitmap bitmap = BitmapFactory.DecodeStream(stream);
                return bitmap == null ? null : Scale(bitmap);
            }
        }

        /// <summary>
        /// The first frame, or null when none can be read.
        /// </summary>
        public static Bitmap GetVideoThumbnail(ISOFile file)
        {
            using (Stream stream = file.GetInputStream())
            {
                MediaMetadataRetriever retriever = new MediaMetadataRetriever();
                retriever.SetDataSource(new StreamDataSource(stream));
                Bitmap frame = retriever.GetFrameAtTime(0);
                retriever.Release();
                return frame == null ? null : Scale(frame);
            }
        }

        /// <summary>
        /// Fits the bitmap within SIZE x SIZE, keeping its proportions; a smaller one stays as it is.
        /// </summary>
        private static Bitmap Scale(Bitmap bitmap)
        {
            float scale = Math.Min(1f, (float)SIZE / Math.Max(bitmap.Width, bitmap.Height));
            return Bitmap.CreateScaledBitmap(bitmap, Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)), true);
        }

        /// <summary>
        /// An image entry's stream, read at the positions that the retriever asks for.
        /// </summary>
        private class StreamDataSource : MediaDataSource
        {
            private readonly Stream stream;

            public StreamDataSource(Stream stream)
            {
                this.stream = stream;
            }

            public override long Size => stream.Length;

            public override int ReadAt(long position, byte[] buffer, int offset, int size)
            {
                if (position >= stream.Length)
                {
                    return -1;
                }
                stream.Position = position;
                return stream.Read(buffer, offset, size);
            }

            public override void Close()
            {
            }
        }
    }
}
