/*
 * Tracks one media download: its serialized source item and destination, its live status and byte
 * counts, and the status texts and flags that bindings read. Status moves through the Notify
 * methods, which also raise change notifications for the computed properties that depend on it.
 * LockAndNotifyDownloadStarting creates a cancellation source, so IsLocked stays true until Unlock
 * clears it. CancelDownload either cancels that source or passes a pending, unlocked download to
 * DownloadManager. LogToFile and UnlogFromFile queue background work that writes or deletes a
 * compressed JSON record of the download, and LoggedTo records where that record lives.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BooruNav.Enums;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Services;
using Newtonsoft.Json;

namespace BooruNav.Models;

[global::Android.Runtime.Register("boorunav.Models.DownloadInfo")]
[JsonObject(MemberSerialization.OptIn)]
internal class DownloadInfo : ObservableObject, IComparable<DownloadInfo> {
	[JsonProperty(PropertyName = "BP")]
	internal string BooruProfileID { get; set; } = string.Empty;
	[JsonProperty(PropertyName = "BPU")]
	internal string BooruProfileUUID { get; set; } = string.Empty;

	/// <summary>
	/// A locked download is only moved to Cancelling and its token cancelled; this method never
	/// sets Cancelled. An unlocked download goes to DownloadManager only while IsPending, so
	/// finished, cancelled, cancelling or deleted ones are ignored.
	/// </summary>
	internal void CancelDownload() {
		if (this.IsLocked) {
			this.NotifyCancelling();
			return;
		}
		if (this.IsPending) {
			DownloadManager.MarkDownloadAsCancelled(this, null);
		}
	}
	internal bool IsLocked => this.CancellationTokenSource != null;

	/// <summary>
	/// Requests cancellation of a token source that is still set when the object is finalized.
	/// </summary>
	~DownloadInfo() {
		this.CancellationTokenSource?.Cancel(false);
	}

	[JsonProperty("i")]
	internal int Id { get; set; } = default;
	[JsonProperty("p")]
	internal DalbeNia.Booru.Models.ImageDataItem ImageDataItem { get; set; } = default!;
	/// <summary>
	/// Picks the first image that is not null, in the order full, zoom, large, medium, thumbnail;
	/// if all of them are null, reading Uri throws.
	/// </summary>
	internal Uri Uri => (this.ImageDataItem.FullImage ?? this.ImageDataItem.ZoomImage ?? this.ImageDataItem.LargeImage ?? this.ImageDataItem.MediumImage ?? this.ImageDataItem.Thumbnail).Uri;
	[JsonProperty("df")]
	internal string DestinationFolder { get; set; } = default!;
	[JsonProperty("dfn")]
	internal string DestinationFileName { get; set; } = default!;
	/// <summary>
	/// The backing fields are serialized directly, so restored records keep their byte counts
	/// without raising change notifications.
	/// </summary>
	[JsonProperty("tb")]
	private long? totalBytes;
	internal long? TotalBytes {
		get => this.totalBytes;
		set {
			if (this.SetProperty(ref this.totalBytes, value)) {
				this.OnPropertyChanged(nameof(this.DownloadSizeProgressText));
			}
		}
	}
	[JsonProperty("db")]
	private long? downloadedBytes;
	internal long? DownloadedBytes {
		get => this.downloadedBytes;
		set {
			// The size text is notified even when the value is unchanged, unlike TotalBytes, which
			// notifies only on a change.
			this.SetProperty(ref this.downloadedBytes, value);
			this.OnPropertyChanged(nameof(this.DownloadSizeProgressText));
		}
	}

	/// <summary>
	/// For example, a folder of "a/b" and a name of "c.jpg" give "a/b/c.jpg" when the separator is
	/// '/'.
	/// </summary>
	internal string DestinationPath => this.DestinationFolder + Path.DirectorySeparatorChar.ToString() + this.DestinationFileName;
	/// <summary>
	/// Separators become commas, so each record gets a flat file name in a single folder:
	/// "a/b/c.jpg" becomes "a,b,c.jpg.json".
	/// </summary>
	internal string DestinationResumableJSON => this.DestinationPath.Replace(Path.DirectorySeparatorChar, ',') + ".json";

	private int downloadProgress = default;
	internal int DownloadProgress {
		get => this.downloadProgress;
		set {
			if (this.SetProperty(ref this.downloadProgress, value)) {
				// Any change in progress clears StatusText, so DownloadProgressText falls through
				// to the percentage.
				this.StatusText = string.Empty;
				this.OnPropertyChanged(nameof(this.DownloadSizeProgressText));
				this.OnPropertyChanged(nameof(this.DownloadProgressText));
			}
		}
	}
	private string statusText = string.Empty;
	internal string StatusText {
		get => this.statusText;
		set {
			if (this.SetProperty(ref this.statusText, value)) {
				this.OnPropertyChanged(nameof(this.DownloadProgressText));
			}
		}
	}
	/// <summary>
	/// Precedence is StatusText first, then "..." while cancelling or while Status is ordered
	/// before InProgress in the enum, then "Done!" at 100. Any other value shows as a percentage,
	/// so 42 gives "42%".
	/// </summary>
	internal string DownloadProgressText {
		get {
			if (!string.IsNullOrWhiteSpace(this.StatusText)) {
				return this.StatusText;
			}
			if (this.IsCancelling && this.Status != DownloadStatus.Cancelled && this.Status <= DownloadStatus.InProgress) {
				return "...";
			}
			if (this.IsCancelling && this.Status == DownloadStatus.Cancelled) {
				return "...";
			}
			if (this.Status < DownloadStatus.InProgress) {
				return "...";
			}
			if (this.DownloadProgress == 100) {
				return "Done!";
			}
			return this.DownloadProgress.ToString() + "%";
		}
	}
	/// <summary>
	/// Follows the token's cancellation request, not Status, and is false whenever no source is
	/// set.
	/// </summary>
	internal bool IsCancelling => this.CancellationTokenSource?.IsCancellationRequested ?? false;
	internal bool IsCancelled => this.Status == DownloadStatus.Cancelled;
	internal bool IsFaulted => this.ErrorMessage != null;
	/// <summary>
	/// A non-empty ErrorMessage counts as an error before the download finishes and as information
	/// after it.
	/// </summary>
	internal bool HasError => !string.IsNullOrEmpty(this.ErrorMessage) && !this.IsFinished;
	internal bool HasInformation => !string.IsNullOrEmpty(this.ErrorMessage) && this.IsFinished;
	internal bool CanRetry => (this.IsCancelled || this.IsDeleted) && !(this.IsFinished || this.isInvalid);
	/// <summary>
	/// Unlike CanRetry, this also accepts a faulted download. IsFaulted is true for any non-null
	/// message, including the empty string that NotifyFinished sets, but finished downloads are
	/// excluded here anyway.
	/// </summary>
	internal bool CanAutoRetry => (this.IsCancelled || this.IsFaulted || this.IsDeleted) && !(this.IsFinished || this.isInvalid);
	internal bool CanCancel => !(this.IsCancelled || this.IsCancelling || this.IsDeleted || this.IsFinished || this.isInvalid);
	private bool isInvalid = default;
	internal bool IsInvalid {
		get => this.isInvalid;
		private set => this.SetProperty(ref this.isInvalid, value);
	}
	internal bool IsPending => !(this.IsCancelled || this.IsCancelling || this.IsDeleted || this.IsFinished);
	internal bool IsFinished => this.Status == DownloadStatus.Finished;
	internal bool IsRestored { get; set; } = default;
	private DownloadStatus status = DownloadStatus.Queued;
	internal DownloadStatus Status {
		get => this.status;
		private set {
			if (this.SetProperty(ref this.status, value)) {
				this.OnPropertyChanged(nameof(this.DownloadProgressText));
				this.OnPropertyChanged(nameof(this.IsCancelling));
				this.OnPropertyChanged(nameof(this.IsPending));
				this.OnPropertyChanged(nameof(this.IsFinished));
				this.OnPropertyChanged(nameof(this.CanRetry));
				this.OnPropertyChanged(nameof(this.DownloadSizeProgressText));
				this.OnPropertyChanged(nameof(this.HasError));
				this.OnPropertyChanged(nameof(this.HasInformation));
			}
		}
	}
	private CancellationTokenSource? CancellationTokenSource { get; set; } = default;
	/// <summary>
	/// Returns false with a default token when the download is not locked.
	/// </summary>
	internal bool TryGetCancellationToken(out CancellationToken cancellationToken) {
		var cancellationTokenOrNull = this.CancellationTokenSource?.Token;
		if (cancellationTokenOrNull != null) {
			cancellationToken = cancellationTokenOrNull.Value;
			return true;
		}
		else {
			cancellationToken = default;
			return false;
		}
	}

	/// <summary>
	/// Orders downloads by the culture-sensitive string order of their chosen image URI.
	/// </summary>
	public int CompareTo(DownloadInfo? other) => this.Uri.AbsoluteUri.CompareTo(other!.Uri.AbsoluteUri);
	#region Logging to disk

	/// <summary>
	/// None means no record file has been written, or the last one was removed.
	/// </summary>
	internal StatefulLocation LoggedTo { get; set; } = StatefulLocation.None;
	internal bool IsLoggedToFile => this.LoggedTo is not StatefulLocation.None;

	internal void LogToFile() {
		if (this.IsLoggedToFile) {
			return;
		}

		// The record is written by queued work. LoggedTo changes only after the save has run, so
		// calling this again before then queues a second write. The image data on the copy is
		// replaced with the result of DepropagateClone before saving.
		_ = OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) => {
			var duplicate = this.GetDuplicateOfObjectUsingJson();
			duplicate.ImageDataItem = ImageDataItemPropagator.DepropagateClone(this.ImageDataItem, duplicate.ImageDataItem);

			await SettingsManager.TrySavingJson(duplicate, AppFolder.ActiveDownloads, this.DestinationResumableJSON, CompressionAlgorithm.DeflateStream);
			this.LoggedTo = StatefulLocation.ActiveFolder;
		});
	}

	/// <summary>
	/// The error message is applied only when the record file could not be removed; the state
	/// updates either way.
	/// </summary>
	internal void UnlogFromFile(string? errorMessage) {
		if (!this.IsLoggedToFile) {
			return;
		}

		// Archived records sit under Persistence in a "d" subfolder with the same flat name. The
		// finally block resets LoggedTo even when deletion fails.
		_ = OperationsManager.AddQueuedPendingOperation(this, null, async (_1, _2) => {
			try {
				switch (this.LoggedTo) {
					case StatefulLocation.ActiveFolder: {
						await FileManager.DeleteAsync(AppFolder.ActiveDownloads, this.DestinationResumableJSON).ConfigureAwait(false);
						break;
					}
					case StatefulLocation.ArchiveFolder: {
						await FileManager.DeleteAsync(AppFolder.Persistence, Path.Combine("d", this.DestinationResumableJSON)).ConfigureAwait(false);
						break;
					}
				}
			}
			catch (Exception) {
				if (errorMessage != null) {
					this.ErrorMessage = errorMessage;
				}
			}
			finally {
				this.LoggedTo = StatefulLocation.None;
			}
		});
	}

	#endregion
	#region ContentType

	/// <summary>
	/// The checks run in this order, so a full image flagged as both video and GIF reports Video.
	/// </summary>
	internal SimplifiedContentType ContentType {
		get {
			if (this.ImageDataItem?.FullImage?.IsOSCompatibleVideo == true) {
				return SimplifiedContentType.Video;
			}
			if (this.ImageDataItem?.FullImage?.IsGif == true) {
				return SimplifiedContentType.Gif;
			}
			if (this.ImageDataItem?.FullImage?.IsOSCompatibleMedia == true) {
				return SimplifiedContentType.Image;
			}
			return SimplifiedContentType.Unknown;
		}
	}
	/// <summary>
	/// A MIME type of "image/png" with a width of 800 and a height of 600 gives "PNG (800x600)". A
	/// file name of "a.webm" with no MIME type gives "WEBM". The size is added only when the width
	/// is greater than zero.
	/// </summary>
	internal string ContentTypeText {
		get {
			string contentType;
			if (this.ImageDataItem?.FullImage?.MimeType != null) {
				if (this.ImageDataItem.FullImage.MimeType.Contains('/')) {
					contentType = this.ImageDataItem.FullImage.MimeType.Split('/')[1];
				}
				else {
					contentType = this.ImageDataItem.FullImage.MimeType;
				}
			}
			else if (!string.IsNullOrWhiteSpace(this.ImageDataItem?.FullImage?.FileName)) {
				if (Path.HasExtension(this.ImageDataItem.FullImage.FileName)) {
					contentType = Path.GetExtension(this.ImageDataItem?.FullImage?.FileName).Substring(1);
				}
				else {
					contentType = "Unknown";
				}
			}
			else {
				contentType = "Unknown";
			}

			contentType = contentType.ToUpper();
			if (this.ImageDataItem?.FullImage?.Width > 0) {
				contentType += $" ({this.ImageDataItem?.FullImage?.Width}x{this.ImageDataItem?.FullImage?.Height})";
			}
			return contentType;
		}
	}

	#endregion
	#region DownloadSizeProgressText

	/// <summary>
	/// Named states get fixed text. Every other state shows byte counts: 512 of 1024 bytes gives
	/// both values joined by "/", and equal values give only the total.
	/// </summary>
	internal string DownloadSizeProgressText {
		get {
			switch (this.Status) {
				case DownloadStatus.Invalid:
					return "Invalid download";
				case DownloadStatus.Queued:
					return "Waiting to start...";
				case DownloadStatus.Cancelling:
					return "Cancelling...";
				case DownloadStatus.Cancelled:
					return "Cancelled";
				case DownloadStatus.Starting:
					return "Starting...";
				case DownloadStatus.Retrying:
					return "Waiting to retry...";
				case DownloadStatus.Paused:
					return "Paused";
				default:
					if (this.totalBytes.HasValue) {
						if (this.downloadedBytes.HasValue && this.totalBytes.Value != this.downloadedBytes.Value) {
							return ConversionHelper.ConvertBytesCountToString(this.downloadedBytes.Value) + "/" + ConversionHelper.ConvertBytesCountToString(this.totalBytes.Value);
						}
						return ConversionHelper.ConvertBytesCountToString(this.totalBytes.Value);
					}
					if (this.downloadedBytes.HasValue) {
						return ConversionHelper.ConvertBytesCountToString(this.downloadedBytes.Value) + "/???";
					}
					if (this.IsDeleted) {
						return "Missing file";
					}
					// Reading this getter has a side effect: for a finished download that has not
					// been measured, it queues one measurement. MeasuredFile is set first, so
					// later reads do not queue it again.
					if (this.IsDownloaded && !this.MeasuredFile) {
						this.MeasuredFile = true;
						OperationsManager.AddPendingOperation(this, null, this.MeasureIfDownloadedAsync);
					}
					return "...";
			}
		}
	}

	#endregion
	#region Manual status changing and backing fields

	private string? errorMessage;
	internal string? ErrorMessage {
		get => this.errorMessage;
		set => this.SetProperty(ref this.errorMessage, value);
	}
	internal bool MeasuredFile { get; private set; } = false;

	/// <summary>
	/// Its sender and parameter arguments match the callback shape taken by
	/// OperationsManager.AddPendingOperation.
	/// </summary>
	internal Task MeasureIfDownloadedAsync(object? sender, object? parameter) {
		this.MeasuredFile = true;
		return this.IsDownloaded ? this.ForceMeasureIfDownloadedAsync() : Task.CompletedTask;
	}
	/// <summary>
	/// If the file exists, both byte counts are set to its size, so the size text shows one value.
	/// If it is absent, IsDeleted is set, which moves Status to MissingFile. Both updates go
	/// through Marshaller.
	/// </summary>
	internal async Task ForceMeasureIfDownloadedAsync() {
		this.MeasuredFile = true;
		if (await FileManager.ExistsAsync(AppFolder.Downloads, this.DestinationPath) == true) {
			long fileSize = await FileManager.GetFileSizeAsync(AppFolder.Downloads, this.DestinationPath);
			_ = Marshaller.MarshalTask(() => {
				var fileSizeNullable = new long?(fileSize);

				this.DownloadedBytes = fileSizeNullable;
				this.TotalBytes = fileSizeNullable;
			});
		}
		else {
			_ = Marshaller.MarshalTask(() => this.IsDeleted = true);
		}
	}

	internal bool IsDownloaded => this.Status == DownloadStatus.Finished;
	private bool isDeleted = false;
	internal bool IsDeleted {
		get => this.isDeleted;
		private set {
			if (this.SetProperty(ref this.isDeleted, value)) {
				// Setting this to true moves the status to MissingFile; clearing it leaves the
				// status set by the caller, so NotifyQueued leaves a previously deleted download
				// as Queued.
				if (value) {
					this.Status = DownloadStatus.MissingFile;
					this.StatusText = "...";
				}
				this.OnPropertyChanged(nameof(this.CanRetry));
				this.OnPropertyChanged(nameof(this.DownloadSizeProgressText));
			}
		}
	}

	internal void LockAndNotifyDownloadStarting() {
		this.CancellationTokenSource = new CancellationTokenSource();

		// An earlier non-empty ErrorMessage makes this start count as Retrying.
		this.Status = string.IsNullOrEmpty(this.ErrorMessage) ? DownloadStatus.Starting : DownloadStatus.Retrying;
	}
	internal void NotifyQueued() {
		this.Status = DownloadStatus.Queued;
		// An existing error or information text such as "Error!" is kept; otherwise the text
		// resets to "...".
		if (!this.HasError && !this.HasInformation) {
			this.StatusText = "...";
		}
		this.IsDeleted = false;
		this.OnPropertyChanged(nameof(this.CanCancel));
	}
	internal void NotifyStarting() {
		this.Status = DownloadStatus.Starting;
		this.StatusText = string.Empty;

		this.DownloadProgress = 0;
	}
	internal void NotifyInProgress(long? downloadedBytes, long? totalBytes, double? percentage) {
		this.Status = DownloadStatus.InProgress;
		this.StatusText = string.Empty;
		this.TotalBytes = totalBytes;
		this.DownloadedBytes = downloadedBytes;
		// A null percentage becomes 0, and fractions are truncated, so 42.9 gives 42.
		this.DownloadProgress = (int)(percentage ?? default);
	}
	internal void NotifyCancelling() {
		// Status is set before the token is cancelled, and any exception from Cancel is swallowed
		// so the CanCancel notification still runs.
		this.Status = DownloadStatus.Cancelling;
		try {
			this.CancellationTokenSource?.Cancel(throwOnFirstException: false);
		}
		catch (ObjectDisposedException) { } // The Token was disposed!?
		catch (Exception) { }
		this.OnPropertyChanged(nameof(this.CanCancel));
	}
	internal void NotifyCancelled() {
		this.Status = DownloadStatus.Cancelled;
		this.StatusText = "---";

		this.DownloadProgress = 0;
		this.OnPropertyChanged(nameof(this.CanCancel));
		this.OnPropertyChanged(nameof(this.CanRetry));
	}
	/// <summary>
	/// Status is left unchanged here, so HasError and HasInformation are raised explicitly because
	/// the Status setter will not raise them.
	/// </summary>
	internal void NotifyFaulted(string errorMessage) {
		this.StatusText = "Error!";
		this.ErrorMessage = errorMessage;

		this.DownloadProgress = 0;
		this.OnPropertyChanged(nameof(this.HasError));
		this.OnPropertyChanged(nameof(this.HasInformation));
	}
	internal void NotifyInvalid(string errorMessage) {
		this.Status = DownloadStatus.Invalid;
		this.StatusText = "---";
		this.ErrorMessage = errorMessage;

		this.DownloadProgress = 0;
		this.OnPropertyChanged(nameof(this.CanCancel));
		this.OnPropertyChanged(nameof(this.CanRetry));
	}
	internal void NotifyFinished() {
		if (State.SettingsSet.DeviceSettings.SaveMediaToDownloadsFolder && State.SettingsSet.DeviceSettings.SaveMediaTagsToTxtFiles) {
			_ = FileManager.CreateFileAsync(AppFolder.Downloads, this.DestinationPath + ".tags.txt", new MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, this.ImageDataItem.Tags.Select(x =>
				x.Type.HasFlag(TagType.Copyright) ? "copyright:" + x.Text :
				x.Type.HasFlag(TagType.Character) ? "character:" + x.Text :
				x.Type.HasFlag(TagType.Artist) ? "artist:" + x.Text :
				x.Type.HasFlag(TagType.Species) ? "species:" + x.Text :
				x.Type.HasFlag(TagType.Metadata) ? "metadata:" + x.Text :
				x.Type.HasFlag(TagType.General) ? "general:" + x.Text :
				x.Text))))).ConfigureAwait(false);
		}

		this.Status = DownloadStatus.Finished;

		// An unknown total falls back to the downloaded count, and the downloaded count is then
		// set equal to the total, so the size text shows a single value.
		if (!this.TotalBytes.HasValue) {
			this.TotalBytes = this.DownloadedBytes;
		}
		this.DownloadedBytes = this.TotalBytes;
		this.DownloadProgress = 100;
		// The empty string clears any error, so HasError and HasInformation become false while
		// IsFaulted stays true.
		this.ErrorMessage = string.Empty;
		if (this.DownloadedBytes.HasValue) {
			this.MeasuredFile = true;
		}
		this.OnPropertyChanged(nameof(this.CanCancel));
		this.OnPropertyChanged(nameof(this.CanRetry));
	}
	/// <summary>
	/// Clearing the source makes IsLocked and IsCancelling false and ends TryGetCancellationToken's
	/// results. The source is not disposed here.
	/// </summary>
	internal void Unlock() => this.CancellationTokenSource = null;

	#endregion
}
