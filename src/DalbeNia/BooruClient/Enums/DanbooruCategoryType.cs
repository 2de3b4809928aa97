/*
 * Maps category names to fixed numbers; no member has the value 2.
 */
namespace DalbeNia.BooruClient.Enums
{
    enum DanbooruCategoryType
    {
        General = 0,
        Artist = 1,
        Copyright = 3,
        Character = 4,
        Metadata = 5
    }
}
