/*
 * Handles booru sites that refuse third-party clients. It rates itself Bad, lists no compatible
 * hosts and supports no tag types. Any request for posts fails with an exception that names the
 * profile's host.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalbeNia.Common.Services;
using DalbeNia.Common.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Services;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeniedAPIHandler : BooruAPIHandler
    {
        internal override Enums.BooruAPIHandlerQualityLevel APIHandlerQualityLevel => Enums.BooruAPIHandlerQualityLevel.Bad;
        internal override (string FQDN, string Subpath)[] CompatibleFQDNs => new (string, string)[] { };

        public override TagType SupportedTagTypes => TagType.Unknown;

        protected override Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
        {
            throw new Exception($"The owners of {BooruProfile.Fqdn} don't allow third-party apps (such as Booru Nav) to use their services.");
        }

        public DeniedAPIHandler() : base()
        {
            // The base constructor runs first, so this value replaces whatever it set.
            TagSuggestionsAttemptsRemaining = 9;
        }
    }
}
