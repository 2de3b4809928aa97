/*
 * Holds one image's metadata (byte size, dimensions, MIME type, remote Uri and an optional local
 * file) and loads a decoded Android Bitmap for it on demand. Media-kind flags come from the file
 * extension or MIME suffix and are cached in nullable fields until LocalUri changes. Reading
 * Bitmap or enabling BitmapEnabled calls UpdateBitmap. That may first look for a gallery copy,
 * then queues either an immediate decode of LruCache bytes or a pending fetch from the local file
 * or network through OperationsManager. Each fetch reads the stream's dimensions, rewinds and
 * decodes a resized bitmap. Disabling cancels the fetch and recycles the bitmap.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Android.Graphics;

using BooruNav;
using BooruNav.Android;
using BooruNav.Android.PlatformUtils;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Services;

using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Models;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;

using Newtonsoft.Json;

namespace DalbeNia.Booru.Models
{
    /// <summary>
    /// Registers the type with the Android runtime under the given Java name; OptIn means only
    /// members marked JsonProperty are serialized.
    /// </summary>
    [global::Android.Runtime.Register("boorunav.Models.NonBindable.BasicImageData")]
    [JsonObject(MemberSerialization.OptIn)]
    public class BasicImageData : ObservableObject
    {
        /// <summary>
        /// Supplies the profile and item that LookForFileInGalleryAsync passes to
        /// DownloadManager.SetLocalUriAsync, so it must be set before a lookup reaches that call.
        /// </summary>
        internal ImageDataItem ImageDataItem { get; set; }

        [JsonProperty("sib")]
        public int? SizeInBytes { get; set; }

        /// <summary>
        /// Width and Height are overwritten by UseBitmapStream with the decoded dimensions when
        /// those are positive, and they feed Pixels and the display and decode sizes.
        /// </summary>
        [JsonProperty("x")]
        public double Width { get; set; }
        [JsonProperty("y")]
        public double Height { get; set; }
        /// <summary>
        /// Matched by suffix in the media-kind checks, so "image/gif" counts as GIF;
        /// UseBitmapStream replaces it with the type detected from the stream.
        /// </summary>
        [JsonProperty("mt")]
        public string MimeType { get; set; }

        [JsonProperty("u")]
        public Uri Uri { get; set; }
        public string Url => Uri?.AbsoluteUri;

        /// <summary>
        /// Path inside AppFolder.Images that is read for local loads; it is preferred over Uri when
        /// the extension is derived.
        /// </summary>
        [JsonIgnore]
        internal string LocalRelativePath { get; set; }
        private string _filenameExtension;
        private string LowercaseFilenameExtension
        {
            get
            {
                if (_filenameExtension != null)
                    return _filenameExtension;
                // With no source the empty string is returned without caching, so a Uri assigned
                // later is still seen.
                if (LocalUri == null && Uri == null)
                    return string.Empty;

                var name = LocalRelativePath ?? Uri.ToString();

                if (name.Contains("/"))
                    name = name.Substring(name.LastIndexOf("/") + 1);
                if (name.Contains("\\"))
                    name = name.Substring(name.LastIndexOf("\\") + 1);
                if (name.Contains("?"))
                    name = name.Substring(0, name.IndexOf("?"));

                return _filenameExtension = global::System.IO.Path.HasExtension(name) ? global::System.IO.Path.GetExtension(name).ToLower() : string.Empty;
            }
        }
        /// <summary>
        /// Clears the cached media-kind flags only when the value actually changes to a non-null
        /// Uri, so they are recomputed for the new source; assigning null keeps the old flags.
        /// </summary>
        [JsonIgnore]
        internal Android.Net.Uri LocalUri
        {
            get => localUri;
            set
            {
                var result = SetProperty(ref localUri, value);
                if (result && value != null)
                {
                    isAnimated = null;
                    isGif = null;
                    isWebM = null;
                    isMP4 = null;
                    isOSCompatibleVideo = null;
                    isOSCompatibleMedia = null;
                }
            }
        }
        private Android.Net.Uri localUri;
        /// <summary>
        /// Null in each of these means the matching property has not been computed yet.
        /// </summary>
        private bool? isAnimated;
        private bool? isGif;
        private bool? isWebM;
        private bool? isMP4;
        private bool? isOSCompatibleVideo;
        private bool? isOSCompatibleMedia;

        internal bool IsAnimated
        {
            get
            {
                // Animated means GIF, WebM or MP4.
                return isAnimated ?? (this.isAnimated = IsGif || IsWebM || IsMP4).Value;
            }
        }
        internal bool IsGif
        {
            get
            {
                // False when neither LocalUri nor Uri is set, regardless of MimeType.
                return isGif ?? (this.isGif = (LocalUri != null || Uri != null)
                    && (LowercaseFilenameExtension.Equals(".gif", StringComparison.Ordinal)
                    || (MimeType != null && MimeType.EndsWith("gif")))).Value;
            }
        }
        internal bool IsWebM
        {
            get
            {
                return isWebM ?? (this.isWebM = (LocalUri != null || Uri != null) && (LowercaseFilenameExtension.Equals(".webm", StringComparison.Ordinal) || (MimeType != null && MimeType.EndsWith("webm")))).Value;
            }
        }
        internal bool IsMP4
        {
            get
            {
                return isMP4 ?? (this.isMP4 = (LocalUri != null || Uri != null) && (LowercaseFilenameExtension.Equals(".mp4", StringComparison.Ordinal) || (MimeType != null && MimeType.EndsWith("mp4")))).Value;
            }
        }
        internal bool IsOSCompatibleVideo
        {
            get
            {
                // True for WebM or MP4 shown by the BooruNav handler; since DisplayHandler picks
                // BooruNav for any non-GIF, this holds unless a handler was assigned explicitly.
                return isOSCompatibleVideo ?? (this.isOSCompatibleVideo = !IsGif && IsAnimated && DisplayHandler == DisplayHandler.BooruNav).Value;
            }
        }
        internal bool IsOSCompatibleMedia
        {
            get
            {
                // Extension checks compare against an already lowercased value, while MIME checks
                // are case-sensitive suffix matches, e.g. MimeType "image/png" with no extension
                // gives true.
                return isOSCompatibleMedia ?? (this.isOSCompatibleMedia = (IsGif ||
                        IsOSCompatibleVideo ||
                        LowercaseFilenameExtension.Equals(".jpg", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("jpg")) ||
                        LowercaseFilenameExtension.Equals(".jpeg", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("jpeg")) ||
                        LowercaseFilenameExtension.Equals(".bmp", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("bmp")) ||
                        LowercaseFilenameExtension.Equals(".png", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("png")) ||
                        LowercaseFilenameExtension.Equals(".webp", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("webp")) ||
                        LowercaseFilenameExtension.Equals(".heif", StringComparison.Ordinal) ||
                        (MimeType != null && MimeType.EndsWith("heif")))).Value;
            }
        }

        /// <summary>
        /// Set when a network download is stored in LruCache; cleared, with the cache entry
        /// removed, when the image is loaded from its local file.
        /// </summary>
        private bool IsCached { get; set; }

        /// <summary>
        /// Passed to LruCache.Store; derived types can override it.
        /// </summary>
        internal virtual CacheType CacheType => CacheType.None;

        /// <summary>
        /// Payload queued with OperationsManager for one load attempt; Equals also matches the
        /// owning BasicImageData in either direction, and GetHashCode needs BasicImageData.Uri to
        /// be non-null.
        /// </summary>
        private class BitmapRequestInfo
        {
            /// <summary>
            /// Cached bytes for an immediate decode; left null for file or network fetches.
            /// </summary>
            internal byte[] Bytes { get; set; }
            /// <summary>
            /// Delay in milliseconds already waited before this retry, 0 on a first attempt.
            /// </summary>
            internal int DelayDueToRetrying { get; set; }
            internal BasicImageData BasicImageData { get; set; }
            /// <summary>
            /// Filled in by GetNetworkBitmapStream from the image's token source; cache decodes
            /// keep the default token, which is never cancelled.
            /// </summary>
            internal CancellationToken CancellationToken { get; set; }

            public override bool Equals(object obj)
            {
                return base.Equals(obj) || BasicImageData.Equals(obj) || (obj != null && obj.Equals(BasicImageData));
            }

            public override int GetHashCode()
            {
                return BasicImageData.Uri.GetHashCode() + (int)BasicImageData.VisualContentType;
            }
        }

        public Bitmap Bitmap
        {
            get
            {
                // Every read starts UpdateBitmap without awaiting it, so the returned field may
                // still be null until a decode finishes and the setter raises the change.
                UpdateBitmap(BitmapEnabled).ConfigureAwait(false);
                return bitmap;
            }
            private set
            {
                SetProperty(ref bitmap, value);
                // Keeps BitmapLoaded in step with whether a bitmap is held.
                BitmapLoaded = value != null;
            }
        }
        private Bitmap bitmap;
        public bool BitmapEnabled
        {
            get => bitmapEnabled;
            set
            {
                // Changes are ignored once CannotLoad is set or when the format is not
                // OS-compatible media.
                if (!CannotLoad && IsOSCompatibleMedia)
                {
                    if (SetProperty(ref bitmapEnabled, value))
                    {
                        // True queues a load; false cancels and releases the bitmap.
                        UpdateBitmap(bitmapEnabled);
                    }
                }
            }
        }
        private bool bitmapEnabled;

        /// <summary>
        /// When true, UpdateBitmap can decode from LruCache bytes instead of fetching again.
        /// </summary>
        [JsonProperty("BCE")]
        public virtual bool BitmapCacheEnabled { get; set; }

        [JsonProperty("BRE")]
        public virtual bool BitmapResizingEnabled { get; set; } = true;

        public bool FauxImage { get; set; }
        /// <summary>
        /// E.g. 1920 by 1080 gives 2,073,600.
        /// </summary>
        public double Pixels => Width * Height;

        internal string FileName
        {
            get
            {
                // A null name is recomputed on each access; once set it is cached.
                if (fileName == null)
                {
                    if (Uri != null)
                    {
                        if (System.IO.Path.HasExtension(Uri.AbsoluteUri))
                        {
                            fileName = System.IO.Path.GetFileName(Uri.ToString());
                        }
                        else if (MimeType != null)
                        {
                            // Without an extension the MIME subtype is appended, with "jpeg"
                            // shortened to "jpg"; with neither an extension nor a MimeType the
                            // name stays null.
                            fileName = System.IO.Path.GetFileName(Uri.ToString()) + '.'
                                + MimeType.Substring(MimeType.IndexOf('/') + 1).Replace("jpeg", "jpg");
                        }
                        if (fileName != null && fileName.LastIndexOf("?") > fileName.LastIndexOf("."))
                        {
                            fileName = fileName.Substring(0, fileName.LastIndexOf("?"));
                        }
                    }
                }
                return fileName;
            }
        }
        private string fileName;
        /// <summary>
        /// Cached lowercase copy; stays null while FileName is null.
        /// </summary>
        internal string LowerCaseFileName => lowerCaseFileName ?? (this.lowerCaseFileName = FileName?.ToLower());
        private string lowerCaseFileName;

        public bool BitmapLoaded
        {
            get => bitmapLoaded;
            // GetNetworkBitmapStream skips fetching while this is true.
            set => SetProperty(ref bitmapLoaded, value);
        }
        private bool bitmapLoaded;

        internal DisplayHandler DisplayHandler
        {
            get
            {
                // The enum's default value counts as unset, and a handler is then chosen: UWP for
                // GIFs and BooruNav for everything else.
                if (displayHandler == default)
                    displayHandler = IsGif ? DisplayHandler.UWP : DisplayHandler.BooruNav;
                return displayHandler;
            }
            set
            {
                displayHandler = value;
            }
        }
        private DisplayHandler displayHandler;
        /// <summary>
        /// Set when a fetch ends NotFound or throws without cancellation, after which BitmapEnabled
        /// no longer changes.
        /// </summary>
        private bool CannotLoad { get; set; }

        private static async Task UseBitmapStream(BitmapRequestInfo bri, global::System.IO.Stream stream)
        {
            // A null stream leaves the image untouched.
            if (stream == null)
            {
                return;
            }
            var bid = bri.BasicImageData;
            var cancellationToken = bri.CancellationToken;
            // Dimensions and MIME type are read first because DecodeWidth and DecodeHeight are
            // derived from them.
            var dim = await BitmapHelper.GetBitmapDimensionsFromStream(stream).ConfigureAwait(false);
            if (dim.width > 0)
                bid.Width = dim.width;
            if (dim.height > 0)
                bid.Height = dim.height;
            if (dim.mimeType != null)
                bid.MimeType = dim.mimeType;
            if (cancellationToken.IsCancellationRequested)
                return;
            // Rewinds, since the dimension read advanced the stream; this needs a seekable stream.
            stream.Seek(0, global::System.IO.SeekOrigin.Begin);
            bid.Bitmap = await BitmapHelper.GetResizedBitmapFromStream(
                stream, 
                (bid.Width, bid.Height, bid.MimeType, bid.VisualContentType), 
                (bid.DecodeWidth, bid.DecodeHeight), 
                true);
        }

        /// <summary>
        /// Decodes bytes already held in LruCache; any exception is swallowed, so Bitmap stays
        /// unset and no retry is queued.
        /// </summary>
        private static async Task GetImmediateBitmapStream(object sender, object parameter)
        {
            var bri = (BitmapRequestInfo)parameter;
            var bid = bri.BasicImageData;
            try
            {
                using (var downloadResult = new DownloadResult(DownloadResultStatus.Success, new global::System.IO.MemoryStream(bri.Bytes))
                { LeaveOpen = true })
                {
                    await UseBitmapStream(bri, downloadResult.Result).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads from the local file when LocalUri is set, otherwise downloads through the selected
        /// profile's API handler, then acts on the resulting status: NotFound marks the image
        /// unloadable, NetworkProblem retries and Success does nothing more.
        /// </summary>
        private static async Task GetNetworkBitmapStream(object sender, object parameter)
        {
            var bri = (BitmapRequestInfo)parameter;

            var bid = bri.BasicImageData;
            // Any path that leaves status unset ends in the retry branch.
            var status = DownloadResultStatus.NetworkProblem;


            try
            {
                if (!bid.BitmapLoaded)
                {
                    // A live token source marks a fetch in progress, so a second request returns
                    // at once.
                    if (bid.cancellationTokenSource != null)
                        return;
                    bid.cancellationTokenSource = new CancellationTokenSource();
                    var cancellationToken = bid.cancellationTokenSource.Token;
                    bri.CancellationToken = cancellationToken;
                    if (bid.LocalUri != null)
                    {
                        using (var downloadResult = new DownloadResult(DownloadResultStatus.Success,
                            await FileManager.ReadFileToStreamAsync(AppFolder.Images, bid.LocalRelativePath).ConfigureAwait(false)))
                        {
                            // The local file now supplies the image, so the LruCache copy is
                            // dropped.
                            if (bid.IsCached)
                            {
                                LruCache.TryRemove(bid.Uri.AbsoluteUri);
                                bid.IsCached = false;
                            }
                            // Success is recorded before the read's own status is checked, so a
                            // failed local read is not retried.
                            status = DownloadResultStatus.Success;
                            if (downloadResult.Status == DownloadResultStatus.Success)
                            {
                                downloadResult.LeaveOpen = true;
                                await UseBitmapStream(bri, downloadResult.Result).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        var apiHandler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler;
                        if (apiHandler == null)
                        {
                            // No API handler is treated as a network problem and retried.
                            status = DownloadResultStatus.NetworkProblem;
                        }
                        else
                        {
                            var httpClient = await apiHandler.GetHttpClientAsync().ConfigureAwait(false);
                            using (var download = new HttpClientDownloadWithProgress(
                                httpClient,
                                apiHandler.GetImageRequestTo(bid.Uri),
                                cancellationToken))
                            {
                                using (var downloadResult = await download.StartDownload().ConfigureAwait(false))
                                {
                                    status = downloadResult.Status;
                                    if (downloadResult.Status == DownloadResultStatus.Success)
                                    {
                                        // IsCached is set only when Store reports success, letting
                                        // later UpdateBitmap calls decode from cache.
                                        if (await LruCache.Store(bid.CacheType, downloadResult.Result, bid.Uri).ConfigureAwait(false))
                                        {
                                            bid.IsCached = true;
                                        }
                                        downloadResult.LeaveOpen = true;
                                        await UseBitmapStream(bri, downloadResult.Result).ConfigureAwait(false);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A cancelled fetch stays loadable and is not retried. Any other exception marks
                // the entry as unloadable, also without a retry.
                var cancelled = bri.CancellationToken.IsCancellationRequested;
                if (!cancelled)
                    bid.CannotLoad = true;
                status = cancelled ? DownloadResultStatus.Cancelled : DownloadResultStatus.NotFound;
            }
            // Frees the in-progress marker so a later request can start.
            GCHelper.DisposeAndSetNull(ref bid.cancellationTokenSource);
            switch (status)
            {
                case DownloadResultStatus.NotFound:
                    bid.CannotLoad = true;
                    break;
                case DownloadResultStatus.NetworkProblem:
                    // A random delay between 1000 and 2500 ms spaces out retries of many images.
                    var delayDueToRetrying = RandomGenerator.GetRandom(1000, 2500);
                    await Task.Delay(delayDueToRetrying).ConfigureAwait(false);
                    // An image disabled meanwhile is not fetched again; enabling it starts a new load.
                    if (!bid.BitmapEnabled)
                        break;
                    // Requeues immediately under this image's key, replacing any queued request
                    // with the same key.
                    OperationsManager.AddImmediateOperation(bid, new BitmapRequestInfo
                    {
                        BasicImageData = bid,
                        DelayDueToRetrying = delayDueToRetrying,
                    }, GetNetworkBitmapStream, overrideSameKeyValue: true);
                    break;
                case DownloadResultStatus.Success:
                    break;
            }
        }

        /// <summary>
        /// Content types other than FullImage count as already searched, so only full images look
        /// in the gallery by default.
        /// </summary>
        internal bool HaveLookedForFileInGallery => (_lookedForLocalUri || VisualContentType != VisualContentType.FullImage);

        protected virtual bool _lookedForLocalUri { get; set; } = false;

        /// <summary>
        /// Looks only when downloads can be saved and no lookup was done, unless a lookup was
        /// forced. The flag is set before awaiting, so overlapping callers skip, and only an
        /// ad-free setup with local loading enabled actually queries DownloadManager and consumes
        /// the force flag.
        /// </summary>
        internal async Task LookForFileInGalleryAsync()
        {
            if (FileManager.CanSaveDownloads)
            {
                if (!_forceAllowLookForFileInGallery && HaveLookedForFileInGallery)
                    return;
                {
                    _lookedForLocalUri = true;
                    if (State.IAPManager?.IsAdFree == true)
                    {
                        if (State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable == true)
                        {
                            _forceAllowLookForFileInGallery = false;
                            await DownloadManager.SetLocalUriAsync(ImageDataItem.BooruProfile, ImageDataItem).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        private bool _forceAllowLookForFileInGallery = false;
        /// <summary>
        /// Takes effect only before any lookup and without a LocalUri; it lets content types other
        /// than FullImage search the gallery too.
        /// </summary>
        internal void ForceAllowLookForFileInGallery()
        {
            if (!_lookedForLocalUri && LocalUri == null)
            {
                _forceAllowLookForFileInGallery = true;
                _lookedForLocalUri = false;
            }
        }
        /// <summary>
        /// The gallery lookup comes first because it may set LocalUri, which changes the load path.
        /// Only non-animated images shown by BooruNav get bitmaps here. A missing bitmap is decoded
        /// from cache when possible and otherwise fetched after delayDueToRetrying, while disabling
        /// cancels, drops the pending operation and recycles the bitmap.
        /// </summary>
        private async Task UpdateBitmap(bool enabled = true, int delayDueToRetrying = 0)
        {
            if (enabled && !HaveLookedForFileInGallery)
            {
                await LookForFileInGalleryAsync().ConfigureAwait(false);
            }
            if (DisplayHandler == DisplayHandler.BooruNav && !IsAnimated)
            {
                if (bitmap == null & enabled)
                {
                    // A cache hit needs caching enabled, no local file, IsCached and a successful
                    // LruCache lookup.
                    if (BitmapCacheEnabled && LocalUri == null && IsCached && LruCache.TryLookup(Uri, out var image0))
                    {
                        OperationsManager.AddImmediateOperation(this, new BitmapRequestInfo
                        {
                            BasicImageData = this,
                            Bytes = image0,
                            DelayDueToRetrying = delayDueToRetrying,
                        }, GetImmediateBitmapStream, overrideSameKeyValue: true);
                    }
                    else
                    {
                        OperationsManager.AddPendingOperation(this, new BitmapRequestInfo
                        {
                            BasicImageData = this,
                            DelayDueToRetrying = delayDueToRetrying,
                        }, GetNetworkBitmapStream, delayDueToRetrying);
                    }
                }
                else if (!enabled)
                {
                    try
                    {
                        // Exceptions are ignored, since the fetch may already have disposed the
                        // source.
                        cancellationTokenSource?.Cancel(false);
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception) { }
                    OperationsManager.CancelIfHasPendingOperation(this);
                    if (BitmapLoaded)
                    {
                        // Keeps a reference because the Bitmap setter clears the field before
                        // Recycle frees the pixels.
                        var bm = this.bitmap;
                        BitmapLoaded = false;
                        Bitmap = default;
                        bm.Recycle();
                    }
                }
            }
        }
        private CancellationTokenSource cancellationTokenSource;

        [JsonProperty("VCT")]
        public virtual VisualContentType VisualContentType { get; set; }

        /// <summary>
        /// Raises change events for the display size and copies it into the broadcast values.
        /// </summary>
        internal void UpdateSizes()
        {
            OnPropertyChanged(nameof(DisplayWidth));
            OnPropertyChanged(nameof(DisplayHeight));
            BroadcastDisplayWidth = DisplayWidth;
            BroadcastDisplayHeight = DisplayHeight;
        }

        /// <summary>
        /// Static, so all instances share one value; the getter seeds it from the caller's
        /// DisplayWidth while it is zero.
        /// </summary>
        private static double broadcastDisplayWidth;
        public double BroadcastDisplayWidth
        {
            get => broadcastDisplayWidth == default ? (broadcastDisplayWidth = DisplayWidth) : broadcastDisplayWidth;
            set => SetProperty(ref broadcastDisplayWidth, value);
        }
        internal static double StaticBroadcastDisplayWidth => broadcastDisplayWidth;
        /// <summary>
        /// Shared across instances in the same way as the width.
        /// </summary>
        private static double broadcastDisplayHeight;
        public double BroadcastDisplayHeight
        {
            get => broadcastDisplayHeight == default ? (broadcastDisplayHeight = DisplayHeight) : broadcastDisplayHeight;
            set => SetProperty(ref broadcastDisplayHeight, value);
        }
        internal static double StaticBroadcastDisplayHeight => broadcastDisplayHeight;

        /// <summary>
        /// Recomputed by VisualAdjuster from Width, Height and VisualContentType on every access.
        /// </summary>
        public double DisplayWidth => State.VisualAdjuster.GetAdjustedDisplay((Width, Height), VisualContentType, AdditionalOperation.None).width;
        public double DisplayHeight => State.VisualAdjuster.GetAdjustedDisplay((Width, Height), VisualContentType, AdditionalOperation.None).height;
        /// <summary>
        /// The proportionally scaled decode size is fitted to the device's maximum texture size,
        /// then capped at the source Width so it never upscales, e.g. an adjusted width of 1200 for
        /// an 800-pixel image gives 800.
        /// </summary>
        public double DecodeWidth
        {
            get
            {
                var decode = State.VisualAdjuster.GetAdjustedDecode((Width, Height), VisualContentType, AdditionalOperation.ScaleProportionally);

                decode = ScaleHelper.DownscaleToFitDimensions(decode, DeviceResourcesManager.MaximumTextureSizeForDevice);

                return Math.Min(Width, decode.width);
            }
        }
        /// <summary>
        /// Same steps as DecodeWidth, capped at the source Height.
        /// </summary>
        public double DecodeHeight
        {
            get
            {
                var decode = State.VisualAdjuster.GetAdjustedDecode((Width, Height), VisualContentType, AdditionalOperation.ScaleProportionally);

                decode = ScaleHelper.DownscaleToFitDimensions(decode, DeviceResourcesManager.MaximumTextureSizeForDevice);

                return Math.Min(Height, decode.height);
            }
        }
    }
}
