using System;
using System.Security.Cryptography;
using System.Text;
using DalbeNia.Common.Enums;

namespace DalbeNia.Common.Helpers
{
    /// <summary>
    /// Digests of text, written as lowercase hexadecimal (CRC32: the CRC then the byte length, 8
    /// digits each).
    /// </summary>
    public static class ChecksumHelper
    {
        private static uint[] _crc32Table;

        /// <summary>The SHA-256 digest of text's UTF-8 bytes.</summary>
        public static string GetChecksumFor(string text) => GetChecksumFor(text, ChecksumAlgorithm.SHA256);

        /// <summary>The digest of text (UTF-8 bytes; UTF-16 bytes for SHA1B).</summary>
        public static string GetChecksumFor(string text, ChecksumAlgorithm algorithm)
        {
            var bytes = (algorithm == ChecksumAlgorithm.SHA1B ? Encoding.Unicode : Encoding.UTF8).GetBytes(text ?? string.Empty);
            // The length follows the CRC, so keys made from it (16 digits) are long enough to slice.
            if (algorithm == ChecksumAlgorithm.CRC32) return Crc32(bytes).ToString("x8") + bytes.Length.ToString("x8");
            byte[] digest = algorithm switch
            {
                ChecksumAlgorithm.MD5 => MD5.HashData(bytes),
                ChecksumAlgorithm.SHA1 or ChecksumAlgorithm.SHA1B => SHA1.HashData(bytes),
                ChecksumAlgorithm.SHA256 => SHA256.HashData(bytes),
                _ => throw new ArgumentOutOfRangeException(nameof(algorithm)),
            };
            return Convert.ToHexString(digest).ToLowerInvariant();
        }

        /// <summary>The bytes written by a hexadecimal string, as Base64.</summary>
        public static string HexToBase64(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));

        private static uint Crc32(byte[] bytes)
        {
            var table = _crc32Table ??= BuildCrc32Table();
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        private static uint[] BuildCrc32Table()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
    }
}
