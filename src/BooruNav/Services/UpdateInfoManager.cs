/*
 * Holds one constant, the latest available update version, 2.
 */
namespace BooruNav.Services
{
    public static class UpdateInfoManager
    {
        public const int LatestVersionAvailable = 2;
    }
}
