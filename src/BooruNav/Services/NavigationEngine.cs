/*
 * Runs a loop-driven image feed for one booru profile. Each OnLoopTick requests the next page when
 * an item within the last page's worth is in use, or fewer than a page are loaded, and queues the
 * returned posts in OnQueue. It moves one post per tick into Items through the marshaller, after
 * filtering, duplicate checks and a paced delay. Successful pages also start favorite checks,
 * whose results are stored in order in FavoriteFlags. SaveCurrentState writes the items added
 * since the last checkpoint as batch files under nb/{GUID}, then saves the engine's opt-in JSON
 * properties. RequestReset only sets a flag; the next tick clears queues and items and restarts
 * from the configured start page.
 */
using DalbeNia.Common.Services;
using System.IO;
using System.Threading;
using DalbeNia.Booru.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using BooruNav.Models.Settings;
using System;
using System.Linq;
using DalbeNia.Common;
using DalbeNia.Common.Helpers;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Models;
using BooruNav.Helpers;
using DalbeNia.Emvvm.Services;
using DalbeNia.Common.Enums;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.BooruClient.Helpers;

namespace BooruNav.Services;

/// <summary>
/// Only members marked JsonProperty are serialized, under the short keys shown; the checkpoint
/// fields, queues and id list are left out of the saved state.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
class NavigationEngine : DalbeNia.Emvvm.Services.StatefulNavigationEngine
{
    [JsonProperty("cr")]
    internal bool CanRun { get; set; } = true;


    /// <summary>
    /// When false, OnLoopTick skips initialization, fetching and item processing, and only reports
    /// whether it started a favorite check this tick.
    /// </summary>
    [JsonProperty("cf")]
    internal bool CanFetch { get; set; } = true;


    /// <summary>
    /// Random for each new instance and restored with the other JsonProperty members, so a
    /// deserialized engine keeps using the same nb/{GUID} folder for its batch files.
    /// </summary>
    [JsonProperty("i")]
    internal string GUID { get; set; } = System.Guid.NewGuid().ToString();


    /// <summary>
    /// When true, a newly assigned BooruProfile has its API handler initialized with the shared
    /// settings, and the profile is read from local settings on the first tick. Every per-item
    /// delay is then at least as long as for an unbound engine.
    /// </summary>
    [JsonProperty("ibts")]
    internal bool IsBoundToSettings { get; set; } = true;

    /// <summary>
    /// Holds the Checksum and the position for each content batch save state.
    /// </summary>
    [JsonProperty("sb")]
    internal List<string> SavedBatches { get; set; } = new();

    /// <summary>
    /// Time part of the save threshold: once seven seconds have passed since the last batch write
    /// and the item count differs, SaveCurrentState writes a batch.
    /// </summary>
    TimeSpan TimeIntervalBetweenCheckpoints { get; set; } = TimeSpan.FromSeconds(7);

    /// <summary>
    /// Moved to now on each batch write, on start and when batches are cleared.
    /// </summary>
    DateTime LastBatchTimeCheckpoint { get; set; } = DateTime.Now;


    /// <summary>
    /// Prefix of every batch file name. It is rebuilt when batches are cleared, and in
    /// SaveContentMetadataBatch when it is still empty. A batch is written only while its expected
    /// key still equals this value.
    /// </summary>
    [JsonProperty("bk")]
    internal string BatchKey { get; set; } = string.Empty;

    internal InterestManager InterestManager { get; private set; } = new InterestManager();
    /// <summary>
    /// Set after the first failure of local image propagation; later items then skip that step
    /// until ClearData resets it.
    /// </summary>
    private bool FailingToReadLocal { get; set; }

    /// <summary>
    /// Number of leading Items already sent to a favorite check; the loop sends the next slice
    /// starting from this index.
    /// </summary>
    private int FavoriteCheckedCount { get; set; }
    /// <summary>
    /// When false, each post id is recorded in ExistingPostIds and a post whose id is already there
    /// is dropped.
    /// </summary>
    private bool AllowDuplicateIds { get; set; }

    /// <summary>
    /// Count part of the save threshold: while the search is unfinished, a batch is saved once more
    /// than 100 items exist beyond LastBatchItemCheckpoint.
    /// </summary>
    const int ItemIntervalBetweenCheckpoints = 100;

    /// <summary>
    /// Index in Items where the next batch starts; everything before it is already in a batch file.
    /// </summary>
    int LastBatchItemCheckpoint { get; set; }

    /// <summary>
    /// Post ids already taken in, used only when duplicates are not allowed; not serialized and
    /// emptied on reset.
    /// </summary>
    List<long> ExistingPostIds { get; set; } = new(4096);

    /// <summary>
    /// Fetched posts waiting to enter Items. It is filled a page at a time, drained one post per
    /// tick, and read and written under a lock on itself.
    /// </summary>
    private List<ImageDataItem> OnQueue = new(368);

    /// <summary>
    /// Remaining items that get the extra warm-up delay. It is only ever decremented, so it covers
    /// the first five items this instance processes.
    /// </summary>
    private int warmUpAmount = 5;

    /// <summary>
    /// Set by RequestClearState and read by SaveCurrentState, which clears the batch files before
    /// its next save.
    /// </summary>
    private bool _clearStateRequested;

    /// <summary>
    /// Writes one batch as an LZ4-compressed file named {key}-{start index} under nb/{GUID} in the
    /// data folder, then records the name in SavedBatches. batchCheckpoint is the index just past
    /// the batch, and the start index is the old checkpoint. Example: checkpoint 200 and 150 new
    /// items write key-200 and move the checkpoint to 350.
    /// </summary>
    private async Task SaveContentMetadataBatch(string expectedKey, int batchCheckpoint, List<ImageDataItem> batch)
    {
        // An empty batch, or a profile whose API handler is not initialized, writes nothing and
        // leaves the checkpoint where it was.
        if (batch.Count == 0 || BooruProfile is not { BooruAPIHandler.IsInitialized: true })
        {
            return;
        }
        try
        {
            // A key that no longer matches means the batches were cleared and re-keyed after the
            // caller read BatchKey, so this batch is dropped.
            if (expectedKey == BatchKey)
            {
                // Builds the key from the first eight characters of the profile ID and UUID plus
                // the first twelve of a CRC32 checksum of the comma-joined searched tags, so
                // different searches get different names. An ID or UUID shorter than eight
                // characters throws, and the catch below drops the batch.
                if (BatchKey == string.Empty) BatchKey = expectedKey = $"{BooruProfile?.ID?[..8]}-{BooruProfile?.UUID?[..8]}-{ChecksumHelper.GetChecksumFor(string.Join(",", BooruProfile?.BooruAPIHandler?.TagsSearched?.Select(x => x.CompositeText)), ChecksumAlgorithm.CRC32).Substring(0, 12)}";
                var tempLastBatchItemCheckpoint = LastBatchItemCheckpoint;

                // The checkpoint advances before the write is awaited, so items added meanwhile
                // start the next batch. If the write throws, the name is not added to
                // SavedBatches.
                LastBatchItemCheckpoint = batchCheckpoint;
                LastBatchTimeCheckpoint = DateTime.Now;
                var fileName = $"{expectedKey}-{tempLastBatchItemCheckpoint}";

                await SettingsManager.TrySaving(batch, null,
                    DalbeNia.Common.Enums.AppFolder.Data,
                    Path.Combine("nb", GUID, fileName),
                    CompressionAlgorithm.LZ4).ConfigureAwait(false);

                // Locked on the same list that ClearContentMetadataBatches clears under the same
                // lock.
                lock (SavedBatches)
                {
                    SavedBatches.Add(fileName);
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Deletes and recreates this engine's nb/{GUID} folder, empties SavedBatches, resets the item
    /// checkpoint to zero and rebuilds BatchKey for the current search. The next save therefore
    /// writes the whole item list from index 0.
    /// </summary>
    private async Task ClearContentMetadataBatches()
    {
        // Returning here leaves _clearStateRequested set, so SaveCurrentState keeps skipping saves
        // until a clear gets through.
        if (BooruProfile is not { BooruAPIHandler.IsInitialized: true })
        {
            return;
        }
        try
        {
            if (await FileManager.ExistsAsync(DalbeNia.Common.Enums.AppFolder.Data, Path.Combine("nb", GUID)).ConfigureAwait(false))
            {
                await FileManager.DeleteAsync(DalbeNia.Common.Enums.AppFolder.Data, Path.Combine("nb", GUID)).ConfigureAwait(false);
            }

            // Recreated so the nb/{GUID} path exists again after the delete, ready for the next
            // batch write.
            await FileManager.CreateOrOpenFolderAsync(DalbeNia.Common.Enums.AppFolder.Data, Path.Combine("nb", GUID)).ConfigureAwait(false);

            lock (SavedBatches)
            {
                SavedBatches.Clear();
            }
            LastBatchTimeCheckpoint = DateTime.Now;
            LastBatchItemCheckpoint = 0;
            // Rebuilding the key makes a SaveContentMetadataBatch still holding the old key skip
            // its write.
            BatchKey = $"{BooruProfile?.ID?[..8]}-{BooruProfile?.UUID?[..8]}-{ChecksumHelper.GetChecksumFor(string.Join(",", BooruProfile?.BooruAPIHandler?.TagsSearched?.Select(x => x.CompositeText)), ChecksumAlgorithm.CRC32).Substring(0, 12)}";
        }
        catch (Exception) { }
        // Cleared even when a step above threw, so a failing file operation does not leave saves
        // blocked.
        _clearStateRequested = false;
    }

    /// <summary>
    /// A parameterless, non-root engine that keeps every property default.
    /// </summary>
    public NavigationEngine() : base(false)
    {
    }

    /// <summary>
    /// Sets the options that shape the loop: allowDuplicateIds turns off the id check, and canFetch
    /// turns off the fetch half of each tick.
    /// </summary>
    internal NavigationEngine(ObservableViewModel rootViewModel, bool isRoot = false, bool isBoundToSettings = true, bool canRun = true, bool allowDuplicateIds = false, bool canFetch = true) : base(isRoot)
    {
        IsBoundToSettings = isBoundToSettings;
        CanRun = canRun;
        AllowDuplicateIds = allowDuplicateIds;
        CanFetch = canFetch;
    }
    /// <summary>
    /// Counts the items already in Items as saved, so later batches hold only new items, unless
    /// SavedBatches is empty, in which case SaveCurrentState starts from index 0 anyway. It also
    /// registers the engine with the application engine's tracker.
    /// </summary>
    protected override void OnReadyToStart()
    {
        base.OnReadyToStart();
        LastBatchItemCheckpoint = Items.Count;
        LastBatchTimeCheckpoint = DateTime.Now;
        State.ApplicationEngine.TrackNavigationEngine(this);
    }

    /// <summary>
    /// Removes the engine from the application tracker, ignoring any failure there; Unfreeze runs
    /// in every case.
    /// </summary>
    internal void UnregisterFromTracker()
    {
        try
        {
            State.ApplicationEngine.RemoveNavigationEngine(this);
        }
        catch (Exception) { }
        finally
        {
            Unfreeze();
        }
    }

    /// <summary>
    /// Text for the search state: set from a failed response, cleared on a good one, and set to the
    /// end message once the search has finished and the queue is empty.
    /// </summary>
    internal string StatusMessage
    {
        get
        {
            return statusMessage;
        }
        set
        {
            SetProperty(ref statusMessage, value);
        }
    }

    /// <summary>
    /// Set when the API reports no more results. It stops new page requests and makes the next
    /// SaveCurrentState write any unsaved items; a reset clears it.
    /// </summary>
    internal bool FinishedSearch
    {
        get
        {
            return finishedSearch;
        }
        set
        {
            SetProperty(ref finishedSearch, value);
        }
    }

    /// <summary>
    /// Next page to request; incremented only after a successful response and set to the configured
    /// start page on reset.
    /// </summary>
    [JsonProperty("p")]
    internal int CurrentPage { get; set; }

    /// <summary>
    /// Ordered favorite results: each entry holds how many items it covers and their flag string,
    /// which stays null while its check is pending or if the check was cut short.
    /// </summary>
    [JsonProperty("ff")]
    internal List<(int idiCount, string flags)> FavoriteFlags { get; set; } = new();

    private string statusMessage;

    private bool finishedSearch;

    /// <summary>
    /// Swaps in a given collection and returns the engine for chaining; the loop and saves then
    /// work on that collection.
    /// </summary>
    internal NavigationEngine ItemsOverride(ObservableCollection<ImageDataItem> setItems)
    {
        Items = setItems;
        return this;
    }

    /// <summary>
    /// Code in this class locks on the collection itself before reading or changing it, so other
    /// code sharing the collection must lock on the same object.
    /// </summary>
    internal ObservableCollection<ImageDataItem> Items
    {
        get
        {
            return items;
        }
        set
        {
            items = value;
        }
    }

    /// <summary>
    /// Assigning a new non-null profile to an engine bound to settings first initializes its API
    /// handler with the shared settings. Assigning the same profile or null skips that step.
    /// </summary>
    internal BooruProfile BooruProfile
    {
        get
        {
            return booruProfile;
        }
        set
        {
            if (value != null &&
                booruProfile != value)
            {
                if (IsBoundToSettings)
                {
                    value.BooruAPIHandler.Initialize(State.SettingsSet, value);
                }
            }
            if (SetProperty(ref booruProfile, value))
            {
                OnPropertyChanged(nameof(BooruProfile));
            }
        }
    }

    private BooruProfile booruProfile;

    private ObservableCollection<ImageDataItem> items = new ObservableCollection<ImageDataItem>();


    private bool IsInitialized { get; set; }
    /// <summary>
    /// Takes the selected profile from local settings. Without settings the profile becomes null
    /// and fetching stays idle, yet IsInitialized is still set, so this is not retried until
    /// ClearData clears the flag.
    /// </summary>
    private void InitializeWithSettings()
    {
        BooruProfile = State.SettingsSet?.LocalSettings.SelectedBooruProfileItem;
        IsInitialized = true;
    }

    /// <summary>
    /// Does nothing, so an unbound engine keeps whatever BooruProfile was assigned to it from
    /// outside.
    /// </summary>
    private void InitializeWithoutSettings()
    {
    }
    /// <summary>
    /// Pending page request. At most one exists at a time; the loop reads its result once it has
    /// completed and then clears it.
    /// </summary>
    private Task<BooruAPIResponse> apiResponseTask;

    /// <summary>
    /// One step of the engine's loop. It returns 20 while a page request is pending and 1 while
    /// there is work: queued posts, items in use near the end, a reset, or, with fetching off, a
    /// started favorite check. It returns 0 when settings are missing or nothing needs doing.
    /// </summary>
    protected override async Task<int> OnLoopTick(CancellationToken cancellationToken)
    {
        bool isItemInUse = false;
        bool hasMoreItems = false;

        //Workflow settings could ge null while the app wakes up from sleep.
        if (State.SettingsSet != null && State.ApplicationEngine.AttemptedRestore)
        {
            // A pending reset runs here, before any other work, and ends the tick.
            if (ResetRequested)
            {
                PerformReset();
                return 1;
            }
            bool hasTaskRunning = false;

            #region Favorite checker task
            // Sends the next unchecked Items, at most 50, to a favorite check. Example: 120 items
            // with 100 already checked sends items 100 to 119 and moves the count to 120.
            if (State.ApiService.CanSyncFavorites && FavoriteCheckedCount < Items.Count)
            {
                int taskItemCount = 0;
                ImageDataItem[] taskItems = null;
                lock (Items)
                {
                    taskItemCount = Math.Min(50, Items.Count - FavoriteCheckedCount);
                    taskItems = Items.Skip(FavoriteCheckedCount).Take(taskItemCount).ToArray();
                }
                // The count moves forward at once, so the next tick does not resend these items
                // while their check is still running.
                FavoriteCheckedCount += taskItems.Length;

                _ = CheckForFavorites(taskItems, cancellationToken).ConfigureAwait(false);
                hasTaskRunning = true;
            }
            #endregion

            //Force sign out check is processed on the app and not on here, this is because a pool doesn't have the ability to sign in.
            if (CanFetch)
            {
                if (!IsInitialized)
                {
                    if (IsBoundToSettings)
                    {
                        InitializeWithSettings();
                    }
                    else
                    {
                        InitializeWithoutSettings();
                    }
                }

                // Calls PrepareIfNeeded on the handler before requests while the profile is not
                // yet marked prewarmed.
                if (BooruProfile?.BooruAPIHandler != null && !BooruProfile.TlsPrewarmed)
                {
                    await (booruProfile?.BooruAPIHandler?.PrepareIfNeeded());
                }

                #region Resets
                if (ResetRequested)
                {
                    return 1;
                }

                // Resets and cancellation are checked again between steps, because the await above
                // can last long enough for a reset to begin.
                if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                {
                    return 1;
                }

                if (apiResponseTask != null)
                {
                    #region ApiTask
                    // Only a task that finished successfully is read, so Result returns without
                    // blocking.
                    if (apiResponseTask.IsCompletedSuccessfully)
                    {
                        BooruAPIResponse apiResponse = null;
                        apiResponse = apiResponseTask.Result;
                        apiResponseTask = null;

                        // A result that arrives during a reset is dropped, because the queue it
                        // would fill is being cleared.
                        if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                        {
                            return 1;
                        }

                        switch (apiResponse.ResponseType)
                        {
                            case ResponseType.NoMoreResults:
                                {
                                    FinishedSearch = true;
                                    break;
                                }
                            case ResponseType.Failed:
                                {
                                    StatusMessage = apiResponse.StatusMessage;
                                    break;
                                }
                            case ResponseType.Correct:
                                {
                                    StatusMessage = "";
                                    //On scroll, this block is hit. It makes it so images don't get compressed when closing the screen with a scrolling touch, and so that the app doesn't freeze.
                                    lock (OnQueue)
                                    {
                                        // The page's posts are queued rather than added at once;
                                        // later ticks move them into Items one at a time.
                                        OnQueue.AddRange(apiResponse.Items);
                                    }
                                    CurrentPage++;
                                    InvalidateMaterialized();

                                    // These posts are checked here and FavoriteCheckedCount grows
                                    // by their number, so the slice check above does not send them
                                    // again once they reach Items.
                                    if (State.ApiService.CanSyncFavorites)
                                    {
                                        _ = CheckForFavorites(apiResponse.Items, cancellationToken).ConfigureAwait(false);
                                        FavoriteCheckedCount += apiResponse.Items.Length;
                                    }
                                    break;
                                }
                        }
                    }
                    else if (apiResponseTask.IsCompleted || apiResponseTask.IsFaulted || apiResponseTask.IsCanceled)
                    {
                        // A failed or cancelled request leaves the page as it is: only the
                        // success path increments CurrentPage, so the same page is tried again.
                        apiResponseTask = null;
                    }

                    #endregion
                }
                else if (BooruProfile?.BooruAPIHandler != null)
                {
                    lock (Items)
                    {
                        // Looks at the last page's worth of items. Example: 150 items at 40 per
                        // page checks indexes 110 to 149, and any one in use asks for another
                        // page. With fewer items than one page, another page is always wanted.
                        int maximumPostIndex = Items.Count - BooruProfile.BooruAPIHandler.PostsPerPage;
                        if (maximumPostIndex < 0)
                        {
                            maximumPostIndex = 0;

                            isItemInUse = true;
                        }
                        //We need to make sure we retrieve enough new data before stopping the recycler view entirely.
                        else
                        {
                            for (var i = maximumPostIndex; i < Items.Count; i++)
                            {
                                if (Items[i].IsInUse)
                                {
                                    isItemInUse = true;
                                    break;
                                };
                            }
                        }
                    }
                }

                if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                {
                    return 1;
                }

                // A request starts only when none is pending, the search has not ended, more items
                // are wanted and fewer than 170 posts (ad-free) or 80 are queued. isItemInUse is
                // computed only when no task was pending at the start of the tick, so a tick that
                // consumes a response does not request the next page.
                if (apiResponseTask == null && !finishedSearch && isItemInUse)
                {
                    if (OnQueue.Count < ((State.IAPManager.IsAdFree) ? 170 : 80))
                    {
                        apiResponseTask = BooruProfile.BooruAPIHandler.GetPostsAt(CurrentPage, BooruProfile.BooruAPIHandler.PostsPerPage);
                    }
                }
                #endregion

                if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                {
                    return 1;
                }

                #region OnODownload!
                ImageDataItem item = null;
                //Process posts every round.
                lock (OnQueue)
                {
                    // Takes at most one post from the front of the queue per tick; hasMoreItems
                    // keeps the tick reporting work while posts remain.
                    if (OnQueue.Count > 0)
                    {
                        hasMoreItems = true;
                        item = OnQueue.FirstOrDefault();
                        OnQueue.RemoveAt(0);
                    }
                }
                #endregion

                if (item != null)
                {
                    //Ignore item on undesired file types such as SWF or zipped types.
                    #region Item Marshaling
                    if (State.SettingsSet?.CloudSettings?.IgnoreUnsupportedContent == true)
                    {
                        // Posts without a full-image file name are dropped, as are those whose
                        // extension appears in the list below; any other extension, or none,
                        // passes.
                        string fileName = item?.FullImage?.LowerCaseFileName;
                        if (fileName == null)
                        {
                            item = null;
                        }
                        else if (Path.HasExtension(fileName))
                        {
                            string fileExtension = Path.GetExtension(fileName);
                            switch (fileExtension)
                            {
                                case ".7z":
                                case ".swf":
                                case ".rar":
                                case ".gz":
                                case ".zip":
                                case ".tar":
                                case ".flv":
                                case ".txt":
                                case ".xz":
                                    {
                                        item = null;
                                        break;
                                    }
                            }
                        }
                    }
                    #endregion

                    //Ignore item on duplicate ID.
                    #region Duplicate detection
                    if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                    {
                        return 1;
                    }

                    if (item != null)
                    {
                        if (!AllowDuplicateIds)
                        {
                            lock (ExistingPostIds)
                            {
                                // AddBValue reporting false means the id was already recorded, so
                                // the post is skipped; ids stay recorded until a reset clears the
                                // list.
                                if (!ExistingPostIds.AddBValue(item.PostId))
                                {
                                    item = null;
                                }
                            }
                        }
                    }
                    #endregion

                    //Propagate local settings for rendering.
                    #region Local Image Propagation
                    if (item != null)
                    {
                        // After one failure, local propagation is skipped for the rest of the
                        // search, but the item is still added.
                        if (FailingToReadLocal == false)
                        {
                            try
                            {
                                await ImageDataItemPropagator.LocalImagePropagateAsync(item);
                            }
                            catch (Exception) { FailingToReadLocal = true; }
                        }


                        // The add goes through Marshaller.MarshalTask and is not awaited, so the
                        // loop continues meanwhile; the reset check inside drops the item if a
                        // reset has started by then.
                        Marshaller.MarshalTask(() =>
                        {
                            try
                            {
                                if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                                {
                                    return;
                                }

                                // Items added while the application is in batch download mode get
                                // FrontShadow set.
                                item.FrontShadow = State.ApplicationEngine.ApplicationMode == ApplicationMode.BatchDownloadMode;

                                lock (Items)
                                {
                                    Items.Add(item);
                                }
                            }
                            catch (Exception) { }
                        });
                    }
                    #endregion

                    #region Image Prewarm Sleeeep Delay
                    //Images load too fast when using the prewarm, this is a logic deceleration that also cooldowns parsing model overflow.
                    if (State.IAPManager.IsAdFree && State.SettingsSet?.DeviceSettings?.ReduceSpeedRestrictions == true)
                    {
                        // Delays scale by the device cooldown factor. With factor 1.0, a bound
                        // engine waits 190 ms for each of its first five items and 40 ms
                        // afterwards; an unbound one waits 100 ms for the first five and none
                        // afterwards.
                        if (warmUpAmount > 0)
                        {
                            warmUpAmount--;
                            if (IsBoundToSettings)
                            {
                                await Task.Delay((int)(150.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                            }
                            else
                            {
                                await Task.Delay((int)(100.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                            }
                        }

                        if (IsBoundToSettings)
                        {
                            await Task.Delay((int)(40.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                        }
                    }
                    else
                    {
                        // Without the ad-free speed option and with factor 1.0, a bound engine
                        // waits 590 ms for each of its first five items and 90 ms afterwards; an
                        // unbound one waits 60 ms throughout.
                        if (warmUpAmount > 0)
                        {
                            warmUpAmount--;
                            if (IsBoundToSettings)
                            {
                                await Task.Delay((int)(500.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                            }
                        }

                        if (IsBoundToSettings)
                        {
                            await Task.Delay((int)(90.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                        }
                        else
                        {
                            await Task.Delay((int)(60.0d * DeviceResourcesManager.ImageDataItemCreationCooldownFactor));
                        }
                    }
                    #endregion

                    if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested)
                    {
                        return 1;
                    }
                }
                else if (finishedSearch == true && StatusMessage != "No more results found")
                {
                    // Reached only when the queue gave no post this tick, so the end message
                    // appears after every queued post has been handled.
                    StatusMessage = "No more results found";
                }
            }
            else
            {
                // With fetching off, the tick only reports whether it started a favorite check.
                return hasTaskRunning ? 1 : 0;
            }

            return apiResponseTask != null ? 20 : isItemInUse || hasMoreItems ? 1 : 0;
        }
        else
        {
            return 0;
        }
    }
    /// <summary>
    /// Asks the API service which of the given items are favorites, stores the flag string in the
    /// entry reserved for them and then calls InvalidateMaterialized.
    /// </summary>
    private async Task CheckForFavorites(ImageDataItem[] idis, CancellationToken cancellationToken)
    {
        if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested) { return; }

        // Each entry records how many items its flag string covers. The order of entries has to
        // follow the order of the items, so the entry is placed when the check starts and filled
        // when it ends; an unfinished check leaves no flags for its items.
        int slot;
        lock (FavoriteFlags)
        {
            slot = FavoriteFlags.Count;
            FavoriteFlags.Add((idis.Length, null));
        }

        var flags = await State.ApiService.CheckIfAreFavorites(idis).ConfigureAwait(false);

        // A reset or cancellation during the request leaves the entry's flags null; ClearData also
        // empties the whole list on reset.
        if (ResetRequested || IsResetting || cancellationToken.IsCancellationRequested) { return; }

        lock (FavoriteFlags)
        {
            FavoriteFlags[slot] = (idis.Length, flags);
        }

        InvalidateMaterialized();
    }


    /// <summary>
    /// Saves progress in two parts: first the items added since the last checkpoint go to a batch
    /// file, then the engine's serialized properties go to n/{atPosition} in the data folder, both
    /// LZ4-compressed. The application engine is told whether the save worked.
    /// </summary>
    protected internal async Task SaveCurrentState(int atPosition)
    {
        // Nothing is saved while the base class reports ThreadConflict.
        if (ThreadConflict)
        {
            return;
        }

        #region Prevent saves if requested
        // Saves only once state is initialized, the application engine allows saving and no
        // application-wide clear is in progress.
        if (State.IsInitialized == true && State.ApplicationEngine.CanSaveState && !State.ApplicationEngine.ClearingState)
        {
            //processing state to reduce RAM usage over time.
            if (_clearStateRequested == true)
            {
                await ClearContentMetadataBatches().ConfigureAwait(false);
                // If the flag is still set, as when the profile's handler was not initialized or a
                // new request arrived during the clear, this save is skipped.
                if (_clearStateRequested == true) { return; }
            }

            //Save state if threshold is reached.
            if ((FinishedSearch == false && LastBatchItemCheckpoint + ItemIntervalBetweenCheckpoints < Items.Count) ||
               ((LastBatchTimeCheckpoint + TimeIntervalBetweenCheckpoints < DateTime.Now && Items.Count != LastBatchItemCheckpoint) ||
               (FinishedSearch == true && Items.Count != LastBatchItemCheckpoint)))
            {
                // Reached when a running search has more than 100 unsaved items, when seven
                // seconds have passed with a different count, or when a finished search has any
                // difference. Example: checkpoint 200 with 301 items meets the count rule. With no
                // batch on record, the whole list is saved from index 0.
                if (SavedBatches.Count == 0)
                {
                    LastBatchItemCheckpoint = 0;
                }

                List<ImageDataItem> logicalContent = null;
                lock (Items)
                {
                    // Copied under the lock so the batch stays fixed while it is written.
                    logicalContent = Items.Skip(LastBatchItemCheckpoint).ToList();
                }
                try
                {
                    // BatchKey is passed as read now, so a clear that re-keys first makes the
                    // batch skip. The JSON save of the engine follows, and a false result or an
                    // exception counts as a failed attempt.
                    await SaveContentMetadataBatch(BatchKey, LastBatchItemCheckpoint + logicalContent.Count, logicalContent).ConfigureAwait(false);

                    var saveResult = await SettingsManager.TrySavingStatefulAsJson(
                        this,
                        AppFolder.Data,
                        $"n{Path.DirectorySeparatorChar}{atPosition}",
                        CompressionAlgorithm.LZ4).ConfigureAwait(false);

                    // NotifyMaterialized runs only after the engine save reported success.
                    if (saveResult)
                    {
                        //Set notification
                        NotifyMaterialized();
                        State.ApplicationEngine.NotifySuccessfulStateSavingAttempt();
                    }
                    else { State.ApplicationEngine.NotifyFailedStateSavingAttempt(); }
                }
                catch (Exception) { State.ApplicationEngine.NotifyFailedStateSavingAttempt(); }
            }
        }
        #endregion
    }

    #region Resets
    /// <summary>
    /// Only sets the flag. The reset itself runs at the start of the next loop tick, and a tick
    /// already running stops early at its next check.
    /// </summary>
    internal void RequestReset()
    {
        ResetRequested = true;
    }

    /// <summary>
    /// Aborts the running loop with the reset code, clears data and points the next request at the
    /// configured start page. IsResetting stays true until the marshaled clear in ClearData calls
    /// CompleteReset.
    /// </summary>
    void PerformReset()
    {
        IsResetting = true;

        Abort(EngineStatusCode.Reset);
        ClearData();

        //Set the project to start from page
        CurrentPage = State.SettingsSet.RuntimeSettings.StartFromPage;
        // Re-initializes the profile's handler with the current settings, whether or not the
        // engine is bound to settings.
        BooruProfile?.BooruAPIHandler?.Initialize(State.SettingsSet, BooruProfile);
        ResetRequested = false;
    }

    /// <summary>
    /// Empties the queue, the favorite flags and the id list, requests a batch clear and resets the
    /// search flags; the item list itself is cleared through Marshaller.MarshalTask.
    /// </summary>
    private void ClearData()
    {
        try
        {
            lock (OnQueue) { OnQueue.Clear(); }
            lock (FavoriteFlags) { FavoriteFlags.Clear(); }
            lock (ExistingPostIds) { ExistingPostIds.Clear(); }
            RequestClearState();
        }
        catch (Exception)
        {
            // If clearing threw, fresh lists replace the old ones so the reset still ends with
            // empty state.
            OnQueue = new();
            FavoriteFlags = new();
            ExistingPostIds = new();
        }
        finally
        {
            FinishedSearch = false;
            apiResponseTask = null;
            // Clearing IsInitialized makes a bound engine read the selected profile again on the
            // next tick.
            IsInitialized = false;
            FailingToReadLocal = false;
            _ = Marshaller.MarshalTask(() =>
            {
                try
                {
                    List<ImageDataItem> tempItems = null;
                    lock (Items)
                    {
                        // A copy is taken under the lock so the removed items can still have their
                        // bitmaps switched off after the collection is emptied.
                        tempItems = new List<ImageDataItem>(Items);
                        Items.Clear();
                    }
                    StatusMessage = string.Empty;
                    foreach (var item in tempItems)
                    {
                        item.Thumbnail.BitmapEnabled = false;
                        item.MediumImage.BitmapEnabled = false;
                        item.LargeImage.BitmapEnabled = false;
                        item.ZoomImage.BitmapEnabled = false;
                        item.FullImage.BitmapEnabled = false;
                    }
                }
                catch (Exception) { }
                finally
                {
                    // CompleteReset runs even if clearing failed, so the engine restarts after
                    // every reset.
                    CompleteReset();
                }
            });
        }
        // Called again outside the try so the batch clear is requested even when the try block
        // threw before reaching its own call.
        RequestClearState();
    }

    /// <summary>
    /// Ends the reset and restarts the loop; reached only from the marshaled clear in ClearData.
    /// </summary>
    void CompleteReset()
    {
        IsResetting = false;
        Start(true);
    }


    /// <summary>
    /// Only marks the request; the clear itself happens in the next SaveCurrentState that passes
    /// its first checks.
    /// </summary>
    protected internal void RequestClearState()
    {
        _clearStateRequested = true;
    }
    #endregion
}
