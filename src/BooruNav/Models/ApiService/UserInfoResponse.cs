/*
 * Models the signed-in user's profile from the service, including the services map that gives the
 * feature endpoints. Only the attributed keys are bound, and the computed display properties above
 * them are not serialized.
 */
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Models;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;
using System.Diagnostics;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class UserInfoResponse : ObservableObject
    {
        /// <summary>
        /// False when there is no picture or when its storage type is None.
        /// </summary>
        internal bool HasProfilePicture => ProfilePicture != null && ProfilePicture.Types != ResourceLocation.StorageTypes.None;
        internal bool IsLoggedIn => Kind != UserKind.Anonymous;
        /// <summary>
        /// Falls back to the enum display name of Kind when the title is null, empty or whitespace.
        /// </summary>
        internal string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Kind.GetDisplayNameForEnum() : Title;

        /// <summary>
        /// With username "ann" and usertag "42" this gives "ann#42"; a blank usertag gives just
        /// "ann".
        /// </summary>
        internal string UsernameWithUsertag => string.IsNullOrWhiteSpace(Usertag) ? Username : $"{Username}#{Usertag}";

        /// <summary>
        /// The properties are plain auto-properties and never call SetProperty, so changing them
        /// raises no change notifications despite the ObservableObject base.
        /// </summary>
        [JsonProperty("k")]
        public UserKind Kind { get; set; }
        [JsonProperty("u")]
        public string Username { get; set; }

        [JsonProperty("h")]
        public string Usertag { get; set; }

        [JsonProperty("t")]
        public string Title { get; set; }

        [JsonProperty("a")]
        public string Activity { get; set; }

        [JsonProperty("s")]
        public UserStatus Status { get; set; }

        [JsonProperty("pp")]
        public ResourceLocation ProfilePicture { get; set; }

        [JsonProperty("ph")]
        public ResourceLocation ProfileHeader { get; set; }

        [JsonProperty("pc")]
        public bool PermissionsChanged { get; set; }
        [JsonProperty("se")]
        public bool IsSyncEnabled { get; set; }

        [JsonProperty("su")]
        public ServicesUrls ServicesUrls { get; set; }
    }
}
