/*
 * Backs a screen where the user edits the tag list and start page of a search before running it.
 * The NavigationContext overload of Activate copies the saved runtime tags into ViewingTags, may
 * append a read-only rating tag, and creates every command. Those commands then edit that local
 * copy, and only SetTagsCommand writes the tags and start page back to State.SettingsSet and
 * queues a save. UpdateTagSuggestionsCommand merges tag history, local suggestions and site
 * autocomplete into TagSuggestions, and uses a queue of typed inputs to drop results that are out
 * of date. Dispose clears the collections, disposes each command and disposes the navigation
 * context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.TagsHistory;
using BooruNav.Services;
using HtmlMonkey;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;

namespace BooruNav.ViewModels
{
	/// <summary>
	/// Holds an editable copy of the search tags rather than the saved list itself, so changes can
	/// be abandoned without touching State.SettingsSet. The public command properties stay null
	/// until Activate with a NavigationContext has run.
	/// </summary>
	[global::Android.Runtime.Register("boorunav.ViewModels.SetTagsViewModel")]
	public class SetTagsViewModel : ObservableViewModel
    {
        /// <summary>
        /// Width of the paging slider window, in pages. NextMinPage and NextMaxPage snap the slider
        /// bounds to multiples of this value.
        /// </summary>
        private int PaginationBase = 200;

        /// <summary>
        /// Set by Activate and disposed in Dispose. The two properties below read through it, so
        /// they only work after Activate.
        /// </summary>
        private NavigationContext _navigationContext;
        private NavigationEngine _navigationEngine { get { return _navigationContext.Engine; } }
        private BooruProfile _booruProfile { get { return _navigationContext.BooruProfile; } }

        /// <summary>
        /// False whenever any part of the settings chain is null, so a missing cloud settings
        /// object means no separators are shown.
        /// </summary>
        private bool UseTagSeparators { get
        {
            return State.SettingsSet?.CloudSettings?.GroupTagsByType == true;
        } }

        internal bool ThereAreTagsSet => ViewingTags.Count > 0;
        /// <summary>
        /// Used only by the StartFromPage setter, to recompute the slider bounds at most once per
        /// 100 ms while the slider is being dragged.
        /// </summary>
        internal DateTime LastTimePageScrolled = DateTime.Now;
        private void NotifyTagsChanged()
        {
            OnPropertyChanged(nameof(ThereAreTagsSet));
        }

        /// <summary>
        /// Bounds of the slider window around StartFromPage. For StartFromPage 450: min is
        /// (449/200)*200 = 400, and max is max(451/200+1, 2)*200-1 = 599. For 0: min is 0, because
        /// integer division truncates -1/200 to 0, and max is 2*200-1 = 399.
        /// </summary>
        private int NextMinPage => Math.Max((StartFromPage - 1) / PaginationBase, 0) * PaginationBase;
        private int NextMaxPage => Math.Max((StartFromPage + 1) / PaginationBase + 1, 2) * PaginationBase - 1;

        /// <summary>
        /// The backing fields are nullable so each bound is computed from StartFromPage on its
        /// first read and then cached. The StartFromPage setter or the MinPage/MaxPage setters
        /// replace the cached value.
        /// </summary>
        int? minPage;
        internal int MinPage
        {
            get => minPage ?? ( minPage = NextMinPage ).Value;
            set => SetProperty(ref minPage, value);
        }
        int? maxPage;
        internal int MaxPage
        {
            get => maxPage ?? ( maxPage = NextMaxPage ).Value;
            set => SetProperty(ref maxPage, value);
        }
        /// <summary>
        /// The setter writes straight into DeviceSettings and raises MinPage and MaxPage too, so
        /// the bound views refresh the slider range whenever the input mode changes.
        /// </summary>
        internal bool UsePagingSlider
        {
            get => State.SettingsSet?.DeviceSettings?.UsePagingSlider == true;
            set
            {
                State.SettingsSet.DeviceSettings.UsePagingSlider = value;
                OnPropertyChanged(nameof(UsePagingSlider));
                OnPropertyChanged(nameof(MinPage));
                OnPropertyChanged(nameof(MaxPage));
            }
        }
        int startFromPage;
        public int StartFromPage
        {
            get => startFromPage;
            set
            {
                // The stored value is clamped to 0 or more, but the test that follows uses the raw
                // value. A negative input therefore also counts as reaching the lower bound.
                startFromPage = Math.Max(0, value);
                // The bounds are only rebuilt when the page reaches or passes an edge of the
                // current window, or is 0. Within 100 ms of the last rebuild they keep their old
                // values. Example: window 0..399, page set to 399, so the window becomes 200..599.
                if (value == 0 || value <= MinPage || value >= MaxPage)
                    if (DateTime.Now - LastTimePageScrolled > TimeSpan.FromMilliseconds(100))  
                    {
                        LastTimePageScrolled = DateTime.Now;
                        minPage = NextMinPage;
                        maxPage = NextMaxPage;

                        OnPropertyChanged(nameof(MinPage));
                        OnPropertyChanged(nameof(MaxPage));
                    }

                OnPropertyChanged();
            }
        }
        internal int StartFromPageForSlider
        {
            get => StartFromPage;
            set
            {
                // Writes from the slider binding are ignored while the page is typed in as text,
                // so the slider cannot overwrite a typed value.
                if(UsePagingSlider) StartFromPage = value;
            }
        }
        string enterNewTag;
        public string EnterNewTag { get => enterNewTag; set => SetProperty(ref enterNewTag, value); }
        /// <summary>
        /// Builds a new collection on every read, holding the ViewingTags entries that are not
        /// read-only. This leaves out the rating tag added by Activate. Returns null before
        /// Activate has filled viewingTags.
        /// </summary>
        public ObservableCollection<TagReference> CurrentlyUsingTags
        {
            get
            {
                if (viewingTags == null)
                    return null;
                return new ObservableCollection<TagReference>(ViewingTags.Where(tagReference => !tagReference.IsReadOnly));
            }
        }
        ObservableCollection<TagReference> viewingTags;
        public ObservableCollection<TagReference> ViewingTags { get => viewingTags; set => SetProperty(ref viewingTags, value); }
        AdvancedObservableCollection<TagReference> tagSuggestions;
        public AdvancedObservableCollection<TagReference> TagSuggestions { get => tagSuggestions; set => SetProperty(ref tagSuggestions, value); }

        public SetTagsViewModel()
        {
            Kind = "st";
        }

        /// <summary>
        /// This view model needs a NavigationContext, so only the internal overload below can
        /// activate it.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
        {
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }
        /// <summary>
        /// Returns false without changing any state when there is no runtime tag list. Otherwise it
        /// fills ViewingTags, sets the start page and input, creates all commands and hands the
        /// callbacks to the base Activate.
        /// </summary>
        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            if (State.SettingsSet?.RuntimeSettings.Tags is null)
                return false;

            _navigationContext = navigationContext;

            ViewingTags = new ObservableCollection<TagReference>();
            // The runtime list is locked while it is enumerated. Each entry is copied into a new
            // TagReference so that edits here don't reach the saved list before SetTagsCommand
            // runs.
            lock(State.SettingsSet.RuntimeSettings.Tags)
            {
                foreach (TagReference tag in State.SettingsSet.RuntimeSettings.Tags)
                {
                    ViewingTags.Add(new TagReference
                    {
                        Type = tag.Type,
                        CompositeText = tag.CompositeText,
                        IsSelected = true
                    });
                }
            }
            // Handlers that filter content can supply a rating tag. It is appended as read-only,
            // so SelectTagCommand refuses it, RemoveAllTagsCommand keeps it and CurrentlyUsingTags
            // leaves it out of what gets saved.
            if(_navigationEngine.BooruProfile?.BooruAPIHandler is IContentFilterableAPIHandler contentFilterableAPIHandler)
            {
                string ratingAsSafe = contentFilterableAPIHandler.GetRatingTag();
                if (ratingAsSafe is not null)
                    ViewingTags.Add(new TagReference
                        { 
                            Type = TagType.Rating, 
                            CompositeText = ratingAsSafe, 
                            IsSelected = true, 
                            IsReadOnly = true 
                        });
            }

            // Separators are placed once now with the types already known, and again through the
            // callback after identification finishes, because that can change tag types.
            if (UseTagSeparators)
            {
                State.TagIdentifier.AddMissingSeparators(ViewingTags);

                State.TagIdentifier.AddPendingToIdentify(ViewingTags, 
                                                         () => State.TagIdentifier.AddMissingSeparators(ViewingTags));
            }
            else
            {

                State.TagIdentifier.AddPendingToIdentify(ViewingTags, 
                                                         null);
            }
            
            // Goes through the StartFromPage setter, so the slider bounds can be recomputed from
            // the saved page here.
            StartFromPage = State.SettingsSet.RuntimeSettings.StartFromPage;
            EnterNewTag = string.Empty;
            TagSuggestions = new AdvancedObservableCollection<TagReference>();

            // The commands are created only here, so any binding to them before activation sees
            // null.
            zeroPageCommand = new ZeroPageCommandDefinition(this);
            addTagCommand = new AddTagCommandDefinition(this);
            removeAllTagsCommand = new RemoveAllTagsCommandDefinition(this);
            setTagsCommand = new SetTagsCommandDefinition(this);
            blacklistTagCommand = new BlacklistTagCommandDefinition(this);
            selectTagCommand = new SelectTagCommandDefinition(this);
            removeTagCommand = new RemoveTagCommandDefinition(this);
            updateTagSuggestionsCommand = new UpdateTagSuggestionsCommandDefinition(this);
            togglePageInputModeCommand = new TogglePageInputModeCommandDefinition(this);
            return base.Activate(onSuccess, onFailure);
        }
        private class ZeroPageCommandDefinition : Command<SetTagsViewModel>
        {
            public ZeroPageCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            /// <summary>
            /// MinPage is reset first. Setting StartFromPage to 0 then meets the value == 0
            /// condition, which rebuilds the window to 0..399 unless a rebuild happened less than
            /// 100 ms earlier.
            /// </summary>
            protected override void Execute()
            {
                ViewModel.MinPage = 0;
                ViewModel.StartFromPage = 0;
            }
        }
        private class TogglePageInputModeCommandDefinition : Command<SetTagsViewModel>
        {
            public TogglePageInputModeCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute()
            {
                ViewModel.UsePagingSlider = !ViewModel.UsePagingSlider;
            }
        }
        private class AddTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public AddTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            /// <summary>
            /// Handles two inputs: a suggestion passed as the parameter, or the free text in
            /// EnterNewTag when no suggestion was chosen. Only the free-text path checks for
            /// duplicates and resets the start page.
            /// </summary>
            protected override void Execute(TagReference parameter)
            {
                if (parameter != null)
                {
                    parameter.IsSelected = true;

                    ViewModel.SelectTagCommand.Execute(parameter);

                    // With separators the tag is appended so AddMissingSeparators can group it by
                    // type. Without them it goes to the front, so the newest tag shows first.
                    if (ViewModel.UseTagSeparators)
                    {
                        ViewModel.ViewingTags.Add(parameter);
                    }
                    else
                    {
                        ViewModel.ViewingTags.Insert(0, parameter);
                    }
                    if (ViewModel.UseTagSeparators) State.TagIdentifier.AddMissingSeparators(ViewModel.ViewingTags);

                    ViewModel.NotifyTagsChanged();
                }
                else if (!string.IsNullOrWhiteSpace(ViewModel.EnterNewTag))
                {
                    // User was searching tag, but the adequate suggestion is incorrect/decent, and he submitted anyway.
                    var text = ViewModel.EnterNewTag.ToLower().Trim().Replace('_', ' ');
                    if (!ViewModel.ViewingTags.Select(t => t.CompositeText).Contains(text))
                    {
                        // The new tag has no Type yet, so it is queued for identification below,
                        // once it is already in ViewingTags.
                        var tag = new TagReference { CompositeText = text };
                        tag.IsSelected = true;
                        ViewModel.SelectTagCommand.Execute(tag);

                        if (ViewModel.UseTagSeparators)
                        {
                            ViewModel.ViewingTags.Add(tag);
                        }
                        else
                        {
                            ViewModel.ViewingTags.Insert(0, tag);
                        }
                        // Changing the tag set starts the new search from page 0.
                        ViewModel.StartFromPage = 0;
                        if (ViewModel.UseTagSeparators) State.TagIdentifier.AddMissingSeparators(ViewModel.ViewingTags);
                        State.TagIdentifier.AddPendingToIdentify(tag);
                    }
                    ViewModel.NotifyTagsChanged();
                }
                // Runs on every path, so the input box is cleared even when nothing was added
                // because the text was blank or a duplicate.
                ViewModel.EnterNewTag = string.Empty;
            }
        }
        private class RemoveAllTagsCommandDefinition : Command<SetTagsViewModel>
        {
            public RemoveAllTagsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute()
            {
                // The i-- after RemoveAt keeps the index on the element that moved into the
                // removed slot.
                for (int i = 0; i < ViewModel.ViewingTags.Count; i++)
                {
                    // && binds tighter than ||, so this removes every separator, plus each tag
                    // that is neither read-only nor blacklisted. Example: [separator, "cat",
                    // blacklisted "-dog", rating] keeps "-dog" and the rating.
                    // AddMissingSeparators then puts back the separators that are needed.
                    if (!ViewModel.ViewingTags.ElementAt(i).IsReadOnly && !ViewModel.ViewingTags.ElementAt(i).IsBlacklisted || ViewModel.ViewingTags.ElementAt(i).IsTagSeparator)
                        ViewModel.ViewingTags.RemoveAt(i--);
                }
                ViewModel.StartFromPage = 0;
                if (ViewModel.UseTagSeparators) State.TagIdentifier.AddMissingSeparators(ViewModel.ViewingTags);
                ViewModel.NotifyTagsChanged();
            }
        }
        private class SetTagsCommandDefinition : Command<SetTagsViewModel>
        {
            public SetTagsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute()
            {
                // Only tags whose Text is not already in the saved list have their usage count
                // raised, so running the same search again doesn't count its tags twice.
                foreach (TagReference inputTag in ViewModel.CurrentlyUsingTags.Where(t => !State.SettingsSet.RuntimeSettings.Tags.Any(x => x.Text == t.Text)))
                    TagsHistoryManager.AddToUsageCountOf(inputTag);
                // Stores a fresh collection without read-only tags, so the rating tag added by
                // Activate is not saved. The next Activate adds it again.
                State.SettingsSet.RuntimeSettings.Tags = ViewModel.CurrentlyUsingTags;
                State.SettingsSet.RuntimeSettings.StartFromPage = ViewModel.StartFromPage;

                State.ApplicationEngine.ChainPerformFastBooruAPISwitching(ViewModel._navigationEngine);

                // Saving runs as a queued background operation after the engine switch has been
                // started. Settings are saved first, then tag history.
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
                {
                    await SettingsHelper.SaveSettings(State.SettingsSet);
                    await TagsHistoryManager.SaveTagsHistory();
                });
            }
        }
        private class BlacklistTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public BlacklistTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute(TagReference parameter)
            {
                // Toggles one leading '-': "cat" becomes "-cat", and "-cat" becomes "cat". A text
                // like "--cat" only loses its first dash.
                parameter.CompositeText = parameter.CompositeText.StartsWith("-") ? parameter.CompositeText.Substring(1) : "-" + parameter.CompositeText;
            }
        }
        private class SelectTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public SelectTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            /// <summary>
            /// Tags outside ViewingTags, such as suggestions, and read-only tags cannot be
            /// selected.
            /// </summary>
            protected override bool CanExecute(TagReference parameter)
            {
                if (!ViewModel.ViewingTags.Contains(parameter)) return false;
                if (parameter.IsReadOnly) return false;
                return base.CanExecute(parameter);
            }
            /// <summary>
            /// Works like a single selection: only the tag equal to the parameter shows its
            /// buttons, and every other tag's buttons are hidden.
            /// </summary>
            protected override void Execute(TagReference parameter)
            {
                foreach (var t in ViewModel.ViewingTags)
                    t.ButtonsAreVisible = parameter == t;
            }
        }
        private class RemoveTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public RemoveTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute(TagReference parameter)
            {
                // Removing a tag can leave a separator with nothing under it, so the separators
                // are rebuilt when they are in use.
                ViewModel.ViewingTags.Remove(parameter);
                if (ViewModel.UseTagSeparators) State.TagIdentifier.AddMissingSeparators(ViewModel.ViewingTags);
                ViewModel.NotifyTagsChanged();
            }
        }
        private class UpdateTagSuggestionsCommandDefinition : Command<SetTagsViewModel>
        {
            public UpdateTagSuggestionsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel) { }

            /// <summary>
            /// Holds each input text whose async lookup has been started. A finished lookup uses it
            /// to decide whether its results are still worth showing. Dispose sets it to null,
            /// which the lookup also checks.
            /// </summary>
            private ConcurrentQueue<string> queuedSearches = new();

            protected override void Dispose(bool disposing)
            {
                if (IsDisposed) return;
                GCHelper.DisposeAndSetNull(ref queuedSearches);
                base.Dispose(disposing);
            }

            protected override void Execute()
            {
                // Blank input clears the suggestions and empties the queue. A lookup still running
                // then finds an empty queue and a different text, so it discards its results.
                if (string.IsNullOrWhiteSpace(ViewModel.EnterNewTag))
                {
                    ViewModel.TagSuggestions.Clear();
                    ViewModel.TagSuggestions.NotifyUpdated();
                    lock (queuedSearches)
                        while(!queuedSearches.IsEmpty)
                            queuedSearches.TryDequeue(out _);
                    return;
                }

                // Only lowercased, not trimmed or underscore-replaced as AddTag does, so
                // suggestions are looked up for the raw typed form.
                string text = ViewModel.EnterNewTag.ToLower();
                string initialText = text;

                lock(queuedSearches)
                    queuedSearches.Enqueue(initialText);

                // 7 suggestions when the user is ad-free and has site autocomplete or local
                // suggestions turned on, otherwise 5.
                int suggestionsLimit = State.IAPManager.IsAdFree && (State.SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible || State.SettingsSet.DeviceSettings.UseLocalTagSuggestions) ? 7 : 5;

                // History matches always come first in the final list, ahead of local and site
                // results.
                var tagRecords = TagsHistoryManager.GetTagRecordsForInput(text, suggestionsLimit).ToList();
                var suggestions = tagRecords.Select(tr => new TagReference { Type = tr.TagType, CompositeText = tr.Text, ButtonsAreVisible = true }).ToList();

                // An async void local function: it runs synchronously up to its first await, then
                // returns control to Execute, which returns straight away. Its results land later
                // through the queue check at its end.
                async void getTagSuggestions()
                {
                    var sources = ViewModel.CurrentlyUsingTags.ToArray();

                    bool useOnlyLocalTagSuggestions = ( !State.IAPManager.IsAdFree || State.SettingsSet.DeviceSettings
                                                       .UseAlternativeTagsAutocompleteIfPossible ) &&
                                                      State.TagIdentifier.CanGetAdvancedTagSuggestions(State.SettingsSet);

                    // The handler is taken from the selected profile in LocalSettings, not from
                    // the navigation context used in Activate.
                    var booruAPIHandler = State.SettingsSet.LocalSettings.SelectedBooruProfileItem.BooruAPIHandler;
                    var tagAutocompletingAPIHandler = State.SettingsSet.LocalSettings.SelectedBooruProfileItem
                                                           .BooruAPIHandler as ITagAutocompletingAPIHandler;

                    if(useOnlyLocalTagSuggestions && !State.IAPManager.IsAdFree)
                        tagAutocompletingAPIHandler = null;

                    if (tagAutocompletingAPIHandler != null && !tagAutocompletingAPIHandler.CanProvideTagSuggestions)
                        tagAutocompletingAPIHandler = null;

                    // Site autocomplete is turned off when the handler's standard filter is at or
                    // below CharacterAndGeneral in the enum's order.
                    if (tagAutocompletingAPIHandler != null &&
                        booruAPIHandler.ContentFilterType == ContentFilterType.Standard)
                        if (booruAPIHandler is IStandardContentFilterableAPIHandler standardFilterableAPIHandler &&
                            standardFilterableAPIHandler.StandardContentFilter <=
                            StandardContentFilter.CharacterAndGeneral)
                            tagAutocompletingAPIHandler = null;

                    // The same is done for Danbooru-style filters at or below CharacterCopyright,
                    // or whose flags include General.
                    if (tagAutocompletingAPIHandler != null && 
                        booruAPIHandler.ContentFilterType == ContentFilterType.Danbooru)
                        if (booruAPIHandler is IDanbooruContentFilterableAPIHandler danbooruFilterableAPIHandler &&
                            (danbooruFilterableAPIHandler.DanbooruContentFilter <= DanbooruContentFilter.CharacterCopyright ||
                             danbooruFilterableAPIHandler.DanbooruContentFilter.HasFlag(DanbooruContentFilter.General)))
                            tagAutocompletingAPIHandler = null;

                    // This and useOnlyLocalTagSuggestions can both be true, and then the site and
                    // local lookups run at the same time, since both tasks start before either is
                    // awaited.
                    bool useOnlyTagSitesSuggestions = tagAutocompletingAPIHandler is not null &&
                                                      ( !State.IAPManager.IsAdFree || State.SettingsSet.DeviceSettings
                                                       .UseSiteTagsAutocompleteIfPossible );

                    Task <IEnumerable<TagReference>> gettingTagsBySite = null;
                    if (useOnlyTagSitesSuggestions)
                        gettingTagsBySite = tagAutocompletingAPIHandler.GetTagSuggestionsFor(text, 3, sources);

                    Task<IEnumerable<TagReference>> gettingTagsOnAbstract = null;
                    if(useOnlyLocalTagSuggestions)
                        gettingTagsOnAbstract = State.TagIdentifier.GetAdvancedSuggestionsV2(text, State.SettingsSet, sources);

                    if (gettingTagsBySite != null)
                        await gettingTagsBySite;
                    if (gettingTagsOnAbstract != null)
                        await gettingTagsOnAbstract;

                    // The screen may have been closed while the lookups ran.
                    if (IsDisposed || ViewModel?.TagSuggestions == null || queuedSearches == null)
                        return;

                    // Local results are de-duplicated against the history suggestions, ignoring
                    // case. Site results are de-duplicated against the filtered local list only.
                    var listA = gettingTagsOnAbstract?.Result.Where(x => !suggestions.Any(y => string.Compare(y.Text, x.Text, true) == 0)).ToList() ?? Enumerable.Empty<TagReference>();
                    var listB = gettingTagsBySite?.Result.Where(x => !listA.Any(y => string.Compare(y.Text, x.Text, true) == 0)).ToList() ?? Enumerable.Empty<TagReference>();

                    // Mixes 3 local and 2 site results when both have enough. Otherwise it adds
                    // all of both and the trim below cuts the end off. Example: 2 history, 1
                    // local, 5 site with a limit of 5 keeps 2 history, 1 local and the first 2
                    // site results.
                    if (listA.Count() >= 3 && listB.Count() >= 2)
                        suggestions.AddRange(listA.Take(3).Concat(listB.Take(2)));
                    else
                        suggestions.AddRange(listA.Concat(listB));

                    if (suggestions.Count > suggestionsLimit)
                        suggestions.RemoveRange(suggestionsLimit, suggestions.Count - suggestionsLimit);

                    // Decides whether these results still apply. If the input still equals
                    // initialText, they are current and the queue is emptied. Otherwise older
                    // entries are dequeued from the head until initialText itself comes out, and
                    // then the results are shown as an interim answer.
                    lock (ViewModel.TagSuggestions)
                    {
                        text = ViewModel.EnterNewTag.ToLower();
                        bool queuedOrHandled = false;
                        lock (queuedSearches)
                        {
                            // Example: typing "ca" then "cat" queues [ca, cat]. If "ca" finishes
                            // first, it dequeues "ca" and is shown. If "cat" finishes first, it
                            // empties the queue, and the late "ca" finds nothing and is dropped.
                            if (initialText.Equals(text))
                            {
                                queuedOrHandled = true;
                                while (!queuedSearches.IsEmpty)
                                    queuedSearches.TryDequeue(out _);
                            }
                            else
                                while (queuedSearches.Count > 0
                                       && queuedSearches.Any(x => x.Equals(initialText))
                                       && queuedSearches.TryPeek(out string value)
                                       && !value.Equals(text))
                                {
                                    queuedSearches.TryDequeue(out value);
                                    if (value.Equals(initialText)) 
                                    {
                                        queuedOrHandled = true;
                                        break;
                                    }
                                }
                        }

                        if (queuedOrHandled)
                        {
                            ViewModel.TagSuggestions.SmartReplace(suggestions);
                            // The shown suggestions are queued for identification with no
                            // callback, so their types can fill in after they appear.
                            State.TagIdentifier.AddPendingToIdentify(ViewModel.TagSuggestions, null);
                            ViewModel.TagSuggestions.NotifyUpdated();
                        }
                    }
                }

                // Users who are not ad-free always have this setting forced on, so the condition
                // below is always true for them and they always take the async path.
                if (!State.IAPManager.IsAdFree)
                    State.SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible = true;

                // Grouped by precedence as (ad-free and site autocomplete enabled and the handler
                // autocompletes) or the alternative setting. When true, the synchronous path below
                // is skipped.
                if (State.IAPManager.IsAdFree && State.SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible && State.SettingsSet.LocalSettings.SelectedBooruProfileItem.BooruAPIHandler is ITagAutocompletingAPIHandler || State.SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible)
                {
                    getTagSuggestions();
                    return;
                }

                if (State.IAPManager.IsAdFree && State.SettingsSet.DeviceSettings.UseLocalTagSuggestions)
                {
                    // Asks for limit minus history count plus one, never below 0. For example,
                    // limit 7 with 3 history records asks for 5. It excludes the history
                    // suggestions and current tags, and the list is trimmed back to the limit
                    // afterwards.
                    var suggestedByModified = State.TagIdentifier.GetAdvancedSuggestionsFor(text,
                        Math.Max(0, suggestionsLimit - tagRecords.Count + 1), suggestions.Concat(ViewModel.CurrentlyUsingTags));

                    suggestions.AddRange(suggestedByModified);
                    if (suggestions.Count > suggestionsLimit)
                        suggestions.RemoveRange(suggestionsLimit, suggestions.Count - suggestionsLimit);
                }

                // The synchronous result is applied only if the input hasn't changed while it was
                // being built.
                lock (ViewModel.TagSuggestions)
                {
                    text = ViewModel.EnterNewTag.ToLower();
                    if (initialText.Equals(text))
                    {
                        ViewModel.TagSuggestions.SmartReplace(suggestions);
                        ViewModel.TagSuggestions.NotifyUpdated();
                    }
                }
            }
        }
        /// <summary>
        /// Each command is created in Activate and disposed in Dispose, and each ICommand property
        /// exposes the private field directly.
        /// </summary>
        private ZeroPageCommandDefinition zeroPageCommand;
        public ICommand ZeroPageCommand => zeroPageCommand;
        private AddTagCommandDefinition addTagCommand;
        public ICommand AddTagCommand => addTagCommand;
        private RemoveAllTagsCommandDefinition removeAllTagsCommand;
        public ICommand RemoveAllTagsCommand => removeAllTagsCommand;
        private SetTagsCommandDefinition setTagsCommand;
        public ICommand SetTagsCommand => setTagsCommand;
        private BlacklistTagCommandDefinition blacklistTagCommand;
        public ICommand BlacklistTagCommand => blacklistTagCommand;
        private SelectTagCommandDefinition selectTagCommand;
        public ICommand SelectTagCommand => selectTagCommand;
        private RemoveTagCommandDefinition removeTagCommand;
        public ICommand RemoveTagCommand => removeTagCommand;
        private UpdateTagSuggestionsCommandDefinition updateTagSuggestionsCommand;
        public ICommand UpdateTagSuggestionsCommand => updateTagSuggestionsCommand;
        private TogglePageInputModeCommandDefinition togglePageInputModeCommand;
        public ICommand TogglePageInputModeCommand => togglePageInputModeCommand;

        /// <summary>
        /// Clears the tag collections and disposes each command. The suggestion command's queue is
        /// set to null, which a running lookup checks before touching the view model.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            GCHelper.ClearAndSetNull(ref viewingTags);
            GCHelper.ClearAndSetNull(ref tagSuggestions);

            GCHelper.DisposeAndSetNull(ref tagSuggestions, true);

            GCHelper.DisposeAndSetNull(ref zeroPageCommand);
            GCHelper.DisposeAndSetNull(ref addTagCommand);
            GCHelper.DisposeAndSetNull(ref removeAllTagsCommand);
            GCHelper.DisposeAndSetNull(ref setTagsCommand);
            GCHelper.DisposeAndSetNull(ref blacklistTagCommand);
            GCHelper.DisposeAndSetNull(ref selectTagCommand);
            GCHelper.DisposeAndSetNull(ref removeTagCommand);
            GCHelper.DisposeAndSetNull(ref updateTagSuggestionsCommand);
            GCHelper.DisposeAndSetNull(ref togglePageInputModeCommand);

            // The navigation context passed to Activate is disposed here, so this view model owns
            // it from activation on.
            GCHelper.DisposeAndSetNull(ref _navigationContext);

            base.Dispose(disposing);
        }
    }
}
