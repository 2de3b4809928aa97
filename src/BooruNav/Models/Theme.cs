using BooruNav.Helpers;
using DalbeNia.Booru.Enums;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BooruNav.Models
{
    // Inside BooruNav the app's own BooruNav.Android would hide the platform's Android namespace.
    using Android = global::Android;

    /// <summary>
    /// Structure that describes the GUI theme.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class Theme
    {
        /// <summary>
        /// System bars alpha.
        /// </summary>
        private float StatusBarAlpha
        {
            // The status bar is drawn at 75% opacity, and StatusBarBlendFactor is derived from
            // this value.
            get
            {
                return 0.75f;
            }
        }

        /// <summary>
        /// Blend factor of the system bars.
        /// </summary>
        internal float StatusBarBlendFactor
        {
            // Complement of the alpha: 1 - 0.75 = 0.25. Changing StatusBarAlpha changes this value
            // too.
            get
            {
                return 1f - StatusBarAlpha;
            }
        }

        /// <summary>
        /// Navigation bar alpha.
        /// </summary>
        private float NavigationBarAlpha
        {
            // The navigation bar uses the same 75% opacity as the status bar, but the two values
            // can be changed separately.
            get
            {
                return 0.75f;
            }
        }

        /// <summary>
        /// Blend factor of the navigation bar.
        /// </summary>
        internal float NavigationBarBlendFactor
        {
            // Complement of the alpha: 1 - 0.75 = 0.25.
            get
            {
                return 1f - NavigationBarAlpha;
            }
        }

        /// <summary>
        /// Navigation bar (gallery view) alpha.
        /// </summary>
        private float NavigationBarGalleryAlpha
        {
            // The gallery view keeps its navigation bar more opaque than the other screens do.
            get
            {
                return 0.92f;
            }
        }

        /// <summary>
        /// Blend factor of the navigation bar (gallery view).
        /// </summary>
        internal float NavigationBarGalleryBlendFactor
        {
            // Complement of the alpha: 1 - 0.92 = 0.08, so only a small share of the colour is
            // blended.
            get
            {
                return 1f - NavigationBarGalleryAlpha;
            }
        }

        /// <summary>
        /// Transparent color.
        /// </summary>
        internal Android.Graphics.Color TransparentColor
        {
            get
            {
                return Android.Graphics.Color.Transparent;
            }
        }

        /// <summary>
        /// White color.
        /// </summary>
        internal Android.Graphics.Color WhiteColor
        {
            get
            {
                return Android.Graphics.Color.White;
            }
        }

        /// <summary>
        /// Black color.
        /// </summary>
        internal Android.Graphics.Color BlackColor
        {
            get
            {
                return Android.Graphics.Color.Black;
            }
        }

        /// <summary>
        /// Picture viewer buttons alpha.
        /// </summary>
        internal float ImageViewerButtonsAlpha
        {
            get
            {
                return 0.8f;
            }
        }

        /// <summary>
        /// Picture viewer buttons background alpha.
        /// </summary>
        internal float ImageViewerButtonsBackgroundAlpha
        {
            get
            {
                return 0.45f;
            }
        }

        /// <summary>
        /// Serializable structure for <see cref="AccentColor" />.
        /// </summary>
        [JsonProperty("a")]
        internal string SAccentColor
        {
            // This property is write-only, so it is only filled in while the theme is being
            // deserialized. If the key is missing from the JSON, the initializer default on
            // AccentColor stays in place.
            set
            {
                // Every colour setter below follows this pattern: the hex string is converted once
                // here, and readers only ever see the converted platform colour.
                AccentColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Accent color.
        /// </summary>
        internal Android.Graphics.Color AccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#EA2E60");

        /// <summary>
        /// Serializable structure for <see cref="WitheredAccentColor" />.
        /// </summary>
        [JsonProperty("wa")]
        internal string SWitheredAccentColor
        {
            set
            {
                WitheredAccentColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Withered accent color.
        /// </summary>
        internal Android.Graphics.Color WitheredAccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f17293");

        /// <summary>
        /// Serializable structure for <see cref="DarkWitheredAccentColor" />.
        /// </summary>
        [JsonProperty("dwa")]
        internal string SDarkWitheredAccentColor
        {
            set
            {
                DarkWitheredAccentColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Dark withered accent color.
        /// </summary>
        internal Android.Graphics.Color DarkWitheredAccentColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#cc798f");
        
        /// <summary>
        /// Serializable structure for <see cref="BackgroundColor" />.
        /// </summary>
        [JsonProperty("b")]
        internal string SBackgroundColor
        {
            set
            {
                BackgroundColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Background color.
        /// </summary>
        internal Android.Graphics.Color BackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#313030");

        /// <summary>
        /// Serializable structure for <see cref="BackgroundHighlightColor" />.
        /// </summary>
        internal string SBackgroundHighlightColor
        {
            // Unlike its neighbours, this setter carries no JsonProperty. Because the class uses
            // opt-in serialization, this colour always keeps its default.
            set
            {
                BackgroundHighlightColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Background highlight color.
        /// </summary>
        internal Android.Graphics.Color BackgroundHighlightColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#6d575757");
        
        /// <summary>
        /// Serializable structure for <see cref="CheckeredBackground1Color" />.
        /// </summary>
        [JsonProperty("cb1")]
        internal string SCheckeredBackground1Color
        {
            set
            {
                CheckeredBackground1Color = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Checkered background 1 color.
        /// </summary>
        internal Android.Graphics.Color CheckeredBackground1Color { get; private set; } = ColorHelper.PlatformColorFromHexString("#575757");
        
        /// <summary>
        /// Serializable structure for <see cref="CheckeredBackground2Color" />.
        /// </summary>
        [JsonProperty("cb2")]
        internal string SCheckeredBackground2Color
        {
            set
            {
                CheckeredBackground2Color = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Checkered background 2 color.
        /// </summary>
        internal Android.Graphics.Color CheckeredBackground2Color { get; private set; } = ColorHelper.PlatformColorFromHexString("#3a3a3a");
        
        /// <summary>
        /// Serializable structure for <see cref="OverflowMenuBorderColor" />.
        /// </summary>
        [JsonProperty("omb")]
        internal string SOverflowMenuBorderColor
        {
            set
            {
                OverflowMenuBorderColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Overflow menu border color.
        /// </summary>
        internal Android.Graphics.Color OverflowMenuBorderColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ed4973");
        
        /// <summary>
        /// Serializable structure for <see cref="DownloadItemBackgroundColor" />.
        /// </summary>
        [JsonProperty("dib")]
        internal string SDownloadItemBackgroundColor
        {
            set
            {
                DownloadItemBackgroundColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Download item background color.
        /// </summary>
        internal Android.Graphics.Color DownloadItemBackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#3a3a3a");
        
        /// <summary>
        /// Serializable structure for <see cref="DownloadItemSeparatorColor" />.
        /// </summary>
        [JsonProperty("dis")]
        internal string SDownloadItemSeparatorColor
        {
            set
            {
                DownloadItemSeparatorColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Download item separator color.
        /// </summary>
        internal Android.Graphics.Color DownloadItemSeparatorColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#2b2b2b");
        
        /// <summary>
        /// Serializable structure for <see cref="UnselectedOverlayColor" />.
        /// </summary>
        [JsonProperty("uso")]
        internal string SUnselectedOverlayColor
        {
            set
            {
                UnselectedOverlayColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Unselected overlay color.
        /// </summary>
        internal Android.Graphics.Color UnselectedOverlayColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#7f000000");
        
        /// <summary>
        /// Serializable structure for <see cref="LoadingBackgroundColor" />.
        /// </summary>
        [JsonProperty("lb")]
        internal string SLoadingBackgroundColor
        {
            set
            {
                LoadingBackgroundColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Loading background color.
        /// </summary>
        internal Android.Graphics.Color LoadingBackgroundColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#7f7f7f7f");
        
        /// <summary>
        /// Serializable structure for <see cref="LoadingTextColor" />.
        /// </summary>
        [JsonProperty("lt")]
        internal string SLoadingTextColor
        {
            set
            {
                LoadingTextColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Loading text color.
        /// </summary>
        internal Android.Graphics.Color LoadingTextColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#d2d2d2");
        
        /// <summary>
        /// Serializable structure for <see cref="CategoryIconColor" />.
        /// </summary>
        [JsonProperty("ci")]
        internal string SCategoryIconColor
        {
            set
            {
                CategoryIconColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Category icon color.
        /// </summary>
        internal Android.Graphics.Color CategoryIconColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f17293");
        
        /// <summary>
        /// Serializable structure for <see cref="CategoryChevronColor" />.
        /// </summary>
        [JsonProperty("cc")]
        internal string SCategoryChevronColor
        {
            set
            {
                CategoryChevronColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Category chevron color.
        /// </summary>
        internal Android.Graphics.Color CategoryChevronColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ffffff");
        
        /// <summary>
        /// Serializable structure for <see cref="NewsHighlightColor" />.
        /// </summary>
        [JsonProperty("nh")]
        internal string SNewsHighlightColor
        {
            set
            {
                NewsHighlightColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// News highlight color.
        /// </summary>
        internal Android.Graphics.Color NewsHighlightColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#efcf33");
        
        /// <summary>
        /// Serializable structure for <see cref="TitleBarColor" />.
        /// </summary>
        [JsonProperty("tb")]
        internal string STitleBarColor
        {
            set
            {
                TitleBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Title bar color.
        /// </summary>
        internal Android.Graphics.Color TitleBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#b8123c");
        
        /// <summary>
        /// Serializable structure for <see cref="InactiveTitleBarColor" />.
        /// </summary>
        [JsonProperty("itb")]
        internal string SInactiveTitleBarColor
        {
            set
            {
                InactiveTitleBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Inactive title bar color.
        /// </summary>
        internal Android.Graphics.Color InactiveTitleBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#717070");
        
        /// <summary>
        /// Serializable structure for <see cref="MainMenuBarColor" />.
        /// </summary>
        [JsonProperty("mmb")]
        internal string SMainMenuBarColor
        {
            set
            {
                MainMenuBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Main menu bar color.
        /// </summary>
        internal Android.Graphics.Color MainMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#b8123c");
        
        /// <summary>
        /// Serializable structure for <see cref="TraslucentMainMenuBarColor" />.
        /// </summary>
        [JsonProperty("tmmb")]
        internal string STraslucentMainMenuBarColor
        {
            set
            {
                TraslucentMainMenuBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Traslucent main menu bar color.
        /// </summary>
        internal Android.Graphics.Color TraslucentMainMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#80606060");
        
        /// <summary>
        /// Serializable structure for <see cref="SecondaryMenuBarColor" />.
        /// </summary>
        [JsonProperty("smb")]
        internal string SSecondaryMenuBarColor
        {
            set
            {
                SecondaryMenuBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Secondary menu bar color.
        /// </summary>
        internal Android.Graphics.Color SecondaryMenuBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#767676");
        
        /// <summary>
        /// Serializable structure for <see cref="LeftMenuColor" />.
        /// </summary>
        [JsonProperty("lm")]
        internal string SLeftMenuColor
        {
            set
            {
                LeftMenuColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Left menu color.
        /// </summary>
        internal Android.Graphics.Color LeftMenuColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ea323232");
        
        /// <summary>
        /// Serializable structure for <see cref="StatusBarColor" />.
        /// </summary>
        [JsonProperty("sb")]
        internal string SStatusBarColor
        {
            set
            {
                StatusBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Status bar color.
        /// </summary>
        internal Android.Graphics.Color StatusBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#464646");
        
        /// <summary>
        /// Serializable structure for <see cref="PaginatorBarColor" />.
        /// </summary>
        [JsonProperty("pb")]
        internal string SPaginatorBarColor
        {
            set
            {
                PaginatorBarColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Paginator bar color.
        /// </summary>
        internal Android.Graphics.Color PaginatorBarColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#882e2e2e");
        
        /// <summary>
        /// Action icon color.
        /// </summary>
        private Dictionary<ThemeButton, Android.Graphics.Color> ActionIconColor { get; set; } = new Dictionary<ThemeButton, Android.Graphics.Color>()
        {
            [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#ffffff"),
            [ThemeButton.Add] = ColorHelper.PlatformColorFromHexString("#add8e6"),
            [ThemeButton.Edit] = ColorHelper.PlatformColorFromHexString("#daa520"),
            [ThemeButton.Delete] = ColorHelper.PlatformColorFromHexString("#e9967a"),
            [ThemeButton.On] = ColorHelper.PlatformColorFromHexString("#97475c"),
            [ThemeButton.Off] = ColorHelper.PlatformColorFromHexString("#6d575757")
        };
        
        /// <summary>
        /// Serializable structure for <see cref="ActionIconColor" />.
        /// </summary>
        [JsonProperty("ai")]
        internal Dictionary<ThemeButton, string> SActionIconColor
        {
            set
            {
                // The dictionary is rebuilt from the defaults rather than replaced. Buttons that
                // are absent from the JSON keep their default colour, and listed buttons override
                // it.
                Dictionary<ThemeButton, Android.Graphics.Color> returnValue = new Dictionary<ThemeButton, Android.Graphics.Color>()
                {
                    [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#ffffff"),
                    [ThemeButton.Add] = ColorHelper.PlatformColorFromHexString("#add8e6"),
                    [ThemeButton.Edit] = ColorHelper.PlatformColorFromHexString("#daa520"),
                    [ThemeButton.Delete] = ColorHelper.PlatformColorFromHexString("#e9967a"),
                    [ThemeButton.On] = ColorHelper.PlatformColorFromHexString("#97475c"),
                    [ThemeButton.Off] = ColorHelper.PlatformColorFromHexString("#6d575757")
                };
                foreach (KeyValuePair<ThemeButton, string> pair in value)
                {
                    // The indexer is used instead of Add, so a key that is already a default is
                    // overwritten rather than throwing.
                    returnValue[pair.Key] = ColorHelper.PlatformColorFromHexString(pair.Value);
                }
                // The dictionary is swapped in only after it is fully built, so readers never see
                // a partly filled one.
                ActionIconColor = returnValue;
            }
        }
        
        /// <summary>
        /// Gets <see cref="ActionIconColor" /> value from dictionary. Returns default value if not found.
        /// </summary>
        /// <param name="button">Button identifier.</param>
        /// <returns>Button color.</returns>
        internal Android.Graphics.Color GetActionIconColor(ThemeButton button)
        {
            // This covers buttons with no entry of their own by falling back to the Default
            // button's colour.
            if (!ActionIconColor.TryGetValue(button, out Android.Graphics.Color result))
            {
                return DefaultActionIconColor;
            }
            return result;
        }
        
        /// <summary>
        /// Gets default <see cref="ActionIconColor" /> value from dictionary.
        /// </summary>
        internal Android.Graphics.Color DefaultActionIconColor
        {
            get
            {
                // The Default key is present both in the initializer and in every rebuilt
                // dictionary. The default(Color) fallback of GetValueOrDefault is therefore not
                // reached through the code shown.
                return ActionIconColor.GetValueOrDefault(ThemeButton.Default);
            }
        }

        /// <summary>
        /// Action icon background color.
        /// </summary>
        private Dictionary<ThemeButton, Android.Graphics.Color> ActionIconBackgroundColor { get; set; } = new Dictionary<ThemeButton, Android.Graphics.Color>()
        {
            [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#000000"),
        };
        
        /// <summary>
        /// Serializable structure for <see cref="ActionIconBackgroundColor" />.
        /// </summary>
        [JsonProperty("aib")]
        internal Dictionary<ThemeButton, string> SActionIconBackgroundColor
        {
            set
            {
                // This rebuilds from the defaults just like the action icon colours do. Only the
                // Default entry exists, so every other button falls back to black unless the JSON
                // lists it.
                Dictionary<ThemeButton, Android.Graphics.Color> returnValue = new Dictionary<ThemeButton, Android.Graphics.Color>()
                {
                    [ThemeButton.Default] = ColorHelper.PlatformColorFromHexString("#000000"),
                };
                foreach (KeyValuePair<ThemeButton, string> pair in value)
                {
                    returnValue[pair.Key] = ColorHelper.PlatformColorFromHexString(pair.Value);
                }
                ActionIconBackgroundColor = returnValue;
            }
        }
        
        /// <summary>
        /// Gets <see cref="ActionIconBackgroundColor" /> value from dictionary. Returns default value if not found.
        /// </summary>
        /// <param name="button">Button identifier.</param>
        /// <returns>Button color.</returns>
        internal Android.Graphics.Color GetActionIconBackgroundColor(ThemeButton button)
        {
            // Buttons without their own background colour use the Default background colour.
            if (!ActionIconBackgroundColor.TryGetValue(button, out Android.Graphics.Color result))
            {
                return DefaultActionIconBackgroundColor;
            }
            return result;
        }
        
        /// <summary>
        /// Gets default <see cref="ActionIconBackgroundColor" /> value from dictionary.
        /// </summary>
        internal Android.Graphics.Color DefaultActionIconBackgroundColor
        {
            get
            {
                return ActionIconBackgroundColor.GetValueOrDefault(ThemeButton.Default);
            }
        }

        /// <summary>
        /// Serializable structure for <see cref="InfoColor" />.
        /// </summary>
        [JsonProperty("i")]
        internal string SInfoColor
        {
            set
            {
                InfoColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Information color.
        /// </summary>
        internal Android.Graphics.Color InfoColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#87cefa");
        
        /// <summary>
        /// Serializable structure for <see cref="SuccessColor" />.
        /// </summary>
        [JsonProperty("s")]
        internal string SSuccessColor
        {
            set
            {
                SuccessColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Success color.
        /// </summary>
        internal Android.Graphics.Color SuccessColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#90EE90");
        
        /// <summary>
        /// Serializable structure for <see cref="WarningColor" />.
        /// </summary>
        [JsonProperty("w")]
        internal string SWarningColor
        {
            set
            {
                WarningColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Warning color.
        /// </summary>
        internal Android.Graphics.Color WarningColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#d49e2a");
        
        /// <summary>
        /// Serializable structure for <see cref="PleaseWaitColor" />.
        /// </summary>
        [JsonProperty("pw")]
        internal string SPleaseWaitColor
        {
            set
            {
                PleaseWaitColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Please wait color.
        /// </summary>
        internal Android.Graphics.Color PleaseWaitColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#f0e68c");
        
        /// <summary>
        /// Serializable structure for <see cref="DangerColor" />.
        /// </summary>
        [JsonProperty("d")]
        internal string SDangerColor
        {
            set
            {
                DangerColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Danger color.
        /// </summary>
        internal Android.Graphics.Color DangerColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#ff8375");
        
        /// <summary>
        /// Serializable structure for <see cref="ButtonColor" />.
        /// </summary>
        [JsonProperty("b")]
        internal string SButtonColor
        {
            set
            {
                ButtonColor = ColorHelper.PlatformColorFromHexString(value);
            }
        }

        /// <summary>
        /// Button color.
        /// </summary>
        internal Android.Graphics.Color ButtonColor { get; private set; } = ColorHelper.PlatformColorFromHexString("#5a5a5a");
    }
}
