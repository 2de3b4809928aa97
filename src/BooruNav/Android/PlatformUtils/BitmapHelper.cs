using System;
using System.IO;
using System.Threading.Tasks;

using Android.Graphics;

using BooruNav.Interfaces;

namespace BooruNav.Android.PlatformUtils
{
    /// <summary>
    /// Reads image sizes and decodes images no larger than they are shown, so big posts do not
    /// cost their full size in memory.
    /// </summary>
    internal static class BitmapHelper
    {
        /// <summary>
        /// The image's size read from its header, and its type from its signature (null when not
        /// recognised). The stream is left where the header read ended.
        /// </summary>
        internal static Task<(double width, double height, string mimeType)> GetBitmapDimensionsFromStream(Stream stream)
        {
            return Task.Run(() =>
            {
                long start = stream.CanSeek ? stream.Position : 0;
                var header = new byte[12];
                int read = stream.Read(header, 0, header.Length);
                string mimeType = GetMimeType(header, read);
                if (stream.CanSeek) stream.Seek(start, SeekOrigin.Begin);

                var options = new BitmapFactory.Options { InJustDecodeBounds = true };
                BitmapFactory.DecodeStream(stream, null, options);
                return ((double)options.OutWidth, (double)options.OutHeight, mimeType);
            });
        }

        private static string GetMimeType(byte[] header, int length)
        {
            if (length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF) return "image/jpeg";
            if (length >= 8 && header[0] == 0x89 && header[1] == (byte)'P' && header[2] == (byte)'N' && header[3] == (byte)'G') return "image/png";
            if (length >= 6 && header[0] == (byte)'G' && header[1] == (byte)'I' && header[2] == (byte)'F') return "image/gif";
            if (length >= 12 && header[0] == (byte)'R' && header[1] == (byte)'I' && header[2] == (byte)'F' && header[3] == (byte)'F'
                && header[8] == (byte)'W' && header[9] == (byte)'E' && header[10] == (byte)'B' && header[11] == (byte)'P') return "image/webp";
            return null;
        }

        /// <summary>
        /// Decodes the image subsampled by the largest power of two that keeps it at least the
        /// decode size; with scaleToDecodeSize the result is then scaled to that size exactly.
        /// </summary>
        internal static Task<Bitmap> GetResizedBitmapFromStream(Stream stream, (double width, double height, string mimeType, VisualContentType contentType) source, (double width, double height) decode, bool scaleToDecodeSize)
        {
            return Task.Run(() =>
            {
                int sampleSize = 1;
                if (decode.width > 0 && decode.height > 0)
                    while (source.width / (sampleSize * 2) >= decode.width && source.height / (sampleSize * 2) >= decode.height)
                        sampleSize *= 2;

                var bitmap = BitmapFactory.DecodeStream(stream, null, new BitmapFactory.Options { InSampleSize = sampleSize });
                if (bitmap == null || !scaleToDecodeSize || decode.width < 1 || decode.height < 1) return bitmap;

                int width = (int)Math.Round(decode.width), height = (int)Math.Round(decode.height);
                if (bitmap.Width == width && bitmap.Height == height) return bitmap;
                var scaled = Bitmap.CreateScaledBitmap(bitmap, width, height, true);
                if (scaled != bitmap) bitmap.Recycle();
                return scaled;
            });
        }
    }
}
