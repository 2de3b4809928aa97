/*
 * Queues, runs and restores file downloads for image items, keeping each DownloadInfo in one of
 * four static lists (pending, active, finished, cancelled) plus the shared
 * DownloadsSummary.Downloads list that is shown to the user. Initialize must run first: it reads
 * the saved id counter and the saved JSON records, adds finished ones back to the summary and
 * hands unfinished ones back to the pending queue. Until then AddNewDownload and
 * StartIfPendingAndNotBusy do nothing. AddNewDownload puts a new item on the pending list,
 * StartIfPendingAndNotBusy moves items to the active list up to the parallel limit and launches
 * StartDownload without awaiting it, and StartDownload ends each item through one of the
 * MarkDownloadAs methods. Booru profiles for viewing and downloading are chosen by matching hosts
 * against the profile list in the cloud settings.
 */
using Android.Content;
using Android.OS;
using BooruNav.Enums;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Models.Settings;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Common;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Services;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// Static class that handles all downloads.
    /// </summary>
    internal static class DownloadManager
    {
        #region FIELDS AND PROPERTIES
        /// <summary>
        /// Persisted counter saved as "di" in the Data folder, stored under the JSON key "ni"; in
        /// this class it is only read and written in FindPendingDownloads.
        /// </summary>
        internal class DownloadsTracker { [JsonProperty("ni")] internal int NextId { get; set; } = 1; }
        /// <summary>
        /// Last id handed out; AddPendingDownloads pre-increments it, so after each load the first
        /// queued item gets NextId + 1.
        /// </summary>
        private static int NextId { get; set; } = 1;

        /// <summary>
        /// Set only after Initialize's load pass; AddNewDownload, StartIfPendingAndNotBusy and
        /// ClearState check it before doing any work.
        /// </summary>
        internal static bool IsInitialized { get; private set; } = false;
        /// <summary>
        /// Shared list of every known download, newest first; HadAlreadyBeenQueuedOrDownloaded and
        /// AddPendingDownloads lock on this list itself while reading or changing it.
        /// </summary>
        internal static DownloadsSummary DownloadsSummary { get; set; } = new DownloadsSummary();
        /// <summary>
        /// Each of these lists is locked on itself before it is changed; where two are held
        /// together, activeDownloads is taken before pendingDownloads.
        /// </summary>
        private static List<DownloadInfo> pendingDownloads { get; set; } = new();
        private static List<DownloadInfo> cancelledDownloads { get; set; } = new();
        private static List<DownloadInfo> activeDownloads { get; set; } = new();
        private static List<DownloadInfo> finishedDownloads { get; set; } = new();
        /// <summary>
        /// Read from the device settings on every access, so a changed limit applies to the next
        /// StartIfPendingAndNotBusy call.
        /// </summary>
        private static int MaxParallelDownloads => State.SettingsSet.DeviceSettings.MaxParallelDownloads;
        /// <summary>
        /// Single-slot gate so that a FindPendingDownloads(false) call and ClearState run one at a
        /// time.
        /// </summary>
        private static SemaphoreSlim startupSemaphore = new SemaphoreSlim(1, 1);
        private static string uriPrefix = "file://";
        /// <summary>
        /// Maps a host name to its matched profile and is valid only for the CloudSettings instance
        /// stored beside it; SetOptimalBooruProfileForView swaps in a new dictionary when that
        /// instance changes.
        /// </summary>
        private static BooruNav.Models.Settings.CloudSettings _matchingCacheSettings;
        private static Dictionary<string, BooruProfile> _matchingCache;
        #endregion

        #region LOAD & CLEANUP
        /// <summary>
        /// Run this method at the startup, to trigger the automated re-start of the pending file downloads.
        /// </summary>
        internal static async Task Initialize()
        {
            // Runs without taking the semaphore; FindPendingDownloads catches its own errors, so
            // the flag below is set even if loading failed.
            await FindPendingDownloads(true).ConfigureAwait(false);

            IsInitialized = true;
        }
        internal static async Task ClearState(bool lockless = false)
        {
            // Before initialization only a lockless call goes on.
            if (!IsInitialized && !lockless) return;

            bool hasLock = false;
            // Taking and at once releasing the semaphore only waits until any
            // FindPendingDownloads(false) that holds it has finished; no list is cleared here.
            if (!lockless) { await startupSemaphore.WaitAsync().ConfigureAwait(false); hasLock = true; }
            if (hasLock) startupSemaphore.Release();
        }
        /// <summary>
        /// Sets the already-downloaded but not-logged downloads to DownloadsSummary.Downloads and loads back the interrupted or not started downloads.
        /// </summary>
        internal static async Task FindPendingDownloads(bool lockless)
        {
            // Reused for both folders: first the finished records in the documents "d" folder,
            // then the records in the pending-downloads folder.
            IEnumerable<(string NAME, DownloadInfo DOWNLOADINFO)> all = null;
            if (!lockless) await startupSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // If the downloads "database" is missing, create it.
                if (!await FileManager.ExistsAsync(AppFolder.Data, "di").ConfigureAwait(false))
                {
                    // First run: a fresh tracker is written so later loads find the file, and ids
                    // start from 1.
                    await SettingsManager.TrySaving(new DownloadsTracker()
                    {
                        NextId = 1,
                    }, null, AppFolder.Data, "di").ConfigureAwait(false);
                    NextId = 1;
                }
                else
                {
                    // Else load it.
                    var data = await SettingsManager.TryLoadingOrGetNew<DownloadsTracker>(AppFolder.Data, "di").ConfigureAwait(false);
                    // If a new tracker is returned instead of a saved one, its initializer gives
                    // NextId 1.
                    NextId = data.Object.NextId;
                }

                // If the downloads folder is missing, create it.
                if (!await FileManager.ExistsAsync(AppFolder.AppDocuments, "d").ConfigureAwait(false))
                    await FileManager.CreateOrOpenFolderAsync(AppFolder.AppDocuments, "d").ConfigureAwait(false);

                // Load the already-downloaded file info (so they are shown on the downloads list).
                all = await FileManager.ReadObjectsFromJsonFolderAsync<DownloadInfo>(AppFolder.AppDocuments, "d")
                    .ConfigureAwait(false);
                // First, delete rubbish.
                foreach ((string NAME, DownloadInfo DOWNLOADINFO) x in all.Where(x=>x.DOWNLOADINFO.ImageDataItem==null))
                {
                    // Records whose item did not deserialize carry no ImageDataItem and can't be
                    // shown or resumed, so their files are removed.
                    await FileManager.DeleteAsync(AppFolder.AppDocuments, x.NAME).ConfigureAwait(false);
                }
                // Then sort them.
                var downloads = all.Select(x=>x.DOWNLOADINFO).Where(x=>x.ImageDataItem!=null);
                // Assigns a profile to each restored item and lets that profile's handler patch it
                // before the items are shown.
                SetOptimalBooruProfileForView(downloads.Select(x=>x.ImageDataItem));
                if (downloads != null && downloads.Any())
                {
                    // Add update latest id as necessary.
                    foreach (DownloadInfo downloadInfo in downloads.OrderByDescending(x=>x.Id))
                    {
                        // Keeps NextId above every restored id. For example, with NextId 5 and ids
                        // 12 then 8 (descending), the first item raises NextId to 13 and 8 leaves
                        // it unchanged.
                        if (downloadInfo.Id > NextId) NextId = downloadInfo.Id + 1;
                        // The propagated item is stored back, so the record holds what Propagate
                        // returned.
                        downloadInfo.ImageDataItem = ImageDataItemPropagator.Propagate(downloadInfo.ImageDataItem);
                        downloadInfo.IsRestored = true;
                        // Items from the documents folder count as already finished: they are
                        // flagged as archived and notified finished before they join the summary
                        // list.
                        downloadInfo.LoggedTo = StatefulLocation.ArchiveFolder;
                        downloadInfo.NotifyFinished();
                        DownloadsSummary.Downloads.Add(downloadInfo);
                    }
                }

                // Load the not-yet-downloaded or failed downloads back to the local list of pending downloads.
                all = await FileManager.ReadObjectsFromJsonFolderAsync<DownloadInfo>(AppFolder.PendingDownloads, "")
                    .ConfigureAwait(false);
                // First, delete rubbish.
                foreach ((string NAME, DownloadInfo DOWNLOADINFO) x in all.Where(x => x.DOWNLOADINFO.ImageDataItem == null))
                {
                    await FileManager.DeleteAsync(AppFolder.AppDocuments, x.NAME).ConfigureAwait(false);
                }
                // Then sort them.
                IEnumerable<DownloadInfo> itemsList = all.Select(x => x.DOWNLOADINFO).Where(x => x.ImageDataItem != null);
                if (itemsList != null && itemsList.Any())
                {
                    List<DownloadInfo> downloadsToCancel = new();
                    // Add update latest id as necessary.
                    foreach (DownloadInfo downloadInfo in itemsList.OrderByDescending(x => x.Id))
                    {
                        // Same id bump as above, so ids from both folders stay below NextId;
                        // AddPendingDownloads later gives each of these items a new id anyway.
                        if (downloadInfo.Id > NextId) NextId = downloadInfo.Id + 1;
                        downloadInfo.ImageDataItem = ImageDataItemPropagator.Propagate(downloadInfo.ImageDataItem);
                        downloadInfo.IsRestored = true;
                        // Flags these records' location as ActiveFolder, unlike the finished ones
                        // above, which are flagged ArchiveFolder.
                        downloadInfo.LoggedTo = StatefulLocation.ActiveFolder;
                    }
                    if (itemsList != null)
                    {
                        itemsList = itemsList.Where(x => !downloadsToCancel.Contains(x));
                        SetOptimalBooruProfileForView(itemsList.Select(x=>x.ImageDataItem));
                        // Queued through the Marshaller rather than directly; AddPendingDownloads
                        // skips any item whose Uri already appears in DownloadsSummary.Downloads,
                        // such as one also found among the finished records.
                        Marshaller.MarshalTask(() => AddPendingDownloads(itemsList));
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    // On a load failure the state is reset through ClearState in lockless mode,
                    // since this call may hold the semaphore itself; any error from that reset is
                    // swallowed so it does not reach the caller.
                    await ClearState(true).ConfigureAwait(false);
                }
                catch { }
            }
            finally
            {
                // Released only when this call took the semaphore, matching the wait at the top.
                if (!lockless) startupSemaphore.Release();
            }
        }
        #endregion

        #region DOWNLOADINFO MANAGEMENT
        /// <summary>
        /// Set an ImageDataItem FullImage's uri & relative path if the file exists.
        /// This should be done for thumbnail images as well, but not for the other sizes.
        /// </summary>
        /// <param name="idi">The ImageDataItem for an Uri. For every other size, don't use this method.</param>
        /// <returns></returns>
        internal static async Task SetLocalUriAsync(BooruProfile booruProfile, ImageDataItem idi)
        {
            // Only the full-size image is checked; the destination path is rebuilt from the item
            // and the profile the same way a queued download computes it.
            BasicImageData bid = idi.FullImage;
            if (bid?.FileName == null) return;
            if (booruProfile?.Name == null) return;

            DownloadInfo downloadInfo = GetDownloadInfoFor(booruProfile, idi);
            // When the file is already there, the item is pointed at it; otherwise the item is
            // left untouched.
            if (await FileManager.ExistsAsync(AppFolder.Downloads, downloadInfo.DestinationPath))
            {
                bid.LocalUri = FileManager.GetItemAUri(AppFolder.Downloads, downloadInfo.DestinationPath);
                bid.LocalRelativePath = downloadInfo.DestinationPath;
            }
        }

        /// <summary>
        /// Uses the item's own cached flag when it is set; otherwise compares the full image Uri
        /// with each entry in DownloadsSummary.Downloads, without storing the result.
        /// </summary>
        internal static bool HadAlreadyBeenQueuedOrDownloaded(ImageDataItem idi)
        {
            if (idi == null) return false;
            if (!idi.HadAlreadyBeenDownloadedOrQueued.HasValue)
            {
                Uri uri = idi.FullImage.Uri;
                // Monitor locks are reentrant, so a call from AddPendingDownloads, which already
                // holds this same lock, does not block.
                lock (DownloadsSummary.Downloads) 
                    foreach (DownloadInfo di in DownloadsSummary.Downloads)
                        if (di.Uri.Equals(uri)) return true;
                return false;
            }
            return idi.HadAlreadyBeenDownloadedOrQueued.Value;
        }

        /// <summary>
        /// Builds the DownloadInfo for an item without queueing it: it cleans the file name, then
        /// picks the destination folder and name. The profile ID and UUID hints come from the
        /// currently selected profile, not from booruProfile, whose Name only sets the folder.
        /// </summary>
        private static DownloadInfo GetDownloadInfoFor(BooruProfile booruProfile, ImageDataItem idi = null)
        {
            BasicImageData bid = idi.FullImage;
            string fileName = bid.FileName;
            int extDotIndex = fileName.LastIndexOf('.');
            // A name with no extension borrows the MIME subtype; for example, "abc" with
            // "image/png" becomes "abc.png".
            if (extDotIndex == -1 && bid.MimeType != null && bid.MimeType.Contains('/'))
            {
                extDotIndex = fileName.Length;
                fileName = fileName + "." + bid.MimeType.Substring(bid.MimeType.IndexOf('/') + 1);
            }
            // Searches backward from the end over the part from the extension dot onward to cut
            // off a query string. For "abc.jpg?x=1" the dot is at 3, so indices 10 down to 3 are
            // searched, '?' is found at 7 and the name becomes "abc.jpg". With no dot the whole
            // name is searched.
            int questionMarkIndex = fileName.LastIndexOf('?', fileName.Length - 1, fileName.Length - Math.Max(extDotIndex, 0));
            if (questionMarkIndex != -1) fileName = fileName.Substring(0, questionMarkIndex);
                
            // When UseIDAsFilename is set, the name is the post id plus the cleaned extension;
            // otherwise the cleaned name goes through GetValidFilenameFor.
            return new DownloadInfo()
            {
                BooruProfileID = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.ID,
                BooruProfileUUID = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.UUID,
                DestinationFileName = idi.UseIDAsFilename ? idi.PostId.ToString() + Path.GetExtension(fileName) : FileManager.GetValidFilenameFor(fileName),
                DestinationFolder = DalbeNia.BooruClient.Utilities.ToValidFolderName(booruProfile.Name),
                ImageDataItem = idi
            };
        }
        
        /// <summary>
        /// Returns false before initialization, for a null item or an unnamed profile, and when the
        /// item is already queued or downloaded.
        /// </summary>
        internal static bool AddNewDownload(BooruProfile booruProfile, ImageDataItem idi)
        {
            if (!IsInitialized) return false;
            if (idi == null) return false;
            if (booruProfile?.Name == null) return false;

            DownloadInfo downloadInfo = GetDownloadInfoFor(booruProfile, idi);
            // Logged before queueing; the duplicate check happens afterward, inside
            // AddPendingDownloads.
            downloadInfo.LogToFile();
            return AddPendingDownload(downloadInfo);
        }

        private static bool AddPendingDownload(DownloadInfo downloadInfo)
        {
            if (downloadInfo == null) return false;
            return AddPendingDownloads(new DownloadInfo[] { downloadInfo });
        }
        /// <summary>
        /// Returns true only if none of the given items was a duplicate; duplicates are skipped
        /// while the rest are still queued.
        /// </summary>
        private static bool AddPendingDownloads(IEnumerable<DownloadInfo> downloadInfos)
        {
            if (downloadInfos == null) return false;
            bool success = true;
            lock (pendingDownloads)
            {
                // Both locks are held, so the duplicate check and the insert can't interleave with
                // another caller adding the same Uri.
                lock (DownloadsSummary.Downloads)
                    foreach (DownloadInfo downloadInfo in downloadInfos)
                    {
                        // If it had already been queued or downloaded...
                        if (HadAlreadyBeenQueuedOrDownloaded(downloadInfo.ImageDataItem))
                        {
                            success = false;
                            continue;
                        }
                        // Every queued item gets a fresh id, restored ones included. It is
                        // inserted at the front of the summary so the newest appears first, and it
                        // goes to the back of the pending queue, so items start in the order they
                        // were queued.
                        downloadInfo.Id = ++NextId;
                        DownloadsSummary.Downloads.Insert(0, downloadInfo);
                        pendingDownloads.Add(downloadInfo);
                    }
                // One refresh for the whole batch instead of one per item.
                DownloadsSummary.Refresh();
            }
            return success;
        }
        #endregion

        #region DOWNLOADS LIFECYCLE
        /// <summary>
        /// Start pending download if there is no active download, and if there are no current busy downloads.
        /// </summary>
        internal static int StartIfPendingAndNotBusy()
        {
            // Returns 0 without starting anything when not initialized or when downloads cannot be
            // saved.
            if (!IsInitialized || !FileManager.CanSaveDownloads) return 0;
            lock (activeDownloads)
            {
                lock (pendingDownloads)
                {
                    // Fills the free slots from the front of the pending queue: with a limit of 3,
                    // one active and five pending, two items start and the method returns 3.
                    for (int i = activeDownloads.Count; pendingDownloads.Count > 0 && i < MaxParallelDownloads; i++)
                    {
                        DownloadInfo downloadInfo = pendingDownloads[0];
                        pendingDownloads.RemoveAt(0);
                        if (downloadInfo.IsPending)
                        {
                            activeDownloads.Add(downloadInfo);
                            // Not awaited. StartDownload runs synchronously up to its first await
                            // while these locks are held, and reentrant locking lets its own list
                            // updates go through; the rest runs in the background.
                            StartDownload(downloadInfo).ConfigureAwait(false);
                        }
                        else
                        {
                            throw new Exception("A DOWNLOAD WAS ALREADY FINISHED BEFORE STARTING!!??");
                        }
                    }
                }
            }
            // Reports how many items are still waiting after this round.
            return pendingDownloads.Count;
        }
        /// <summary>
        /// Perform all the necessary tasks to make a download occur.
        /// </summary>
        /// <param name="downloadInfo"></param>
        internal static async Task StartDownload(DownloadInfo downloadInfo)
        {
            // A locked or cancelling item is not started, so the same download never runs twice at
            // once; it gives back its slot and is marked cancelled or queued again.
            if (downloadInfo.IsLocked || downloadInfo.IsCancelling)
            {
                lock (activeDownloads) activeDownloads.Remove(downloadInfo);
                if (downloadInfo.IsCancelling) MarkDownloadAsCancelled(downloadInfo);
                else lock (pendingDownloads) pendingDownloads.Add(downloadInfo);
                return;
            }
            
            // Locks the item for the length of this run; each path below ends by calling Unlock.
            downloadInfo.LockAndNotifyDownloadStarting();
            // If no token is available, the item goes back through MarkDownloadAsPending after a
            // 100 ms pause, which requeues or cancels it depending on CanAutoRetry.
            if (!downloadInfo.TryGetCancellationToken(out CancellationToken ct))
            {
                await Task.Delay(100).ConfigureAwait(false);
                lock (activeDownloads) activeDownloads.Remove(downloadInfo);
                MarkDownloadAsPending(downloadInfo);
                downloadInfo.Unlock();
                return;
            }

            string errorMessage = null;
            bool wasCancelledByUserExplicitly = false;
            bool wasFinished = false;
            bool wasNotAndShouldNotRetry = false;

            try
            {
                // If download should start by itself (and not explicit user action)
                // wait for a little bit to double check notifications are really personnal.
                if (!ct.IsCancellationRequested) await Task.Delay(3000).ConfigureAwait(false);

                // Create the folder if it's missing.
                await FileManager.CreateOrOpenFolderAsync(AppFolder.Downloads, downloadInfo.DestinationFolder);

                // Check if the file is downloaded to the final location.
                bool exists = await FileManager.ExistsAsync(AppFolder.Downloads, downloadInfo.DestinationPath).ConfigureAwait(false);
                // Measured once, when the file is already present and MeasuredFile is still false.
                if (exists && !downloadInfo.MeasuredFile) await downloadInfo.ForceMeasureIfDownloadedAsync().ConfigureAwait(false);
                // With the ad-free and local-content options on, an item whose file already exists
                // is pointed at the local copy.
                if ((State.IAPManager?.IsAdFree ?? false) && State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable == true && exists && downloadInfo.ImageDataItem.FullImage.LocalUri == null)
                {
                    // The clone is taken before LocalUri is set: a JSON round trip, depropagated,
                    // then propagated. It replaces downloadInfo.ImageDataItem at the end of this
                    // block, while the previous instance keeps the local path.
                    ImageDataItem idiToPropagate = ImageDataItemPropagator.Propagate(ImageDataItemPropagator.DepropagateClone(downloadInfo.ImageDataItem, JsonConvert.DeserializeObject<ImageDataItem>(JsonConvert.SerializeObject(downloadInfo.ImageDataItem))));
                    // BitmapEnabled is switched off around the path change and switched back on
                    // afterward, but only when it was on.
                    bool bitmapEnabled = downloadInfo.ImageDataItem.FullImage.BitmapEnabled;
                    if (bitmapEnabled) downloadInfo.ImageDataItem.FullImage.BitmapEnabled = false;
                    downloadInfo.ImageDataItem.FullImage.LocalUri = FileManager.GetItemAUri(AppFolder.Downloads, downloadInfo.DestinationPath);
                    downloadInfo.ImageDataItem.FullImage.LocalRelativePath = downloadInfo.DestinationPath;
                    if (bitmapEnabled) downloadInfo.ImageDataItem.FullImage.BitmapEnabled = bitmapEnabled;
                    downloadInfo.ImageDataItem = idiToPropagate;
                }

                downloadInfo.NotifyStarting();

                // If it's restored from last shutdown... let's flicker a bit less...
                if (downloadInfo.IsRestored && DateTime.Now < State.StartupTime.AddSeconds(10)) await Task.Delay(7000).ConfigureAwait(false);

                // If it just failed... let's flicker a bit less...
                if (downloadInfo.IsFaulted) await Task.Delay(RandomGenerator.GetRandom(3400, 17700)).ConfigureAwait(false);

                // Cancellation is checked only here and during the HTTP transfer, so a cancel made
                // during the delays above takes effect at this point.
                if (ct.IsCancellationRequested) { wasCancelledByUserExplicitly = true; }
                else
                {
                    // A file already at the destination counts as finished without downloading.
                    if (exists) { wasFinished = true; wasNotAndShouldNotRetry = false; }
                    else
                    {
                        // IF THE URL BELONGS TO FILES OF CACHED ORIGIN, THEN... USE THE CACHE, INSTEAD.
                        {
                            // Cached bytes are written straight to the final path, not to a .part
                            // file, with progress reported as 0 and then 100 percent.
                            byte[] cachedBytes = LruCache.Lookup(downloadInfo.Uri);
                            if (cachedBytes != null)
                            {
                                downloadInfo.NotifyInProgress(0, cachedBytes.Length, 0);
                                await FileManager.CreateFileAsyncSafe(AppFolder.Downloads, downloadInfo.DestinationPath, cachedBytes).ConfigureAwait(false);
                                downloadInfo.NotifyInProgress(cachedBytes.Length, cachedBytes.Length, 100);
                                wasFinished = true;
                                wasNotAndShouldNotRetry = false;
                            }
                            else
                            {
                                // The profile comes from the ID hints or the host, with the
                                // selected profile as the fallback.
                                BooruProfile booruProfile = GetOptimalBooruProfileForDownload(downloadInfo, State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem);
                                HttpClient client = booruProfile == null ? null : await booruProfile.BooruAPIHandler.GetHttpClientAsync().ConfigureAwait(false);
                                if (client != null)
                                {
                                    // Data goes to DestinationPath plus ".part", and
                                    // MarkDownloadAsFinished renames it to the final name, so an
                                    // interrupted transfer leaves no partial file under the final
                                    // name.
                                    using (Stream fileHandle = await FileManager.CreateFileStreamAsync(AppFolder.Downloads, downloadInfo.DestinationPath + ".part").ConfigureAwait(false))
                                    using (var client2 = new HttpClientDownloadWithProgress(client, booruProfile?.BooruAPIHandler?.GetImageRequestTo(downloadInfo.Uri), ct, fileHandle))
                                    {
                                        downloadInfo.NotifyStarting();
                                        // The callback maps the downloader's argument order
                                        // (total, downloaded, percent) onto NotifyInProgress's
                                        // order (downloaded, total, percent).
                                        client2.ProgressChanged += new HttpClientDownloadWithProgress.ProgressChangedHandler((totalBytes, downloadedBytes, percentage) => downloadInfo.NotifyInProgress(downloadedBytes, totalBytes, percentage));
                                        var result = await client2.StartDownload().ConfigureAwait(false);
                                        try
                                        {
                                            // Downloaded finishes; InvalidMediaFile is retried
                                            // through the failed-then-pending path;
                                            // LocationUnreachable ends as invalid; any other
                                            // status is treated as a user cancel.
                                            switch (result.Status)
                                            {
                                                case DownloadResultStatus.Downloaded:
                                                    wasFinished = true;
                                                    wasNotAndShouldNotRetry = false;
                                                    break;
                                                case DownloadResultStatus.InvalidMediaFile:
                                                    wasFinished = false;
                                                    wasNotAndShouldNotRetry = false;
                                                    errorMessage = result.ErrorMessage;
                                                    break;
                                                case DownloadResultStatus.LocationUnreachable:
                                                    wasFinished = false;
                                                    wasNotAndShouldNotRetry = true;
                                                    errorMessage = result.ErrorMessage;
                                                    break;
                                                default:
                                                    wasCancelledByUserExplicitly = true;
                                                    break;
                                            }
                                        }
                                        finally
                                        {
                                            // The result is disposed even if the status handling
                                            // throws.
                                            if (result != null) result.Dispose();
                                        }
                                    }
                                }
                                else
                                {
                                    // No profile or no HttpClient: the item ends as invalid rather
                                    // than being requeued.
                                    wasFinished = false;
                                    wasNotAndShouldNotRetry = true;
                                    errorMessage = "Missing profile for the source site.";
                                }
                            }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Write permission errors are not retried.
                wasFinished = false;
                wasNotAndShouldNotRetry = true;
                errorMessage = "Unable to write the file (write permissions denied on the download folder).";
            }
            catch (Exception ex)
            {
                // Any other exception also ends the item as invalid with a generic message; the
                // exception text is not kept.
                wasFinished = false;
                wasNotAndShouldNotRetry = true;
                errorMessage="Unexpected error";
            }

            try
            {
                // The item leaves the active list before its final state is set, which frees its
                // slot for the next StartIfPendingAndNotBusy.
                lock (activeDownloads) activeDownloads.Remove(downloadInfo);
                if (wasCancelledByUserExplicitly)
                {
                    MarkDownloadAsCancelled(downloadInfo);
                }
                else
                {
                    if (wasFinished)
                    {
                        await MarkDownloadAsFinished(downloadInfo);
                    }
                    else
                    {
                        if (!wasFinished)
                        {
                            if (wasNotAndShouldNotRetry)
                            {
                                MarkDownloadAsInvalid(downloadInfo, errorMessage);
                            }
                            else
                            {
                                // Retryable failure: the message is shown through NotifyFaulted
                                // when there is one, then MarkDownloadAsPending requeues the item
                                // if CanAutoRetry allows it, or cancels it.
                                if (errorMessage != null) MarkDownloadAsFailed(downloadInfo, errorMessage);
                                MarkDownloadAsPending(downloadInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            errorMessage = null;

            // Released only after the final state is set; until then, a second StartDownload on
            // this item just sends it back.
            downloadInfo.Unlock();
        }
        /// <summary>
        /// Called when a download is interrupted due to external reasons.
        /// </summary>
        /// <param name="downloadInfo">The DownloadInfo</param>
        /// <param name="errorMessage">The error message giving the download failure cause</param>
        internal static void MarkDownloadAsFailed(DownloadInfo downloadInfo, string errorMessage)
        {
            // Only removes the item from the active list and notifies; requeueing is left to the
            // caller, as StartDownload does with MarkDownloadAsPending.
            lock (activeDownloads) activeDownloads.Remove(downloadInfo);
            downloadInfo.NotifyFaulted(errorMessage ?? "FAILED");
        }
        internal static void MarkDownloadAsInvalid(DownloadInfo downloadInfo, string errorMessage)
        {
            lock (activeDownloads) activeDownloads.Remove(downloadInfo);
            // Invalid items are neither requeued nor unlogged here.
            downloadInfo.NotifyInvalid(errorMessage);
        }
        internal static void MarkDownloadAsPending(DownloadInfo downloadInfo, bool forceRetry = false)
        {
            // The non-short-circuit | gives the same result as || here; forceRetry requeues even
            // when auto-retry is not allowed.
            if (downloadInfo.CanAutoRetry | forceRetry)
            {
                downloadInfo.NotifyQueued();
                lock (pendingDownloads) pendingDownloads.Add(downloadInfo);
                // The record is logged again with its queued state.
                downloadInfo.LogToFile();
            }
            else
            {
                // Items that may not retry end as cancelled, which also unlogs them.
                MarkDownloadAsCancelled(downloadInfo);
            }
        }
        private static async Task MarkDownloadAsFinished(DownloadInfo downloadInfo)
        {
            // Repeated calls are ignored once the status is Finished.
            if (downloadInfo.Status == DownloadStatus.Finished) return;

            downloadInfo.NotifyFinished();
            lock (finishedDownloads) finishedDownloads.Add(downloadInfo);

            // The .part file exists only after an HTTP transfer. An older file at the final path
            // is deleted first, then the .part file is renamed; RenameAsync gets only the new file
            // name, not a path.
            if (await FileManager.ExistsAsync(AppFolder.Downloads, downloadInfo.DestinationPath + ".part"))
            {
                if (await FileManager.ExistsAsync(AppFolder.Downloads, downloadInfo.DestinationPath))
                    await FileManager.DeleteAsync(AppFolder.Downloads, downloadInfo.DestinationPath);
                await FileManager.RenameAsync(AppFolder.Downloads, downloadInfo.DestinationPath + ".part", downloadInfo.DestinationFileName);
            }

            // Update the last download date.
            try
            {
                // Timestamp failures are ignored and do not change the outcome.
                await FileManager.UpdateModifiedTimestampAsync(AppFolder.Downloads, downloadInfo.DestinationPath);
            }
            catch { }


            // Refresh media store on Android.
            if ((int)global::Android.OS.Build.VERSION.SdkInt < 29)
            {
                // Below API level 29 the file is announced to the media scanner by a broadcast.
                var mediaScanIntent = new Intent(Intent.ActionMediaScannerScanFile);
                mediaScanIntent.SetData(FileManager.GetItemAUri(AppFolder.Downloads, downloadInfo.DestinationPath));
                Platform.AppContext.SendBroadcast(mediaScanIntent);
            }

            // Patch the Item to make it point to the file...
            if ((State.IAPManager?.IsAdFree ?? false) && State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable == true)
            {
                // Same ad-free and local-content condition as in StartDownload: the full image is
                // pointed at the downloaded file.
                downloadInfo.ImageDataItem.FullImage.LocalUri = FileManager.GetItemAUri(AppFolder.Downloads, downloadInfo.DestinationPath);
                downloadInfo.ImageDataItem.FullImage.LocalRelativePath = downloadInfo.DestinationPath;

                try { await ImageDataItemPropagator.LocalImagePropagateAsync(downloadInfo.ImageDataItem).ConfigureAwait(false); } catch { }

                // Reload the span if it doesn't uses a local Uri.
                foreach (BasicImageData bid in new BasicImageData[] { downloadInfo.ImageDataItem.MediumImage, downloadInfo.ImageDataItem.LargeImage, downloadInfo.ImageDataItem.ZoomImage, downloadInfo.ImageDataItem.FullImage })
                {
                    // By operator precedence this reads: same Uri as the thumbnail, OR (no bitmap
                    // AND enabled). Switching BitmapEnabled off and back on makes each such size
                    // load again from the new source.
                    if (bid.Uri == downloadInfo.ImageDataItem.Thumbnail.Uri || bid.Bitmap == null && bid.BitmapEnabled)
                    {
                        if (bid.BitmapEnabled) { bid.BitmapEnabled = false; bid.BitmapEnabled = true; }
                    }
                }
            }
            // The record is removed from the log once the item is finished; the text given is what
            // gets reported if that removal fails.
            downloadInfo.UnlogFromFile("Cannot mark as finished (will retry on app restart)");
        }
        internal static void MarkDownloadAsCancelled(DownloadInfo downloadInfo, string statusText = null)
        {
            // Repeated cancels are ignored.
            if (downloadInfo.Status == DownloadStatus.Cancelled) return;

            downloadInfo.NotifyCancelled();
            lock (cancelledDownloads) cancelledDownloads.Add(downloadInfo);

            // Remove the downloadInfo from the file, if it was logged there previously (it version of it at least).
            downloadInfo.UnlogFromFile("Could not remove from pending");
        }
        internal static void MarkDownloadAsFaulted(DownloadInfo downloadInfo, string statusText = null)
        {
            // Only notifies; no list is changed, and a null text keeps the current status text.
            downloadInfo.NotifyFaulted(statusText ?? downloadInfo.StatusText);
        }
        #endregion

        #region BOORU PROFILE LOADBALANCING
        /// <summary>
        /// Tries to set an optimal BooruProfile if the ImageDataItem is not already patched (in both full & preview modes).
        /// If the uri host could not be matched or the profile is no longer available in the user state, sets to the fallbackBooruProfile if provided.
        /// </summary>
        /// <param name="idis">The IEnumerable to update</param>
        /// <param name="fallbackBooruProfile"></param>
        internal static void SetOptimalBooruProfileForView(IEnumerable<ImageDataItem> idis, BooruProfile fallbackBooruProfile = null)
        {
            // Reset the host matching cache whenever the settings change.
            if (_matchingCacheSettings != State.SettingsSet.CloudSettings)
            {
                // Compared by reference, so a new CloudSettings instance discards every cached
                // match.
                _matchingCacheSettings = State.SettingsSet.CloudSettings;
                _matchingCache = new Dictionary<string, BooruProfile>();
            }
            // A local copy, so the loop keeps using one dictionary even if the static field is
            // swapped meanwhile.
            Dictionary<string, BooruProfile> matchingCache = _matchingCache;

            lock (State.SettingsSet.CloudSettings.BooruProfiles)
            {
                foreach (ImageDataItem idi in idis)
                {
                    // The host comes from the item's booru reference when there is one, otherwise
                    // from the full image Uri.
                    string fqdn = idi.BooruReference?.Fqdn ?? idi.FullImage.Uri.Host;
                    // Cached hosts skip matching; only matches from the profile list are cached,
                    // not temporary or fallback profiles.
                    if (matchingCache.TryGetValue(fqdn, out BooruProfile cachedProfile))
                    {
                        idi.BooruProfile = cachedProfile;
                        continue;
                    }
                    foreach (BooruProfile bp in State.SettingsSet.CloudSettings.BooruProfiles)
                    {
                        // Suffix match: "img.example.net" matches a profile whose FQDN is
                        // "example.net"; the first profile in list order wins.
                        if (fqdn.EndsWith(bp.FQDN)) { idi.BooruProfile = bp; matchingCache[fqdn] = bp; break; }
                    }
                    if (idi.BooruProfile == null)
                    {
                        // Try matching a profile on the parent domain (except for shared hosts).
                        if (!fqdn.EndsWith(".booru.org"))
                        {
                            string[] hostParts = fqdn.Split(".");
                            if (hostParts.Length >= 3)
                            {
                                string parentDomain = fqdn.Substring(hostParts[0].Length + 1);
                                foreach (BooruProfile bp in State.SettingsSet.CloudSettings.BooruProfiles)
                                {
                                    if (bp.Fqdn.EndsWith(parentDomain) && (bp.Fqdn.Length <= parentDomain.Length || bp.Fqdn[bp.Fqdn.Length - parentDomain.Length - 1] == '.'))
                                    {
                                        idi.BooruProfile = bp;
                                        matchingCache[fqdn] = bp;
                                        break;
                                    }
                                }
                            }
                        }
                        // Still unmatched: a temporary profile built from the reference is tried,
                        // and only then the fallback, which may be null.
                        if (idi.BooruProfile == null && idi.BooruReference != null) idi.BooruProfile = BooruAPIHandlersManager.GetTemporaryProfileFor(idi.BooruReference);
                        if (idi.BooruProfile == null)
                            idi.BooruProfile = fallbackBooruProfile;
                    }
                }
            }

            // Patching happens outside the profiles lock, once for each item that ended up with a
            // handler.
            foreach (ImageDataItem idi in idis)
            {
                if (idi.BooruProfile?.BooruAPIHandler != null)
                    idi.BooruProfile.BooruAPIHandler.PatchItem(idi);
            }
        }

        /// <summary>
        /// Gets the profile most suited for the downloadInfo argument, using BooruID hints and Host matching.
        /// </summary>
        private static BooruProfile DoGetOptimalBooruProfileForDownload(DownloadInfo downloadInfo, BooruProfile fallbackBooruProfile = null)
        {
            // The ID hints are checked before host matching, so a download stays with the profile
            // that was selected when it was queued, as long as that profile is still in the list.
            lock (State.SettingsSet.CloudSettings.BooruProfiles)
            {
                // The first, most optimal, profile is the one which exact ID is set in the Hints
                foreach (BooruProfile bp in State.SettingsSet.CloudSettings.BooruProfiles)
                {
                    // Pass 1: both ID and UUID are equal.
                    if (downloadInfo.BooruProfileID == bp.ID && downloadInfo.BooruProfileUUID == bp.UUID) return bp;
                }

                // The second profile is the one which ID is set in the Hints (but not the UUID).
                foreach (BooruProfile bp in State.SettingsSet.CloudSettings.BooruProfiles)
                {
                    // Pass 2: the ID alone is equal.
                    if (downloadInfo.BooruProfileID == bp.ID) return bp;
                }

                // Third option, if you have multiple profiles corresponding to the same source site... use the first found.
                foreach (BooruProfile bp in State.SettingsSet.CloudSettings.BooruProfiles)
                {
                    // Pass 3: host suffix match, taking the first profile in list order.
                    if (downloadInfo.Uri.Host.EndsWith(bp.FQDN)) return bp;
                }
            }

            // If none of the previous worked, use the fallback.
            return fallbackBooruProfile;
        }
        /// <summary>
        /// Gets the profile most suited for the downloadInfo argument, using BooruID hints and Host matching.
        /// It also updates the downloadInfo.ImageDataItem with the found profile.
        /// </summary>
        internal static BooruProfile GetOptimalBooruProfileForDownload(DownloadInfo downloadInfo, BooruProfile fallbackBooruProfile = null)
        {
            // The chosen profile's handler patches the item before the download uses it.
            BooruProfile profile = DoGetOptimalBooruProfileForDownload(downloadInfo, fallbackBooruProfile);
            if (profile?.BooruAPIHandler != null) profile.BooruAPIHandler.PatchItem(downloadInfo.ImageDataItem);
            return profile;
        }
        #endregion
    }
}
