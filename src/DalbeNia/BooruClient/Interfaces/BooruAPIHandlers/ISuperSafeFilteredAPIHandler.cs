/*
 * Two checks a handler answers: whether an image item is acceptable, and whether tag text is.
 */
using Newtonsoft.Json;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    interface ISuperSafeFilteredAPIHandler
    {
        bool IsContentAcceptable(ImageDataItem idi);
        bool IsTagAcceptable(string text);
    }
}
