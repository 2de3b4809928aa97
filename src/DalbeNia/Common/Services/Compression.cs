using System;
using System.IO;
using System.IO.Compression;
using DalbeNia.Common.Enums;
using K4os.Compression.LZ4.Streams;

namespace DalbeNia.Common.Services
{
    /// <summary>
    /// Streams that compress or decompress with the app's algorithms.
    /// </summary>
    public static class Compression
    {
        /// <summary>A stream reading source decompressed with algorithm; it owns source.</summary>
        public static Stream GetDecompressionStreamFor(Stream source, CompressionAlgorithm algorithm)
        {
            return algorithm switch
            {
                CompressionAlgorithm.None => source,
                CompressionAlgorithm.GZIP => new GZipStream(source, CompressionMode.Decompress),
                CompressionAlgorithm.BROTLI or CompressionAlgorithm.AlwaysLZMABrotli => new BrotliStream(source, CompressionMode.Decompress),
                CompressionAlgorithm.DeflateStream => new DeflateStream(source, CompressionMode.Decompress),
                CompressionAlgorithm.LZ4 => LZ4Stream.Decode(source),
                _ => throw new ArgumentOutOfRangeException(nameof(algorithm)),
            };
        }

        /// <summary>A stream writing into destination compressed with algorithm; it owns destination.</summary>
        public static Stream GetCompressionStreamFor(Stream destination, CompressionAlgorithm algorithm)
        {
            return algorithm switch
            {
                CompressionAlgorithm.None => destination,
                CompressionAlgorithm.GZIP => new GZipStream(destination, CompressionLevel.Optimal),
                CompressionAlgorithm.BROTLI or CompressionAlgorithm.AlwaysLZMABrotli => new BrotliStream(destination, CompressionLevel.Optimal),
                CompressionAlgorithm.DeflateStream => new DeflateStream(destination, CompressionLevel.Optimal),
                CompressionAlgorithm.LZ4 => LZ4Stream.Encode(destination),
                _ => throw new ArgumentOutOfRangeException(nameof(algorithm)),
            };
        }

        /// <summary>
        /// The algorithm a saved file was written with, told by its first bytes; null when they do
        /// not say (Brotli and Deflate carry no mark).
        /// </summary>
        internal static CompressionAlgorithm? Detect(ReadOnlySpan<byte> head)
        {
            if (head.Length >= 2 && head[0] == 0x1f && head[1] == 0x8b) return CompressionAlgorithm.GZIP;
            if (head.Length >= 4 && head[0] == 0x04 && head[1] == 0x22 && head[2] == 0x4d && head[3] == 0x18) return CompressionAlgorithm.LZ4;
            int i = head.Length >= 3 && head[0] == 0xef && head[1] == 0xbb && head[2] == 0xbf ? 3 : 0;
            if (head.Length > i && (head[i] == (byte)'{' || head[i] == (byte)'[' || head[i] == (byte)'"')) return CompressionAlgorithm.None;
            return null;
        }
    }
}
