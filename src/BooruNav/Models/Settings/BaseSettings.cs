/*
 * Holds one SettingsSet as an observable property on a Json.NET opt-in object registered with
 * Android under a fixed name.
 */
using Newtonsoft.Json;
using DalbeNia.Emvvm.Base;
using BooruNav.Services;

namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Application's settings.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [global::Android.Runtime.Register("boorunav.Models.Settings.BaseSettings")]
    public class BaseSettings : ObservableObject
    {
        /// <summary>
        /// With opt-in serialization and no JsonProperty attribute here, Json.NET neither writes
        /// nor reads this value.
        /// </summary>
        private SettingsSet settingsSet;
        public SettingsSet SettingsSet
        {
            get => settingsSet;
            set => SetProperty(ref settingsSet, value);
        }
    }
}
