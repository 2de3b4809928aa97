namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// Digest kinds. SHA1B is SHA-1 over the text's UTF-16 bytes, unlike SHA1 over its UTF-8 bytes.
    /// </summary>
    public enum ChecksumAlgorithm
    {
        MD5,
        SHA1,
        SHA1B,
        SHA256,
        CRC32,
    }
}
