/*
 * Describes one registered device as exchanged with the API under short JSON keys, and adds
 * display-only members computed from it for a device list. MatchKind selects the label, hint text
 * and hint color, while SyncStatus feeds a status text built from flag bits. The SyncStatus setter
 * re-announces its dependent properties so bound views refresh together. Clone copies the stored
 * and match data into a fresh instance.
 */
using Android.Graphics;
using BooruNav.Services;
using static BooruNav.Services.ApiService;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;

namespace BooruNav.Models.ApiService
{
    [JsonObject(MemberSerialization.OptIn)]
    internal class DeviceInformation : ObservableObject
    {
        #region tools
        /// <summary>
        /// Backing field for Name so the setter can raise a change notification; the JSON key "n"
        /// lives on the property, not here.
        /// </summary>
        [JsonIgnore]
        private string? name;
        /// <summary>
        /// Not serialized because it has no JsonProperty under opt-in mode; it starts as None,
        /// which SyncStatusString shows as "Disabled".
        /// </summary>
        private SettingsSyncStatus syncStatus = SettingsSyncStatus.None;
        
        /// <summary>
        /// True only when Name has at least one non-whitespace character, so null, "" and "   " all
        /// block saving.
        /// </summary>
        [JsonIgnore]
        internal bool CanSave => !String.IsNullOrWhiteSpace(Name);
        #endregion

        #region model
        #region json properties
        [JsonProperty("i")]
        public long DeviceId { get; set; }
        [JsonProperty("n")]
        public string? Name { get => name; set => SetProperty(ref name, value); }
        [JsonProperty("mo")]
        public string? Model { get; set; }
        [JsonProperty("ma")]
        public string? Manufacturer { get; set; }
        [JsonProperty("osk")]
        public string? OperatingSystemKind { get; set; }
        [JsonProperty("osn")]
        public string? OperatingSystemName { get; set; }
        [JsonProperty("osv")]
        public string? OperatingSystemVersion { get; set; }
        [JsonProperty("mk")]
        public bool IsMatchingKey { get; set; }
        [JsonProperty("hp")]
        public bool HasPin { get; set; }
        [JsonProperty("ls")]
        public DateTime? LastTimeSync { get; set; }
        /// <summary>
        /// Packed sync choices; SyncSettings unpacks them in its constructor and
        /// ToSyncSettingsReduced packs them back.
        /// </summary>
        [JsonProperty("ssr")]
        public SettingsTarget SyncSettingsReduced { get; set; }
        /// <summary>
        /// Although Key and Pin are internal, the opt-in serializer still writes and reads them
        /// because they carry JsonProperty.
        /// </summary>
        [JsonProperty("k")]
        internal string? Key { get; set; }
        [JsonProperty("p")]
        internal string? Pin { get; set; }
        #endregion

        #region composed strings
        /// <summary>
        /// string.Join treats null parts as empty, so a null Model leaves a trailing space and both
        /// null give a single space.
        /// </summary>
        internal string ManufacturerAndModel => string.Join(' ', Manufacturer, Model);
        /// <summary>
        /// The newline separator puts name and version on two lines, e.g. "Android" and "14" become
        /// "Android\n14".
        /// </summary>
        internal string OperatingSystemAndVersion => string.Join('\n', OperatingSystemName, OperatingSystemVersion);
        #endregion

        #region hints
        /// <summary>
        /// New and NewSettings share the same label; None and any unlisted value give an empty
        /// string, matching HasHint being false.
        /// </summary>
        internal string MatchString => MatchKind switch
        {
            DeviceMatchKind.New => "New device",
            DeviceMatchKind.NewSettings => "New device",
            DeviceMatchKind.Match => "Matching device",
            DeviceMatchKind.Similar => "Similar device",
            DeviceMatchKind.NotMatching => "Not same platform device",
            DeviceMatchKind.Anonymous => "Not for multiple devices",
            _ => ""
        }; 
        internal string HintString => MatchKind switch
        {
            DeviceMatchKind.New => "Select if it's the first time.",
            DeviceMatchKind.NewSettings => "Do not copy settings.",
            DeviceMatchKind.Match => "Select if this is the same device.",
            DeviceMatchKind.Similar => "Select if this is the same device.",
            DeviceMatchKind.NotMatching => "Might cause device issues.",
            DeviceMatchKind.Anonymous => "Might cause sync issues.",
            _ => ""
        };
        /// <summary>
        /// Colors are built from ThemeManager.CurrentTheme on each read, so a theme change shows up
        /// the next time the binding reads this.
        /// </summary>
        internal Color HintColor => MatchKind switch
        {
            DeviceMatchKind.New => new(ThemeManager.CurrentTheme.InfoColor),
            DeviceMatchKind.NewSettings => new(ThemeManager.CurrentTheme.InfoColor),
            DeviceMatchKind.Match => new(ThemeManager.CurrentTheme.SuccessColor),
            DeviceMatchKind.Similar => new(ThemeManager.CurrentTheme.WarningColor),
            DeviceMatchKind.NotMatching => new(ThemeManager.CurrentTheme.DangerColor),
            DeviceMatchKind.Anonymous => new(ThemeManager.CurrentTheme.DangerColor),
            _ => new(ThemeManager.CurrentTheme.TransparentColor)
        };

        /// <summary>
        /// The comparison is exact and case-sensitive, so "windows" or a null kind falls through to
        /// the theme's white color.
        /// </summary>
        internal Color OperatingSystemKindColor => OperatingSystemKind switch
        {
            "Windows" => new(ColorHelper.PlatformColorFromHexString("#85d4ff")),
            "Android" => new(ColorHelper.PlatformColorFromHexString("#c5da81")),
            _ => new(ThemeManager.CurrentTheme.WhiteColor)
        };
        #endregion

        #region dynamic properties
        /// <summary>
        /// Set locally after comparing devices and not serialized, since it has no JsonProperty;
        /// Clone does copy it.
        /// </summary>
        internal DeviceMatchKind MatchKind { get; set; } = DeviceMatchKind.None;
        /// <summary>
        /// Not copied by Clone, so a clone always starts selectable.
        /// </summary>
        [JsonIgnore]
        internal bool CanSelect { get; set; } = true;
        internal bool HasHint => MatchKind != DeviceMatchKind.None;
        #region sync
        /// <summary>
        /// A null LastTimeSync yields "Last sync: never"; otherwise TimeAgo supplies the relative
        /// phrase.
        /// </summary>
        internal string? LastTimeSyncString => $"Last sync: {(LastTimeSync.HasValue ? TimeAgo(LastTimeSync.Value) : "never")}";
        /// <summary>
        /// Buckets the age from now into the first matching range; e.g. 90 minutes passes the
        /// 60-second and 60-minute checks, lands under 24 hours with Hours 1 and returns "about an
        /// hour ago", while 45 days lands under 365 days and gives 45 / 30 = 1, "about 1 months
        /// ago".
        /// </summary>
        private static string TimeAgo(DateTime dateTime)
        {
            string result = string.Empty;
            var timeSpan = DateTime.Now.Subtract(dateTime);

            // A zero or negative span, meaning the time is now or in the future, is reported as
            // "just now".
            if (timeSpan.TotalSeconds <= 0)
            {
                result = string.Format("just now", timeSpan.Seconds);
            }
            else if (timeSpan <= TimeSpan.FromSeconds(60))
            {
                result = string.Format("{0} seconds ago", timeSpan.Seconds);
            }
            else if (timeSpan <= TimeSpan.FromMinutes(60))
            {
                result = timeSpan.Minutes > 1 ? String.Format("about {0} minutes ago", timeSpan.Minutes) : "about a minute ago";
            }
            else if (timeSpan <= TimeSpan.FromHours(24))
            {
                result = timeSpan.Hours > 1 ? String.Format("about {0} hours ago", timeSpan.Hours) : "about an hour ago";
            }
            else if (timeSpan <= TimeSpan.FromDays(30))
            {
                // Within 30 days, a Days of 0 or 1 both read as "yesterday", e.g. 25 hours has
                // Days 1.
                result = timeSpan.Days > 1 ? String.Format("about {0} days ago", timeSpan.Days) : "yesterday";
            }
            else if (timeSpan <= TimeSpan.FromDays(365))
            {
                result = timeSpan.Days > 30 ? String.Format("about {0} months ago", timeSpan.Days / 30) : "about a month ago";
            }
            else
            {
                // Whole years by integer division, e.g. 800 days gives "about 2 years ago".
                result = timeSpan.Days > 365 ? String.Format("about {0} years ago", timeSpan.Days / 365) : "about a year ago";
            }

            return result;
        }

        [JsonIgnore]
        internal SettingsSyncStatus SyncStatus 
        {
            get => syncStatus;
            set
            {
                // SetProperty returns true only when the value actually changes, so repeated
                // assignments of the same status raise nothing extra.
                if (SetProperty(ref syncStatus, value))
                {
                    OnPropertyChanged(nameof(SyncStatusString));
                    OnPropertyChanged(nameof(HasSyncStatus));
                    // LastTimeSync is an auto-property that raises nothing itself, so a status
                    // change is what makes bound views re-read it and its text.
                    OnPropertyChanged(nameof(LastTimeSync));
                    OnPropertyChanged(nameof(LastTimeSyncString));
                }
            }
        }
        [JsonIgnore]
        internal bool HasSyncStatus => SyncStatus != SettingsSyncStatus.None;

        /// <summary>
        /// Reads the field through an if-chain, so the first set bit wins: Polling, then Pulling,
        /// Pushing, Synchronized and OutOfSync. A non-None value with none of these bits stays
        /// "Unexpected error". The side note follows the same rule, FirstTime before Diverged
        /// before ErrorDuringSync, so Synchronized plus FirstTime gives "OK (first time)".
        /// </summary>
        internal string SyncStatusString
        {
            get
            {
                string status = "Unexpected error";

                if (syncStatus == SettingsSyncStatus.None)
                {
                    status = "Disabled";
                }
                else if ((syncStatus & SettingsSyncStatus.Polling) != 0)
                {
                    status = "Checking remote...";
                }
                else if ((syncStatus & SettingsSyncStatus.Pulling) != 0)
                {
                    status = "Downloading data...";
                }
                else if ((syncStatus & SettingsSyncStatus.Pushing) != 0)
                {
                    status = "Uploading data...";
                }
                else if ((syncStatus & SettingsSyncStatus.Synchronized) != 0)
                {
                    status = "OK";
                }
                else if ((syncStatus & SettingsSyncStatus.OutOfSync) != 0)
                {
                    status = "Out of sync";
                }

                string sideNote = string.Empty;

                if ((syncStatus & SettingsSyncStatus.FirstTime) != 0)
                {
                    sideNote = "First time";
                }
                else if ((syncStatus & SettingsSyncStatus.Diverged) != 0)
                {
                    sideNote = "Diverged";
                }
                else if ((syncStatus & SettingsSyncStatus.ErrorDuringSync) != 0)
                {
                    sideNote = "Error";
                }

                string statusString = status;

                if (!String.IsNullOrEmpty(sideNote))
                {
                    statusString += $" ({sideNote.ToLower()})";
                }

                return statusString;
            }
        }
        #endregion
        #endregion
        #endregion
        #region functions
        /// <summary>
        /// Copies every serialized member plus MatchKind; SyncStatus and CanSelect are left at
        /// their defaults, None and true.
        /// </summary>
        internal DeviceInformation Clone() => new()
        {
            DeviceId = this.DeviceId,
            HasPin = this.HasPin,
            IsMatchingKey = this.IsMatchingKey,
            Key = this.Key,
            LastTimeSync = this.LastTimeSync,
            Manufacturer = this.Manufacturer,
            MatchKind = this.MatchKind,
            Model = this.Model,
            Name = this.Name,
            OperatingSystemKind = this.OperatingSystemKind,
            OperatingSystemName = this.OperatingSystemName,
            OperatingSystemVersion = this.OperatingSystemVersion,
            Pin = this.Pin,
            SyncSettingsReduced = this.SyncSettingsReduced,
        };
        #endregion
    }
}
