namespace DalbeNia.Common.Enums
{
    /// <summary>
    /// Outcome of a download. Success keeps the data in memory; Downloaded wrote it to its destination.
    /// </summary>
    public enum DownloadResultStatus
    {
        Success,
        Downloaded,
        InvalidMediaFile,
        LocationUnreachable,
        NetworkProblem,
        NotFound,
        Cancelled,
    }
}
