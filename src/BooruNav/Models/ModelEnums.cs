/*
 * Lists download statuses and theme button kinds, neither with explicit values.
 */
namespace BooruNav.Models;

internal enum DownloadStatus
{
    Invalid,
    Queued,
    Cancelling,
    Cancelled,
    MissingFile,
    Starting,
    Retrying,
    Paused,
    InProgress,
    Finished
}

internal enum ThemeButton
{
    Default,
    Add,
    Edit,
    Delete,
    On,
    Off,
    DetailsNote,
    DetailsMediaCopy
}
