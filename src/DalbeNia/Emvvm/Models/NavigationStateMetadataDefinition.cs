using Newtonsoft.Json;

namespace DalbeNia.Emvvm.Models
{
    /// <summary>
    /// What is saved about the navigation state besides the view models themselves.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class NavigationStateMetadataDefinition
    {
        /// <summary>
        /// Activation depth of the deepest view model that was saved; anything deeper is not
        /// restorable.
        /// </summary>
        [JsonProperty("md")]
        public int MaxNavigatableDepthPreSave { get; internal set; }

        /// <summary>
        /// Number of navigation engines saved along with the view models.
        /// </summary>
        [JsonProperty("me")]
        public int MaxNavigatableEnginePreSave { get; set; }

        /// <summary>
        /// Number of navigation engines to load on restore.
        /// </summary>
        public int NavigationEnginesCount => MaxNavigatableEnginePreSave;
    }
}
