/*
 * Edits the application settings on private copies and publishes them to the shared State only
 * when the save command runs. The Activate overload that takes a navigation context deserializes
 * new SettingsSet and TagsHistory instances from the stored JSON snapshots, seeds the booru
 * profile selection and creates the commands; until it runs, SettingsSet and the command
 * properties are null. Most properties forward to the DeviceSettings, CloudSettings or
 * LocalSettings of that copy and raise notifications for every property derived from the same
 * value. The profile picker list appends four static sentinel entries after the real profiles, and
 * the SelectedBooruProfileIndex setter turns picks of those entries into add, edit and delete
 * actions. Between OnNavigatedTo and OnNavigatedFrom, changes reported by State.IAPManager are
 * forwarded as this view model's own property notifications.
 */
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Models.TagsHistory;
using BooruNav.Services;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Enums;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.IO;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Windows.Input;
using BooruNav.Models;
using Android.Runtime;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// The Android runtime Register attribute gives this managed type the stated Java-side name.
    /// </summary>
    [Register("boorunav.ViewModels.SettingsViewModel")]
    public class SettingsViewModel : ObservableViewModel
    {
        #region MEMBERS
        /// <summary>
        /// Set only by the context-taking Activate overload. The navigation engine property below
        /// reads through it, so that property throws a NullReferenceException if it is used before
        /// activation.
        /// </summary>
        private Models.NavigationContext _navigationContext = null;
        /// <summary>
        /// Working copies owned by this view model. The save command hands these instances to
        /// State; the clear-history command and the property setters change only these.
        /// </summary>
        private TagsHistory tagsHistory = null;
        private SettingsSet settingsSet = null;
        internal Models.NavigationContext NavigationContext { get { return _navigationContext; } }
        private NavigationEngine _navigationEngine { get { return _navigationContext.Engine; } }
        /// <summary>
        /// Last real profile index the user selected. The delete action removes the profile at this
        /// index, and the index setter ignores a value equal to it. Setting it to -1 forces the
        /// next assignment through that guard.
        /// </summary>
        private int previouslySelectedBooruProfileIndex = 0;
        /// <summary>
        /// Index of the real profile the picker shows as selected. Activate seeds it from
        /// LocalSettings, and the setter assigns it only values below the real profile count, so
        /// the setter never points it at a sentinel entry.
        /// </summary>
        private int selectedBooruProfileIndex = 0;
        /// <summary>
        /// Order matters here. SelectedThemeKindIndex is a position in this array, and both the
        /// event theme lookup and the selected theme lookup fall back to the first entry. Stored
        /// theme kinds are matched to entries by their integer value divided by four, not by exact
        /// equality.
        /// </summary>
        internal ThemeOption[] AvailableThemes = new ThemeOption[]
        {
            new ThemeOption("Scarlet Gray (default)", ThemeKind.ScarletGray),
            new ThemeOption("Christmas", ThemeKind.ChristmasGray),
            new ThemeOption("Valentine", ThemeKind.ValentineGray),
            new ThemeOption("St. Patrick's", ThemeKind.StPatrickGray),
            new ThemeOption("Purple", ThemeKind.PurpleGray)
        };
        #endregion //MEMBERS
        #region CONSTRUCTOR, DESTRUCTOR
        public SettingsViewModel() : base() 
        {
            Kind = "";
        }




        
        /// <summary>
        /// Forwards IAP manager changes to the subscription properties only while this page is
        /// shown. OnNavigatedFrom removes the same handler, so each navigation in must be paired
        /// with one out, or the handler is attached twice and runs twice.
        /// </summary>
        public override void OnNavigatedTo()
        {
            State.IAPManager.PropertyChanged += IAPManager_PropertyChanged;
            base.OnNavigatedTo();
        }
        /// <summary>
        /// Detaches the handler added in OnNavigatedTo, so the manager stops calling into this view
        /// model.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            State.IAPManager.PropertyChanged -= IAPManager_PropertyChanged;
            base.OnNavigatedFrom();
        }







        /// <summary>
        /// Returns at once when already disposed, so a later call from the finalizer does nothing.
        /// Otherwise it drops the working copies and the theme list, then disposes each command and
        /// the navigation context through GCHelper before the base cleanup. After this, the
        /// properties that read SettingsSet can no longer be used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed) return;
            settingsSet = null;
            tagsHistory = null;
            AvailableThemes = null;
            GCHelper.DisposeAndSetNull(ref setDefaultStoragePathCommand);
            GCHelper.DisposeAndSetNull(ref saveCommand);
            GCHelper.DisposeAndSetNull(ref cancelCommand);
            GCHelper.DisposeAndSetNull(ref clearTagsHistoryCommand);
            GCHelper.DisposeAndSetNull(ref purchaseTestIAPCommand);
            GCHelper.DisposeAndSetNull(ref _navigationContext);
            base.Dispose(disposing);
        }
        /// <summary>
        /// The finalizer passes false, but the body above runs the same steps whatever the flag is.
        /// </summary>
        ~SettingsViewModel() { Dispose(false); }
        #endregion //CONSTRUCTOR, DESTRUCTOR
        #region PROPERTIES



        /// <summary>
        /// Publishes the edits. It compares the theme settings, hands the working copies to State,
        /// passes the navigation engine on for booru API switching, and then queues persistence.
        /// </summary>
        class SaveCommandDefinition : Command<SettingsViewModel>
        {
            public SaveCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel) { }
            protected override void Execute()
            {
                // The comparison must run before State.SettingsSet is replaced below; afterwards
                // both sides read the same object and the test would always be false.
                // ThemeManager.PostInitialize is re-run through the marshaller only when the theme
                // kind or the event-override flag differs. Example: the theme kind is unchanged
                // but the override is toggled from false to true, so it runs.
                if (State.SettingsSet.DeviceSettings.SelectedThemeKind !=
                    ViewModel.SettingsSet.DeviceSettings.SelectedThemeKind ||
                    State.SettingsSet.DeviceSettings.AllowThemeOverrideDuringEvents !=
                    ViewModel.SettingsSet.DeviceSettings.AllowThemeOverrideDuringEvents)
                    Marshaller.MarshalTask(() => ThemeManager.PostInitialize());
                // From here State reads the edited settings and tags history as they stand in this
                // view model.
                State.SettingsSet = ViewModel.SettingsSet;
                State.TagsHistory = ViewModel.TagsHistory;
                // Gives the application engine the navigation engine from the navigation context
                // that Activate received.
                State.ApplicationEngine.ChainPerformFastBooruAPISwitching(ViewModel._navigationEngine);
                // The writes are queued rather than awaited, so Execute returns before anything is
                // saved. Inside the operation, the settings are written first and the tags history
                // only after that write completes. It saves whatever State.SettingsSet holds when
                // the operation runs.
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) => { 
                    await SettingsHelper.SaveSettings(State.SettingsSet);
                    await TagsHistoryManager.SaveTagsHistory(); });
            }
        }
        class CancelCommandDefinition : Command<SettingsViewModel>
        {
            public CancelCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel) { }
            /// <summary>
            /// Does no work. The edits live only in the deserialized copies, so leaving them
            /// unsaved leaves State's settings and tags history as they were.
            /// </summary>
            protected override void Execute()
            {
            }
        }
        class SetDefaultStoragePathCommandDefinition : Command<SettingsViewModel, ObservableStorageDeviceInfo>
        {
            public SetDefaultStoragePathCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel) { }
            protected override void Execute(ObservableStorageDeviceInfo parameter)
            {
                // Locks the shared device list, so other code holding the same lock cannot
                // interleave while the selection flags are rewritten. The parameter must be
                // non-null, because its Path is read first.
                lock (StorageHelper.StorageDeviceInfos)
                {
                    // Stored only on the working copy; it reaches State on Save.
                    ViewModel.settingsSet.DeviceSettings.StoragePath = parameter.Path;
                    // Marks exactly the passed entry as selected, comparing by reference, and
                    // clears every other entry.
                    foreach (ObservableStorageDeviceInfo storageDeviceInfo in ViewModel.StorageDeviceInfos)
                        storageDeviceInfo.IsSelected = storageDeviceInfo == parameter;
                    // Unlike the path above, FileManager is re-initialized with the fallback path
                    // at once, so this takes effect even if the edits are never saved.
                    DalbeNia.Common.Services.FileManager.Initialize(null, parameter.FallbackPath);
                }
            }
        }
        class ClearTagsHistoryCommandDefinition : Command<SettingsViewModel>
        {
            public ClearTagsHistoryCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel) { }
            protected override void Execute()
            {
                // Empties only the working copy's records. State.TagsHistory keeps its records
                // until Save replaces it.
                ViewModel.TagsHistory.TagRecords.Clear();
            }
        }
        class PurchaseTestIAPCommandDefinition : Command<SettingsViewModel>
        {
            public PurchaseTestIAPCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel) { }
            protected override async void Execute()
            {
            }
        }
        /// <summary>
        /// Display entry for the theme picker. ToString returns Label, so a picker that shows items
        /// through ToString shows the label.
        /// </summary>
        internal class ThemeOption
        {
            internal string Label { get; private set; }
            internal ThemeKind ThemeKind { get; private set; }
            public override string ToString() => Label;
            internal ThemeOption(string label, ThemeKind themeKind)
            {
                Label = label;
                ThemeKind = themeKind;
            }
        }
        /// <summary>
        /// Returns the shared StorageHelper collection itself. It is the same object the storage
        /// command locks, so changes made through it are seen everywhere that collection is used.
        /// </summary>
        internal ObservableCollection<ObservableStorageDeviceInfo> StorageDeviceInfos
        {
            get { return StorageHelper.StorageDeviceInfos; }
        }
        internal TagsHistory TagsHistory
        {
            get => tagsHistory;
            set { SetProperty(ref tagsHistory, value); }
        }
        public SettingsSet SettingsSet
        {
            get => settingsSet;
            set { SetProperty(ref settingsSet, value); }
        }
        /// <summary>
        /// True only when events may override the theme, an event theme exists, and the selected
        /// option's kind differs from the event kind. Unlike the lookups below, this compares whole
        /// values, not quotients by four.
        /// </summary>
        internal bool IsOverridenTheme
        {
            get { return AllowThemeOverrideDuringEvents && 
                        ThemeManager.ThereIsEventTheme && 
                        SelectedThemeKind.ThemeKind != ThemeManager.EventThemeKind; }
        }
        /// <summary>
        /// Predicts the theme that would be in effect after saving and compares it with the theme
        /// in use. Without an active subscription the candidate is ScarletGray whatever is
        /// selected; an allowed event theme then replaces the candidate. Example: subscription
        /// inactive, no event, current theme ScarletGray gives false even when Purple is selected.
        /// </summary>
        internal bool ChangedTheme
        {
            get
            {
                ThemeKind initialThemeKind = ThemeManager.CurrentThemeKind;
                ThemeKind newThemeKind =
                    State.IAPManager.SubscriptionStatus == SubscriptionStatus.Active ?
                    SelectedThemeKind.ThemeKind : ThemeKind.ScarletGray;
                if (AllowThemeOverrideDuringEvents &&
                    ThemeManager.ThereIsEventTheme)
                    newThemeKind = ThemeManager.EventThemeKind;
                return initialThemeKind != newThemeKind;
            }
        }
        internal bool ThereIsEventTheme { get { return ThemeManager.ThereIsEventTheme; } }
        /// <summary>
        /// With no event theme, returns the first option. Otherwise it returns the first option
        /// whose kind, divided by four in integer arithmetic, equals the event kind divided by
        /// four; for example, values 8 and 11 both give 2. It returns null when no option falls in
        /// that block.
        /// </summary>
        internal ThemeOption EventTheme
        {
            get
            {
                if (!ThemeManager.ThereIsEventTheme)
                        return AvailableThemes.FirstOrDefault();

                return AvailableThemes.Where(x => (int)x.ThemeKind / 4 == (int)ThemeManager.EventThemeKind / 4).FirstOrDefault();
            }
        }
        /// <summary>
        /// IndexOf compares by reference. That works because SelectedThemeKind returns instances
        /// taken from AvailableThemes, so the result is -1 only when that lookup yields null, which
        /// happens only if the array is empty.
        /// </summary>
        internal int SelectedThemeKindIndex
        {
            get
            {
                return Array.IndexOf(AvailableThemes, SelectedThemeKind);
            }
        }
        /// <summary>
        /// The getter maps the stored kind to an option by the same quotient-by-four match; for
        /// example, stored value 6 selects an option whose value lies between 4 and 7. It falls
        /// back to the first option when none match. The setter stores the option's exact kind and
        /// notifies the dependent theme properties only on an actual change. A null value throws.
        /// </summary>
        internal ThemeOption SelectedThemeKind
        {
            get
            {
                var selectedThemeKind = SettingsSet.DeviceSettings.SelectedThemeKind;
                return AvailableThemes.Where(x => (int)x.ThemeKind / 4 == (int)selectedThemeKind / 4).FirstOrDefault() ??
                    AvailableThemes.FirstOrDefault();
            }
            set
            {
                if (SettingsSet.DeviceSettings.SelectedThemeKind != value.ThemeKind)
                {
                    SettingsSet.DeviceSettings.SelectedThemeKind = value.ThemeKind;
                    OnPropertyChanged(nameof(SelectedThemeKind));
                    OnPropertyChanged(nameof(IsOverridenTheme));
                    OnPropertyChanged(nameof(SelectedThemeKind));
                    OnPropertyChanged(nameof(ChangedTheme));
                }
            }
        }
        /// <summary>
        /// Unlike the selected theme, this setter writes and notifies even when the value is
        /// unchanged. The three dependent theme properties are re-raised because each of them reads
        /// this flag.
        /// </summary>
        internal bool AllowThemeOverrideDuringEvents
        {
            get { return SettingsSet.DeviceSettings.AllowThemeOverrideDuringEvents; }
            set
            {
                SettingsSet.DeviceSettings.AllowThemeOverrideDuringEvents = value;
                OnPropertyChanged(nameof(AllowThemeOverrideDuringEvents));
                OnPropertyChanged(nameof(IsOverridenTheme));
                OnPropertyChanged(nameof(SelectedThemeKind));
                OnPropertyChanged(nameof(ChangedTheme));
            }
        }
        /// <summary>
        /// Navigation to this view model must go through the overload that takes a navigation
        /// context; this inherited entry point always throws.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
        {
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }
        /// <summary>
        /// Returns false and changes nothing when State has no settings yet. Otherwise it fills
        /// every field the properties and commands depend on, and only then runs the base
        /// activation with the callbacks.
        /// </summary>
        internal bool Activate<T>(Models.NavigationContext navigationContext, Func<T, bool> onSuccess, Action? onFailure = null) where T : ObservableViewModel
        {
            if (State.SettingsSet == null) return false;
            _navigationContext = navigationContext;
            // New instances deserialized from the JSON snapshots keep edits away from State until
            // Save; without a snapshot a default instance is used. The ! only silences the
            // nullable warning.
            if (SettingsHelper.SettingsJson != null)
                SettingsSet = JsonConvert.DeserializeObject<SettingsSet>(SettingsHelper.SettingsJson)!;
            else SettingsSet = new SettingsSet();
            if (TagsHistoryManager.Json != null)
                TagsHistory = JsonConvert.DeserializeObject<TagsHistory>(TagsHistoryManager.Json)!;
            else TagsHistory = new TagsHistory();
            // Seeds the picker selection from the saved local index.
            // previouslySelectedBooruProfileIndex stays 0 until the index getter first runs.
            selectedBooruProfileIndex = SettingsSet.LocalSettings.SelectedBooruProfileIndex;
            // Keeps the picker list and the selected item in step when profiles are added or
            // removed, including the removal done by the delete action.
            SettingsSet.CloudSettings.BooruProfiles.CollectionChanged += BooruProfiles_CollectionChanged;


            // The commands are created here, not in the constructor, so the command properties are
            // null until activation.
            saveCommand = new SaveCommandDefinition(this);
            cancelCommand = new CancelCommandDefinition(this);
            clearTagsHistoryCommand = new ClearTagsHistoryCommandDefinition(this);
            purchaseTestIAPCommand = new PurchaseTestIAPCommandDefinition(this);
            setDefaultStoragePathCommand = new SetDefaultStoragePathCommandDefinition(this);

            return base.Activate<T>(onSuccess, onFailure);
        }

        /// <summary>
        /// BooruProfiles is rebuilt on each read, so raising its name makes bindings fetch a new
        /// list with the sentinels appended after the changed profiles.
        /// </summary>
        private void BooruProfiles_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(BooruProfiles));
            OnPropertyChanged(nameof(SelectedBooruProfileItem));
            OnPropertyChanged(nameof(BooruProfileSettingsIsVisible));
        }

        /// <summary>
        /// App name and version joined by one space, read from State on every access.
        /// </summary>
        public string AppVersion
        {
            get => State.AppInfo.AppName + " " + State.AppInfo.AppVersion;
        }
        /// <summary>
        /// True only when every link in the chain exists and the handler's filter type orders above
        /// None. A null anywhere gives false, because a lifted comparison with null is false.
        /// </summary>
        internal bool AnyContentFilterIsVisible
        {
            get => SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler?.ContentFilterType != null &&
                    SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler?.ContentFilterType > ContentFilterType.None;
        }
        /// <summary>
        /// Each filter group is shown only for an exact type match; a null anywhere in the chain
        /// yields false.
        /// </summary>
        internal bool StandardContentFilterIsVisible {  get => SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler?.ContentFilterType == ContentFilterType.Standard; }
        internal bool DanbooruContentFilterIsVisible { get => SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler?.ContentFilterType == ContentFilterType.Danbooru; }
        public bool BooruProfileSettingsIsVisible { get => SelectedBooruProfileItem != null; }
        /// <summary>
        /// The four sentinel profiles are static, shared by every instance, and recognized by
        /// reference in the index setter. Their icon colors are read from the theme in use when the
        /// static fields initialize, which happens once, so a later theme change does not recolor
        /// them.
        /// </summary>
        static BooruProfile SpaceholderProfile = new BooruProfile { IsBlank = true, Name = " " };
        internal static BooruProfile AddNewProfile = new BooruProfile { IsCommand = true, FavIcoBackgroundColor = ThemeManager.CurrentTheme.GetActionIconColor(ThemeButton.Add), Name = "<Add new profile>" };
        internal static BooruProfile EditProfile = new BooruProfile { IsCommand = true, FavIcoBackgroundColor = ThemeManager.CurrentTheme.GetActionIconColor(ThemeButton.Edit), Name = "<Edit selected profile>" };
        static BooruProfile DeleteProfile = new BooruProfile { IsCommand = true, FavIcoBackgroundColor = ThemeManager.CurrentTheme.GetActionIconColor(ThemeButton.Delete), Name = "<Delete selected profile>" };
        /// <summary>
        /// Builds a new collection on every read: a copy of the real profiles, followed by the
        /// placeholder, add, edit and delete entries in that order. With three profiles, indices 0
        /// to 2 are profiles, 3 is the placeholder, 4 add, 5 edit and 6 delete, and Count is 7.
        /// Code that indexes it twice builds two lists.
        /// </summary>
        public ObservableCollection<BooruProfile> BooruProfiles
        {
            get => new (SettingsSet.CloudSettings.BooruProfiles)
            {
                SpaceholderProfile,
                AddNewProfile,
                EditProfile, DeleteProfile
            };
        }
        /// <summary>
        /// Raised by the index setter when the matching sentinel entry is picked. The delete event
        /// fires after any removal and after the list notifications.
        /// </summary>
        public event Action? OnDeleteProfile;
        public event Action? OnEditProfile;
        public event Action? OnAddNewProfile;
        /// <summary>
        /// Plain accessor with no notification. The delete action reads it to know which profile to
        /// remove.
        /// </summary>
        public int PreviouslySelectedBooruProfileIndex 
        {
            get { return previouslySelectedBooruProfileIndex; }
            set { previouslySelectedBooruProfileIndex = value; }
        }
        /// <summary>
        /// Null when the stored index lies outside the real profiles, including the -1 that the
        /// delete action sets.
        /// </summary>
        public BooruProfile? PreviouslySelectedBooruProfileItem
        {
            get
            {
                if (previouslySelectedBooruProfileIndex < 0 ||
                    previouslySelectedBooruProfileIndex >= SettingsSet.CloudSettings.BooruProfiles.Count)
                    return null;
                return SettingsSet.CloudSettings.BooruProfiles[previouslySelectedBooruProfileIndex];
            }
        }
        /// <summary>
        /// Each read initializes the selected profile's API handler with the working settings and
        /// copies the selected index into the previous index. Any read, whether from a binding or
        /// from SelectedBooruProfileItem, therefore resynchronizes the two.
        /// </summary>
        public int SelectedBooruProfileIndex
        {
            get
            {
                if (selectedBooruProfileIndex >= 0 && 
                    selectedBooruProfileIndex < SettingsSet.CloudSettings.BooruProfiles.Count)
                    BooruProfiles[selectedBooruProfileIndex].BooruAPIHandler.Initialize(
                        SettingsSet, BooruProfiles[selectedBooruProfileIndex]);
                previouslySelectedBooruProfileIndex = selectedBooruProfileIndex;
                return selectedBooruProfileIndex;
            }
            set
            {
                // Ignores values past the end of the full list with sentinels, and values equal to
                // the previous index, so a binding that echoes the current index back changes
                // nothing.
                if (value < 0 ||
                    value >= BooruProfiles.Count ||
                    value == previouslySelectedBooruProfileIndex) return;

                // A real profile was picked. The setter updates the field and the saved local
                // index, then notifies the selection, visibility and filter properties; the
                // per-flag notifications are raised only for the filter type the new profile's
                // handler uses.
                if (SettingsSet.CloudSettings.BooruProfiles.Count > value && value >= 0)
                {
                    selectedBooruProfileIndex = SettingsSet.LocalSettings.SelectedBooruProfileIndex = value;
                    OnPropertyChanged(nameof(SelectedBooruProfileIndex));
                    OnPropertyChanged(nameof(SelectedBooruProfileItem));
                    OnPropertyChanged(nameof(BooruProfileSettingsIsVisible));
                    OnPropertyChanged(nameof(AnyContentFilterIsVisible));
                    OnPropertyChanged(nameof(StandardContentFilterIsVisible));
                    if (SelectedBooruProfileItem.BooruAPIHandler.ContentFilterType == ContentFilterType.Standard)
                    {
                        OnPropertyChanged(nameof(StandardContentFilterShowSafe));
                        OnPropertyChanged(nameof(StandardContentFilterShowQuestionable));
                        OnPropertyChanged(nameof(StandardContentFilterShowExplicit));
                    }
                    OnPropertyChanged(nameof(DanbooruContentFilterIsVisible));
                    if (SelectedBooruProfileItem.BooruAPIHandler.ContentFilterType == ContentFilterType.Danbooru)
                    {
                        OnPropertyChanged(nameof(DanbooruContentFilterShowGeneral));
                        OnPropertyChanged(nameof(DanbooruContentFilterShowSensitive));
                        OnPropertyChanged(nameof(DanbooruContentFilterShowQuestionable));
                        OnPropertyChanged(nameof(DanbooruContentFilterShowExplicit));
                    }
                    previouslySelectedBooruProfileIndex = value;
                }
                else
                {
                    // A sentinel entry was picked. The selected index itself does not change, so
                    // re-raising the index and item notifications makes the picker snap back to
                    // the real profile after the placeholder, add or edit entry is chosen.
                    BooruProfile profile = BooruProfiles[value];
                    if (profile == SpaceholderProfile)
                    {
                        OnPropertyChanged(nameof(SelectedBooruProfileIndex));
                        OnPropertyChanged(nameof(SelectedBooruProfileItem));
                    }
                    if (profile == AddNewProfile)
                    {
                        OnAddNewProfile?.Invoke();
                        OnPropertyChanged(nameof(SelectedBooruProfileIndex));
                        OnPropertyChanged(nameof(SelectedBooruProfileItem));
                    }
                    if (profile == EditProfile)
                    {
                        OnEditProfile?.Invoke();
                        OnPropertyChanged(nameof(SelectedBooruProfileIndex));
                        OnPropertyChanged(nameof(SelectedBooruProfileItem));
                    }
                    if (profile == DeleteProfile)
                    {
                        // Deletion needs a previous real selection and a signed UCG agreement.
                        // Without the agreement nothing is removed, but the notifications and
                        // OnDeleteProfile below still fire.
                        if (PreviouslySelectedBooruProfileItem != null)
                        {
                            if (SettingsSet.CloudSettings.UCGAgreementHasBeenSigned)
                            {
                                SettingsSet.CloudSettings.BooruProfiles.RemoveAt(PreviouslySelectedBooruProfileIndex);
                                // Clamps the saved index into the shortened list. With three
                                // profiles, deleting index 2 leaves two, and clamp(2, 0, 1) gives
                                // 1; deleting the only profile gives clamp(0, 0, 0) = 0.
                                SettingsSet.LocalSettings.SelectedBooruProfileIndex = Math.Clamp(
                                    PreviouslySelectedBooruProfileIndex,
                                    0,
                                    Math.Max(0, SettingsSet.CloudSettings.BooruProfiles.Count - 1));
                                // Setting -1 defeats the setter's equality guard, so the recursive
                                // assignment below applies. With no profiles left, index 0 is the
                                // placeholder, so the recursion only re-raises notifications.
                                previouslySelectedBooruProfileIndex = -1;
                                SelectedBooruProfileIndex = SettingsSet.LocalSettings.SelectedBooruProfileIndex;
                            }
                        }
                        else
                        {
                            // There is no valid previous profile. The index is cleared the same
                            // way, then the saved profile is reselected if LocalSettings reports
                            // one, or index 0 otherwise.
                            previouslySelectedBooruProfileIndex = -1;
                            if (SettingsSet.LocalSettings.SelectedBooruProfileItem != null)
                                SelectedBooruProfileIndex = SettingsSet.LocalSettings.SelectedBooruProfileIndex;
                            else SelectedBooruProfileIndex = 0;
                        }
                        // Raised for every delete pick, whether or not a profile was removed, so
                        // the picker reloads its list and selection.
                        OnPropertyChanged(nameof(SelectedBooruProfileIndex));
                        OnPropertyChanged(nameof(SelectedBooruProfileItem));
                        OnPropertyChanged(nameof(BooruProfileSettingsIsVisible));
                        OnPropertyChanged(nameof(BooruProfiles));
                        OnDeleteProfile?.Invoke();
                    }
                }
            }
        }
        /// <summary>
        /// Reads SelectedBooruProfileIndex up to four times, and each read re-runs that getter's
        /// handler initialization. Each lookup goes into a newly built list. An index that lands on
        /// the placeholder, add or delete entry yields null, which also hides the profile settings.
        /// </summary>
        public BooruProfile? SelectedBooruProfileItem
        {
            get
            {
                if (SelectedBooruProfileIndex >= 0 &&
                    SelectedBooruProfileIndex < BooruProfiles.Count)
                {
                    BooruProfile? tmp = BooruProfiles[SelectedBooruProfileIndex];
                    if (tmp != SpaceholderProfile &&
                        tmp != AddNewProfile && tmp != DeleteProfile)
                        return BooruProfiles[SelectedBooruProfileIndex];
                }
                return null;
            }
        }
        /// <summary>
        /// Flags shared by all boorus that use the standard filter. The setter notifies the three
        /// Show flags that read it.
        /// </summary>
        public StandardContentFilter StandardContentFilter
        {
            get => SettingsSet.CloudSettings.SharedBoorusSettings.StandardContentFilter;
            set
            {
                SettingsSet.CloudSettings.SharedBoorusSettings.StandardContentFilter = value;
                OnPropertyChanged(nameof(StandardContentFilter));
                OnPropertyChanged(nameof(StandardContentFilterShowSafe));
                OnPropertyChanged(nameof(StandardContentFilterShowQuestionable));
                OnPropertyChanged(nameof(StandardContentFilterShowExplicit));
            }
        }
        /// <summary>
        /// Each standard flag setter mirrors its result into the Danbooru filter: Safe to General,
        /// Questionable to Questionable, Explicit to Explicit. Example: with the filter at
        /// Safe|Explicit, setting ShowSafe to false leaves Explicit and clears Danbooru General.
        /// The mirror writes the DanbooruContentFilter property rather than a Danbooru Show setter,
        /// so it does not bounce back.
        /// </summary>
        public bool StandardContentFilterShowSafe
        {
            get => (StandardContentFilter & StandardContentFilter.Safe) == StandardContentFilter.Safe;
            set
            {
                StandardContentFilter = value ?
                    StandardContentFilter | StandardContentFilter.Safe :
                    StandardContentFilter & ~StandardContentFilter.Safe;
                if(StandardContentFilter.HasFlag(StandardContentFilter.Safe))
                    DanbooruContentFilter |= DanbooruContentFilter.General; 
                else DanbooruContentFilter &= ~DanbooruContentFilter.General;
                OnPropertyChanged(nameof(StandardContentFilterShowSafe));
            }
        }
        public bool StandardContentFilterShowQuestionable
        {
            get => (StandardContentFilter & StandardContentFilter.Questionable) == StandardContentFilter.Questionable;
            set
            {
                StandardContentFilter = value ?
                    StandardContentFilter | StandardContentFilter.Questionable :
                    StandardContentFilter & ~StandardContentFilter.Questionable;
                if (StandardContentFilter.HasFlag(StandardContentFilter.Questionable))
                    DanbooruContentFilter |= DanbooruContentFilter.Questionable;
                else DanbooruContentFilter &= ~DanbooruContentFilter.Questionable;
                OnPropertyChanged(nameof(StandardContentFilterShowQuestionable));
            }
        }
        public bool StandardContentFilterShowExplicit
        {
            get => (StandardContentFilter & StandardContentFilter.Explicit) == StandardContentFilter.Explicit;
            set
            {
                StandardContentFilter = value ?
                    StandardContentFilter | StandardContentFilter.Explicit :
                    StandardContentFilter & ~StandardContentFilter.Explicit;
                if (StandardContentFilter.HasFlag(StandardContentFilter.Explicit))
                    DanbooruContentFilter |= DanbooruContentFilter.Explicit;
                else DanbooruContentFilter &= ~DanbooruContentFilter.Explicit;
                OnPropertyChanged(nameof(StandardContentFilterShowExplicit));
            }
        }
        /// <summary>
        /// The setter notifies all four Danbooru Show flags, so a change mirrored from the standard
        /// side also refreshes them.
        /// </summary>
        public DanbooruContentFilter DanbooruContentFilter
        {
            get => SettingsSet.CloudSettings.SharedBoorusSettings.DanbooruContentFilter;
            set
            {
                SettingsSet.CloudSettings.SharedBoorusSettings.DanbooruContentFilter = value;
                OnPropertyChanged(nameof(DanbooruContentFilter));
                OnPropertyChanged(nameof(DanbooruContentFilterShowGeneral));
                OnPropertyChanged(nameof(DanbooruContentFilterShowSensitive));
                OnPropertyChanged(nameof(DanbooruContentFilterShowQuestionable));
                OnPropertyChanged(nameof(DanbooruContentFilterShowExplicit));
            }
        }
        /// <summary>
        /// Mirrors General back into the standard Safe flag, the reverse of the mapping in the
        /// standard setters.
        /// </summary>
        public bool DanbooruContentFilterShowGeneral
        {
            get => (DanbooruContentFilter & DanbooruContentFilter.General) == DanbooruContentFilter.General;
            set
            {
                DanbooruContentFilter = value ?
                    DanbooruContentFilter | DanbooruContentFilter.General :
                    DanbooruContentFilter & ~DanbooruContentFilter.General;
                if (DanbooruContentFilter.HasFlag(DanbooruContentFilter.General))
                    StandardContentFilter |= StandardContentFilter.Safe;
                else StandardContentFilter &= ~StandardContentFilter.Safe;
                OnPropertyChanged(nameof(DanbooruContentFilterShowGeneral));
            }
        }
        /// <summary>
        /// Sensitive has no standard counterpart, so this flag alone is not mirrored.
        /// </summary>
        public bool DanbooruContentFilterShowSensitive
        {
            get => (DanbooruContentFilter & DanbooruContentFilter.Sensitive) == DanbooruContentFilter.Sensitive;
            set
            {
                DanbooruContentFilter = value ?
                    DanbooruContentFilter | DanbooruContentFilter.Sensitive :
                    DanbooruContentFilter & ~DanbooruContentFilter.Sensitive;
                OnPropertyChanged(nameof(DanbooruContentFilterShowSensitive));
            }
        }
        public bool DanbooruContentFilterShowQuestionable
        {
            get => (DanbooruContentFilter & DanbooruContentFilter.Questionable) == DanbooruContentFilter.Questionable;
            set
            {
                DanbooruContentFilter = value ?
                    DanbooruContentFilter | DanbooruContentFilter.Questionable :
                    DanbooruContentFilter & ~DanbooruContentFilter.Questionable;
                if (DanbooruContentFilter.HasFlag(DanbooruContentFilter.Questionable))
                    StandardContentFilter |= StandardContentFilter.Questionable;
                else StandardContentFilter &= ~StandardContentFilter.Questionable;
                OnPropertyChanged(nameof(DanbooruContentFilterShowQuestionable));
            }
        }
        public bool DanbooruContentFilterShowExplicit
        {
            get => (DanbooruContentFilter & DanbooruContentFilter.Explicit) == DanbooruContentFilter.Explicit;
            set
            {
                DanbooruContentFilter = value ?
                    DanbooruContentFilter | DanbooruContentFilter.Explicit :
                    DanbooruContentFilter & ~DanbooruContentFilter.Explicit;
                if (DanbooruContentFilter.HasFlag(DanbooruContentFilter.Explicit))
                    StandardContentFilter |= StandardContentFilter.Explicit;
                else StandardContentFilter &= ~StandardContentFilter.Explicit;
                OnPropertyChanged(nameof(DanbooruContentFilterShowExplicit));
            }
        }
        /// <summary>
        /// Writes the cloud section of the working copy. Like the similar pass-throughs below, it
        /// notifies only its own name.
        /// </summary>
        public bool IgnoreUnsupportedContent
        {
            get => SettingsSet.CloudSettings.IgnoreUnsupportedContent;
            set
            {
                SettingsSet.CloudSettings.IgnoreUnsupportedContent = value;
                OnPropertyChanged(nameof(IgnoreUnsupportedContent));
            }
        }
        public bool AutoLoopVideos
        {
            get => SettingsSet.CloudSettings.AutoLoopVideos;
            set
            {
                SettingsSet.CloudSettings.AutoLoopVideos = value;
                OnPropertyChanged(nameof(AutoLoopVideos));
            }
        }
        public bool AutoPlayVideos
        {
            get => SettingsSet.DeviceSettings.AutoPlayVideos;
            set
            {
                SettingsSet.DeviceSettings.AutoPlayVideos = value;
                OnPropertyChanged(nameof(AutoPlayVideos));
            }
        }
        public bool GroupTagsByType
        {
            get => SettingsSet.CloudSettings.GroupTagsByType;
            set
            {
                SettingsSet.CloudSettings.GroupTagsByType = value;
                OnPropertyChanged(nameof(GroupTagsByType));
            }
        }
        public bool UseATagForContentFiltering
        {
            get => SettingsSet.DeviceSettings.UseATagForContentFiltering;
            set
            {
                SettingsSet.DeviceSettings.UseATagForContentFiltering = value;
                OnPropertyChanged(nameof(UseATagForContentFiltering));
            }
        }
        public bool UseTagsHistory
        {
            get => SettingsSet.DeviceSettings.UseTagsHistory;
            set
            {
                SettingsSet.DeviceSettings.UseTagsHistory = value;
                OnPropertyChanged(nameof(UseTagsHistory));
            }
        }
        /// <summary>
        /// Read-only here; no setter on this view model changes it.
        /// </summary>
        public bool UseTagIdentifier
        {
            get => SettingsSet.DeviceSettings.UseTagIdentifier;
        }
        public ImageQualityMode ImageQualityMode
        {
            get => SettingsSet.DeviceSettings.ImageQualityMode;
            set
            {
                SettingsSet.DeviceSettings.ImageQualityMode = value;
                OnPropertyChanged(nameof(ImageQualityMode));
            }
        }
        /// <summary>
        /// View-only toggles for expanding sections. They live on the view model, not in
        /// SettingsSet, so they are never saved and start false on each new instance.
        /// </summary>
        bool moreZoomSettingsIsVisible = false;
        bool moreGridSettingsIsVisible = false;
        public bool MoreZoomSettingsIsVisible
        {
            get => moreZoomSettingsIsVisible;
            set { SetProperty(ref moreZoomSettingsIsVisible, value); }
        }
        public bool MoreGridSettingsIsVisible
        {
            get => moreGridSettingsIsVisible;
            set { SetProperty(ref moreGridSettingsIsVisible, value); }
        }
        /// <summary>
        /// Mutually exclusive with IncreaseZoomOnEdges. Enabling this switches that setting off and
        /// notifies it; disabling this leaves the other unchanged.
        /// </summary>
        public bool CreateMarginsOnZoom
        {
            get => SettingsSet.DeviceSettings.CreateMarginsOnZoom;
            set
            {
                SettingsSet.DeviceSettings.CreateMarginsOnZoom = value;
                OnPropertyChanged(nameof(CreateMarginsOnZoom));
                if(value && settingsSet.DeviceSettings.IncreaseZoomOnEdges != false)
                {
                    SettingsSet.DeviceSettings.IncreaseZoomOnEdges = false;
                    OnPropertyChanged(nameof(IncreaseZoomOnEdges));
                }
            }
        }
        public double DefaultZoomFactor
        {
            get => SettingsSet.DeviceSettings.DefaultZoomFactor;
            set
            {
                SettingsSet.DeviceSettings.DefaultZoomFactor = value;
                OnPropertyChanged(nameof(DefaultZoomFactor));
                OnPropertyChanged(nameof(DefaultZoomFactorText));
            }
        }
        public string DefaultZoomFactorText
        {
            // Formatted with the current culture; for example, 1.5 gives "1.5x" under a culture
            // that uses a dot separator.
            get => DefaultZoomFactor + "x";
        }
        /// <summary>
        /// Slider form of the zoom factor, in tenths above 1: 1.0 maps to 0, 1.5 to 5 and 2.0 to
        /// 10. The getter truncates, so 1.25 reads as 2. The setter goes through DefaultZoomFactor,
        /// which notifies the factor and its text.
        /// </summary>
        public int DefaultZoomFactorI
        {
            get => (int)(10 * DefaultZoomFactor) - 10;
            set
            {
                DefaultZoomFactor = (10 + value) / 10d;
                OnPropertyChanged(nameof(DefaultZoomFactorI));
            }
        }
        /// <summary>
        /// The mirror of the rule in CreateMarginsOnZoom: enabling this switches margins off.
        /// </summary>
        public bool IncreaseZoomOnEdges
        {
            get => SettingsSet.DeviceSettings.IncreaseZoomOnEdges;
            set
            {
                SettingsSet.DeviceSettings.IncreaseZoomOnEdges = value;
                OnPropertyChanged(nameof(IncreaseZoomOnEdges));
                if (value && settingsSet.DeviceSettings.CreateMarginsOnZoom != false)
                {
                    SettingsSet.DeviceSettings.CreateMarginsOnZoom = false;
                    OnPropertyChanged(nameof(CreateMarginsOnZoom));
                }
            }
        }
        /// <summary>
        /// Notifies only on change. IsCustomScaleFactorEnabled is re-raised because it depends on
        /// the strategy.
        /// </summary>
        public UIScaleStrategy UIScaleStrategy
        {
            get => SettingsSet.DeviceSettings.UIScaleStrategy;
            set
            {
                if (SettingsSet.DeviceSettings.UIScaleStrategy != value)
                {
                    SettingsSet.DeviceSettings.UIScaleStrategy = value;
                    OnPropertyChanged(nameof(UIScaleStrategy));
                    OnPropertyChanged(nameof(IsCustomScaleFactorEnabled));
                }
            }
        }
        public double CustomUIScaleFactor
        {
            get => SettingsSet.DeviceSettings.CustomUIScaleFactor;
            set
            {
                if (SettingsSet.DeviceSettings.CustomUIScaleFactor != value)
                {
                    SettingsSet.DeviceSettings.CustomUIScaleFactor = value;
                    OnPropertyChanged(nameof(CustomUIScaleFactor));
                    OnPropertyChanged(nameof(OneHundredTimesCustomUIScaleFactor));
                }
            }
        }
        /// <summary>
        /// Percentage form for a slider: 1.25 reads as 125, and setting 80 stores 0.8. The cast
        /// truncates toward zero. The guard compares the stored double with value / 100d.
        /// </summary>
        public int OneHundredTimesCustomUIScaleFactor
        {
            get => (int)(SettingsSet.DeviceSettings.CustomUIScaleFactor * 100);
            set
            {
                if (SettingsSet.DeviceSettings.CustomUIScaleFactor != value / 100d)
                {
                    SettingsSet.DeviceSettings.CustomUIScaleFactor = value / 100d;
                    OnPropertyChanged(nameof(OneHundredTimesCustomUIScaleFactor));
                    OnPropertyChanged(nameof(CustomUIScaleFactor));
                }
            }
        }
        /// <summary>
        /// The custom factor applies only to the two screen-scaling strategies.
        /// </summary>
        public bool IsCustomScaleFactorEnabled
        {
            get => SettingsSet.DeviceSettings.UIScaleStrategy == UIScaleStrategy.ScaleToScreen ||
                SettingsSet.DeviceSettings.UIScaleStrategy == UIScaleStrategy.ScaleToScreenOrWindow;
        }
        public BandwidthLevel BandwidthLevel
        {
            get => SettingsSet.DeviceSettings.BandwidthLevel;
            set
            {
                SettingsSet.DeviceSettings.BandwidthLevel = value;
                OnPropertyChanged(nameof(BandwidthLevel));
            }
        }
        public LatencyLevel LatencyLevel
        {
            get => SettingsSet.DeviceSettings.LatencyLevel;
            set
            {
                SettingsSet.DeviceSettings.LatencyLevel = value;
                OnPropertyChanged(nameof(LatencyLevel));
            }
        }
        public bool SuperHeavyDataConsumptionMode
        {
            get => SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode;
            set
            {
                SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode = value;
                OnPropertyChanged(nameof(SuperHeavyDataConsumptionMode));
            }
        }
        public bool UseLocalTagSuggestions
        {
            get => SettingsSet.DeviceSettings.UseLocalTagSuggestions;
            set
            {
                SettingsSet.DeviceSettings.UseLocalTagSuggestions = value;
                OnPropertyChanged(nameof(UseLocalTagSuggestions));
            }
        }
        public bool UseSiteTagsAutocompleteIfPossible
        {
            get => SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible;
            set
            {
                SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible = value;
                OnPropertyChanged(nameof(UseSiteTagsAutocompleteIfPossible));
            }
        }
        public int MaxParallelDownloads
        {
            get => SettingsSet.DeviceSettings.MaxParallelDownloads;
            set
            {
                SettingsSet.DeviceSettings.MaxParallelDownloads = value;
                OnPropertyChanged(nameof(MaxParallelDownloads));
            }
        }
        /// <summary>
        /// Live reads from the IAP manager. IAPManager_PropertyChanged raises these names while the
        /// page is shown.
        /// </summary>
        internal SubscriptionStatus SubscriptionStatus => State.IAPManager.SubscriptionStatus;
        public bool IsIAPManagerInitialized => State.IAPManager.IsInitialized;
        public bool IAPManagerInitializationFailed => State.IAPManager.InitializationFailed;
        public string? ActiveSubscriptionValue => State.IAPManager.ActiveSubscriptionValue;
        public string? ActiveSubscriptionCurrency => State.IAPManager.Currency;
        /// <summary>
        /// Writes through without raising a change notification, as several setters below also do,
        /// so bindings see the new value only when they read it again.
        /// </summary>
        public bool ReduceSpeedRestrictions
        {
            get => SettingsSet.DeviceSettings.ReduceSpeedRestrictions;
            set
            {
                SettingsSet.DeviceSettings.ReduceSpeedRestrictions = value;
            }
        }
        public bool UseAlternativeTagsAutocompleteIfPossible
        {
            get => SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible;
            set
            {
                SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible = value;
            }
        }
        public bool LoadContentFromLocalIfAvailable
        {
            get => SettingsSet.DeviceSettings.LoadContentFromLocalIfAvailable;
            set
            {
                SettingsSet.DeviceSettings.LoadContentFromLocalIfAvailable = value;
            }
        }
        public bool UseCachingForImprovingPerformance
        {
            get => SettingsSet.DeviceSettings.UseCachingForImprovingPerformance;
            set
            {
                SettingsSet.DeviceSettings.UseCachingForImprovingPerformance = value;
            }
        }
        public bool FilterBlacklistsLocally
        {
            get => SettingsSet.CloudSettings.FilterBlacklistsLocally;
            set
            {
                SettingsSet.CloudSettings.FilterBlacklistsLocally = value;
                OnPropertyChanged(nameof(FilterBlacklistsLocally));
            }
        }
        public bool AlwaysDisplayTopBarBackArrow
        {
            get => SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow;
        }
        public bool ShouldSaveState
        {
            get => SettingsSet.DeviceSettings.ShouldSaveState;
            set
            {
                SettingsSet.DeviceSettings.ShouldSaveState = value;
            }
        }
        public bool ShowDownloadButton
        {
            get => SettingsSet.DeviceSettings.ShowDownloadButton;
            set
            {
                SettingsSet.DeviceSettings.ShowDownloadButton = value;
            }
        }
        public bool ShowFavoriteButton
        {
            get => SettingsSet.DeviceSettings.ShowFavoriteButton;
            set
            {
                SettingsSet.DeviceSettings.ShowFavoriteButton = value;
            }
        }
        /// <summary>
        /// Three-state preference; null is a stored value alongside true and false.
        /// </summary>
        public bool? ShouldRestoreStatePreference
        {
            get => SettingsSet.DeviceSettings.ShouldRestoreStatePreference;
            set
            {
                SettingsSet.DeviceSettings.ShouldRestoreStatePreference = value;
                OnPropertyChanged(nameof(ShouldRestoreStatePreference));
            }
        }
        public bool ShowPaginator
        {
            get => SettingsSet.DeviceSettings.ShowPaginator;
            set
            {
                SettingsSet.DeviceSettings.ShowPaginator = value;
            }
        }
        public bool ShowPaginatorDate
        {
            get => SettingsSet.DeviceSettings.ShowPaginatorDate;
            set
            {
                SettingsSet.DeviceSettings.ShowPaginatorDate = value;
            }
        }
        public bool ShowPaginatorResolution
        {
            get => SettingsSet.DeviceSettings.ShowPaginatorResolution;
            set
            {
                SettingsSet.DeviceSettings.ShowPaginatorResolution = value;
            }
        }
        public int PaginatorOffset
        {
            get => SettingsSet.DeviceSettings.PaginatorOffset;
            set
            {
                SettingsSet.DeviceSettings.PaginatorOffset = value;
                OnPropertyChanged(nameof(PaginatorOffset));
                OnPropertyChanged(nameof(PaginatorOffsetText));
            }
        }
        internal string PaginatorOffsetText
        {
            // For example, an offset of 12 gives "12px".
            get => PaginatorOffset + "px";
        }
        /// <summary>
        /// The bound name differs from the stored field: this reads and writes PreventWindowLeaks.
        /// </summary>
        public bool DisableTaskManagerPreview
        {
            get => SettingsSet.DeviceSettings.PreventWindowLeaks;
            set
            {
                SettingsSet.DeviceSettings.PreventWindowLeaks = value;
            }
        }
        public bool SaveMediaToDownloadsFolder
        {
            get => SettingsSet.DeviceSettings.SaveMediaToDownloadsFolder;
            set
            {
                SettingsSet.DeviceSettings.SaveMediaToDownloadsFolder = value;
            }
        }
        public bool SaveMediaTagsToTxtFiles
        {
            get => SettingsSet.DeviceSettings.SaveMediaTagsToTxtFiles;
            set
            {
                SettingsSet.DeviceSettings.SaveMediaTagsToTxtFiles = value;
            }
        }
        public bool MuteOnStartup
        {
            get => SettingsSet.DeviceSettings.MuteOnStartup;
            set
            {
                SettingsSet.DeviceSettings.MuteOnStartup = value;
            }
        }
        /// <summary>
        /// Notifies only on an actual change. It then raises every grid property and the
        /// orientation label, so bindings read them again through CurrentThumbnailGridSettings.
        /// </summary>
        public override DalbeNia.Emvvm.Enums.ScreenOrientation LastKnownOrientation
        {
            get => base.LastKnownOrientation;
            set
            {
                if (base.LastKnownOrientation != value)
                {
                    base.LastKnownOrientation = value;
                    OnPropertyChanged(nameof(CurrentThumbnailGridSettings));
                    OnPropertyChanged(nameof(ScalingStrategy));
                    OnPropertyChanged(nameof(SizingStrategy));
                    OnPropertyChanged(nameof(MarginStrategy));
                    OnPropertyChanged(nameof(Columns));
                    OnPropertyChanged(nameof(Rows));
                    OnPropertyChanged(nameof(Ratio));
                    OnPropertyChanged(nameof(MarginTop));
                    OnPropertyChanged(nameof(MarginLeft));
                    OnPropertyChanged(nameof(MarginRight));
                    OnPropertyChanged(nameof(MarginBottom));
                    OnPropertyChanged(nameof(MarginBetweenColumns));
                    OnPropertyChanged(nameof(MarginBetweenRows));
                    OnPropertyChanged(nameof(MarginBetweenItems));
                    OnPropertyChanged(nameof(LastKnownOrientationText));
                }
            }
        }
        public string LastKnownOrientationText
        {
            get
            {
                // An orientation of 0 falls back to the screen's current orientation. Any value
                // other than landscape or portrait is labeled Other.
                return (LastKnownOrientation != 0 ? LastKnownOrientation : State.Screen.Orientation) switch
                {
                    ScreenOrientation.Landscape => "Landscape (current)",
                    ScreenOrientation.Portrait => "Portrait (current)"
                    , _ => "Other (current)"
                };
            }
        }
        /// <summary>
        /// Every grid property below reads through this. The ! only silences the nullable warning,
        /// so a null value surfaces there as a NullReferenceException.
        /// </summary>
        internal ThumbnailGridSettings CurrentThumbnailGridSettings
        {
            get => SettingsSet.DeviceSettings.CurrentThumbnailGridSettings!;
        }
        /// <summary>
        /// The three strategy setters write without notifying.
        /// </summary>
        internal ThumbnailScalingStrategy ScalingStrategy
        {
            get => CurrentThumbnailGridSettings.ScalingStrategy;
            set => CurrentThumbnailGridSettings.ScalingStrategy = value;
        }
        internal ThumbnailSizingStrategy SizingStrategy
        {
            get => CurrentThumbnailGridSettings.SizingStrategy;
            set => CurrentThumbnailGridSettings.SizingStrategy = value;
        }
        internal ThumbnailMarginStrategy MarginStrategy
        {
            get => CurrentThumbnailGridSettings.MarginStrategy;
            set => CurrentThumbnailGridSettings.MarginStrategy = value;
        }
        internal int Columns
        {
            get => CurrentThumbnailGridSettings.Columns;
            set
            {
                CurrentThumbnailGridSettings.Columns = value;
                OnPropertyChanged(nameof(Columns));
                OnPropertyChanged(nameof(ColumnsText));
            }
        }
        internal string ColumnsText
        {
            // Zero columns means automatic: 0 gives "auto" and 4 gives "4c".
            get => Columns == 0 ? "auto" : Columns + "c";
        }
        internal int Rows
        {
            get => CurrentThumbnailGridSettings.Rows;
            set
            {
                CurrentThumbnailGridSettings.Rows = value;
                OnPropertyChanged(nameof(Rows));
            }
        }
        internal double Ratio
        {
            get => CurrentThumbnailGridSettings.Ratio;
            set
            {
                CurrentThumbnailGridSettings.Ratio = value;
                OnPropertyChanged(nameof(Ratio));
                OnPropertyChanged(nameof(RatioText));
            }
        }
        /// <summary>
        /// Slider form of the ratio, in tenths above 0.5: 0.5 maps to 0, 1.0 to 5 and 1.5 to 10.
        /// Rounding rather than truncating absorbs floating-point error. For example, 0.7 gives
        /// (0.7 − 0.5) × 10 = 1.9999…, which rounds to 2, where a cast would give 1.
        /// </summary>
        internal int RatioI
        {
            get => (int)Math.Round((Ratio - 0.5) * 10);
            set
            {
                Ratio = value / 10d + 0.5;
                OnPropertyChanged(nameof(RatioI));
            }
        }
        internal string RatioText => Ratio + "x";
        /// <summary>
        /// Each margin setter notifies only its own name, except MarginBetweenItems, which also
        /// refreshes its pixel text.
        /// </summary>
        internal int MarginTop
        {
            get => CurrentThumbnailGridSettings.MarginTop;
            set
            {
                CurrentThumbnailGridSettings.MarginTop = value;
                OnPropertyChanged(nameof(MarginTop));
            }
        }
        internal int MarginLeft
        {
            get => CurrentThumbnailGridSettings.MarginLeft;
            set
            {
                CurrentThumbnailGridSettings.MarginLeft = value;
                OnPropertyChanged(nameof(MarginLeft));
            }
        }
        internal int MarginBottom
        {
            get => CurrentThumbnailGridSettings.MarginBottom;
            set
            {
                CurrentThumbnailGridSettings.MarginBottom = value;
                OnPropertyChanged(nameof(MarginBottom));
            }
        }
        internal int MarginRight
        {
            get => CurrentThumbnailGridSettings.MarginRight;
            set
            {
                CurrentThumbnailGridSettings.MarginRight = value;
                OnPropertyChanged(nameof(MarginRight));
            }
        }
        internal int MarginBetweenColumns
        {
            get => CurrentThumbnailGridSettings.MarginBetweenColumns;
            set
            {
                CurrentThumbnailGridSettings.MarginBetweenColumns = value;
                OnPropertyChanged(nameof(MarginBetweenColumns));
            }
        }
        internal int MarginBetweenRows
        {
            get => CurrentThumbnailGridSettings.MarginBetweenRows;
            set
            {
                CurrentThumbnailGridSettings.MarginBetweenRows = value;
                OnPropertyChanged(nameof(MarginBetweenRows));
            }
        }
        internal int MarginBetweenItems
        {
            get => CurrentThumbnailGridSettings.MarginBetweenItems;
            set
            {
                CurrentThumbnailGridSettings.MarginBetweenItems = value;
                OnPropertyChanged(nameof(MarginBetweenItems));
                OnPropertyChanged(nameof(MarginBetweenItemsText));
            }
        }
        internal string MarginBetweenItemsText
        {
            get => MarginBetweenItems + "px";
        }
        /// <summary>
        /// Created in Activate and disposed in Dispose. The public ICommand properties use ! only
        /// to silence warnings, and they return null outside that span.
        /// </summary>
        SetDefaultStoragePathCommandDefinition? setDefaultStoragePathCommand = null;
        SaveCommandDefinition? saveCommand = null;
        CancelCommandDefinition? cancelCommand = null;
        ClearTagsHistoryCommandDefinition? clearTagsHistoryCommand = null;
        PurchaseTestIAPCommandDefinition? purchaseTestIAPCommand = null;
        public ICommand SetDefaultStoragePathCommand => setDefaultStoragePathCommand!;
        public ICommand SaveCommand => saveCommand!;
        public ICommand CancelCommand => cancelCommand!;
        public ICommand ClearTagsHistoryCommand => clearTagsHistoryCommand!;
        public ICommand PurchaseTestIAPCommand => purchaseTestIAPCommand!;
        #endregion //PROPERTIES
        #region FUNCTIONS
        /// <summary>
        /// Translates the manager's property names into this view model's names; names not listed
        /// are ignored. nameof(SubscriptionStatus) yields the same text as the manager's property
        /// name, so that case matches the manager's event.
        /// </summary>
        void IAPManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SubscriptionStatus):
                    OnPropertyChanged(nameof(SubscriptionStatus));
                    break;
                case nameof(IAPManager.IsInitialized):
                    OnPropertyChanged(nameof(IsIAPManagerInitialized));
                    break;
                case nameof(IAPManager.InitializationFailed):
                    OnPropertyChanged(nameof(IAPManagerInitializationFailed));
                    break;
                case nameof(IAPManager.ActiveSubscriptionValue):
                    OnPropertyChanged(nameof(ActiveSubscriptionValue));
                    break;
            }
        }
        #endregion //FUNCTIONS
    }
}
