/*
 * Read-only contract exposing an enabled flag, an Fqdn string and SSFD.
 */
namespace BooruNav.Interfaces;

using BooruNav.Models;

internal interface ISuperSafeFilterSettings
{
    bool IsEnabled { get; }
    string Fqdn { get; }
    SuperSafeFilterDataDefinition SSFD { get; }
}
