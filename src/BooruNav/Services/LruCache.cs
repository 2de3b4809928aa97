using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using BooruNav.Enums;

namespace BooruNav.Services
{
    /// <summary>
    /// Downloaded image bytes kept in memory by address, so an image shown again, or downloaded
    /// to the gallery, does not need the network. The least recently used entries leave first
    /// once the budget is exceeded.
    /// </summary>
    internal static class LruCache
    {
        private const long MaxBytes = 64L * 1024 * 1024;

        private static readonly object sync = new object();
        private static readonly LinkedList<(string key, byte[] bytes)> order = new LinkedList<(string key, byte[] bytes)>();
        private static readonly Dictionary<string, LinkedListNode<(string key, byte[] bytes)>> entries = new Dictionary<string, LinkedListNode<(string key, byte[] bytes)>>();
        private static long totalBytes;

        /// <summary>
        /// The bytes stored for the address, or null; a hit makes the entry the most recent.
        /// </summary>
        internal static byte[] Lookup(Uri uri) => TryLookup(uri, out var bytes) ? bytes : null;

        internal static bool TryLookup(Uri uri, out byte[] bytes)
        {
            bytes = null;
            if (uri == null) return false;
            lock (sync)
            {
                if (!entries.TryGetValue(uri.AbsoluteUri, out var node)) return false;
                order.Remove(node);
                order.AddFirst(node);
                bytes = node.Value.bytes;
                return true;
            }
        }

        internal static void TryRemove(string absoluteUri)
        {
            if (absoluteUri == null) return;
            lock (sync)
            {
                if (!entries.Remove(absoluteUri, out var node)) return;
                order.Remove(node);
                totalBytes -= node.Value.bytes.Length;
            }
        }

        /// <summary>
        /// Copies the stream's content into the cache and rewinds the stream for its reader.
        /// API responses and content larger than the whole budget are not kept.
        /// </summary>
        internal static async Task<bool> Store(CacheType cacheType, Stream stream, Uri uri)
        {
            if (stream == null || uri == null || cacheType == CacheType.None || cacheType == CacheType.APIResponse || !stream.CanSeek) return false;

            long start = stream.Position;
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy).ConfigureAwait(false);
            stream.Seek(start, SeekOrigin.Begin);
            var bytes = copy.ToArray();
            if (bytes.Length == 0 || bytes.Length > MaxBytes) return false;

            lock (sync)
            {
                TryRemove(uri.AbsoluteUri);
                entries[uri.AbsoluteUri] = order.AddFirst((uri.AbsoluteUri, bytes));
                totalBytes += bytes.Length;
                while (totalBytes > MaxBytes && order.Last != null)
                    TryRemove(order.Last.Value.key);
            }
            return true;
        }
    }
}
