/*
 * Android filter that forwards the typed text of a tag suggestion box into a SetTagsViewModel.
 * Filtering stores the text as EnterNewTag, runs the suggestion update command and reports only
 * the resulting suggestion count; it builds no result values.
 */
using Android.Runtime;
using Android.Widget;

using BooruNav.ViewModels;

using DalbeNia.Booru.Models;

using Java.Lang;
using BooruNav.Android.Adapters;

namespace BooruNav.Android.Filters
{
    /// <summary>
    /// Register fixes the Java class name for this type, and the handle constructor lets the
    /// runtime wrap an existing Java instance.
    /// </summary>
    [Register("com.dalbenia.BooruNav.Android.Filters.TagReferencesFilter")]
    internal class TagReferencesFilter : Filter
    {
        private TagSuggestionsAdapter tagSuggestionsAdapter;
        private SetTagsViewModel setTagsViewModel;

        public TagReferencesFilter(nint javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public TagReferencesFilter(TagSuggestionsAdapter tagSuggestionsAdapter,
                                   SetTagsViewModel setTagsViewModel)
        {
            this.tagSuggestionsAdapter = tagSuggestionsAdapter;
            this.setTagsViewModel = setTagsViewModel;
        }

        /// <summary>
        /// A null or empty constraint sets EnterNewTag to an empty string. Android calls this off
        /// the UI thread, so the command runs there too.
        /// </summary>
        protected override FilterResults? PerformFiltering(ICharSequence? constraint)
        {
            var results = new Filter.FilterResults();

            if (constraint is null
                || constraint.Length() == 0)
            {
                this.setTagsViewModel.EnterNewTag = "";
            }
            else
            {
                this.setTagsViewModel.EnterNewTag = constraint.ToString();
            }

            if (this.setTagsViewModel.UpdateTagSuggestionsCommand.CanExecute(null))
            {
                this.setTagsViewModel.UpdateTagSuggestionsCommand.Execute(null);
            }

            results.Count = this.setTagsViewModel.TagSuggestions.Count;
            return results;
        }

        protected override void PublishResults(ICharSequence? constraint, FilterResults? results)
        {
        }
    }
}
