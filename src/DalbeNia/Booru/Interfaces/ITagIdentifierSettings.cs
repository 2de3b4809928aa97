/*
 * Settings contract for tag identification that extends the super-safe filter settings. Switches,
 * a host name, the server maps for tag bundles and suggestions, and the choice of local
 * suggestions are read-only. The only settable members are three string and DateTime pairs, one
 * for each bundle kind (specific, macro, default). A caller updates these pairs and then persists
 * them with SaveAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BooruNav.Interfaces;

namespace DalbeNia.Booru.Interfaces
{
    interface ITagIdentifierSettings : ISuperSafeFilterSettings
    {
        bool IsEnabled { get; }
        bool IsAnyProfileSelected { get; }
        bool SafeMode { get; }

        string Fqdn { get; }

        string SpecificTBETag { get; set; }
        DateTime SpecificTBTimestamp { get; set; }

        string MacroTBETag { get; set; }
        DateTime MacroTBTimestamp { get; set; }

        string DefaultTBETag { get; set; }
        DateTime DefaultTBTimestamp { get; set; }

        IDictionary<string, string> AvailableTagsBundlesServers { get; }
        IDictionary<string, string> AvailableTagSuggestionsServers { get; }
        bool UseLocalTagSuggestions { get; }

        Task SaveAsync();
    }
}
