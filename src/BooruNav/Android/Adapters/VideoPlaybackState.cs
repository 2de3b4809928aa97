/*
 * Four video playback states, from Unprepared through Prepared and Active to Rendering.
 */
namespace BooruNav.Android.Adapters;

public enum VideoPlaybackState
{
    Unprepared, Prepared, Active, Rendering
}
