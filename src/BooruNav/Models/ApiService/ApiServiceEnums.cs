/*
 * Enums for device matching, service status, settings targets and user kinds; SettingsTarget
 * combines low bits (Cloud through Local) with higher bits (Favorites through Tags).
 */
namespace BooruNav.Models.ApiService;

using System;
using System.ComponentModel.DataAnnotations;

internal enum DeviceMatchKind
{
    New,
    NewSettings,
    Match,
    Similar,
    Compatible,
    NotMatching,
    None,
    Anonymous
}

internal enum ServiceStatusCode
{
    Unavailable,
    Unauthorized,
    RequiresSubscription,
    Maintenance,
    Ok
}

[Flags]
public enum SettingsTarget
{
    None = 0,
    Cloud = 1,
    Platform = 2,
    Device = 4,
    Local = 8,
    Favorites = 0x1000,
    Downloads = 0x2000,
    Tags = 0x4000
}

internal enum UserKind
{
    [Display(Name = "Anonymous user")]
    Anonymous = 0,
    [Display(Name = "Standard user")]
    Standard = 1,
    [Display(Name = "Supporter")]
    Supporter = 2,
    [Display(Name = "VIP user")]
    VIP = 4,
    /// <summary>
    /// Equals 6, the OR of Supporter and VIP, and unlike the single kinds it carries no Display
    /// name.
    /// </summary>
    SupporterOrVIP = Supporter | VIP
}
