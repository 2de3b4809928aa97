/*
 * Enumerates four navigation modes: Back, Activation, Forward and New.
 */
namespace BooruNav.Android.PlatformEvents;

internal enum NavigationMode
{
    Back, Activation, Forward, New
}
