/*
 * Main gallery screen that adds news and Patreon indicators on top of the shared gallery
 * behaviour. Activating subscribes to the shared NewsManager's change events and Deactivate
 * unsubscribes, so every Activate needs a matching Deactivate or the handler runs more than once.
 * The handler turns each NewsManager property change into change notices for the properties here
 * that mirror or derive from it. Arriving on the screen also marks app start-up as finished and
 * restore as over.
 */
using DalbeNia.Emvvm.Base;
using System.ComponentModel;

namespace BooruNav.ViewModels;

internal class MainViewModel : GalleryViewModel
{
    public MainViewModel() : base()
    {
        Kind = "m";
    }
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        base.Dispose(disposing);
    }
    ~MainViewModel()
    {
        Dispose(false);
    }

    /// <summary>
    /// Reaching this screen means start-up succeeded, so the global flags are set here after the
    /// base handling.
    /// </summary>
    public override void OnNavigatedTo()
    {
        base.OnNavigatedTo();

        State.AppHasSucessfullyInitialized = true;
        State.IsInRestoreProcess = false;

        // When news was already fetched, the news-related properties are raised again so bindings
        // pick up current values instead of stale ones.
        if (NewsFetched)
        {
            OnPropertyChanged(nameof(UnreadNewsCount));
            OnPropertyChanged(nameof(UnreadNewsAvailable));
            OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
        }
    }

    /// <summary>
    /// Parameterless navigation is refused. Callers must pass a navigation context through the
    /// internal overload.
    /// </summary>
    public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null!)
    {
        throw new NotSupportedException("This view model does not accept parameterless navigation.");
    }
    internal override bool Activate<T>(Models.NavigationContext navigationContext, bool isGrouping, bool useFavoritesFormat, Func<T, bool> onSuccess, Action onFailure = null!)
    {
        // Subscribes before the base activation runs. Deactivate removes this same handler.
        State.NewsManager.PropertyChanged += NewsManager_PropertyChanged;
        return base.Activate(navigationContext, isGrouping, useFavoritesFormat, onSuccess, onFailure);
    }

    public override void Deactivate()
    {
        State.NewsManager.PropertyChanged -= NewsManager_PropertyChanged;
        base.Deactivate();
    }

    /// <summary>
    /// Maps NewsManager property names to the properties here. ShowingNewsBadge depends on two
    /// sources, so it is raised from both the UnreadNewsAvailable case and the
    /// ShowingPatreonProgressTemporally case.
    /// </summary>
    private void NewsManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(State.NewsManager.NewsFetched):
                OnPropertyChanged(nameof(NewsFetched));
                break;
            case nameof(State.NewsManager.UnreadNewsAvailable):
                OnPropertyChanged(nameof(ShowingNewsBadge));
                OnPropertyChanged(nameof(UnreadNewsAvailable));
                break;
            case nameof(State.NewsManager.UnreadNewsCount):
                OnPropertyChanged(nameof(UnreadNewsCount));
                break;
            case nameof(State.NewsManager.ShowingPatreonProgressTemporally):
                OnPropertyChanged(nameof(ShowingNewsBadge));
                OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
                OnPropertyChanged(nameof(PatreonProgressPercentageText));
                break;
        }
    }

    public bool NewsFetched => State.NewsManager.NewsFetched;
    public bool UnreadNewsAvailable => State.NewsManager.UnreadNewsAvailable;
    public int UnreadNewsCount => State.NewsManager.UnreadNewsCount;
    public bool ShowingPatreonProgressTemporally => State.NewsManager.ShowingPatreonProgressTemporally;
    public string PatreonProgressPercentageText => State.NewsManager.PatreonProgressPercentageText;
    /// <summary>
    /// Prefers the special-thanks badge colour and falls back to the progress bar colour. It is
    /// null only when both are null.
    /// </summary>
    public (int R, int G, int B, int A)? PatreonProgressBarColor => State.NewsManager.PatreonSpecialThanksBadgeColor ?? State.NewsManager.PatreonProgressBarColor;
    /// <summary>
    /// True when either unread news or the temporary Patreon progress is showing. For example, no
    /// unread news but Patreon progress shown gives true.
    /// </summary>
    public bool ShowingNewsBadge => UnreadNewsAvailable || ShowingPatreonProgressTemporally;
    /// <summary>
    /// ShowingNewsButton and ShowingNewsAltButton are both false until NewsManager is initialized.
    /// After that, exactly one of them is true, depending on ShowingNewsBadge.
    /// </summary>
    public bool ShowingNewsButton => State.NewsManager.IsInitialized && ShowingNewsBadge;
    public bool ShowingNewsAltButton => State.NewsManager.IsInitialized && !ShowingNewsBadge;
}
