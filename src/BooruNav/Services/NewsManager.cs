/*
 * Loads a saved news read-marker, downloads one news master-data document from the app's API, and
 * exposes the results as bindable state: the news list, unread counts, server dictionaries,
 * per-host API handler hints and Patreon progress values. Initialize must finish before FetchNews
 * or MarkAsRead do anything, because both check IsInitialized, which depends on NewsHistory.
 * FetchNews fills News, replaces the server dictionaries, adds to ApiHints, passes filter data to
 * SuperSafeFilterManager, stores the Patreon data and reconciles the saved read-marker. MarkAsRead
 * moves the marker to the newest news id and writes it back to NewsHistory.json.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;
using Newtonsoft.Json;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Models.AppInfo;
using DalbeNia.Common.Services;

namespace BooruNav.Services
{
    public class NewsManager : ObservableObject
    {
        private bool newsFetched = false;
        public bool NewsFetched
        {
            get => newsFetched;
            set
            {
                // SetProperty returns true only when the value actually changes, so the properties
                // derived from fetch state are re-announced only on a real transition.
                if (SetProperty(ref newsFetched, value))
                {
                    OnPropertyChanged(nameof(UnreadNewsAvailable));
                    OnPropertyChanged(nameof(UnreadNewsCount));
                    OnPropertyChanged(nameof(NewestNewsId));
                }
            }
        }
        
        /// <summary>
        /// Items are appended by FetchNews; the collection is not cleared there.
        /// </summary>
        public ObservableCollection<NewsItem> News { get => news; set => SetProperty(ref news, value); }
        
        private ObservableCollection<NewsItem> news = new();

        /// <summary>
        /// Null until Initialize loads or creates it; every unread and Patreon getter treats null
        /// as not ready.
        /// </summary>
        public NewsHistoryDefinition? NewsHistory { get => newsHistory; set => SetProperty(ref newsHistory, value); }
        
        private NewsHistoryDefinition? newsHistory;

        /// <summary>
        /// Replaced as a whole with the downloaded dictionary on each successful fetch.
        /// </summary>
        [JsonProperty("availableTSServers")] internal Dictionary<string, string> AvailableTagsSuggestionsServers =
            new();

        [JsonProperty("availableTBServers")] internal Dictionary<string, string>
            AvailableTagsBundlesServers = new();

        [JsonProperty("availableAAServers")] internal Dictionary<string, string>
            AvailableAcceleratedAPIServers = new();
        
        /// <summary>
        /// Maps a host name to an API handler name, flattened from the downloaded hint list.
        /// </summary>
        internal Dictionary<string, string>
            ApiHints = new();

        public bool FailedToFetchNews { get => failedToFetchNews; set => SetProperty(ref failedToFetchNews, value); }
        
        private bool failedToFetchNews;
        public bool IsInitialized => NewsHistory != null;

        /// <summary>
        /// Reports 0 before Initialize even if News has items; otherwise counts items whose
        /// HasBeenRead is false.
        /// </summary>
        public int UnreadNewsCount => !IsInitialized ? 0 : News.Count(x => !x.HasBeenRead);

        public bool UnreadNewsAvailable => !IsInitialized ? false : News.Any(x => !x.HasBeenRead);

        /// <summary>
        /// Yields -1 when no news is loaded. For example, items with ids 3, 5 and 7 give 7.
        /// </summary>
        public int NewestNewsId => News.Count > 0 ? News.Max(x => x.Id) : -1;
        
        private bool FetchingNews = false;

        /// <summary>
        /// Only members tagged with JsonProperty are serialized, so the private field name is the
        /// JSON key rather than the property name.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class NewsHistoryDefinition: ObservableObject
        {
            
            public int LatestNewsReadId
            {
                get => latestNewsReadId;
                set => SetProperty(ref latestNewsReadId, value);
            }
            
            /// <summary>
            /// -1 marks a history that has never recorded a read; FetchNews replaces it on the
            /// first fetch.
            /// </summary>
            [JsonProperty]
            private int latestNewsReadId = -1;
        }
        
        /// <summary>
        /// Deserialized from the master data's patreon section; the manager only reads it and keeps
        /// it private.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class PatreonMasterDataDefinition: ObservableObject
        {
            [JsonProperty]
            private int goal;
            [JsonProperty]
            private int pledged;
            [JsonProperty]
            private string? progressBarColor;
            [JsonProperty]
            private bool showProgressBar;
            [JsonProperty]
            private string? specialMessage;
            [JsonProperty]
            private string? specialMessageColor;
            [JsonProperty]
            private string? specialThanks;
            [JsonProperty]
            private string? specialThanksColor;
            [JsonProperty]
            private string? specialThanksBadgeColor;
            [JsonProperty]
            private bool showPatreonProgressTemporally;
            [JsonProperty]
            private bool allowPercentageOverflow;

            public int Goal
            {
                get => goal;
                set => SetProperty(ref goal, value);
            }
            public int Pledged
            {
                get => pledged;
                set => SetProperty(ref pledged, value);
            }
            public string? ProgressBarColor
            {
                get => progressBarColor;
                set => SetProperty(ref progressBarColor, value);
            }
            public bool ShowProgressBar
            {
                get => showProgressBar;
                set => SetProperty(ref showProgressBar, value);
            }
            public string? SpecialMessage
            {
                get => specialMessage;
                set => SetProperty(ref specialMessage, value);
            }
            public string? SpecialMessageColor
            {
                get => specialMessageColor;
                set => SetProperty(ref specialMessageColor, value);
            }
            public string? SpecialThanks
            {
                get => specialThanks;
                set => SetProperty(ref specialThanks, value);
            }
            public string? SpecialThanksColor
            {
                get => specialThanksColor;
                set => SetProperty(ref specialThanksColor, value);
            }
            public string? SpecialThanksBadgeColor
            {
                get => specialThanksBadgeColor;
                set => SetProperty(ref specialThanksBadgeColor, value);
            }
            public bool ShowPatreonProgressTemporally
            {
                get => showPatreonProgressTemporally;
                set => SetProperty(ref showPatreonProgressTemporally, value);
            }
            public bool AllowPercentageOverflow
            {
                get => allowPercentageOverflow;
                set => SetProperty(ref allowPercentageOverflow, value);
            }
        }

        [JsonObject(MemberSerialization.OptIn)]
        internal class NewsMasterDataDefinition: ObservableObject
        {
            [JsonProperty]
            private PatreonMasterDataDefinition? patreon;
            [JsonProperty]
            private NewsItem[]? news;
            [JsonProperty]
            private SuperSafeFilterDataDefinition[]? superSafeFilterData = null;
            [JsonProperty]
            private string[]? availableServers;

            internal PatreonMasterDataDefinition? Patreon { get => patreon; set => SetProperty(ref patreon, value); }
            internal NewsItem[]? News { get => news; set => SetProperty(ref news, value); }
            internal SuperSafeFilterDataDefinition[]? SuperSafeFilterData { get => superSafeFilterData; set => SetProperty(ref superSafeFilterData, value); }
            internal string[]? AvailableServers { get => availableServers; set => SetProperty(ref availableServers, value); }

            [JsonProperty("availableTSServers")] internal Dictionary<string, string> AvailableTagsSuggestionsServers =
                new();

            [JsonProperty("availableTBServers")] internal Dictionary<string, string>
                AvailableTagsBundlesServers = new();

            [JsonProperty("availableAAServers")] internal Dictionary<string, string>
                AvailableAcceleratedAPIServers = new();

            /// <summary>
            /// Each entry names one handler and the hosts it applies to; FetchNews turns it into
            /// one ApiHints key per host.
            /// </summary>
            [JsonProperty("ah")]
            internal List<ApiHandlerHint> ApiHints = new();
        }

        internal class ApiHandlerHint
        {
            [JsonProperty("a")]
            internal string? ApiHandler { get; set; }
            [JsonProperty("f")]
            internal List<string>? Fqdns { get; set; }
        }

        private PatreonMasterDataDefinition? PatreonMasterData { get; set; }

        public bool PatreonProgressAvailable
        {
            get
            {
                // Both the manager and the downloaded Patreon data must exist before any progress
                // value is offered.
                if (!IsInitialized || PatreonMasterData is null)
                {
                    return false;
                }

                // Requiring Goal > 0 keeps PatreonProgressPercentage from dividing by zero.
                return PatreonMasterData.Goal > 0 && PatreonMasterData.ShowProgressBar;
            }
        }

        public int PatreonProgressPercentage
        {
            get
            {
                if (!PatreonProgressAvailable)
                {
                    return 0;
                }

                // Integer division truncates: pledged 199 with goal 200 gives 99, and pledged 250
                // with goal 200 gives 125.
                return (PatreonMasterData!.Pledged * 100) / PatreonMasterData.Goal;
            }
        }

        public string PatreonProgressPercentageText
        {
            get
            {
                if (!PatreonProgressAvailable)
                {
                    return "";
                }
                
                // With a goal of 200 and 250 pledged, this shows 125% when overflow is allowed and
                // 100% otherwise.
                return $"{(PatreonMasterData!.AllowPercentageOverflow ? PatreonProgressPercentage : Math.Min(PatreonProgressPercentage, 100))}%";
            }
        }

        public string PatreonProgressText
        {
            get
            {
                if (!PatreonProgressAvailable)
                {
                    return "";
                }

                return $"${PatreonMasterData!.Pledged} of ${PatreonMasterData!.Goal} per month";
            }
        }

        public string? PatreonSpecialMessage => PatreonMasterData?.SpecialMessage;
        
        /// <summary>
        /// When the user is ad-free and a special-thanks color parses, that color overrides the
        /// configured bar color.
        /// </summary>
        public (int, int, int, int)? PatreonProgressBarColor => PatreonSpecialThanksColor ?? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.ProgressBarColor);
        
        /// <summary>
        /// Uses the same precedence as the bar color: the special-thanks color wins whenever it is
        /// available.
        /// </summary>
        public (int, int, int, int)? PatreonSpecialMessageColor => PatreonSpecialThanksColor ?? ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialMessageColor);

        public string? PatreonSpecialThanks
        {
            get
            {
                // Special-thanks content is shown only to ad-free users, so the text and both
                // related colors return null for everyone else.
                if (!State.IAPManager.IsAdFree)
                {
                    return null;
                }
                
                return PatreonMasterData?.SpecialThanks;
            }
        }

        public (int, int, int, int)? PatreonSpecialThanksColor
        {
            get
            {
                if (!State.IAPManager.IsAdFree)
                {
                    return null;
                }
                
                return ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialThanksColor);
            }
        }
        
        public (int, int, int, int)? PatreonSpecialThanksBadgeColor
        {
            get
            {
                if (!State.IAPManager.IsAdFree)
                {
                    return null;
                }
                
                return ColorHelper.ColorOrNullFromHexString(PatreonMasterData?.SpecialThanksBadgeColor);
            }
        }

        public async Task Initialize()
        {
            // Falls back to a new history, with LatestNewsReadId at -1, when no saved file is
            // loaded.
            var result = await SettingsManager.TryLoadingOrGetNew<NewsHistoryDefinition>(AppFolder.SettingsFolder, "NewsHistory.json");
            NewsHistory = result.Object;
        }

        public async Task FetchNews()
        {
            // Skips the call before Initialize, while a fetch is running, and after one has
            // already succeeded.
            if (!IsInitialized || FetchingNews || NewsFetched)
            {
                return;
            }
            
            var attempts = 0;
            // Up to five attempts run back to back with no delay; any exception in an attempt
            // counts as one failure.
            var maxAttempts = 5;
            FetchingNews = true;
            while (true)
            {
                try
                {
                    // Cleared at the start of every attempt so the flag stays true only after the
                    // last attempt has failed.
                    FailedToFetchNews = false;
                    var rawJson = await State.AppInfo!.ResolveHttpRequestAndParseJson<NewsMasterDataDefinition>(
                        State.AppInfo!.GetHttpRequestTo(
                            new Uri(
                                $"{State.AppInfo!.ApiUrl}/booru-nav/news-master-data?app={State.AppInfo!.AppNameWithoutSpaces}&platform={State.AppInfo!.AppPlatform}&version={State.AppInfo!.AppVersion}")));
                    AvailableAcceleratedAPIServers = rawJson.AvailableAcceleratedAPIServers;
                    AvailableTagsBundlesServers = rawJson.AvailableTagsBundlesServers;
                    AvailableTagsSuggestionsServers = rawJson.AvailableTagsSuggestionsServers;
                    foreach (var h in rawJson.ApiHints)
                    {
                        foreach (var f in h.Fqdns!)
                        {
                            // Dictionary.Add throws when a host appears twice, and the catch block
                            // then treats the attempt as failed.
                            ApiHints.Add(f, h.ApiHandler!);
                        }
                    }
                    // Receives the filter data array even when it is null in the response.
                    SuperSafeFilterManager.PostInitialize(rawJson.SuperSafeFilterData);
                    PatreonMasterData = rawJson.Patreon;
                    var downloadedAllNews = false;
                    foreach (var n in rawJson.News!)
                    {
                        News.Add(n);
                    }

                    // On a first run every item except the newest counts as read. With ids 3, 5
                    // and 7 the marker becomes 6, so only item 7 is unread.
                    if (NewsHistory!.LatestNewsReadId < 0)
                    {
                        NewsHistory!.LatestNewsReadId = Math.Max(NewestNewsId - 1, -1);
                    }

                    // A stored marker beyond the newest id, such as 9 when the newest is 7, is
                    // clamped to 7 and then saved through MarkAsRead.
                    if (NewsHistory!.LatestNewsReadId > NewestNewsId)
                    {
                        NewsHistory!.LatestNewsReadId = NewestNewsId;
                        downloadedAllNews = true;
                    }

                    // Set before the unread check below; the setter also raises change
                    // notifications for the unread and newest-id properties.
                    NewsFetched = true;

                    // The Patreon banner is queued only when no unread news would compete with it.
                    if (!UnreadNewsAvailable && CanShowPatreonProgressTemporally)
                    {
                        showingPatreonProgressTemporally = true;
                    }

                    if (downloadedAllNews)
                    {
                        // Called with enforceMark so the clamped marker is saved without depending
                        // on the read-state guards.
                        await MarkAsRead(true);
                    }

                    if (showingPatreonProgressTemporally)
                    {
                        // Not awaited, so FetchNews returns while the timed display keeps running
                        // for its ten seconds.
                        ShowPatreonProgressTemporally().ConfigureAwait(false);
                    }
                    break;
                }
                catch (Exception)
                {
                    attempts++;
                    if (attempts >= maxAttempts)
                    {
                        FailedToFetchNews = true;
                        break;
                    }
                    continue;
                }
            }
            // Reached after success and after the final failed attempt, allowing a new fetch only
            // if NewsFetched is still false.
            FetchingNews = false;
        }

        public async Task MarkAsRead(bool enforceMark = false)
        {
            // A forced mark skips the initialization and fetch checks; callers passing true must
            // already have NewsHistory loaded.
            if (!enforceMark)
            {
                if (!IsInitialized || !NewsFetched)
                {
                    return;
                }
            }

            // Any Patreon banner on screen is hidden whenever news is marked as read, even if the
            // marker does not change.
            ShowingPatreonProgressTemporally = false;

            // Writes to disk only when the marker moves, unless the caller forces it.
            if (enforceMark || NewestNewsId != NewsHistory!.LatestNewsReadId)
            {
                NewsHistory!.LatestNewsReadId = NewestNewsId;
                await SettingsManager.TrySaving(NewsHistory!, null, AppFolder.SettingsFolder, "NewsHistory.json");
                OnPropertyChanged(nameof(UnreadNewsAvailable));
                OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
            }
        }

        /// <summary>
        /// PatreonProgressAvailable already guarantees PatreonMasterData is not null, so the
        /// dereference after it is reached only with data present.
        /// </summary>
        public bool CanShowPatreonProgressTemporally => IsInitialized && PatreonProgressAvailable &&
                                                        PatreonMasterData!.ShowPatreonProgressTemporally;

        private bool showingPatreonProgressTemporally;
        public bool ShowingPatreonProgressTemporally { get => showingPatreonProgressTemporally; set => SetProperty(ref showingPatreonProgressTemporally, value); }

        /// <summary>
        /// Keeps the banner flag true for 10000 ms (10 seconds); MarkAsRead can clear it earlier,
        /// and this method clears it again when the delay ends.
        /// </summary>
        public async Task ShowPatreonProgressTemporally()
        {
            ShowingPatreonProgressTemporally = true;
            OnPropertyChanged(nameof(ShowingPatreonProgressTemporally));
            await Task.Delay(10000);
            ShowingPatreonProgressTemporally = false;
        }
    }
}
