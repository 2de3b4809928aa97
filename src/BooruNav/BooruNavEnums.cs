namespace BooruNav;

#region BooruNavEnums

/// <summary>
/// Flags that describe different high-level app behaviors/states
/// </summary>
enum ApplicationMode
{
    /// <summary>
    /// Top-level modes the app switches between.
    /// </summary>
    StandardMode,
    BatchDownloadMode,
    SlideshowMode,
    APIKeyAddMode
}

/// <summary>
/// Simplifies the types used to handle visual content (used in only a few places where more granularity is not needed)
/// </summary>
enum SimplifiedContentType
{
    Video,
    Gif,
    Image,
    Unknown
}
#endregion
