/*
 * Names two ad kinds, Main (0) and Post (1).
 */
namespace BooruNav.Services
{
    enum Ad
    {
        Main,
        Post
    }
}
