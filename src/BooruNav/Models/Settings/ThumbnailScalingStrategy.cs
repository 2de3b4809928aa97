/*
 * Names the two ways, Fill or Fit, a thumbnail may be scaled.
 */
namespace BooruNav.Models.Settings
{
    enum ThumbnailScalingStrategy
    {
        Fill,
        Fit
    }
}
