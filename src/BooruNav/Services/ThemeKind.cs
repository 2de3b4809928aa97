/*
 * Lists the built-in themes as families of four variants (Gray, base, Dark, Light), numbered 0 to
 * 31 in declaration order. The custom slots sit apart at 262140 to 262143, and Default is an alias
 * for ScarletGray, so both have the value 0.
 */
namespace BooruNav.Services
{
    enum ThemeKind
    {
        ScarletGray,
        Scarlet,
        ScarletDark,
        ScarletLight,
        HalloweenGray,
        Halloween,
        HalloweenDark,
        HalloweenLight,
        ChristmasGray,
        Christmas,
        ChristmasDark,
        ChristmasLight,
        AmoledGray,
        Amoled,
        AmoledDark,
        AmoledLight,
        ScarletGrayPlus,
        ScarletPlus,
        ScarletDarkPlus,
        ScarletLightPlus,
        ValentineGray,
        Valentine,
        ValentineDark,
        ValentineLight,
        StPatrickGray,
        StPatrick,
        StPatrickDark,
        StPatrickLight,
        PurpleGray,
        Purple,
        PurpleDark,
        PurpleLight,

        Custom1 = 262140,
        Custom2,
        Custom3,
        Custom4,

        Default = ScarletGray
    }
}
