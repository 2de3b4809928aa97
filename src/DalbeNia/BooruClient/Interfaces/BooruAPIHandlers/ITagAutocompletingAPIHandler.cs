using DalbeNia.Booru.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// The interface is a mark for APIs that can provide tag suggestions.
    /// </summary>
    interface ITagAutocompletingAPIHandler
    {
        /// <summary>
        /// Gets whether or not the API is able to provide tag suggestions.
        /// </summary>
        bool CanProvideTagSuggestions { get; }

        /// <summary>
        /// Callers that omit excludeTags pass null, so implementations must accept null. Omitting
        /// limit gives 3.
        /// </summary>
        Task<IEnumerable<TagReference>> GetTagSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null);
    }
}
