/*
 * Shows the news list and Patreon progress held by the shared NewsManager, and offers a retry when
 * fetching failed. It listens to NewsManager only while the screen is shown, subscribing in
 * OnNavigatedTo and unsubscribing in OnNavigatedFrom. Its properties read straight through to
 * NewsManager, and the handler raises change notices for them. Activate must run before the retry
 * command is bound.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Common.Models.AppInfo;
using DalbeNia.Emvvm.Base;

namespace BooruNav.ViewModels;

public class NewsViewModel : ObservableViewModel
{
    public NewsViewModel()
        : base()
    {
        Kind = "";
    }
    protected override void Dispose(bool disposing)
    {
        if (IsDisposed)
            return;

        GCHelper.DisposeAndSetNull(ref retryFetchNewsCommand);
        base.Dispose(disposing);
    }
    ~NewsViewModel()
    {
        Dispose(false);
    }

    public override void OnNavigatedTo()
    {
        // Subscribing here and removing in OnNavigatedFrom keeps updates tied to the time the page
        // is visible.
        State.NewsManager.PropertyChanged += NewsManager_PropertyChanged;
        base.OnNavigatedTo();
    }

    public override void OnNavigatedFrom()
    {
        State.NewsManager.PropertyChanged -= NewsManager_PropertyChanged;
        base.OnNavigatedFrom();
    }

    public override bool Activate<T>(Func<T, bool> onSuccess, Action? onFailure = null)
    {
        // A new retry command is built on each activation. Any previous instance is not disposed
        // here.
        retryFetchNewsCommand = new RetryFetchNewsCommandDefinition(this);
        return base.Activate(onSuccess, onFailure);
    }

    /// <summary>
    /// Returns NewsManager's own collection, so items added there show up without any notice from
    /// this class.
    /// </summary>
    public ObservableCollection<NewsItem> Items => State.NewsManager.News;

    public ICommand RetryFetchNewsCommand => retryFetchNewsCommand;
    public RetryFetchNewsCommandDefinition retryFetchNewsCommand;
    public class RetryFetchNewsCommandDefinition : Command<NewsViewModel>
    {
        public RetryFetchNewsCommandDefinition(NewsViewModel forViewModel)
            : base(forViewModel)
        {
            
        }
        /// <summary>
        /// Enabled only when news is not fetched and the last fetch failed. In all other states the
        /// retry stays off.
        /// </summary>
        protected override bool CanExecute()
        {
            if (State.NewsManager.NewsFetched || !State.NewsManager.FailedToFetchNews)
                return false;
            return base.CanExecute();
        }
        protected override void Execute()
        {
            // Starts the fetch again. The results arrive later through NewsManager's change
            // events.
            State.NewsManager.FetchNews();
        }
    }

    /// <summary>
    /// True while a fetch is still running, meaning it has neither succeeded nor failed.
    /// </summary>
    public bool FetchingNews => !NewsFetched && !FailedToFetchNews;
    
    private void NewsManager_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch(e.PropertyName)
        {
            // The Patreon values are raised together with NewsFetched, so they are all refreshed
            // when a fetch finishes.
            case nameof(State.NewsManager.NewsFetched):
                OnPropertyChanged(nameof(FetchingNews));
                OnPropertyChanged(nameof(NewsFetched));
                OnPropertyChanged(nameof(PatreonProgressAvailable));
                OnPropertyChanged(nameof(PatreonProgressBarColor));
                OnPropertyChanged(nameof(PatreonProgressPercentage));
                OnPropertyChanged(nameof(PatreonProgressPercentageText));
                OnPropertyChanged(nameof(PatreonProgressText));
                OnPropertyChanged(nameof(PatreonSpecialMessage));
                OnPropertyChanged(nameof(PatreonSpecialMessageColor));
                OnPropertyChanged(nameof(PatreonSpecialThanks));
                OnPropertyChanged(nameof(PatreonSpecialThanksColor));
                break;
            // FetchingNews depends on both flags, so it is raised in both cases.
            case nameof(State.NewsManager.FailedToFetchNews):
                OnPropertyChanged(nameof(FetchingNews));
                OnPropertyChanged(nameof(FailedToFetchNews));
                break;
        }
    }

    public bool NewsFetched => State.NewsManager.NewsFetched;
    public bool FailedToFetchNews => State.NewsManager.FailedToFetchNews;

    public bool PatreonProgressAvailable => State.NewsManager.PatreonProgressAvailable;
    public int PatreonProgressPercentage => State.NewsManager.PatreonProgressPercentage;
    public string PatreonProgressPercentageText => State.NewsManager.PatreonProgressPercentageText;
    public string PatreonProgressText => State.NewsManager.PatreonProgressText;
    public (int R, int G, int B, int A)? PatreonProgressBarColor => State.NewsManager.PatreonProgressBarColor;

    public string? PatreonSpecialMessage => State.NewsManager.PatreonSpecialMessage;
    public string? PatreonSpecialThanks => State.NewsManager.PatreonSpecialThanks;
    public (int R, int G, int B, int A)? PatreonSpecialMessageColor => State.NewsManager.PatreonSpecialMessageColor;
    public (int R, int G, int B, int A)? PatreonSpecialThanksColor => State.NewsManager.PatreonSpecialThanksColor;

    public string CurrentVersionText => $"You are currently running Booru Nav version {State.AppInfo.AppVersion}.";
}
