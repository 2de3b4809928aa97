/*
 * Holds the settings that belong to the user's account rather than to one device: site profiles,
 * shared content filters, read markers for info and news, the agreement state, and a few playback
 * and filtering switches. Under opt-in serialization, each value is written under a short key.
 * Each write-only alias maps an older long key onto the same backing value, so JSON saved under
 * the long names still loads, while saving uses only the short keys.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CloudSettings : StorableSettings
    {
        [JsonProperty("bp")]
        public ObservableCollection<BooruProfile> BooruProfiles
        {
            get => booruProfiles;
            set => SetProperty(ref booruProfiles, value);
        }
        private ObservableCollection<BooruProfile> booruProfiles = new ObservableCollection<BooruProfile>();
        /// <summary>
        /// Having only a setter, this is read from the old key by Newtonsoft but never written.
        /// Both keys fill the same field, so if a document holds both, the one read last wins.
        /// </summary>
        [Obsolete]
        [JsonProperty("BooruProfiles")]
        public ObservableCollection<BooruProfile> BooruProfilesEX
        {
            set => SetProperty(ref booruProfiles, value);
        }

        [JsonProperty("sbs")]
        public SharedBoorusSettings SharedBoorusSettings
        {
            get => sharedBoorusSettings;
            set => SetProperty(ref sharedBoorusSettings, value);
        }
        private SharedBoorusSettings sharedBoorusSettings = new SharedBoorusSettings();
        [Obsolete]
        [JsonProperty("SharedBoorusSettings")]
        public SharedBoorusSettings SharedBoorusSettingsEX
        {
            set => SetProperty(ref sharedBoorusSettings, value);
        }

        /// <summary>
        /// Raises the version that StorableSettings.SignedWithVersion reports for a fresh object
        /// from 1 to 2.
        /// </summary>
        protected override int LatestVersion => 2;



        [JsonProperty("lir")] public int LatestInfoRead { get; set; } = 2;
        [Obsolete]
        [JsonProperty("LatestInfoRead")]
        public int LatestInfoReadEX
        {
            set => LatestInfoRead = value;
        }

        #region Legal agreement
        [JsonProperty("lnr")] public int LatestNewsRead { get; set; } = -1;
        [Obsolete]
        [JsonProperty("LatestNewsReadRead")]
        public int LatestNewsReadEX
        {
            set => LatestNewsRead = value;
        }
        /// <summary>
        /// Initialized from DateTime.Now when the object is built, so until a stored value is
        /// loaded it holds the creation time even while UCGAgreementHasBeenSigned is still false.
        /// </summary>
        [JsonProperty("uaso")] public DateTime UCGAgreementSignedOn { get; set; } = DateTime.Now;
        [Obsolete]
        [JsonProperty("UCGAgreementSignedOn")]
        public DateTime UCGAgreementSignedOnEX
        {
            set => UCGAgreementSignedOn = value;
        }

        [JsonProperty("uahbs")] public bool UCGAgreementHasBeenSigned { get; set; } = false;
        [Obsolete]
        [JsonProperty("UCGAgreementHasBeenSigned")]
        public bool UCGAgreementHasBeenSignedEX
        {
            set => UCGAgreementHasBeenSigned = value;
        }
        #endregion

        #region Content filtering
        [JsonProperty("fbl")] public bool FilterBlacklistsLocally { get; set; } = true;
        /// <summary>
        /// Write-only alias for the old key, read on load and never written back, like the others
        /// in this class.
        /// </summary>
        [JsonProperty("FilterBlacklistsLocally")]
        public bool FilterBlacklistsLocallyEX
        {
            set => FilterBlacklistsLocally = value;
        }
        #endregion

        #region Tags
        /// <summary>
        /// Still written under "gtbt" despite the Obsolete mark, since it has both accessors and a
        /// JsonProperty.
        /// </summary>
        [Obsolete]
        [JsonProperty("gtbt")] public bool GroupTagsByType { get; set; } = true;
        #endregion

        #region Media player
        /// <summary>
        /// Separate from the DeviceSettings value stored under "apv"; nothing here links the two.
        /// </summary>
        [JsonProperty("avp")] public bool AutoPlayVideos { get; set; } = true;
        [JsonProperty("alv")] public bool AutoLoopVideos { get; set; } = true;
        #endregion

        [JsonProperty("iuk")] public bool IgnoreUnsupportedContent { get; set; } = true;


    }

}
