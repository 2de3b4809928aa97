/*
 * Stores per-install state: the chosen profile index, a data-mode flag, and two pairs of
 * timestamps and tag strings. It also saves the runtime tags and start page through proxies into
 * SettingsSet.RuntimeSettings, which stores nothing itself. Reading the profile members requires
 * SettingsSet.CloudSettings to be set, since the index is checked against its BooruProfiles.
 */
using BooruNav.Models.Settings;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.ApiHandlers;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class LocalSettings : StorableSettings
    {
        private int selectedBooruProfileIndex = 0;

        #region Runtime settings proxies
        /// <summary>
        /// These proxies keep no field of their own; reads and writes go straight to
        /// SettingsSet.RuntimeSettings.
        /// </summary>
        [JsonProperty] public int StartFromPage { get => SettingsSet.RuntimeSettings.StartFromPage; set => SettingsSet.RuntimeSettings.StartFromPage = value; }
        [JsonProperty] public string[] Tags
        {
            get => SettingsSet.RuntimeSettings.Tags.Select(t => t.CompositeText).ToArray();
            // Loading appends rather than replaces: a stored ["a", "b"] adds two new TagReference
            // items after whatever the runtime collection already holds.
            set { foreach (TagReference t in value.Select(t => new TagReference() { CompositeText = t }).ToArray()) SettingsSet.RuntimeSettings.Tags.Add(t); }
        }
        #endregion

        #region Stored properties
        [JsonProperty] public int SelectedBooruProfileIndex
        {
            get
            {
                // Out-of-range values are written back as 0. With three profiles, a stored 5
                // becomes 0; with no profiles, the index is 0 even though SelectedBooruProfileItem
                // then returns null.
                if (selectedBooruProfileIndex < 0 || selectedBooruProfileIndex >= SettingsSet.CloudSettings.BooruProfiles.Count())
                    selectedBooruProfileIndex = 0;
                return selectedBooruProfileIndex;
            }
            set => SetProperty(ref selectedBooruProfileIndex, value);
        }
        public BooruProfile SelectedBooruProfileItem
        {
            get
            {
                // Unlike the index getter, this does not reset the field; it only returns null.
                if (selectedBooruProfileIndex < 0 || selectedBooruProfileIndex >= SettingsSet.CloudSettings.BooruProfiles.Count())
                    return null;
                return SettingsSet.CloudSettings.BooruProfiles[selectedBooruProfileIndex];
            }
            set
            {
                // IndexOf gives -1 for a profile not in the list, so the item reads as null until
                // the index getter resets the field to 0. The extra notification covers the index
                // property, which shares this field.
                if (SetProperty(ref selectedBooruProfileIndex, SettingsSet.CloudSettings.BooruProfiles.IndexOf(value)))
                    OnPropertyChanged(nameof(SelectedBooruProfileIndex));
            }
        }
        [JsonProperty] public bool SuperHeavyDataConsumptionMode { get; set; } = false;
        /// <summary>
        /// Both timestamps default to seven days before the object was created.
        /// </summary>
        [JsonProperty("DTBTS")] internal DateTime DefaultTBTimestamp { get; set; } = DateTime.Now.AddDays(-7d);
        [JsonProperty("DTBET")] internal string DefaultTBETag { get; set; } = string.Empty;
        [JsonProperty("MTBTS")] internal DateTime MacroTBTimestamp { get; set; } = DateTime.Now.AddDays(-7d);
        [JsonProperty("MTBET")] internal string MacroTBETag { get; set; } = string.Empty;
        #endregion
    }
}
