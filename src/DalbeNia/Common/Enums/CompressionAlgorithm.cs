namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// Compression of saved files. Gzip is GZIP; AlwaysLZMABrotli is written as Brotli.
    /// </summary>
    public enum CompressionAlgorithm
    {
        None,
        GZIP,
        Gzip = GZIP,
        BROTLI,
        AlwaysLZMABrotli,
        DeflateStream,
        LZ4,
    }
}
