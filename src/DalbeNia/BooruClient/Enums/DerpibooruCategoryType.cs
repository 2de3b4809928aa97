/*
 * Four category kinds with the fixed numbers 0 through 3.
 */
namespace DalbeNia.BooruClient.Enums
{
    enum DerpibooruCategoryType
    {
        General = 0,
        Character = 1,
        Rating = 2,
        Orientation = 3,
    }
}
