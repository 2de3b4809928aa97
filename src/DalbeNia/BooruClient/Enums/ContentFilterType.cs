/*
 * Four content filter kinds; Indeterminate is 0, the default value.
 */
namespace DalbeNia.BooruClient.Enums
{
    enum ContentFilterType
    {
        Indeterminate,
        None,
        Standard,
        Danbooru
    }
}
