/*
 * Names the two margin strategies a thumbnail setting can select.
 */
namespace BooruNav.Models.Settings
{
    enum ThumbnailMarginStrategy
    {
        Equal,
        Between,
    }
}
