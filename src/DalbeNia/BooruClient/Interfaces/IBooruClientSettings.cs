/*
 * Client settings: two switches on how filtering is done, a tag list, and the standard and
 * Danbooru filter flags, which are the only settable members.
 */
using System.Collections.Generic;
using DalbeNia.Booru.Models;

namespace DalbeNia.BooruClient.Interfaces
{
    interface IBooruClientSettings
    {
        bool UseATagForContentFiltering { get; }
        bool FilterBlacklistsLocally { get; }

        IList<TagReference> Tags { get; }

        BooruAPIHandlers.StandardContentFilter StandardContentFilter { get; set; }
        BooruAPIHandlers.DanbooruContentFilter DanbooruContentFilter { get; set; }
    }
}
