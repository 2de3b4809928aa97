/*
 * Keeps a live text summary of an observable list of downloads for display. The constructor hooks
 * the list's change event so that added or replaced items have their PropertyChanged wired to one
 * recompute handler. Any property change on a subscribed item then recounts pending downloads
 * under a lock on the list and updates three texts of different length plus a visibility flag.
 * Adding or removing items does not recompute by itself, so callers use Refresh to force it.
 */
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;

using System.Collections.ObjectModel;
using System.Linq;

namespace BooruNav.Models
{
    [global::Android.Runtime.Register("boorunav.Models.DownloadsSummary")]
    internal sealed class DownloadsSummary : ObservableObject
    {
        private string? shortestSummaryText;
        private string? shortSummaryText;
        private string? summaryText;
        private bool downloadTextIsVisible;
        /// <summary>
        /// Latches true once any pending download has been seen and is never cleared, so the
        /// empty-queue text switches from blank to the completion message.
        /// </summary>
        private bool hadAlreadyDownloadedOnce;

        /// <summary>
        /// Each read builds a new collection under the lock, so the caller gets a snapshot that
        /// later list changes do not touch.
        /// </summary>
        internal ObservableCollection<ImageDataItem> DownloadsItems
        {
            get
            {
                lock (Downloads)
                {
                    return new ObservableCollection<ImageDataItem>(Downloads.Select((di) => di.ImageDataItem));
                }
            }
        }
        internal string? ShortestSummaryText { get { return shortestSummaryText; } private set { SetProperty(ref shortestSummaryText, value); } }
        internal string? ShortSummaryText { get { return shortSummaryText; } private set { SetProperty(ref shortSummaryText, value); } }
        /// <summary>
        /// Unlike the other setters, this one raises the change notification on every assignment,
        /// even when the text is unchanged.
        /// </summary>
        internal string? SummaryText { get { return summaryText; } private set { summaryText = value; OnPropertyChanged(); } }
        internal bool DownloadTextIsVisible { get { return downloadTextIsVisible; } private set { SetProperty(ref downloadTextIsVisible, value);  } }
        internal ObservableCollection<DownloadInfo> Downloads { get; set; } = new ObservableCollection<DownloadInfo>();

        internal DownloadsSummary()
        {
            Downloads.CollectionChanged += Downloads_CollectionChanged!;
        }

        ~DownloadsSummary()
        {
            Downloads.CollectionChanged -= Downloads_CollectionChanged!;
        }

        /// <summary>
        /// Keeps item subscriptions in step with the list: Add and Replace subscribe the new items,
        /// Remove and Replace unsubscribe the old ones, and Move and Reset change nothing.
        /// </summary>
        private void Downloads_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    foreach (DownloadInfo di in e.NewItems!) { di.PropertyChanged += DownloadInfo_PropertyChanged; }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (DownloadInfo di in e.OldItems!) { di.PropertyChanged -= DownloadInfo_PropertyChanged; }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    foreach (DownloadInfo di in e.OldItems!) { di.PropertyChanged -= DownloadInfo_PropertyChanged; }
                    foreach (DownloadInfo di in e.NewItems!) { di.PropertyChanged += DownloadInfo_PropertyChanged; }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                default:
                    break;
            }
        }

        /// <summary>
        /// Sender and arguments are ignored and the whole list is rescanned. Example: for [done,
        /// pending 40%, pending 10%] the first loop stops at index 1 with count 1 and i moved to 2,
        /// and the second loop adds index 2, giving "2 downloads left...".
        /// </summary>
        private void DownloadInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            lock (Downloads)
            {
                int pendingCount = 0;
                // Holds the first pending item found; it is read only when exactly one is pending,
                // so it is then the only pending item.
                DownloadInfo lastPending = null!;
                int i = 0;
                for (; i < Downloads.Count; i++)
                {
                    if (Downloads[i].IsPending)
                    {
                        lastPending = Downloads[i];
                        pendingCount++;
                        // Steps past the found item before breaking so the second loop does not
                        // count it twice.
                        i++;
                        break;
                    }
                }
                for (; i < Downloads.Count; i++)
                {
                    if (Downloads[i].IsPending) { pendingCount++; }
                }
                if (pendingCount > 0 && !hadAlreadyDownloadedOnce) { hadAlreadyDownloadedOnce = true; }
                switch (pendingCount)
                {
                    // Only SummaryText and visibility change here; the short texts keep their last
                    // values.
                    case 0:
                        SummaryText = hadAlreadyDownloadedOnce ? "All downloads completed." : "";
                        DownloadTextIsVisible = false;
                        break;
                    case 1:
                        SummaryText = $"1 download left ({lastPending.DownloadProgress}%)...";
                        ShortSummaryText = $"{lastPending.DownloadProgress}%...";
                        ShortestSummaryText = $"{lastPending.DownloadProgress}%";
                        DownloadTextIsVisible = true;
                        break;
                    default:
                        SummaryText = $"{pendingCount} downloads left...";
                        ShortSummaryText = $"{pendingCount}...";
                        ShortestSummaryText = $"{pendingCount}";
                        DownloadTextIsVisible = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Forces a recompute by calling the handler directly; C# lock is re-entrant on the same
        /// thread, so the handler's nested lock on the same list does not block.
        /// </summary>
        internal void Refresh()
        {
            lock (Downloads)
            {
                DownloadInfo_PropertyChanged(
                    Downloads.Count > 0 ? Downloads[0] : null!,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(DownloadInfo.DownloadProgress))
                    );
            }
        }
    }
}
