/*
 * Backs a screen that lists the tags of the selected item together with the current search tags,
 * letting the user select, deselect or negate them and then apply the selection as the new search.
 * Activate with a NavigationContext must run first: it fills ViewingTags and creates the command
 * objects, and the command properties return null until then. The commands share ViewingTags and
 * read CurrentlyUsingTags, a filtered copy of it. SetTagsCommand writes that copy back into the
 * runtime settings, restarts paging and queues a save of settings and tag history.
 */
using Android.Runtime;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Interfaces;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace BooruNav.ViewModels;

/// <summary>
/// Exposes the class to the Android runtime under this Java type name.
/// </summary>
[Register("boorunav.ViewModels.ViewTagsViewModel")]
public class ViewTagsViewModel : ObservableViewModel
{
    private NavigationContext _navigationContext;
    private ObservableCollection<TagReference> viewingTags;

    public ViewTagsViewModel()
    {
        Kind = "vt";
    }

    private NavigationEngine _navigationEngine => _navigationContext.Engine;
    private BooruProfile _booruProfile => _navigationContext.BooruProfile;

    /// <summary>
    /// Serialized under the JSON key "si".
    /// </summary>
    [JsonProperty("si")] internal int SelectedIndex { get; set; }


    private RemoveAllTagsCommandDefinition removeAllTags;
    private SetTagsCommandDefinition setTags;
    private BlacklistTagCommandDefinition blacklistTag;
    private SelectTagCommandDefinition selectTag;
    private RemoveTagCommandDefinition removeTag;
        

    /// <summary>
    /// Guarded by IsDisposed so a second call does nothing; the finalizer path also clears the
    /// fields.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }

        GCHelper.ClearAndSetNull(ref viewingTags);
        GCHelper.DisposeAndSetNull(ref removeAllTags);
        GCHelper.DisposeAndSetNull(ref setTags);
        GCHelper.DisposeAndSetNull(ref blacklistTag);
        GCHelper.DisposeAndSetNull(ref selectTag);
        GCHelper.DisposeAndSetNull(ref removeTag);
        GCHelper.DisposeAndSetNull(ref _navigationContext);
        
        base.Dispose(disposing);
    }

    ~ViewTagsViewModel()
    {
        Dispose(false);
    }

    /// <summary>
    /// False when there is no settings set or no cloud settings.
    /// </summary>
    private bool UseTagSeparators
    {
        get
        {
            var settingsSet = State.SettingsSet;
            if (settingsSet is null)
            {
                return false;
            }

            return settingsSet.CloudSettings?.GroupTagsByType == true;
        }
    }

    /// <summary>
    /// Counts every entry, including unselected ones; reading it before ViewingTags is set throws.
    /// </summary>
    internal bool ThereAreTagsSet => ViewingTags.Count > 0;

    private void NotifyTagsChanged()
    {
        OnPropertyChanged(nameof(ThereAreTagsSet));
    }

    /// <summary>
    /// Builds a new collection on each read, so changing the copy does not change ViewingTags. It
    /// keeps only selected tags that are not read-only, which drops the rating tag.
    /// </summary>
    public ObservableCollection<TagReference>? CurrentlyUsingTags =>
        viewingTags == null
            ? null
            : new(viewingTags.Where(tagReference => tagReference.IsSelected && !tagReference.IsReadOnly));

    public ObservableCollection<TagReference>? ViewingTags
    {
        get => viewingTags;
        set => SetProperty(ref viewingTags, value);
    }


    /// <summary>
    /// Only the overload that takes a NavigationContext is usable.
    /// </summary>
    public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
    {
        throw new NotSupportedException("This view model does not accept parameterless navigation.");
    }

    internal bool Activate<T>
    (
        NavigationContext navigationContext,
        Func<T, bool> onSuccess,
        Action? onFailure = null
    )
        where T : ObservableViewModel
    {
            
        // Fails activation when there are no runtime search tags to compare against.
        if (State.SettingsSet?.RuntimeSettings.Tags == null)
        {
            return false;
        }

        _navigationContext = navigationContext;

        // With the default SelectedIndex of 0, this takes the selected item's position in
        // ContextItems, for example 3 when it is the fourth item. It becomes 0 when ContextItems
        // is null, and -1 when the item is not found; a later activation starting at -1 resets it
        // to 0.
        SelectedIndex = SelectedIndex >= 0
            ? navigationContext.ContextItems?.IndexOf(navigationContext.SelectedItem) ?? 0
            : 0;

        ViewingTags = new();

        // Locks the runtime tags collection while it is read to mark which of the item's tags are
        // already part of the search.
        lock (State.SettingsSet.RuntimeSettings.Tags)
        {
            // A tag is marked selected when some runtime tag has the same CompositeText.
            foreach (var tagReference in _navigationContext.SelectedItem.Tags)
            {
                ViewingTags.Add
                (
                    new TagReference
                    {
                        Type = tagReference.Type,
                        CompositeText = tagReference.CompositeText,
                        IsSelected = State.SettingsSet.RuntimeSettings.Tags
                                              .Where(tag => tag.CompositeText.Equals(tagReference.CompositeText))
                                              .Count()
                                         > 0
                    }
                );
            }
        }

        // Adds the search tags the item does not carry, skipping read-only ones and ordering by
        // Text, so the whole current search is visible and stays selected.
        foreach (var tag in State.SettingsSet.RuntimeSettings.Tags
                                 .Where(tag => !tag.IsReadOnly && !ViewingTags.Any(x => x.CompositeText == tag.CompositeText))
                                 .OrderBy(tag => tag.Text))
        {
            ViewingTags.Add
            (
                new TagReference
                {
                    Type = tag.Type,
                    CompositeText = tag.CompositeText,
                    IsSelected = true
                }
            );
        }

        // Only handlers that support content filtering add a rating tag. It is read-only, so
        // SelectTag refuses it and CurrentlyUsingTags never includes it.
        if (_navigationEngine.BooruProfile?.BooruAPIHandler is IContentFilterableAPIHandler contentFilterableAPIHandler)
        {
            var ratingTag = contentFilterableAPIHandler.GetRatingTag();
            if (ratingTag != null)
            {
                ViewingTags.Add
                (
                    new TagReference
                    {
                        Type = TagType.Unknown,
                        CompositeText = ratingTag,
                        IsSelected = true,
                        IsReadOnly = true
                    }
                );
            }
        }


        if (UseTagSeparators)
        {
            // Separators are added now and again once pending tags are identified, because
            // identification can change tag types and so their grouping.
            State.TagIdentifier.AddMissingSeparators(ViewingTags, true);
            State.TagIdentifier.AddPendingToIdentify(ViewingTags,
                () => State.TagIdentifier.AddMissingSeparators(ViewingTags, true));

        }
        else
        {
            State.TagIdentifier.AddPendingToIdentify(ViewingTags);
        }

        // Commands
        removeAllTags = new(this);
        setTags = new(this);
        blacklistTag = new(this);
        selectTag = new(this);
        removeTag = new(this);

        // Commands are created before the base activation so they exist once it reports success.
        return base.Activate(onSuccess, onFailure);
    }


    public ICommand RemoveAllTagsCommand => removeAllTags;
    public ICommand SetTagsCommand => setTags;
    public ICommand BlacklistTagCommand => blacklistTag;
    public ICommand SelectTagCommand => selectTag;
    public ICommand RemoveTagCommand => removeTag;
        

    private sealed class RemoveAllTagsCommandDefinition : Command<ViewTagsViewModel>
    {
        public RemoveAllTagsCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override void Execute()
        {
            // Skips blacklisted tags unless they are separators; each remaining tag is deselected
            // and its buttons are hidden. Iterating a fresh copy means clearing IsSelected does
            // not disturb the loop.
            foreach (var tagReference in ViewModel.CurrentlyUsingTags)
            {
                if ((tagReference.IsBlacklisted || tagReference.IsReadOnly) &&
                    !tagReference.IsTagSeparator)
                {
                    continue;
                }

                tagReference.IsSelected = false;
                tagReference.ButtonsAreVisible = false;
            }
        }
    }

    private sealed class SetTagsCommandDefinition : Command<ViewTagsViewModel>
    {
        public SetTagsCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override void Execute()
        {
            // Only tags whose Text is not already among the runtime tags get their usage count
            // raised, so reapplying the same search does not count again.
            foreach (var tag in ViewModel.CurrentlyUsingTags
                                         .Where(t => State.SettingsSet.RuntimeSettings.Tags.Any(x => x.Text == t.Text) == false))
            {
                TagsHistoryManager.AddToUsageCountOf(tag);
            }

            // A second, separate copy replaces the runtime tags, and paging restarts from the
            // first page.
            State.SettingsSet.RuntimeSettings.Tags = ViewModel.CurrentlyUsingTags;
            State.SettingsSet.RuntimeSettings.StartFromPage = 0;


            State.ApplicationEngine.ChainPerformFastBooruAPISwitching(ViewModel._navigationEngine);

            // Settings and tag history are saved in a queued operation rather than inside Execute.
            OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
            {
                await SettingsHelper.SaveSettings(State.SettingsSet);
                await TagsHistoryManager.SaveTagsHistory();
            });
        }
    }

    private sealed class BlacklistTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
    {
        public BlacklistTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override void Execute(TagReference parameter)
        {
            // Toggles one leading minus: "cat" becomes "-cat" and "-cat" becomes "cat".
            parameter.CompositeText =
                parameter.CompositeText.StartsWith("-")
                    ? parameter.CompositeText[1..]
                    : $"-{parameter.CompositeText}";
        }
    }

    private sealed class SelectTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
    {
        public SelectTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override bool CanExecute(TagReference parameter)
        {
            // Refuses tags not shown in this view and read-only tags.
            if (!ViewModel.ViewingTags.Contains(parameter) || parameter.IsReadOnly)
            {
                return false;
            }

            return base.CanExecute(parameter);
        }

        protected override void Execute(TagReference parameter)
        {
            parameter.IsSelected = true;

            foreach (var tag in ViewModel.ViewingTags)
            {
                // Shows action buttons only on the tag just selected and hides them everywhere
                // else.
                tag.ButtonsAreVisible = parameter == tag;
            }
        }
    }

    private sealed class RemoveTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
    {
        public RemoveTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override void Execute(TagReference parameter)
        {
            // The tag stays in ViewingTags, so it can be selected again; it only drops out of
            // CurrentlyUsingTags.
            parameter.IsSelected = false;
            parameter.ButtonsAreVisible = false;
        }
    }
}
