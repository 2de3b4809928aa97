/*
 * Holds settings tied to one device: tag suggestion sources, download and storage options, image
 * quality and network levels, zoom, UI scale and theme, paginator and button visibility, video
 * playback, and per-orientation thumbnail grids. Stored values go under short keys, and obsolete
 * write-only aliases accept the older long keys on load without ever being written back. Members
 * without JsonProperty, and those marked JsonIgnore, are not stored, so they return to their
 * initializers on every load. CurrentThumbnailGridSettings combines the purchase state and screen
 * orientation to pick which stored grid the thumbnail view uses.
 */
using BooruNav.Services;
using Java.Sql;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Emvvm.Enums;
using Newtonsoft.Json;
using System;
using System.Timers;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeviceSettings : StorableSettings
    {
        /// <summary>
        /// Write-only: Newtonsoft reads the old key and copies it into UseATagForContentFiltering,
        /// but never serializes this alias.
        /// </summary>
        [Obsolete]
        [JsonProperty("UseATagForContentFiltering")]
        public bool UseATagForContentFilteringEX
        {
            set => UseATagForContentFiltering = value;
        }
        [JsonProperty("uatfcf")] public bool UseATagForContentFiltering { get; set; } = true;
        /// <summary>
        /// Fixed at true and ignored by serialization, so no stored value can change it.
        /// </summary>
        [JsonIgnore]
        public bool UseTagIdentifier => true;




        #region Tags
        [JsonProperty("uth")] public bool UseTagsHistory { get; set; } = true;
        [Obsolete]
        [JsonProperty("UseTagsHistory")]
        public bool UseTagsHistoryEX
        {
            set => UseTagsHistory = value;
        }
        /// <summary>
        /// The only tag-suggestion switch without an initializer, so a fresh object starts with it
        /// false.
        /// </summary>
        [JsonProperty("ults")] public bool UseLocalTagSuggestions { get; set; }
        [JsonProperty("usts")] public bool UseSiteTagsAutocompleteIfPossible { get; set; } = true;
        [JsonProperty("uats")] public bool UseAlternativeTagsAutocompleteIfPossible { get; set; } = true;
        #endregion

        #region Downloads and storage
        /// <summary>
        /// Starts at 4. Nothing in this class bounds it, so a loaded value such as 0 or a negative
        /// number is kept as is.
        /// </summary>
        [JsonProperty("mpd")] public int MaxParallelDownloads { get; set; } = 4;
        [Obsolete]
        [JsonProperty("MaxParallelDownloads")]
        public int MaxParallelDownloadsEX
        {
            set => MaxParallelDownloads = value;
        }
        [JsonProperty("smtdf")] public bool SaveMediaToDownloadsFolder { get; set; }
        [JsonProperty("smtttf")] public bool SaveMediaTagsToTxtFiles { get; set; }
        /// <summary>
        /// Internal, yet still stored, because Newtonsoft serializes non-public members that carry
        /// JsonProperty.
        /// </summary>
        [JsonProperty("st")] internal string StorageToken { get; set; }
        [JsonProperty("stp")] public string StoragePath { get; set; } = "/";
        [Obsolete]
        [JsonProperty("StoragePath")]
        public string StoragePathEX
        {
            set => StoragePath = value;
        }
        [JsonProperty("lcflia")] public bool LoadContentFromLocalIfAvailable { get; set; } = true;
        [Obsolete]
        [JsonProperty("LoadContentFromLocalIfAvailable")]
        public bool LoadContentFromLocalIfAvailableEX
        {
            set => LoadContentFromLocalIfAvailable = value;
        }
        [JsonProperty("ucfip")] public bool UseCachingForImprovingPerformance { get; set; }
        [Obsolete]
        [JsonProperty("UseCachingForImprovingPerformance")]
        public bool UseCachingForImprovingPerformanceEX
        {
            set => UseCachingForImprovingPerformance = value;
        }
        #endregion

        #region Network
        /// <summary>
        /// Internal property with a public obsolete alias below, so old JSON can still set it while
        /// only the short key is written.
        /// </summary>
        [JsonProperty("iqm")] internal ImageQualityMode ImageQualityMode { get; set; } = ImageQualityMode.Balanced;
        [Obsolete]
        [JsonProperty("ImageQualityMode")]
        public ImageQualityMode ImageQualityModeEX
        {
            set => ImageQualityMode = value;
        }
        [JsonProperty("bl")] public BandwidthLevel BandwidthLevel { get; set; } = BandwidthLevel.Good;
        [Obsolete]
        [JsonProperty("BandwidthLevel")]
        public BandwidthLevel BandwidthLevelEX
        {
            set => BandwidthLevel = value;
        }
        [JsonProperty("ll")] public LatencyLevel LatencyLevel { get; set; } = LatencyLevel.Good;
        [Obsolete]
        [JsonProperty("LatencyLevel")]
        public LatencyLevel LatencyLevelEX
        {
            set => LatencyLevel = value;
        }
        [JsonProperty("rsr")] public bool ReduceSpeedRestrictions { get; set; } = true;
        [Obsolete]
        [JsonProperty("ReduceSpeedRestrictions")]
        public bool ReduceSpeedRestrictionsEX
        {
            set => ReduceSpeedRestrictions = value;
        }
        #endregion

        #region Zoom
        /// <summary>
        /// Ignored by serialization, so the zoom strategy is Average after every load, whatever was
        /// chosen before.
        /// </summary>
        [JsonIgnore] public ZoomStrategy ZoomStrategy { get; set; } = ZoomStrategy.Average;
        [JsonProperty("cmoz")] public bool CreateMarginsOnZoom { get; set; } = true;
        [Obsolete]
        [JsonProperty("CreateMarginsOnZoom")]
        public bool CreateMarginsOnZoomEX
        {
            set => CreateMarginsOnZoom = value;
        }
        /// <summary>
        /// Likewise not stored: it is 0.25 after each load, while DefaultZoomFactor (1.2) is kept
        /// under "dzf".
        /// </summary>
        [JsonIgnore] public double MarginsOnZoomFactor { get; set; } = 0.25;
        [JsonProperty("dzf")] public double DefaultZoomFactor { get; set; } = 1.2;
        [Obsolete]
        [JsonProperty("DefaultZoomFactor")]
        public double DefaultZoomFactorEX
        {
            set => DefaultZoomFactor = value;
        }
        [JsonProperty("izoe")] public bool IncreaseZoomOnEdges { get; set; }
        [Obsolete]
        [JsonProperty("IncreaseZoomOnEdges")]
        public bool IncreaseZoomOnEdgesEX
        {
            set => IncreaseZoomOnEdges = value;
        }
        #endregion

        #region User interface
        [JsonProperty("uss")] public UIScaleStrategy UIScaleStrategy { get; set; } = UIScaleStrategy.ScaleToScreenOrWindow;
        [Obsolete]
        [JsonProperty("UIScaleStrategy")]
        public UIScaleStrategy UIScaleStrategyEX
        {
            set => this.UIScaleStrategy = value;
        }
        [JsonProperty("cusf")] public double CustomUIScaleFactor { get; set; } = 1d;
        [Obsolete]
        [JsonProperty("CustomUIScaleFactor")]
        public double CustomUIScaleFactorEX
        {
            set => CustomUIScaleFactor = value;
        }
        /// <summary>
        /// Constant true, computed rather than stored.
        /// </summary>
        [JsonIgnore]
        public bool AlwaysDisplayTopBarBackArrow => true;
        /// <summary>
        /// Has no JsonProperty, so with opt-in serialization it is never saved and starts false
        /// each time, unlike UseColorStatusBar next to it.
        /// </summary>
        public bool UseColorNavigationBar { get; set; }
        [JsonProperty("ucsb")] public bool UseColorStatusBar { get; set; } = true;
        [JsonProperty("stk")] internal ThemeKind SelectedThemeKind { get; set; }
        [JsonProperty("atode")] internal bool AllowThemeOverrideDuringEvents { get; set; } = true;
        [JsonProperty("pwls")] public bool PreventWindowLeaks { get; set; }
        /// <summary>
        /// Nullable, so a stored null stays distinct from false; null is its value until something
        /// assigns one.
        /// </summary>
        [JsonProperty("srsp")] internal bool? ShouldRestoreStatePreference { get; set; }
        [JsonProperty("sss")] internal bool ShouldSaveState { get; set; } = true;
        [JsonProperty("sp")] internal bool ShowPaginator { get; set; } = true;
        [JsonProperty("po")] internal int PaginatorOffset { get; set; }
        [JsonProperty("spr")] internal bool ShowPaginatorResolution { get; set; }
        [JsonProperty("spd")] internal bool ShowPaginatorDate { get; set; }
        [JsonProperty("ups")] public bool UsePagingSlider { get; set; } = true;
        [JsonProperty("pspo")] public int PagingSliderPageOffset { get; set; } = 200;
        [JsonProperty("sdb")] internal bool ShowDownloadButton { get; set; } = true;
        [JsonProperty("sfb")] internal bool ShowFavoriteButton { get; set; } = true;
        #endregion

        #region Media player
        [JsonProperty("apv")] public bool AutoPlayVideos { get; set; } = true;
        /// <summary>
        /// IsMuted and MuteOnStartup are stored separately under "im" and "mos"; nothing in this
        /// class ties one to the other.
        /// </summary>
        [JsonProperty("im")] internal bool IsMuted { get; set; }
        [JsonProperty("mos")] public bool MuteOnStartup { get; set; }
        [JsonProperty("vvl")] internal double VideoVolumeLevel { get; set; } = 1d;
        #endregion

        #region Thumbnail grid
        /// <summary>
        /// Each orientation has its own grid object, created here so a fresh object has no null
        /// grids.
        /// </summary>
        [JsonProperty("VTGS")] internal ThumbnailGridSettings VerticalThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();
        [JsonProperty("HTGS")] internal ThumbnailGridSettings HorizontalThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();
        [JsonProperty("SWTGS")] internal ThumbnailGridSettings SplitWindowThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();
        [JsonProperty("DTGS")] internal ThumbnailGridSettings DynamicThumbnailGridSettings { get; set; } = new ThumbnailGridSettings();
        /// <summary>
        /// Reads the grids through SettingsSet.DeviceSettings rather than this instance, so even on
        /// another DeviceSettings object it returns the shared instance's grids.
        /// </summary>
        [JsonIgnore]
        internal ThumbnailGridSettings CurrentThumbnailGridSettings
        {
            get
            {
                // Without the ad-free purchase, the private default grid is returned, so stored
                // grid customizations take effect only when IsAdFree is true.
                if (!State.IAPManager.IsAdFree)
                    return DefaultThumbnailGridSettings;
                // Landscape maps to the horizontal grid, Portrait to the vertical one, and any
                // other orientation value to the dynamic grid.
                switch (State.Screen.Orientation)
                {
                    case ScreenOrientation.Landscape:
                        return SettingsSet.DeviceSettings.HorizontalThumbnailGridSettings;
                    case ScreenOrientation.Portrait:
                        return SettingsSet.DeviceSettings.VerticalThumbnailGridSettings;
                    default:
                        return SettingsSet.DeviceSettings.DynamicThumbnailGridSettings;
                }
            }
        }
        #endregion

        #region Content filtering behavior
        /// <summary>
        /// Private field without JsonProperty, so this fallback grid is never stored and is created
        /// anew with each DeviceSettings object.
        /// </summary>
        private ThumbnailGridSettings DefaultThumbnailGridSettings = new ThumbnailGridSettings();
        #endregion
    }
}
