/*
 * Lets a handler state how many next and previous images and thumbnails may be preloaded, given as
 * four counts.
 */
namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    interface IDataSavingOverridingAPIHandler
    {
        int AllowPreloadingNextImagesAmount { get; }
        int AllowPreloadingPreviousImagesAmount { get; }
        int AllowPreloadingNextThumbnailsAmount { get; }
        int AllowPreloadingPreviousThumbnailsAmount { get; }
    }
}
