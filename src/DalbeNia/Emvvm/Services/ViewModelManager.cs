using System.Collections.Generic;
using DalbeNia.Emvvm.Models;

namespace DalbeNia.Emvvm.Services
{
    /// <summary>
    /// Knows how to bring back each kind of saved view model.
    /// </summary>
    public static class ViewModelManager
    {
        private static Dictionary<string, ViewModelMapping> mappings = new();

        /// <summary>
        /// Registers the mappings, keyed by <see cref="Base.ObservableViewModel.Kind"/>.
        /// </summary>
        public static void SetupMappings(Dictionary<string, ViewModelMapping> mappings)
        {
            ViewModelManager.mappings = new Dictionary<string, ViewModelMapping>(mappings);
        }

        /// <summary>
        /// The mapping of a kind, or null when that kind is not restorable.
        /// </summary>
        internal static ViewModelMapping GetMapping(string kind)
        {
            return !string.IsNullOrEmpty(kind) && mappings.TryGetValue(kind, out var mapping) ? mapping : null;
        }
    }
}
