/*
 * Declares four internal enums; PlaybackState's nonzero values are distinct powers of two, so they
 * can be OR-ed together.
 */
namespace BooruNav.Enums;

internal enum CacheType
{
    None,
    Thumbnail,
    MediumImage,
    LargeImage,
    ZoomImage,
    FullImage,
    APIResponse
}

internal enum DisplayHandler
{
    None,
    BooruNav,
    Glide,
    UWP
}

internal enum PlaybackState
{
    Idle = 0,
    Blocked = 1,
    Playing = 2,
    Muted = 4,
    Seeking = 8
}

internal enum StatefulLocation
{
    None,
    ActiveFolder,
    ArchiveFolder
}
