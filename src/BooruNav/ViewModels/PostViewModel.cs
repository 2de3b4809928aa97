/*
 * Backs a single-post viewer: it holds the items of a navigation context and a selected index into
 * them, and derives the paginator text, the content-type label, the favorite and download button
 * state and a short-lived operation message from that selection. Setting SelectedIndex is the hub:
 * it refreshes the cached item, the favorite and download state and the paginator bindings, then
 * runs UpdateFlipView, which tells the engine's InterestManager which thumbnails and medium images
 * near the selection to keep loaded. ZoomCommand switches between the flip viewer and a zoom view,
 * computing factor, limits, margins and offsets from layout size, tap position and device
 * settings. The NavigationContext overload of Activate must run first, because the engine and
 * profile are read through that context and the commands are created there.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Newtonsoft.Json;

namespace BooruNav.ViewModels;

public class PostViewModel : ObservableViewModel
{
    /// <summary>
    /// Picks the icon shown beside the operation message; None is used only when the message is
    /// cleared.
    /// </summary>
    internal enum OperationMessageIconOption
    {
        None,
        Download,
        Favorite
    }

    /// <summary>
    /// Picks the tint of the operation message: White for plain info, Warning for a pending
    /// confirmation or missing storage, Error for failures, Confirmed for a confirmed favorite
    /// removal.
    /// </summary>
    internal enum OperationMessageColorOption
    {
        White,
        Warning,
        Error,
        Confirmed
    }

    /// <summary>
    /// Input to ZoomCommand describing where the user asked to zoom. SelectedIndex is the item to
    /// zoom into; an index outside Items leaves zoom, and exactly -1 also shows the action bar
    /// again.
    /// </summary>
    public class ZoomParametersDefinition
    {
        double relativeHorizontalPosition;
        double relativeVerticalPosition;

        public int SelectedIndex { get; set; }
        /// <summary>
        /// Horizontal tap position as a fraction of the image width, clamped into 0..1, so 1.3 is
        /// stored as 1 and -0.2 as 0.
        /// </summary>
        public double RelativeHorizontalPosition
        {
            get => relativeHorizontalPosition; set =>
                        relativeHorizontalPosition = Math.Max(Math.Min(value, 1), 0);
        }
        /// <summary>
        /// Vertical tap position as a fraction of the image height, clamped the same way as the
        /// horizontal one.
        /// </summary>
        public double RelativeVerticalPosition
        {
            get => relativeVerticalPosition; set =>
                        relativeVerticalPosition = Math.Max(Math.Min(value, 1), 0);
        }
        /// <summary>
        /// Added to FlipViewerLayoutHeight when fitting the image, so the zoom view can also use
        /// the space of the action bar it hides.
        /// </summary>
        public double ActionBarHeight { get; set; }
    }
    /// <summary>
    /// Set only by Activate; _navigationEngine and _booruProfile below read through it, so they are
    /// unusable before activation.
    /// </summary>
    NavigationContext _navigationContext;
    /// <summary>
    /// Last parameter passed to ZoomCommand.Execute; null until the first zoom.
    /// </summary>
    internal ZoomParametersDefinition ZoomParameters { get; set; } = null!;
    internal NavigationContext NavigationContext => _navigationContext;
    BooruNav.Services.NavigationEngine _navigationEngine => _navigationContext.Engine;
    DalbeNia.BooruClient.Models.Settings.BooruProfile _booruProfile => _navigationContext.BooruProfile;

    /// <summary>
    /// Drives the trailing-dot animation of the operation message: 9 steps of 250 ms, about 2.25 s,
    /// so the dots cycle three times. Dispose sets it to null, and SetOperationMessage returns
    /// early in that case.
    /// </summary>
    AnimationState _actionMessageAnimationState = new AnimationState()
    {
        StepDuration = TimeSpan.FromMilliseconds(250),
        StepsCount = 9
    };

    /// <summary>
    /// Item at selectedIndex, refreshed by UpdateCachedSelectedItem; null while the index is out of
    /// range.
    /// </summary>
    ImageDataItem? cachedSelectedItem = null;

    DateTime lastTimeZoomStateChanged = DateTime.Now;
    /// <summary>
    /// Stamped whenever SelectedIndex really changes value.
    /// </summary>
    public DateTime lastTimeSelectedItemChanged = DateTime.Now;

    (double zoomLayoutLeft, double zoomLayoutTop, double zoomLayoutRight, double zoomLayoutBottom) zoomMargins = (0, 0, 0, 0);

    bool displayMenuOverlays = false;
    bool downloadButtonIsEnabled = true;
    /// <summary>
    /// Starts enabled only if the API service can sync favorites; the SelectedIndex setter
    /// re-enables it on each selection, but only in that case.
    /// </summary>
    bool favoriteButtonIsEnabled = State.ApiService.CanSyncFavorites;
    bool isFavorited = false;
    bool actionBarIsVisible = true;

    double zoomTextLayoutWidth = 0;
    double zoomTextLayoutHeight = 0;
    double zoomLayoutWidth = 0;
    double zoomLayoutHeight = 0;
    double zoomHorizontalOffset = 0;
    double zoomVerticalOffset = 0;
    /// <summary>
    /// Zoom limits and factor before the first zoom; ZoomCommand replaces all three from the image
    /// and layout size.
    /// </summary>
    double minimumZoomFactor = 0.1;
    double maximumZoomFactor = 5f;
    double zoomFactor = 2f;
    /// <summary>
    /// -1 means nothing is selected; the public setter ignores negative values, so only code in
    /// this class can reset it.
    /// </summary>
    int selectedIndex = -1;

    ImageDataItem? zoomImageDataItem = null;

    ObservableCollection<ImageDataItem>? items;

    UpdateFlipViewCommand updateFlipView = null!;
    ZoomCommand zoom = null!;
    DownloadCommand download = null!;
    FavoriteCommand favorite = null!;
    ShareLinkCommand shareLink = null!;
    CopyLinkToClipboardCommand copyLinkToClipboard = null!;

    public PostViewModel()
    {
        Kind = "p";
    }

    /// <summary>
    /// Cancels any running message animation, empties the message and resets icon, color and
    /// generation, so a message that belonged to the previous post does not stay on screen.
    /// </summary>
    void ClearOperationMessage()
    {
        _actionMessageAnimationState?.Cancel();

        _operationMessage = string.Empty;

        SetOperationDisplay(OperationMessageIconOption.None, OperationMessageColorOption.White, -1);
    }
    /// <summary>
    /// Shows a message for the length of one animation run, then clears it. Each call starts a new
    /// generation; a later call or ClearOperationMessage moves the generation on, which ends this
    /// loop and stops it from clearing the newer message.
    /// </summary>
    async Task SetOperationMessage(string message, OperationMessageIconOption icon, OperationMessageColorOption color, bool animate = true)
    {
        AnimationState animationState = _actionMessageAnimationState;
        if (animationState == null)
            return;

        int gen = animationState.Start();

        if (animate)
        {
            // Animated messages start with one trailing dot; the loop below then cycles between
            // one and three dots.
            OperationMessage = $"{message}.";

            SetOperationDisplay(icon, color, gen);

            while (await animationState.NextStepAsync(gen))
            {
                // Animation steps resume off the UI thread, so the text update is marshalled back.
                Marshaller.MarshalTask(() =>
                {
                    // CurrentStep % 3 + 1 gives 1, 2, 3, 1, ... dots; with "Saving favorite" step
                    // 4 shows "Saving favorite..". Capacity Length + 3 fits the longest variant.
                    OperationMessage = new StringBuilder(message, message.Length + 3).Append('.', (animationState.CurrentStep % 3) + 1).ToString();
                });
            }
        }
        else
        {
            OperationMessage = message;

            SetOperationDisplay(icon, color, gen);

            // A static message stays on screen until the animation's last step for this
            // generation.
            await animationState.LastStepAsync(gen);
        }

        // The generation is checked here and again inside the marshalled action, because another
        // message may start between scheduling and running it; only the message that is still
        // current clears itself.
        if (animationState.Generation == gen)
        {
            Marshaller.MarshalTask(() =>
            {
                if (animationState.Generation == gen)
                {
                    OperationMessage = string.Empty;
                }
            });
        }
    }
    /// <summary>
    /// The three display properties have setters that raise no change events, so this sets all of
    /// them first and then notifies, letting the view read a consistent icon, color and generation
    /// together.
    /// </summary>
    void SetOperationDisplay(OperationMessageIconOption icon, OperationMessageColorOption color, int gen)
    {
        OperationMessageColor = color;
        OperationMessageIcon = icon;
        OperationMessageGen = gen;

        OnPropertyChanged(nameof(OperationMessageColor));
        OnPropertyChanged(nameof(OperationMessageIcon));
        OnPropertyChanged(nameof(OperationMessageGen));
    }

    /// <summary>
    /// Subscribes to ad-free and download-summary changes while the page is shown; OnNavigatedFrom
    /// removes the same handlers.
    /// </summary>
    public override void OnNavigatedTo()
    {
        State.IAPManager.PropertyChanged += IAPManager_PropertyChanged;
        DownloadManager.DownloadsSummary.PropertyChanged += DownloadsSummary_PropertyChanged;

        base.OnNavigatedTo();

        // Summary values may have changed while the page was away, so the handler is called once
        // per property to refresh the bindings. nameof yields only the final member name, so these
        // names match the cases in DownloadsSummary_PropertyChanged.
        DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(SummaryText)));
        DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(ShortSummaryText)));
        DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(ShortestSummaryText)));
        DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(DownloadTextIsVisible)));
    }
    public override void OnNavigatedFrom()
    {
        State.IAPManager.PropertyChanged -= IAPManager_PropertyChanged;
        DownloadManager.DownloadsSummary.PropertyChanged -= DownloadsSummary_PropertyChanged;

        base.OnNavigatedFrom();
    }

    /// <summary>
    /// Commands are disposed before the navigation context because UpdateFlipViewCommand and
    /// ZoomCommand unregister their interest tests through ViewModel._navigationEngine, which reads
    /// _navigationContext; disposing the context first would break that lookup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }

        items = null!;

        cachedSelectedItem = null;

        _actionMessageAnimationState = null!;

        zoomImageDataItem = null;

        GCHelper.DisposeAndSetNull(ref updateFlipView);
        GCHelper.DisposeAndSetNull(ref zoom);
        GCHelper.DisposeAndSetNull(ref download);
        GCHelper.DisposeAndSetNull(ref favorite);
        GCHelper.DisposeAndSetNull(ref shareLink);
        GCHelper.DisposeAndSetNull(ref copyLinkToClipboard);

        GCHelper.DisposeAndSetNull(ref _navigationContext);

        base.Dispose(disposing);
    }
    /// <summary>
    /// Finalizer path; calls Dispose(false).
    /// </summary>
    ~PostViewModel()
    {
        Dispose(false);
    }

#nullable disable
    /// <summary>
    /// Recomputes cachedSelectedItem from selectedIndex and raises SelectedItem only when the
    /// reference changes, so reselecting the same object raises no event.
    /// </summary>
    void UpdateCachedSelectedItem()
    {
        ImageDataItem pastSelectedItem = cachedSelectedItem;

        if (selectedIndex >= 0 && Items != null && selectedIndex < Items.Count)
        {
            cachedSelectedItem = Items[selectedIndex];
        }
        else
        {
            cachedSelectedItem = null;
        }

        if (!object.ReferenceEquals(pastSelectedItem, cachedSelectedItem))
        {
            OnPropertyChanged(nameof(SelectedItem));
        }
    }
    /// <summary>
    /// Brings the selection to the given item. If an index is already set, it resets the field to
    /// -1 and assigns the same index through the setter, so SetProperty sees a change and the whole
    /// refresh runs. Otherwise it looks the item up in Items; if it is missing, IndexOf gives -1
    /// and the first item (index 0) is selected.
    /// </summary>
    void UpdateCachedSelectedItem(ImageDataItem itemToSelect)
    {
        if (selectedIndex >= 0)
        {
            int index = selectedIndex;
            selectedIndex = -1;
            SelectedIndex = index;
        }
        else
        {
            SelectedIndex = Math.Max(Items.IndexOf(itemToSelect), 0);
        }
    }

    /// <summary>
    /// Refreshes lazily while the cache is null, so an index that was past the end becomes valid
    /// once Items grows, without anyone calling UpdateCachedSelectedItem.
    /// </summary>
    public ImageDataItem? SelectedItem
    {
        get
        {
            if (cachedSelectedItem == null)
            {
                UpdateCachedSelectedItem();
            }
            return cachedSelectedItem;
        }
    }

    /// <summary>
    /// Padding around the zoomed image; the WithMargins sizes add it to the layout size.
    /// </summary>
    public (double zoomLayoutLeft, double zoomLayoutTop, double zoomLayoutRight, double zoomLayoutBottom) ZoomMargins { get => zoomMargins; set => SetProperty(ref zoomMargins, value); }

    /// <summary>
    /// Size of the flip viewer area, set from outside; ZoomCommand bases its fit-to-screen scales
    /// and margins on it.
    /// </summary>
    public double FlipViewerLayoutHeight { get; set; }
    public double FlipViewerLayoutWidth { get; set; }

    public bool DisplayMenuOverlays
    {
        get => displayMenuOverlays; set => SetProperty(ref displayMenuOverlays, value);
    }

    public bool DownloadButtonIsEnabled { get => downloadButtonIsEnabled; set => SetProperty(ref downloadButtonIsEnabled, value); }
    public bool FavoriteButtonIsEnabled { get => favoriteButtonIsEnabled; set => SetProperty(ref favoriteButtonIsEnabled, value); }
    public bool IsFavorited { get => isFavorited; set => SetProperty(ref isFavorited, value); }

    public bool ActionBarIsVisible { get => actionBarIsVisible; set => SetProperty(ref actionBarIsVisible, value); }

    /// <summary>
    /// These layout setters always notify, even when the value is unchanged.
    /// </summary>
    public double ZoomTextLayoutWidth { get => zoomTextLayoutWidth; set { zoomTextLayoutWidth = value; OnPropertyChanged(); } }
    public double ZoomTextLayoutHeight { get => zoomTextLayoutHeight; set { zoomTextLayoutHeight = value; OnPropertyChanged(); } }
    /// <summary>
    /// The WithMargins sizes are derived, so they are re-raised along with the base size.
    /// </summary>
    public double ZoomLayoutWidth { get => zoomLayoutWidth; set { zoomLayoutWidth = value; OnPropertyChanged(); OnPropertyChanged(nameof(ZoomLayoutWidthWithMargins)); } }
    public double ZoomLayoutHeight { get => zoomLayoutHeight; set { zoomLayoutHeight = value; OnPropertyChanged(); OnPropertyChanged(nameof(ZoomLayoutHeightWithMargins)); } }
    /// <summary>
    /// Example: width 2000 with left and right margins of 150 each gives 2300.
    /// </summary>
    public double ZoomLayoutWidthWithMargins => zoomLayoutWidth + ZoomMargins.zoomLayoutLeft + ZoomMargins.zoomLayoutRight;
    public double ZoomLayoutHeightWithMargins => zoomLayoutHeight + ZoomMargins.zoomLayoutTop + ZoomMargins.zoomLayoutBottom;

    /// <summary>
    /// Applies offsets and factor as one unit with a single notification, raised only if any of the
    /// three differs. Unlike the ZoomFactor setter, it does not clamp the factor.
    /// </summary>
    public (double zoomHorizontalOffset, double zoomVerticalOffset, double zoomFactor) ZoomView
    {
        get => (ZoomHorizontalOffset, ZoomVerticalOffset, ZoomFactor);
        set
        {
            bool changedView =
                zoomHorizontalOffset != value.zoomHorizontalOffset ||
                zoomVerticalOffset != value.zoomVerticalOffset ||
                zoomFactor != value.zoomFactor;

            zoomHorizontalOffset = value.zoomHorizontalOffset;
            zoomVerticalOffset = value.zoomVerticalOffset;
            zoomFactor = value.zoomFactor;

            if (changedView)
            {
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Recomputes limits and margins for the zoomed item, e.g. after a layout size change.
    /// rateOfChange = current factor / newly estimated default factor; with current 2 and estimate
    /// 1 it is 2, so the new margins and the old offsets are doubled. The current factor is then
    /// clamped into the new limits by UpdateZoomLayoutSizes.
    /// </summary>
    public void UpdateZoomFactors(ZoomParametersDefinition parameter, ImageDataItem imageDataItem, bool scaleOldMargins = true, bool scaleOldPosition = true)
    {
        zoom.EstimateZoomFactors(parameter, imageDataItem, out double _minimumZoomFactor, out double _zoomFactor,
            out double _maximumZoomFactor, out (double zoomLayoutLeft, double zoomLayoutTop, double zoomLayoutRight, double zoomLayoutBottom) _zoomMargins);

        // Computed before MinimumZoomFactor and MaximumZoomFactor change, so it uses the factor in
        // effect before this update.
        double rateOfChange = ZoomFactor / _zoomFactor;

        MinimumZoomFactor = _minimumZoomFactor;
        MaximumZoomFactor = _maximumZoomFactor;
        if (scaleOldMargins)
        {
            _zoomMargins.zoomLayoutTop *= rateOfChange;
            _zoomMargins.zoomLayoutBottom *= rateOfChange;
            _zoomMargins.zoomLayoutLeft *= rateOfChange;
            _zoomMargins.zoomLayoutRight *= rateOfChange;
        }
        ZoomMargins = _zoomMargins;

        UpdateZoomLayoutSizes(zoomFactor);

        if (scaleOldPosition)
        {
            ZoomView = (ZoomHorizontalOffset * rateOfChange, ZoomVerticalOffset * rateOfChange, zoomFactor);
        }
    }
    /// <summary>
    /// Clamps the requested factor into [MinimumZoomFactor, MaximumZoomFactor]; it returns early if
    /// that equals the current factor, otherwise it resizes the layouts for ZoomImageDataItem.
    /// </summary>
    public void UpdateZoomLayoutSizes(double setZoomFactor)
    {
        setZoomFactor = Math.Max(MinimumZoomFactor, Math.Min(MaximumZoomFactor, setZoomFactor));

        if (ZoomFactor == setZoomFactor)
        {
            return;
        }

        zoom.EstimateZoomLayoutsDimensions(setZoomFactor, MinimumZoomFactor, ZoomImageDataItem, out double _zoomLayoutWidth, out double _zoomLayoutHeight, out double _zoomTextLayoutWidth, out double _zoomTextLayoutHeight);

        // Sizes are set before ZoomFactor, so its notification fires once the layout already
        // matches the new factor.
        ZoomLayoutWidth = _zoomLayoutWidth;
        ZoomLayoutHeight = _zoomLayoutHeight;

        ZoomTextLayoutWidth = _zoomTextLayoutWidth;
        ZoomTextLayoutHeight = _zoomTextLayoutHeight;

        ZoomFactor = setZoomFactor;
    }

    public double MinimumZoomFactor { get => minimumZoomFactor; set { minimumZoomFactor = value; OnPropertyChanged(); } }
    public double MaximumZoomFactor { get => maximumZoomFactor; set { maximumZoomFactor = value; OnPropertyChanged(); } }
    /// <summary>
    /// Clamps into the min/max fields, so setting the limits first matters. It raises ZoomFactor
    /// and ZoomView on every set.
    /// </summary>
    public double ZoomFactor
    {
        get => zoomFactor;
        set
        {
            if (value < minimumZoomFactor)
            {
                zoomFactor = minimumZoomFactor;
            }
            else if (value > maximumZoomFactor)
            {
                zoomFactor = maximumZoomFactor;
            }
            else
            {
                zoomFactor = value;

            }
            OnPropertyChanged();
            OnPropertyChanged(nameof(ZoomView));
        }
    }
    /// <summary>
    /// Offsets are stored as given; FitZoomViewToLimits is what clamps them.
    /// </summary>
    public double ZoomHorizontalOffset { get => zoomHorizontalOffset; set { zoomHorizontalOffset = value; OnPropertyChanged(); OnPropertyChanged(nameof(ZoomView)); } }
    public double ZoomVerticalOffset { get => zoomVerticalOffset; set { zoomVerticalOffset = value; OnPropertyChanged(); OnPropertyChanged(nameof(ZoomView)); } }

    /// <summary>
    /// Non-null while the zoom view is shown. A change flips which viewer is visible and also
    /// re-raises ShowPaginator.
    /// </summary>
    public ImageDataItem? ZoomImageDataItem
    {
        get => zoomImageDataItem;
        private set
        {
            if (SetProperty(ref zoomImageDataItem, value))
            {
                OnPropertyChanged(nameof(FlipViewerIsVisible));
                OnPropertyChanged(nameof(ZoomScrollViewerIsVisible));
                OnPropertyChanged(nameof(ShowPaginator));
            }
        }
    }
    public bool ZoomScrollViewerIsVisible => zoomImageDataItem != null;
    /// <summary>
    /// Set only from outside; this class never reads it.
    /// </summary>
    internal bool FlipViewerIsSynchronized { get; set; } = false;
    public bool FlipViewerIsVisible => zoomImageDataItem == null;

    /// <summary>
    /// Serialized under the short JSON name "si".
    /// </summary>
    [JsonProperty("si")]
    public int SelectedIndex
    {
        get => selectedIndex; 
        set
        {
            // Negative values are ignored, so the selection can be cleared only by writing the
            // field directly.
            if (value < 0)
            {
                return;
            }

            // The cache and timestamp update only on a real change, but the refresh below also
            // runs when the same index is assigned again, which
            // UpdateCachedSelectedItem(ImageDataItem) relies on.
            if (SetProperty(ref selectedIndex, value))
            {
                UpdateCachedSelectedItem();

                lastTimeSelectedItemChanged = DateTime.Now;
            }

            if (SelectedItem != null)
            {
                if (State.ApiService.CanSyncFavorites)
                {
                    FavoriteButtonIsEnabled = true;
                    IsFavorited = State.ApiService.HadAlreadyBeenFavorited(SelectedItem);
                }

                // The download button stays disabled for an item that is already queued or
                // downloaded.
                DownloadButtonIsEnabled = !(DownloadManager.HadAlreadyBeenQueuedOrDownloaded(SelectedItem));

                // Also clears any operation message left over from the previous item.
                NotifyPaginatorUpdate();

                // CanExecute also updates the cached visible range, so it has to run before
                // Execute.
                if (UpdateFlipView.CanExecute(null))
                {
                    UpdateFlipView.Execute(null);
                }
            }
        }
    }
    public ObservableCollection<ImageDataItem>? Items
    {
        get => items; set => SetProperty(ref items, value);
    }

    /// <summary>
    /// This page needs a NavigationContext, so the parameterless overload always throws.
    /// </summary>
    public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
    {
        throw new NotSupportedException("This view model does not accept parameterless navigation.");
    }
    /// <summary>
    /// Order matters: the context is stored first because _navigationEngine and the profile read
    /// through it; the commands come next because two of their constructors register interest tests
    /// on the engine; Items is set before the selection so IndexOf can find the item.
    /// </summary>
    internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action? onFailure = null) where T : ObservableViewModel
    {
        _navigationContext = navigationContext;

        // Paired with NotifyAsDereferenced in Deactivate.
        _navigationEngine.NotifyAsReferenced();

        updateFlipView = new UpdateFlipViewCommand(this);
        zoom = new ZoomCommand(this);
        download = new DownloadCommand(this);
        favorite = new FavoriteCommand(this);
        shareLink = new ShareLinkCommand(this);
        copyLinkToClipboard = new CopyLinkToClipboardCommand(this);

        DisplayMenuOverlays = true;

        Items = _navigationContext.ContextItems;

        // This already runs UpdateFlipView through the SelectedIndex setter when an item ends up
        // selected; the explicit run below also covers the case where no item could be selected.
        UpdateCachedSelectedItem(_navigationContext.SelectedItem);

        if (UpdateFlipView.CanExecute(null))
        {
            UpdateFlipView.Execute(null);
        }

        return base.Activate(onSuccess, onFailure);
    }
    public override void Deactivate()
    {
        _navigationEngine.NotifyAsDereferenced();

        base.Deactivate();
    }

    /// <summary>
    /// Clamps the offsets into [0, maximum] without raising notifications; offset -20 becomes 0,
    /// and 900 with a maximum of 600 becomes 600. A negative maximum yields 0.
    /// </summary>
    public void FitZoomViewToLimits(double maximumHorizontalOffset, double maximumVerticalOffset)
    {
        zoomHorizontalOffset = Math.Max(0, Math.Min(zoomHorizontalOffset, maximumHorizontalOffset));
        zoomVerticalOffset = Math.Max(0, Math.Min(zoomVerticalOffset, maximumVerticalOffset));
    }
    /// <summary>
    /// Gives a half-open range [first, last) around the selection, widened by the extra counts and
    /// bounded by Items.Count. Example: selectedIndex 5, 2 before, 3 after, 8 items gives first 3
    /// and last 9, capped to 8. With no items both are 0. Items must be set.
    /// </summary>
    public void GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, int additionalItemsBeforeVisible = 0, int additionalItemsAfterVisible = 0)
    {
        firstVisibleItem = selectedIndex - additionalItemsBeforeVisible;
        lastVisibleItem = selectedIndex + 1 + additionalItemsAfterVisible;

        if (firstVisibleItem >= Items!.Count)
        {
            firstVisibleItem = Items.Count;
        }
        if (lastVisibleItem >= Items.Count)
        {
            lastVisibleItem = Items.Count;
        }

        if (firstVisibleItem < 0)
        {
            firstVisibleItem = 0;
        }
        if (lastVisibleItem < 0)
        {
            lastVisibleItem = 0;
        }
    }

    public bool IsAdFree => State.IAPManager.IsAdFree;

    public ICommand UpdateFlipView => updateFlipView;
    public ICommand Zoom => zoom;

    public ICommand Download => download;
    public ICommand Favorite => favorite;
    public ICommand ShareLink => shareLink;
    public ICommand CopyLinkToClipboard => copyLinkToClipboard;


    /// <summary>
    /// Forwards only the IsAdFree change, under this class's own property name.
    /// </summary>
    void IAPManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(State.IAPManager.IsAdFree))
        {
            OnPropertyChanged(nameof(IsAdFree));
        }
    }

    /// <summary>
    /// Re-raises the four download summary properties under the same names on this view model;
    /// other property names are ignored.
    /// </summary>
    void DownloadsSummary_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DownloadManager.DownloadsSummary.SummaryText):
                OnPropertyChanged(nameof(SummaryText));
                break;
            case nameof(DownloadManager.DownloadsSummary.ShortSummaryText):
                OnPropertyChanged(nameof(ShortSummaryText));
                break;
            case nameof(DownloadManager.DownloadsSummary.ShortestSummaryText):
                OnPropertyChanged(nameof(ShortestSummaryText));
                break;
            case nameof(DownloadManager.DownloadsSummary.DownloadTextIsVisible):
                OnPropertyChanged(nameof(DownloadTextIsVisible));
                break;
        }
    }

    /// <summary>
    /// Pass-through to the shared download summary; DownloadsSummary_PropertyChanged keeps bindings
    /// on these current.
    /// </summary>
    public string SummaryText => DownloadManager.DownloadsSummary.SummaryText;
    public string ShortSummaryText => DownloadManager.DownloadsSummary.ShortSummaryText;
    public string ShortestSummaryText => DownloadManager.DownloadsSummary.ShortestSummaryText;
    public bool DownloadTextIsVisible => DownloadManager.DownloadsSummary.DownloadTextIsVisible;

    /// <summary>
    /// Runs on each selection refresh: clears any operation message and re-raises every paginator
    /// and content-type binding, since they all depend on the selected item.
    /// </summary>
    void NotifyPaginatorUpdate()
    {
        ClearOperationMessage();


        OnPropertyChanged(nameof(PaginatorProgress));
        OnPropertyChanged(nameof(PaginatorRemaining));
        OnPropertyChanged(nameof(PaginatorStatus));

        OnPropertyChanged(nameof(ContentType));
        OnPropertyChanged(nameof(ContentTypeText));
    }


    /// <summary>
    /// Checks run in order, so an item flagged both as GIF and as compatible media is reported as
    /// Gif, and a compatible video wins over both. No selection or no full image gives Unknown.
    /// </summary>
    internal SimplifiedContentType ContentType
    {
        get
        {
            if (SelectedItem?.FullImage?.IsOSCompatibleVideo == true)
            {
                return SimplifiedContentType.Video;
            }
            else if (SelectedItem?.FullImage?.IsGif == true)
            {
                return SimplifiedContentType.Gif;
            }
            else if (SelectedItem?.FullImage?.IsOSCompatibleMedia == true)
            {
                return SimplifiedContentType.Image;
            }
            else
            {
                return SimplifiedContentType.Unknown;
            }
        }
    }

    /// <summary>
    /// Joins the resolution (only when the width is positive, e.g. "1920x1080") and a yyyy-MM-dd
    /// date (only when the year is at least 2000), each behind its own device setting, with a
    /// separator when both are present. Empty when neither applies.
    /// </summary>
    internal string ContentTypeText
    {
        get
        {
            string res = string.Empty;

            if (State.SettingsSet?.DeviceSettings?.ShowPaginatorResolution == true)
            {
                if (SelectedItem?.FullImage?.Width > 0)
                {
                    res += $"{SelectedItem?.FullImage?.Width}x{SelectedItem?.FullImage?.Height}";
                }
            }
            if (State.SettingsSet?.DeviceSettings?.ShowPaginatorDate == true)
            {
                if (SelectedItem?.Date.Year >= 2000)
                {
                    res += (res.Length > 0 ? "  ^" : string.Empty) + SelectedItem?.Date.ToString("yyyy-MM-dd");
                }
            }

            return res;
        }
    }

    string _operationMessage = string.Empty;
    /// <summary>
    /// The private setter raises HasOperationMessage only when the text flips between empty and
    /// non-empty: push is the XOR of the two emptiness checks, so "Saving." to "Saving.." does not
    /// re-raise it.
    /// </summary>
    internal string OperationMessage
    {
        get => _operationMessage; private set
        {
            bool push = _operationMessage == string.Empty ^ value == string.Empty;
            if (SetProperty(ref _operationMessage, value) && push)
            {
                OnPropertyChanged(nameof(HasOperationMessage));
            }
        }
    }
    internal bool HasOperationMessage => OperationMessage != string.Empty;

    int _operationMessageGen = -1;
    /// <summary>
    /// Generation of the message now shown; -1 after a clear. These three setters raise no events;
    /// SetOperationDisplay does that.
    /// </summary>
    internal int OperationMessageGen { get => _operationMessageGen; private set => _operationMessageGen = value; }

    OperationMessageColorOption _operationMessageColor = OperationMessageColorOption.White;
    internal OperationMessageColorOption OperationMessageColor { get => _operationMessageColor; private set => _operationMessageColor = value; }
    OperationMessageIconOption _operationMessageIcon = OperationMessageIconOption.Download;
    internal OperationMessageIconOption OperationMessageIcon { get => _operationMessageIcon; private set => _operationMessageIcon = value; }

    internal PlaybackState _playbackState = PlaybackState.Idle;
    /// <summary>
    /// Playback state of the current post; set from outside and raised on change.
    /// </summary>
    internal PlaybackState PlaybackState { get => _playbackState; set => SetProperty(ref _playbackState, value); }

    /// <summary>
    /// Position in the list as a percentage, with integer division. With 7 items and SelectedIndex
    /// 3: 3*100/6 = 50. With one item or none it is 100. Requires Items to be set.
    /// </summary>
    public int PaginatorProgress
    {
        get
        {
            int itemOffset = Items.Count;
            if (itemOffset > 1)
            {
                return (SelectedIndex * 100) / (itemOffset - 1);
            }
            else
            {
                return 100;
            }
        }
    }

    /// <summary>
    /// The complement of PaginatorProgress, clamped into 0..100.
    /// </summary>
    public int PaginatorRemaining
    {
        get
        {
            return Math.Clamp(100 - PaginatorProgress, 0, 100);
        }
    }

    /// <summary>
    /// Builds "Post n/total" plus the page. While the engine can still load more, the total is
    /// rounded to tens and marked with "+": with 23 items and SelectedIndex 4 it shows "Post
    /// 5/20+", and at SelectedIndex 21 (past 20) it shows "Post 22/30+". Once the search is
    /// finished, or the engine cannot run, it shows the exact count.
    /// </summary>
    public string PaginatorStatus
    {
        get
        {
            int selectedPageNumber = 0;
            int pageNumberOfLastItem = -1;
            if (Items.Count > 0)
            {
                // Items is checked again inside the lock, because it could have been emptied
                // between the outer check and taking the lock.
                lock (Items)
                {
                    if (Items.Count > 0)
                    {
                        pageNumberOfLastItem = Items[Items.Count - 1].PageNumber;
                        if (SelectedIndex >= 0 && SelectedIndex < Items.Count)
                        {
                            selectedPageNumber = Items[SelectedIndex].PageNumber;
                        }
                        else
                        {
                            // An out-of-range index shows the last item's page.
                            selectedPageNumber = pageNumberOfLastItem;
                        }
                    }
                }
            }

            string status = string.Empty;

            if (_navigationEngine.CanRun && !_navigationEngine.FinishedSearch)
            {
                if ((Items.Count / 10) * 10 > SelectedIndex)
                {
                    status = $"Post {SelectedIndex + 1}/{(Items.Count / 10) * 10}+";
                }
                else
                {
                    status = $"Post {SelectedIndex + 1}/{((Items.Count / 10) + 1) * 10}+";
                }
            }
            else
            {
                status = $"Post {SelectedIndex + 1}/{Items.Count}";
            }

            if (_navigationEngine.CanRun)
            {
                // PageNumber is zero-based, so it is shown plus one; it is shown only while the
                // engine can run.
                status += $" (Page {selectedPageNumber + 1})";
            }

            return status;
        }
    }
    /// <summary>
    /// Shown only when enabled in device settings, with overlays and the action bar both visible;
    /// the action bar is hidden while zoomed.
    /// </summary>
    internal bool ShowPaginator => State.SettingsSet?.DeviceSettings?.ShowPaginator == true && DisplayMenuOverlays && ActionBarIsVisible;

    /// <summary>
    /// Offset of the paginator from device settings; 0 when settings are missing.
    /// </summary>
    internal int PaginatorOffset => State.SettingsSet?.DeviceSettings?.PaginatorOffset ?? 0;

    /// <summary>
    /// Keeps the images near the selection loaded. CanExecute works out and caches the visible
    /// thumbnail range, HasInterestIn reports which images that range and the selection still need,
    /// and Execute asks the InterestManager to enable or disable every item's thumbnail and medium
    /// image based on those reports.
    /// </summary>
    class UpdateFlipViewCommand : Command<PostViewModel>
    {
        /// <summary>
        /// Cached half-open range from the last CanExecute that saw a new range; both start at 0.
        /// </summary>
        int cachedFirstVisibleItem;
        int cachedLastVisibleItem;

        int cachedItemsPerRow;

        public UpdateFlipViewCommand(PostViewModel forViewModel) : base(forViewModel)
        {
            // Registered for the command's lifetime; Dispose removes it.
            ViewModel._navigationEngine.InterestManager.AddInterestTest(HasInterestIn);
        }
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            ViewModel._navigationEngine.InterestManager.RemoveInterestTest(HasInterestIn);
            base.Dispose(disposing);
        }
        ~UpdateFlipViewCommand()
        {
            Dispose(false);
        }

        /// <summary>
        /// Thumbnails come from the cached visible range and are deferred LINQ, so the selected
        /// item is read again when the InterestManager enumerates them. Animated thumbnails count
        /// only for the selected item; in ad-free super-heavy mode, an animated thumbnail is also
        /// dropped when its medium image is animated.
        /// </summary>
        public IEnumerable<BasicImageData> HasInterestIn()
        {
            if (ViewModel.Items == null)
            {
                return Enumerable.Empty<BasicImageData>();
            }

            int itemsHalf = cachedFirstVisibleItem;
            int itemsCount = cachedLastVisibleItem - cachedFirstVisibleItem;

            // The medium-image window starts the set number of previous items before the
            // selection. Skip with a negative count skips nothing: SelectedIndex 1 with 2 previous
            // and 3 next gives Skip(-1) and Take(6), which covers items 0 to 5.
            int selectedIndex = ViewModel.SelectedIndex - DeviceResourcesManager.AllowPreloadingPreviousImagesAmount;
            int selectedIndexCount = DeviceResourcesManager.AllowPreloadingPreviousImagesAmount + DeviceResourcesManager.AllowPreloadingNextImagesAmount + 1;

            IEnumerable<BasicImageData> InterestForThumbnails = ViewModel.Items.Skip(itemsHalf)!.Take(itemsCount)!
                        .Where((idi) => !idi.Thumbnail.IsAnimated || idi == ViewModel.SelectedItem)!
                        .Select((idi) => idi.Thumbnail)!;

            if ((State.IAPManager?.IsAdFree ?? false) && State.SettingsSet?.LocalSettings?.SuperHeavyDataConsumptionMode == true)
            {
                InterestForThumbnails = ViewModel.Items.Skip(itemsHalf)!.Take(itemsCount)!
                            .Where((idi) => (!idi.Thumbnail.IsAnimated || idi == ViewModel.SelectedItem) && (!idi.Thumbnail.IsAnimated || !idi.MediumImage.IsAnimated))!
                            .Select((idi) => idi.Thumbnail)!;
            }

            // Medium images count only if they are not animated, or if they belong to the selected
            // item.
            IEnumerable<BasicImageData> InterestForFullscreen = ViewModel.Items.Skip(selectedIndex)!.Take(selectedIndexCount)!
                        .Where((idi) => !idi.MediumImage.IsAnimated || idi == ViewModel.SelectedItem)!
                        .Select((idi) => idi.MediumImage)!;

            return InterestForThumbnails.Concat(InterestForFullscreen);
        }

        /// <summary>
        /// Returns false when the range is empty (0, 0). For the same range as last time, it
        /// proceeds only if some thumbnail or medium image in it still has its bitmap disabled; a
        /// new range is cached and always proceeds. Because of that caching, Execute has to follow
        /// a CanExecute call.
        /// </summary>
        protected override bool CanExecute()
        {
            ViewModel.GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem,
                                                DeviceResourcesManager.AllowPreloadingPreviousThumbnailsAmount,
                                                DeviceResourcesManager.AllowPreloadingNextThumbnailsAmount);

            if (firstVisibleItem == 0 && lastVisibleItem == 0)
            {
                return false;
            }

            if (firstVisibleItem == cachedFirstVisibleItem && lastVisibleItem == cachedLastVisibleItem)
            {
                bool hasAnimation = false;

                for (int i = firstVisibleItem; i < lastVisibleItem; i++)
                {
                    if (!ViewModel.Items[i].Thumbnail!.BitmapEnabled)
                    {
                        hasAnimation = true;
                    }
                    if (!ViewModel.Items[i].MediumImage!.BitmapEnabled)
                    {
                        hasAnimation = true;
                    }
                }

                if (!hasAnimation)
                {
                    return false;
                }
            }
            else
            {
                cachedFirstVisibleItem = firstVisibleItem;
                cachedLastVisibleItem = lastVisibleItem;
            }

            return base.CanExecute();
        }

        /// <summary>
        /// Hands every item's thumbnail and then every medium image to the InterestManager, which
        /// uses the registered interest tests to decide what stays enabled.
        /// </summary>
        protected override void Execute()
        {
            int firstVisibleItem = cachedFirstVisibleItem;
            int lastVisibleItem = cachedLastVisibleItem;
            int itemsPerRow = cachedItemsPerRow;


            ViewModel._navigationEngine.InterestManager.UpdateEnabledBasedOnInterests(
                (from idi in ViewModel.Items
                select idi.Thumbnail)
            .Concat(
                from idi in ViewModel.Items
                select idi.MediumImage
            ));
        }
    }

    /// <summary>
    /// Enters and leaves the zoom view, keeps the zoomed item's full-size image loaded through its
    /// interest test, and supplies the estimates that UpdateZoomFactors and UpdateZoomLayoutSizes
    /// use.
    /// </summary>
    class ZoomCommand : Command<PostViewModel, ZoomParametersDefinition>
    {
        /// <summary>
        /// Index of the zoomed item, or -1 when not zoomed.
        /// </summary>
        int zoomImageIndex = -1;

        public ZoomCommand(PostViewModel forViewModel) : base(forViewModel)
        {
            ViewModel._navigationEngine.InterestManager.AddInterestTest(HasInterestIn);
        }
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }
            ViewModel._navigationEngine.InterestManager.RemoveInterestTest(HasInterestIn);
            base.Dispose(disposing);
        }
        ~ZoomCommand()
        {
            Dispose(false);
        }

        /// <summary>
        /// Claims the zoom image at zoomImageIndex while a zoom item is shown, so the
        /// InterestManager keeps it loaded.
        /// </summary>
        public IEnumerable<BasicImageData> HasInterestIn()
        {
            if (ViewModel.Items == null || ViewModel.ZoomImageDataItem == null || zoomImageIndex < 0)
            {
                return Enumerable.Empty<BasicImageData>();
            }

            return ViewModel.Items.Skip(zoomImageIndex).Take(1).Select((idi) => idi.ZoomImage);
        }

        /// <summary>
        /// Rejects indexes past the end; negative indexes pass, and Execute uses them to leave
        /// zoom.
        /// </summary>
        protected override bool CanExecute(ZoomParametersDefinition parameter)
        {
            if (parameter.SelectedIndex >= ViewModel.Items!.Count)
            {
                return false;
            }
            return base.CanExecute(parameter);
        }

        /// <summary>
        /// Computes the zoom limits for an image. Fit scales compare the viewer with the image:
        /// viewer 1000 wide and 1600+100 high with a 2000x1000 image gives H 0.5 and V 1.7. The
        /// minimum is the smaller (0.5), floored at 0.001, and the maximum is 8 times it (4). Smart
        /// picks FillScreen when the ratio 0.5/1.7 is under 0.3, otherwise Average. The
        /// DefaultZoomFactor setting multiplies the result, more so near the edges, and it is
        /// capped at the maximum.
        /// </summary>
        public void EstimateZoomFactors(ZoomParametersDefinition parameter, ImageDataItem zoomImageDataItem, out double minZoomFactor, out double defaultZoomFactor,
                                out double maxZoomFactor, out (double zoomLayoutLeft, double zoomLayoutTop, double zoomLayoutRight, double zoomLayoutBottom) zoomMargins)
        {
            double imageWidth = zoomImageDataItem.ZoomImage.Width;
            double imageHeight = zoomImageDataItem.ZoomImage.Height;

            double scrollViewWidth = ViewModel.FlipViewerLayoutWidth;
            double scrollViewHeight = ViewModel.FlipViewerLayoutHeight;
            double actualScrollViewHeight = ViewModel.FlipViewerLayoutHeight + parameter.ActionBarHeight;

            double fitToScreenScaleH = scrollViewWidth / imageWidth;
            double fitToScreenScaleV = actualScrollViewHeight / imageHeight;
            double fitToScreenScale = Math.Min(fitToScreenScaleH, fitToScreenScaleV);
            // The floor keeps the minimum factor above zero, since EstimateZoomLayoutsDimensions
            // divides by it.
            if (fitToScreenScale < 0.001)
            {
                fitToScreenScale = 0.001f;
            }

            double defaultZoomLevel = 1;

            ZoomStrategy useZoomStrategy = State.SettingsSet!.DeviceSettings!.ZoomStrategy;
            if (useZoomStrategy == ZoomStrategy.Smart)
            {
                if (Math.Min(fitToScreenScaleH, fitToScreenScaleV) / Math.Max(fitToScreenScaleH, fitToScreenScaleV) < 0.3)
                {
                    useZoomStrategy = ZoomStrategy.FillScreen;
                }
                else
                {
                    useZoomStrategy = ZoomStrategy.Average;
                }
            }

            // Any strategy not handled falls through the default label to FillScreen. In the
            // example above, FitToScreen gives 0.5, Average 1.1 and FillScreen 1.7.
            switch (useZoomStrategy)
            {
                case ZoomStrategy.FitToScreen:
                    defaultZoomLevel = Math.Min(fitToScreenScaleH, fitToScreenScaleV);
                    break;
                case ZoomStrategy.Average:
                    defaultZoomLevel = (Math.Min(fitToScreenScaleH, fitToScreenScaleV) + Math.Max(fitToScreenScaleH, fitToScreenScaleV)) / 2f;
                    break;
                default:
                case ZoomStrategy.FillScreen:
                    defaultZoomLevel = Math.Max(fitToScreenScaleH, fitToScreenScaleV);
                    break;
            }

            defaultZoomFactor = State.SettingsSet.DeviceSettings.DefaultZoomFactor;

            // The boost grows with the distance of the tap from the centre: a tap at (0.9, 0.5) is
            // 0.4 off, giving a factor of 1 + 0.8 = 1.8, and a corner tap doubles it.
            if (State.SettingsSet.DeviceSettings.IncreaseZoomOnEdges)
            {
                defaultZoomFactor *= (1 + Math.Max(Math.Abs(0.5 - parameter.RelativeHorizontalPosition), Math.Abs(0.5 - parameter.RelativeVerticalPosition)) * 2);
            }

            defaultZoomLevel *= defaultZoomFactor;

            double limitZoom = fitToScreenScale * 8;
            if (defaultZoomLevel > limitZoom)
            {
                defaultZoomLevel = limitZoom;
            }

            // Margins are a share of the viewer size divided by the zoom level, so they shrink as
            // zoom grows; they are zero when the setting is off.
            double zoomOutLeftMargin = ViewModel.FlipViewerLayoutWidth * (State.SettingsSet!.DeviceSettings!.CreateMarginsOnZoom ? State.SettingsSet!.DeviceSettings!.MarginsOnZoomFactor : 0) / defaultZoomLevel;
            double zoomOutTopMargin = ViewModel.FlipViewerLayoutHeight * (State.SettingsSet!.DeviceSettings!.CreateMarginsOnZoom ? State.SettingsSet!.DeviceSettings!.MarginsOnZoomFactor : 0) / defaultZoomLevel;


            EstimateZoomLayoutsDimensions(defaultZoomLevel, fitToScreenScale, zoomImageDataItem,
                out double zoomInScaleWidth, out double zoomInScaleHeight, out double zoomInTextLayoutWidth, out double zoomInTextLayoutHeight);

            imageWidth = zoomInScaleWidth;
            imageHeight = zoomInScaleHeight;

            double zoomInLeft = parameter.RelativeHorizontalPosition * imageWidth - scrollViewWidth / 2;
            double zoomInTop = parameter.RelativeVerticalPosition * imageHeight - actualScrollViewHeight / 2;


            //safe zone check
            zoomInLeft += zoomOutLeftMargin;

            double zoomInSafeFromTop = zoomInTop + zoomOutTopMargin;
            double zoomInSafeFromBottom = zoomInScaleHeight - actualScrollViewHeight + zoomOutTopMargin * 2;


            zoomMargins = (zoomOutLeftMargin, zoomOutTopMargin, zoomOutLeftMargin, zoomOutTopMargin);
            minZoomFactor = fitToScreenScale;
            maxZoomFactor = limitZoom;
            defaultZoomFactor = defaultZoomLevel;
        }

        /// <summary>
        /// Layout size is the image size times the factor. The text layout is a fifth of the longer
        /// and shorter screen sides, scaled by factor/minimum: on a 1080x1920 screen with factor 1
        /// and minimum 0.5 it is 768 by 432. A null item gives zeros.
        /// </summary>
        public void EstimateZoomLayoutsDimensions(double zoomFactor, double minimumZoomFactor, ImageDataItem? zoomImageDataItem,
                                                        out double zoomLayoutWidth, out double zoomLayoutHeight, out double zoomTextLayoutWidth, out double zoomTextLayoutHeight)
        {
            if (zoomImageDataItem != null)
            {
                State.VisualAdjuster.GetAdjustedDisplay((zoomImageDataItem.ZoomImage.Width, zoomImageDataItem.ZoomImage.Height),
                                                         Interfaces.VisualContentType.FillScreen, Interfaces.AdditionalOperation.ScaleProportionally);

                zoomLayoutWidth = zoomImageDataItem.ZoomImage.Width * zoomFactor;
                zoomLayoutHeight = zoomImageDataItem.ZoomImage.Height * zoomFactor;

                zoomTextLayoutWidth = Math.Max(State.Screen.Width, State.Screen.Height) / 5 * zoomFactor / minimumZoomFactor;
                zoomTextLayoutHeight = Math.Min(State.Screen.Width, State.Screen.Height) / 5 * zoomFactor / minimumZoomFactor;
            }
            else
            {
                zoomLayoutWidth = zoomLayoutHeight = zoomTextLayoutWidth = zoomTextLayoutHeight = 0;
            }
        }

        /// <summary>
        /// A valid index that differs from the current zoom item enters zoom there; any
        /// out-of-range index leaves zoom; the same item again changes nothing.
        /// </summary>
        protected override void Execute(ZoomParametersDefinition parameter)
        {
            ViewModel.ZoomParameters = parameter;

            ImageDataItem? selectedIDI = parameter.SelectedIndex >= 0 && parameter.SelectedIndex < ViewModel.Items!.Count ? ViewModel.Items[parameter.SelectedIndex] : null;

            if (selectedIDI == null)
            {
                ViewModel.ActionBarIsVisible = parameter.SelectedIndex == -1;
                // zoomImageIndex is reset before ThereIsInterestIn runs, so this command's own
                // interest test no longer claims the outgoing image and its bitmap can be
                // released.
                zoomImageIndex = -1;

                // The outgoing zoom image is disabled only if no other interest test still wants
                // it.
                if (ViewModel.ZoomImageDataItem != null &&
                    !ViewModel._navigationEngine.InterestManager.ThereIsInterestIn(ViewModel.ZoomImageDataItem.ZoomImage))
                {
                    ViewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = false;
                }

                // Null switches the page back to the flip viewer.
                ViewModel.ZoomImageDataItem = null;

                return;
            }


            // Repeats the factor estimate of EstimateZoomFactors, then centres the viewer on the
            // tapped spot. With relative x 0.5, a 3400-wide layout and a 1000-wide viewer, the
            // left offset is 0.5*3400 - 500 = 1200, plus the left margin.
            if (selectedIDI != null && !ReferenceEquals(ViewModel.ZoomImageDataItem, selectedIDI))
            {
                double imageWidth = selectedIDI.ZoomImage.Width;
                double imageHeight = selectedIDI.ZoomImage.Height;

                double scrollViewWidth = ViewModel.FlipViewerLayoutWidth;
                double scrollViewHeight = ViewModel.FlipViewerLayoutHeight;
                double actualScrollViewHeight = ViewModel.FlipViewerLayoutHeight + parameter.ActionBarHeight;

                double fitToScreenScaleH = scrollViewWidth / imageWidth;
                double fitToScreenScaleV = actualScrollViewHeight / imageHeight;
                double fitToScreenScale = Math.Min(fitToScreenScaleH, fitToScreenScaleV);
                if (fitToScreenScale < 0.001)
                {
                    fitToScreenScale = 0.001f;
                }

                double defaultZoomLevel = 1;

                ZoomStrategy useZoomStrategy = State.SettingsSet!.DeviceSettings!.ZoomStrategy;
                if (useZoomStrategy == ZoomStrategy.Smart)
                {
                    if (Math.Min(fitToScreenScaleH, fitToScreenScaleV) / Math.Max(fitToScreenScaleH, fitToScreenScaleV) < 0.3)
                    {
                        useZoomStrategy = ZoomStrategy.FillScreen;
                    }
                    else
                    {
                        useZoomStrategy = ZoomStrategy.Average;
                    }
                }

                switch (useZoomStrategy)
                {
                    case ZoomStrategy.FitToScreen:
                        defaultZoomLevel = Math.Min(fitToScreenScaleH, fitToScreenScaleV);
                        break;
                    case ZoomStrategy.Average:
                        defaultZoomLevel = (Math.Min(fitToScreenScaleH, fitToScreenScaleV) + Math.Max(fitToScreenScaleH, fitToScreenScaleV)) / 2f;
                        break;
                    default:
                    case ZoomStrategy.FillScreen:
                        defaultZoomLevel = Math.Max(fitToScreenScaleH, fitToScreenScaleV);
                        break;
                }

                double factor = State.SettingsSet.DeviceSettings.DefaultZoomFactor;
                if (State.SettingsSet.DeviceSettings.IncreaseZoomOnEdges)
                {
                    factor *= (1 + Math.Max(Math.Abs(0.5 - parameter.RelativeHorizontalPosition), Math.Abs(0.5 - parameter.RelativeVerticalPosition)) * 2);
                }

                defaultZoomLevel *= factor;

                double limitZoom = fitToScreenScale * 8;
                if (defaultZoomLevel > limitZoom)
                {
                    defaultZoomLevel = limitZoom;
                }

                double zoomOutLeftMargin = ViewModel.FlipViewerLayoutWidth * (State.SettingsSet!.DeviceSettings!.CreateMarginsOnZoom ? State.SettingsSet!.DeviceSettings!.MarginsOnZoomFactor : 0) / defaultZoomLevel;
                double zoomOutTopMargin = ViewModel.FlipViewerLayoutHeight * (State.SettingsSet!.DeviceSettings!.CreateMarginsOnZoom ? State.SettingsSet!.DeviceSettings!.MarginsOnZoomFactor : 0) / defaultZoomLevel;


                EstimateZoomLayoutsDimensions(defaultZoomLevel, fitToScreenScale, selectedIDI,
                    out double zoomInScaleWidth, out double zoomInScaleHeight, out double zoomInTextLayoutWidth, out double zoomInTextLayoutHeight);

                imageWidth = zoomInScaleWidth;
                imageHeight = zoomInScaleHeight;



                double zoomInLeft = parameter.RelativeHorizontalPosition * imageWidth - scrollViewWidth / 2;
                double zoomInTop = parameter.RelativeVerticalPosition * imageHeight - actualScrollViewHeight / 2;


                //safe zone check
                zoomInLeft += zoomOutLeftMargin;


                zoomInTop += zoomOutTopMargin;
                double zoomInSafeFromBottom = zoomInScaleHeight - actualScrollViewHeight + zoomOutTopMargin * 2;

                // Keeps the top offset from going past the bottom of the layout plus its top and
                // bottom margins, so a tap near the bottom edge does not scroll beyond the image.
                if (zoomInTop > zoomInSafeFromBottom)
                {
                    zoomInTop = zoomInSafeFromBottom;
                }

                // Margins, sizes and limits are set before ZoomView, so the view knows its content
                // size and bounds when the offsets arrive.
                ViewModel.ZoomMargins = (zoomOutLeftMargin, zoomOutTopMargin, zoomOutLeftMargin, zoomOutTopMargin);

                ViewModel.ZoomLayoutWidth = zoomInScaleWidth;
                ViewModel.ZoomLayoutHeight = zoomInScaleHeight;

                ViewModel.ZoomTextLayoutWidth = zoomInTextLayoutWidth;
                ViewModel.ZoomTextLayoutHeight = zoomInTextLayoutHeight;

                ViewModel.MinimumZoomFactor = fitToScreenScale;
                ViewModel.MaximumZoomFactor = limitZoom;

                ViewModel.ZoomView = (
                    zoomInLeft,
                    zoomInTop,
                    defaultZoomLevel
                    );

                // Index is non-negative here, so this hides the action bar while zoomed.
                ViewModel.ActionBarIsVisible = parameter.SelectedIndex == -1;
                // Set before the check below, so the outgoing image is tested without this command
                // still claiming it.
                zoomImageIndex = parameter.SelectedIndex;

                if (ViewModel.ZoomImageDataItem != null &&
                    !ViewModel._navigationEngine.InterestManager.ThereIsInterestIn(ViewModel.ZoomImageDataItem.ZoomImage))
                {
                    ViewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = false;
                }

                ViewModel.ZoomImageDataItem = selectedIDI;
                // Enables the new zoom image's bitmap directly; HasInterestIn now claims it as
                // well.
                ViewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = true;
            }
        }
    }

    /// <summary>
    /// Queues the selected item for download and reports the result in the operation message.
    /// </summary>
    class DownloadCommand : Command<PostViewModel>
    {
        BooruNav.Models.DownloadInfo downloadInfo = null!;

        public DownloadCommand(PostViewModel forViewModel) : base(forViewModel)
        {
        }

        /// <summary>
        /// Needs a selection and an initialized download manager.
        /// </summary>
        protected override bool CanExecute()
        {
            return
                ViewModel.SelectedItem != null &&
                DownloadManager.IsInitialized &&
                base.CanExecute();
        }

        /// <summary>
        /// Checks in order: storage available, then already queued or downloaded, then queueing.
        /// Each outcome shows its own message. The button is disabled when the item is already
        /// known or newly queued, not after an error. The messages are not awaited.
        /// </summary>
        protected override void Execute()
        {
            ImageDataItem selectedIndex = ViewModel.SelectedItem!;
            if (!FileManager.CanSaveDownloads)
            {
                ViewModel.SetOperationMessage("WARNING: No storage found to save downloads!", OperationMessageIconOption.Download, OperationMessageColorOption.Warning, false).ConfigureAwait(false);

                return;
            }
            else if (DownloadManager.HadAlreadyBeenQueuedOrDownloaded(selectedIndex))
            {
                ViewModel.SetOperationMessage("Already downloaded!", OperationMessageIconOption.Download, OperationMessageColorOption.White, false).ConfigureAwait(false);

                ViewModel.DownloadButtonIsEnabled = false;
                return;
            }
            else if (DownloadManager.AddNewDownload(ViewModel._booruProfile, selectedIndex))
            {
                ViewModel.SetOperationMessage("Download queued", OperationMessageIconOption.Download, OperationMessageColorOption.White, true).ConfigureAwait(false);

                ViewModel.DownloadButtonIsEnabled = false;
                return;
            }
            else
            {
                ViewModel.SetOperationMessage("ERROR: Couldn't queue download!", OperationMessageIconOption.Download, OperationMessageColorOption.Error, false).ConfigureAwait(false);

                return;
            }
        }
    }

    /// <summary>
    /// Toggles the favorite state of the item passed in, asking for a second tap before removal.
    /// </summary>
    class FavoriteCommand : Command<PostViewModel, ImageDataItem>
    {
        /// <summary>
        /// A removal tap counts as confirmed only before this time, which is the end of the warning
        /// message's animation.
        /// </summary>
        DateTime confirmDeadline = DateTime.Now;

        public FavoriteCommand(PostViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override bool CanExecute(ImageDataItem parameter)
        {
            return parameter != null && base.CanExecute(parameter);
        }

        /// <summary>
        /// When favorited, the first tap shows a warning and arms the deadline; a second tap before
        /// it ends proceeds and disarms it, so a later removal asks again. IsFavorited is flipped
        /// at once, before the API call, and ExecuteAsync corrects it when the call finishes.
        /// </summary>
        protected override void Execute(ImageDataItem parameter)
        {
            if (ViewModel.IsFavorited)
            {
                if (confirmDeadline > DateTime.Now)
                {
                    confirmDeadline = DateTime.Now;
                    ViewModel.SetOperationMessage("Removing favorite", OperationMessageIconOption.Favorite, OperationMessageColorOption.Confirmed, true).ConfigureAwait(false);
                }
                else
                {
                    ViewModel.SetOperationMessage("Please confirm remove favorite", OperationMessageIconOption.Favorite, OperationMessageColorOption.Warning, true).ConfigureAwait(false);
                    confirmDeadline = ViewModel._actionMessageAnimationState.EndTime;
                    return;
                }
            }
            else
            {
                ViewModel.SetOperationMessage("Saving favorite", OperationMessageIconOption.Favorite, OperationMessageColorOption.White, true).ConfigureAwait(false);
            }

            ViewModel.IsFavorited = !ViewModel.IsFavorited;
            NotifyAsyncExecutionStarted(false);

            ExecuteAsync(parameter).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the favorite change for a JSON copy of the item, with the original's BooruProfile
        /// set on the copy. alreadyFavorited picks delete or add. Results are applied on the UI
        /// thread and dropped if the user has moved to another item. NotifyAsyncExecutionCompleted
        /// runs after success, failure or an exception.
        /// </summary>
        async Task ExecuteAsync(ImageDataItem parameter)
        {
            try
            {
                ImageDataItem originalIdi = parameter;
                ImageDataItem selectedIndex = ImageDataItemPropagator.DepropagateClone(originalIdi, FileManager.GetDuplicateOfObjectUsingJson(originalIdi));
                selectedIndex.BooruProfile = originalIdi.BooruProfile!;

                // Read from the service and not from IsFavorited, which Execute has already
                // flipped.
                bool alreadyFavorited = State.ApiService.HadAlreadyBeenFavorited(ViewModel.SelectedItem);

                var response = alreadyFavorited
                    ? await State.ApiService.DeletePostFromFavoritesAsync(selectedIndex)
                    : await State.ApiService.AddPostToFavoritesAsync(selectedIndex);

#pragma warning disable CS4014
                Marshaller.MarshalTask(() =>
                {
                    if (!ReferenceEquals(ViewModel.SelectedItem, originalIdi))
                    {
                        return;
                    }

                    // On success IsFavorited ends opposite to the state before the call; on
                    // failure it returns to that state and an error is shown.
                    if (response.IsSuccessStatusCode)
                    {
                        ViewModel.IsFavorited = !alreadyFavorited;
                        return;
                    }

                    ViewModel.IsFavorited = alreadyFavorited;

                    if (ViewModel.IsFavorited)
                    {
                        ViewModel.SetOperationMessage("Failed to unfavorite!", OperationMessageIconOption.Download, OperationMessageColorOption.Error, false);
                    }
                    else
                    {
                        ViewModel.SetOperationMessage("Failed to favorite!", OperationMessageIconOption.Download, OperationMessageColorOption.Error, false);
                    }
                });
#pragma warning restore CS4014
            }
            catch (Exception)
            {
#pragma warning disable CS4014
                Marshaller.MarshalTask(() =>
                {
                    if (!ReferenceEquals(ViewModel.SelectedItem, parameter))
                    {
                        return;
                    }

                    // After an exception the state is reread from the service, since the call may
                    // or may not have reached it.
                    ViewModel.IsFavorited = State.ApiService.HadAlreadyBeenFavorited(parameter);

                    if (ViewModel.IsFavorited)
                    {
                        ViewModel.SetOperationMessage("Failed to unfavorite!", OperationMessageIconOption.Download, OperationMessageColorOption.Error, false);
                    }
                    else
                    {
                        ViewModel.SetOperationMessage("Failed to favorite!", OperationMessageIconOption.Download, OperationMessageColorOption.Error, false);
                    }
                });
#pragma warning restore CS4014
            }

            NotifyAsyncExecutionCompleted();
        }
    }

    /// <summary>
    /// Opens the system share sheet for the selected post, inside a queued pending operation.
    /// </summary>
    class ShareLinkCommand : Command<PostViewModel>
    {
        public ShareLinkCommand(PostViewModel forViewModel) : base(forViewModel)
        {
        }

        protected override bool CanExecute()
        {
            return ViewModel.SelectedItem != null;
        }

        protected override void Execute()
        {
            // The share text is built asynchronously from the item and settings, with "**" passed
            // as the two markers; the title is the profile name and the link is the full image
            // URI.
            var _ =  OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
            {
                var request = new ShareTextRequest
                {
                    Title = ViewModel._booruProfile.Name,
                    Text = await State.TagIdentifier.GetSmartShareLink(ViewModel.SelectedItem!, State.SettingsSet!, "**", "**").ConfigureAwait(false),
                    Uri = ViewModel.SelectedItem!.FullImage.Uri.AbsoluteUri
                };

                Share.RequestAsync(request).ConfigureAwait(false);
            });
        }
    }
    /// <summary>
    /// Puts the selected post's full-image URI on the clipboard without waiting for the write to
    /// finish.
    /// </summary>
    class CopyLinkToClipboardCommand : Command<PostViewModel>
    {
        public CopyLinkToClipboardCommand(PostViewModel forViewModel) : base(forViewModel)
        {
        }

        /// <summary>
        /// Enabled only while an item is selected.
        /// </summary>
        protected override bool CanExecute()
        {
            return ViewModel.SelectedItem != null;
        }

        protected override void Execute()
        {
            Clipboard.SetTextAsync(ViewModel.SelectedItem!.FullImage.Uri.AbsoluteUri).ConfigureAwait(false);
        }
    }
}
