/*
 * Adds no members; it stores only the inherited version and signing-date fields.
 */
using DalbeNia.BooruClient.ApiHandlers;
using DalbeNia.Common.Helpers;
using Newtonsoft.Json;

namespace BooruNav.Models.Settings
{
    [JsonObject(MemberSerialization.OptIn)]
    public class RoamingSettings : StorableSettings
    {
    }
}
