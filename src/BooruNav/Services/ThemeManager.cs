/*
 * Picks the UI color theme from a fixed table of themes. An event theme chosen from the current
 * month and day wins when the device settings allow overrides during events and the table holds
 * that theme. Otherwise the user's selected theme is used, but only when IAPManager reports
 * ad-free, with ScarletGray as the fallback. ScarletGray also stands for "no event" and is the
 * answer before Initialize runs. Every property is recomputed on each read, so a change in date,
 * purchase state or settings shows up the next time CurrentTheme is read.
 */
using DalbeNia.Common.Extensions;
using BooruNav.Models;
using System;
using System.Collections.Generic;

namespace BooruNav.Services
{
    static class ThemeManager
    {
        /// <summary>
        /// True whenever EventThemeKind returns anything other than the default kind.
        /// </summary>
        static internal bool ThereIsEventTheme { get => EventThemeKind != ThemeKind.ScarletGray; }
        /// <summary>
        /// Uses local time and reads DateTime.Now separately for the month and the day. Month 12
        /// with days 15 to 25 gives ChristmasGray, and month 2 with days 1 to 16 gives
        /// ValentineGray. Day 14 of month 12 gives ScarletGray because the lower bound is
        /// exclusive.
        /// </summary>
        static internal ThemeKind EventThemeKind
        {
            get
            {
                if (DateTime.Now.Month == 12)
                    if (DateTime.Now.Day > 14 && DateTime.Now.Day <= 25)
                        return ThemeKind.ChristmasGray;
                if (DateTime.Now.Month == 2)
                    if (DateTime.Now.Day > 0 && DateTime.Now.Day <= 16)
                        return ThemeKind.ValentineGray;
                return ThemeKind.ScarletGray;
            }
        }
        /// <summary>
        /// Before Initialize, or whenever the app is not ad-free, the stored selection is ignored
        /// but left unchanged in the settings.
        /// </summary>
        static internal ThemeKind SelectedThemeKind
        {
            get
            {
                if (!IsInitialized)
                    return ThemeKind.ScarletGray;
                if (State.IAPManager.IsAdFree)
                    return State.SettingsSet.DeviceSettings.SelectedThemeKind;
                else
                    return ThemeKind.ScarletGray;
            }
        }
        static internal ThemeKind CurrentThemeKind { 
            get 
            {
                // The null-conditional chain compared with true treats a missing settings set or
                // missing device settings as "no override".
                if (ThereIsEventTheme && State.SettingsSet?.DeviceSettings?.AllowThemeOverrideDuringEvents == true && Themes.ContainsKey(EventThemeKind))
                    return EventThemeKind;
                // A selected kind missing from the table falls back to ScarletGray, which the
                // table holds, so CurrentTheme's indexer receives a key that exists.
                if (!Themes.ContainsKey(SelectedThemeKind))
                    return ThemeKind.ScarletGray;
                return SelectedThemeKind;
            }
        }
        static internal Theme CurrentTheme { get => Themes[CurrentThemeKind]; }
        /// <summary>
        /// ScarletGray is an empty Theme and so uses Theme's default colors, while every other
        /// entry overrides only the colors it sets. StPatrickGray and PurpleGray can only be
        /// reached as a user selection, because EventThemeKind never returns them.
        /// </summary>
        static Dictionary<ThemeKind, Theme> Themes = new Dictionary<ThemeKind, Theme>()
        {
            [ThemeKind.ScarletGray] = new Theme() { },
            [ThemeKind.ScarletDark] = new Theme()
            {
                SBackgroundColor = "#000000",
                SLoadingBackgroundColor = "#6d373737",
                SPaginatorBarColor = "#22000000"
            },
            [ThemeKind.ChristmasGray] = new Theme()
            {
                SAccentColor = "#7e6ed3",
                SWitheredAccentColor = "#7f7dbb",
                SDarkWitheredAccentColor = "#6f6fba",
                SActionIconBackgroundColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#00000000",
                },
                SActionIconColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#ffffff",
                    [ThemeButton.On] = "#5c5b97",
                },
                SBackgroundColor = "#313030",
                SLeftMenuColor = "#ea313030",
                SCategoryChevronColor = "#ffffff",
                SCategoryIconColor = "#78ca76"
            },
            [ThemeKind.ValentineGray] = new Theme()
            {
                STitleBarColor = "#b41125",
                SMainMenuBarColor = "#c7142a",
                SAccentColor = "#c43333",
                SWitheredAccentColor = "#d74047",
                SDarkWitheredAccentColor = "#cd3032",
                SActionIconBackgroundColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#00000000",
                },
                SActionIconColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#ffffff",
                    [ThemeButton.On] = "#de4545",
                },
                SBackgroundColor = "#313030",
                SLeftMenuColor = "#ea313030",
                SCategoryChevronColor = "#ffffff",
                SCategoryIconColor = "#de343d"
            },
            [ThemeKind.StPatrickGray] = new Theme()
            {
                STitleBarColor = "#288a0c",
                SMainMenuBarColor = "#2b990f",
                SAccentColor = "#4bb830",
                SWitheredAccentColor = "#58c73c",
                SDarkWitheredAccentColor = "#4ac22d",
                SActionIconBackgroundColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#00000000",
                },
                SActionIconColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#ffffff",
                    [ThemeButton.On] = "#5bcc3f",
                },
                SBackgroundColor = "#313030",
                SLeftMenuColor = "#ea313030",
                SCategoryChevronColor = "#ffffff",
                SCategoryIconColor = "#4ecc2f"
            },
            [ThemeKind.PurpleGray] = new Theme()
            {
                STitleBarColor = "#8133a3",
                SMainMenuBarColor = "#8c32b3",
                SAccentColor = "#b242eb",
                SWitheredAccentColor = "#ac43e0",
                SDarkWitheredAccentColor = "#ad66cc",
                SActionIconBackgroundColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#00000000",
                },
                SActionIconColor = new Dictionary<ThemeButton, string>()
                {
                    [ThemeButton.Default] = "#ffffff",
                    [ThemeButton.On] = "#7f4596",
                },
                SBackgroundColor = "#313030",
                SLeftMenuColor = "#ea313030",
                SCategoryChevronColor = "#ffffff",
                SCategoryIconColor = "#c457f2"
            },
        };
        /// <summary>
        /// Set only by Initialize; PostInitialize leaves it unchanged.
        /// </summary>
        static bool IsInitialized = false;
        static internal void Initialize()
        {
            IsInitialized = true;
        }
        static internal void PostInitialize()
        {

        }
    }
}
