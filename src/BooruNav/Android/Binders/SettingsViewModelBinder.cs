/*
 * Binds the settings screen's Android views to a SettingsViewModel in both directions. DoBind
 * looks up every view, builds the spinner adapters, replays each name in
 * listeningViewModelProperties through the property-changed handler so the controls start out
 * matching the view model, and only then attaches the view handlers that write user edits back.
 * DoViewModel_PropertyChanged is the reverse path: each case pushes one property onto its views,
 * and most skip the write when view and model already agree. Category headers keep their collapsed
 * state in a static dictionary, and profile changes may pass through an agreement screen first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.View;
using BooruNav.Android.Adapters;
using BooruNav.Android.PlatformUtils;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;
using DalbeNia.Emvvm.Binders;
using Microsoft.Maui.ApplicationModel;
using Plugin.InAppBilling;
using static BooruNav.ViewModels.SettingsViewModel;

namespace BooruNav.Android.Binders
{
    /// <summary>
    /// Overrides the base binder's DoBind, DoUnbind, DoEnforceUpdate and
    /// DoViewModel_PropertyChanged hooks, and uses its Activity, Context and ViewModel members for
    /// every view lookup and data access below.
    /// </summary>
    internal class SettingsViewModelBinder : SimpleViewModelBinder<SettingsViewModel>
    {
        /// <summary>
        /// Keyed by the id of each collapsible category header layout. The value names that
        /// header's chevron image and the row layouts it shows or hides. The dictionary is static
        /// and its CategoryHeader entries are mutable, so IsCollapsed outlives a single binder: a
        /// category left expanded stays expanded the next time the screen binds in the same
        /// process. All six categories start collapsed. CategoryLayout_Click both reads entries
        /// here and walks up the view tree until it meets one of these keys.
        /// </summary>
        private static Dictionary<int, CategoryHeader> SubcategoriesByCategoriesLayoutsIds = new Dictionary<int, CategoryHeader>()
        {
            [Resource.Id.llCategorySupport] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronSupport,
                SubcategoryLayoutIds = new int[] { Resource.Id.llSupport1, Resource.Id.llSupport2 },
                IsCollapsed = true
            },
            [Resource.Id.llCategoryAbout] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronAbout,
                SubcategoryLayoutIds = new int [] { Resource.Id.llAbout1, Resource.Id.llAbout2, Resource.Id.llAbout3, Resource.Id.llAbout4 },
                IsCollapsed = true
            },
            [Resource.Id.llCategoryGeneral] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronGeneral,
                SubcategoryLayoutIds = new int[] { Resource.Id.llGeneral1, Resource.Id.llGeneral2, Resource.Id.llGeneral3, Resource.Id.llGeneral4, Resource.Id.llGeneral5, Resource.Id.llGeneral6 },
                IsCollapsed = true
            },
            [Resource.Id.llCategoryAppearance] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronAppearance,
                SubcategoryLayoutIds = new int[] { Resource.Id.llAppearance1, Resource.Id.llAppearance2, Resource.Id.llAppearance3, Resource.Id.llAppearance4 },
                IsCollapsed = true
            },
            [Resource.Id.llCategoryViewer] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronViewer,
                SubcategoryLayoutIds = new int [] { Resource.Id.llViewer1, Resource.Id.llViewer2 },
                IsCollapsed = true
            },
            [Resource.Id.llCategoryTagsDownloads] = new CategoryHeader
            {
                ChevronViewId = Resource.Id.ivChevronTagsDownloads,
                SubcategoryLayoutIds = new int [] { Resource.Id.llTagsDownloads1, Resource.Id.llTagsDownloads2, Resource.Id.llTagsDownloads3, Resource.Id.llTagsDownloads4, Resource.Id.llTagsDownloads5, Resource.Id.llTagsDownloads6 },
                IsCollapsed = true
            }
        };

        /// <summary>
        /// View references filled by DoBind from the activity's layout and read by the handlers and
        /// property cases below. DoUnbind passes each one to GCHelper.DisposeAndSetNull, so no
        /// handler should touch them after unbinding.
        /// </summary>
        private Spinner spSelectedProfile;
        private LinearLayout llDisplayContentSf;
        private Switch swSafeSf;
        private Switch swQuestionableSf;
        private Switch swExplicitSf;
        private LinearLayout llDisplayContentDf;
        private Switch swGeneralDf;
        private Switch swSensitiveDf;
        private Switch swQuestionableDf;
        private Switch swExplicitDf;
        /// <summary>
        /// Extra option groups. The subscription case makes both of them visible whatever the
        /// subscription status is.
        /// </summary>
        private LinearLayout llExtra1;
        private LinearLayout llExtra2;
        /// <summary>
        /// Notice shown by the subscription case when the status is not Active, next to the options
        /// that case disables.
        /// </summary>
        private TextView tvPlayStoreSubscriberOnlyOptions;
        private CheckBox cbReplaceThumbnailsWithLargerPictures;
        private CheckBox cbUseLocalTagSuggestions;
        private CheckBox cbUseSiteTagsAutocompleteIfPossible;
        private CheckBox cbReduceSpeedRestrictions;
        private CheckBox cbUseAlternativeTagsAutocompleteIfPossible;
        private CheckBox cbLoadContentFromLocalIfAvailable;
        private CheckBox cbUseCachingForImprovedPerformance;
        private TextView tvSpecialCustomizationsAvailable;
        private TextView tvSpecialThankYou;
        private TextView tvPlayStoreGridLayoutOptions;
        private TextView tvTGSOrientation;
        private Spinner spTGSScalingStrategy;
        private SeekBar sbTGSColumns;
        private TextView tvTGSColumnsValue;
        private SeekBar sbTGSRatio;
        private TextView tvTGSRatioValue;
        private SeekBar sbTGSBetweenItems;
        private TextView tvTGSBetweenItemsValue;
        private Spinner spZoomDisplay;
        private Switch swCreateMarginsOnZoom;
        private Switch swIncreaseZoomOnEdges;
        private SeekBar sbDefaultZoomFactor;
        private TextView tvDefaultZoomFactorValue;
        private Switch swAutoPlayVideos;
        private Switch swAutoLoopVideos;
        private Switch swMuteOnStartup;
        private CheckBox cbDisableTaskManagerPreview;
        private Spinner spMaxParallelDownloads;
        private SeekBar sbLatency;
        private TextView tvLatencyValue;
        private SeekBar sbBandwidth;
        private TextView tvBandwidthValue;
        private CheckBox cbSaveMediaToDownloadsFolder;
        private CheckBox cbSaveMediaTagsToTxtFiles;
        private CheckBox cbShowPaginator;
        private CheckBox cbShowPaginatorDate;
        private CheckBox cbShowPaginatorResolution;
        private SeekBar sbPaginatorOffset;
        private CheckBox cbIgnoreUnsupportedContent;
        private CheckBox cbUseATagForContentFiltering;
        private CheckBox cbGroupTagsByType;
        private CheckBox cbAllowTagsHistory;
        private Button btnClearTagsHistory;
        private CheckBox cbFilterBlacklistsLocally;
        private CheckBox cbShouldSaveState;
        private AndroidX.AppCompat.Widget.AppCompatButton acbPreferRestore;
        private AndroidX.AppCompat.Widget.AppCompatButton acbPreferPrompt;
        private AndroidX.AppCompat.Widget.AppCompatButton acbPreferNew;
        private ListView lvStorageDevices;
        private Button btnConnecting;
        private Button btnRetryConnect;
        private RelativeLayout rlPlayStore;
        private LinearLayout llPlayStore;
        private TextView tvSubscriptionFeatures;
        private TextView tvSubscriptionActiveFormat;
        private TextView tvSubscriptionActive;
        private TextView tvSubscriptionActiveThanks;
        private LinearLayout llSubscriptions;
        private TextView tvSubscriptionsPricesAreIn;
        private TextView tvSubscriptionsCurrency;
        /// <summary>
        /// Five subscription purchase buttons. Each button's Tag, turned into a string, is the
        /// product key given to the purchase manager, both to fetch the price shown as the button's
        /// text and to start the purchase, so the Tag set in the layout has to match a product the
        /// manager can price.
        /// </summary>
        private Button[] subscriptionsButtons;
        private LinearLayout llDonations;
        private TextView tvDonationsPricesAreIn;
        private TextView tvDonationsCurrency;
        /// <summary>
        /// Seven one-off purchase buttons, handled like subscriptionsButtons but with
        /// ItemType.InAppPurchase. OverrideTheme appends both arrays to the buttons it themes, so
        /// both must be filled before it runs.
        /// </summary>
        private Button[] donationsButtons;
        /// <summary>
        /// Feeds spSelectedProfile from the view model. The BooruProfiles case asks it to refresh
        /// before reselecting the current index.
        /// </summary>
        private ProfileSpinnerAdapter profileSpinnerAdapter;
        private Spinner spTheme;
        private ArrayAdapter<string> spThemeAdapter;
        private LinearLayout llEventTheme;
        private TextView tvEventThemeValue;
        private LinearLayout llPleaseSaveSettingsToApplyTheme;
        private LinearLayout llThemeIsCurrentlyOverriden;
        private CheckBox cbAllowThemeOverrideDuringEvents;
        private TextView tvPlayStoreThemeOptions;
        private CheckBox cbShowDownloadButton;
        private CheckBox cbShowFavoriteButton;
        private ArrayAdapter<string> spTGSScalingStrategyAdapter;
        private ArrayAdapter<string> spZoomDisplayAdapter;
        /// <summary>
        /// Holds the only two parallel-download choices, 1 and 4. Values pass between the spinner
        /// and the view model through this adapter's GetItem and GetPosition, so position 1 means 4
        /// downloads.
        /// </summary>
        private ArrayAdapter<int> spMaxParallelDownloadsAdapter;
        private RelativeLayout rlPatreon;
        private LinearLayout llPatreon;
        private ImageView ivPatreon;
        private ImageView ivDalbeNia;
        private ImageView ivDiscord;
        private TextView tvEmail;
        private TextView tvVersion;
        private TextView tvWebsite;
        private TextView tvPagOffsetText;

        /// <summary>
        /// Property names replayed through the property-changed handler by DoBind and
        /// DoEnforceUpdate, so every bound view is refreshed in one pass. A name with no case in
        /// DoViewModel_PropertyChanged goes through without effect. Binding a new property needs
        /// both an entry here and a case there; otherwise its control is only updated when the view
        /// model raises that change after binding.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new string[]
        {
            "BooruProfiles", "SelectedBooruProfileIndex", "BooruProfileSettingsIsVisible", "StandardContentFilterIsVisible",
            "StandardContentFilterShowSafe", "StandardContentFilterShowQuestionable", "StandardContentFilterShowExplicit",
            "DanbooruContentFilterIsVisible", "DanbooruContentFilterShowGeneral", "DanbooruContentFilterShowSensitive",
            "DanbooruContentFilterShowQuestionable", "DanbooruContentFilterShowExplicit", "SelectedThemeKind", "SelectedThemeKindIndex",
            "ChangedTheme", "IsOverridenTheme", "AllowThemeOverrideDuringEvents", "ThereIsEventTheme", "EventTheme",
            "AllowThemeOverrideDuringEvents", "ShowFavoriteButton", "ShowDownloadButton", "LastKnownOrientation", "ScalingStrategy",
            "Columns", "Ratio", "MarginBetweenItems", "MoreGridSettingsIsVisible", "ImageQualityMode", "MoreZoomSettingsIsVisible",
            "CreateMarginsOnZoom", "IncreaseZoomOnEdges", "DefaultZoomFactor", "AutoPlayVideos", "AutoLoopVideos", "MaxParallelDownloads",
            "LatencyLevel", "BandwidthLevel", "ShowPaginator", "ShowPaginatorDate", "ShowPaginatorResolution", "PaginatorOffset",
            "IgnoreUnsupportedContent", "UseATagForContentFiltering", "GroupTagsByType", "UseTagsHistory", "FilterBlacklistsLocally",
            "AlwaysDisplayTopBarBackArrow", "ShouldSaveState", "ShouldRestoreStatePreference", "DisableTaskManagerPreview",
            "SaveMediaToDownloadsFolder", "SaveMediaTagsToTxtFiles", "MuteOnStartup", "ActiveSubscriptionValue", "SubscriptionStatus",
            "IsIAPManagerInitialized", "IAPManagerInitializationFailed", "SuperHeavyDataConsumptionMode", "UseLocalTagSuggestions",
            "UseSiteTagsAutocompleteIfPossible", "ReduceSpeedRestrictions", "UseAlternativeTagsAutocompleteIfPossible",
            "LoadContentFromLocalIfAvailable", "UseCachingForImprovingPerformance"
        };

        /// <summary>
        /// Profile the user picked while the content agreement was still unsigned. It is kept
        /// across the agreement screen so OnAcceptUGCAgreement can select it afterwards, and
        /// DoUnbind clears it.
        /// </summary>
        private BooruProfile TargetOption;

        /// <summary>
        /// Passes the current theme helper the icon image views by id, plus the check boxes, seek
        /// bars, switches and buttons held in fields; null is passed for four of the slots. It
        /// reads the fields directly, so it can only run once every lookup in DoBind has run. The
        /// button list is the three plain buttons with both purchase-button arrays concatenated on.
        /// </summary>
        private void OverrideTheme()
        {
            // The icon ids are listed one by one. An icon added to the layout is themed here only
            // once its id is added to this array.
            ThemeHelper.ApplyThemeTo(Activity,
                                     new[] {
                                         Resource.Id.imageView245, Resource.Id.imageView247, Resource.Id.imageView230, Resource.Id.imageView229, Resource.Id.imageView251, Resource.Id.imageView256, Resource.Id.imageView262,
                                         Resource.Id.imageView261, Resource.Id.imageView234, Resource.Id.imageView222, Resource.Id.imageView228, Resource.Id.imageView265, Resource.Id.imageView264, Resource.Id.imageView232,
                                         Resource.Id.imageView240, Resource.Id.imageView255, Resource.Id.imageView237, Resource.Id.imageView239, Resource.Id.imageView242, Resource.Id.imageView244, Resource.Id.imageView260,
                                         Resource.Id.imageView254, Resource.Id.imageView258, Resource.Id.imageView257, Resource.Id.imageView231, Resource.Id.imageView225, Resource.Id.imageView253, Resource.Id.imageView221
                                     },
                                     new[] {
                                        cbAllowThemeOverrideDuringEvents, cbShowDownloadButton, cbShowFavoriteButton, cbAllowTagsHistory, cbFilterBlacklistsLocally,
                                        cbGroupTagsByType, cbShowPaginator, cbShowPaginatorDate, cbShowPaginatorResolution, cbIgnoreUnsupportedContent, cbLoadContentFromLocalIfAvailable,
                                        cbReduceSpeedRestrictions, cbReplaceThumbnailsWithLargerPictures, cbUseAlternativeTagsAutocompleteIfPossible, cbUseATagForContentFiltering,
                                        cbUseCachingForImprovedPerformance, cbUseLocalTagSuggestions, cbUseSiteTagsAutocompleteIfPossible, cbShouldSaveState, cbDisableTaskManagerPreview,
                                        cbSaveMediaToDownloadsFolder, cbSaveMediaTagsToTxtFiles
                                     },
                                     new[] {
                                        sbBandwidth, sbDefaultZoomFactor, sbLatency, sbTGSBetweenItems, sbTGSColumns, sbTGSRatio, sbPaginatorOffset
                                     }, null, null,
                                     new[] {
                                        swSafeSf, swQuestionableSf, swExplicitSf, swGeneralDf, swSensitiveDf, swQuestionableDf, swExplicitDf,
                                        swCreateMarginsOnZoom, swIncreaseZoomOnEdges, swAutoPlayVideos, swAutoLoopVideos, swMuteOnStartup
                                     }, null, null,
                                     new[] {
                                        btnClearTagsHistory, btnConnecting, btnRetryConnect
                                     }.Concat(donationsButtons).Concat(subscriptionsButtons), false);
        }

        /// <summary>
        /// Runs in a fixed order: look up views, attach adapters, subscribe to the view model,
        /// replay all listened properties, set seek bar ranges, attach view handlers, initialise
        /// the category headers, hide two containers and apply the theme. View handlers are
        /// attached after the replay, so filling the controls from the view model does not write
        /// the same values straight back through them.
        /// </summary>
        protected override void DoBind()
        {
            // Every lookup assumes the id exists in the activity's current layout. FindViewById
            // returns null otherwise, and the first use of that field would then throw.
            spSelectedProfile = Activity.FindViewById<Spinner>(Resource.Id.spinner_selected_profile);
            llDisplayContentSf = Activity.FindViewById<LinearLayout>(Resource.Id.display_content_sf);
            swSafeSf = Activity.FindViewById<Switch>(Resource.Id.content_filter_sf_show_safe_switch);
            swQuestionableSf = Activity.FindViewById<Switch>(Resource.Id.content_filter_sf_show_questionable_switch);
            swExplicitSf = Activity.FindViewById<Switch>(Resource.Id.content_filter_sf_show_explicit_switch);
            llDisplayContentDf = Activity.FindViewById<LinearLayout>(Resource.Id.display_content_df);
            swGeneralDf = Activity.FindViewById<Switch>(Resource.Id.content_filter_df_show_general_switch);
            swSensitiveDf = Activity.FindViewById<Switch>(Resource.Id.content_filter_df_show_sensitive_switch);
            swQuestionableDf = Activity.FindViewById<Switch>(Resource.Id.content_filter_df_show_questionable_switch);
            swExplicitDf = Activity.FindViewById<Switch>(Resource.Id.content_filter_df_show_explicit_switch);
            llExtra1 = Activity.FindViewById<LinearLayout>(Resource.Id.extra_stuff);
            llExtra2 = Activity.FindViewById<LinearLayout>(Resource.Id.extra_stuff2);
            tvPlayStoreSubscriberOnlyOptions = Activity.FindViewById<TextView>(Resource.Id.playstore_only_options);
            cbReplaceThumbnailsWithLargerPictures = Activity.FindViewById<CheckBox>(Resource.Id.replace_thumbnails_checkbox);
            cbUseLocalTagSuggestions = Activity.FindViewById<CheckBox>(Resource.Id.textview_use_local_tag_suggestions_title);
            cbUseSiteTagsAutocompleteIfPossible = Activity.FindViewById<CheckBox>(Resource.Id.textview_use_site_tags_autocomplete_if_possible_title);
            cbReduceSpeedRestrictions = Activity.FindViewById<CheckBox>(Resource.Id.default_paid);
            cbUseAlternativeTagsAutocompleteIfPossible = Activity.FindViewById<CheckBox>(Resource.Id.textview_use_alternative_tags_autocomplete_if_possible_title);
            cbLoadContentFromLocalIfAvailable = Activity.FindViewById<CheckBox>(Resource.Id.textview_load_content_from_local_if_available_title);
            cbUseCachingForImprovedPerformance = Activity.FindViewById<CheckBox>(Resource.Id.textview_use_caching_for_improved_performance_title);
            tvSpecialCustomizationsAvailable = Activity.FindViewById<TextView>(Resource.Id.special_customizations_available);
            tvSpecialThankYou = Activity.FindViewById<TextView>(Resource.Id.special_thank_you);
            spTheme = Activity.FindViewById<Spinner>(Resource.Id.spinner_theme);
            llEventTheme = Activity.FindViewById<LinearLayout>(Resource.Id.event_theme_linearlayout);
            tvEventThemeValue = Activity.FindViewById<TextView>(Resource.Id.event_theme_value);
            llPleaseSaveSettingsToApplyTheme = Activity.FindViewById<LinearLayout>(Resource.Id.please_save_settings_to_apply_theme);
            llThemeIsCurrentlyOverriden = Activity.FindViewById<LinearLayout>(Resource.Id.theme_is_currently_overriden_because_of_event);
            cbAllowThemeOverrideDuringEvents = Activity.FindViewById<CheckBox>(Resource.Id.allow_theme_override_during_events);
            cbShowDownloadButton = Activity.FindViewById<CheckBox>(Resource.Id.show_download_button_checkbox);
            cbShowFavoriteButton = Activity.FindViewById<CheckBox>(Resource.Id.show_favorite_button_checkbox);
            tvPlayStoreThemeOptions = Activity.FindViewById<TextView>(Resource.Id.playstore_only_theme_options);
            tvPlayStoreGridLayoutOptions = Activity.FindViewById<TextView>(Resource.Id.playstore_only_grid_layout_options);
            tvTGSOrientation = Activity.FindViewById<TextView>(Resource.Id.last_known_orientation_value);
            spTGSScalingStrategy = Activity.FindViewById<Spinner>(Resource.Id.spinner_scaling_strategy);
            sbTGSColumns = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_tgs_columns);
            tvTGSColumnsValue = Activity.FindViewById<TextView>(Resource.Id.columns_value);
            sbTGSRatio = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_tgs_ratio);
            sbPaginatorOffset = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_paginator_offset);
            tvPagOffsetText = Activity.FindViewById<TextView>(Resource.Id.show_paginator_offset_value);
            tvTGSRatioValue = Activity.FindViewById<TextView>(Resource.Id.ratio_value);
            sbTGSBetweenItems = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_tgs_between_items);
            tvTGSBetweenItemsValue = Activity.FindViewById<TextView>(Resource.Id.between_items_value);
            spZoomDisplay = Activity.FindViewById<Spinner>(Resource.Id.spinner_zoom_display);
            swCreateMarginsOnZoom = Activity.FindViewById<Switch>(Resource.Id.create_margins_on_zoom_switch);
            swIncreaseZoomOnEdges = Activity.FindViewById<Switch>(Resource.Id.increase_zoom_on_edges_switch);
            sbDefaultZoomFactor = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_default_zoom_factor);
            tvDefaultZoomFactorValue = Activity.FindViewById<TextView>(Resource.Id.default_zoom_factor_value);
            swAutoPlayVideos = Activity.FindViewById<Switch>(Resource.Id.auto_play_videos_switch);
            swAutoLoopVideos = Activity.FindViewById<Switch>(Resource.Id.auto_loop_videos_switch);
            swMuteOnStartup = Activity.FindViewById<Switch>(Resource.Id.mute_on_startup_switch);
            cbDisableTaskManagerPreview = Activity.FindViewById<CheckBox>(Resource.Id.disable_task_manager_preview_checkbox);
            spMaxParallelDownloads = Activity.FindViewById<Spinner>(Resource.Id.spinner_max_parallel_downloads);
            sbLatency = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_latency);
            tvLatencyValue = Activity.FindViewById<TextView>(Resource.Id.latency_value);
            sbBandwidth = Activity.FindViewById<SeekBar>(Resource.Id.seekBar_bandwidth);
            tvBandwidthValue = Activity.FindViewById<TextView>(Resource.Id.bandwidth_value);
            cbSaveMediaToDownloadsFolder = Activity.FindViewById<CheckBox>(Resource.Id.save_media_to_downloads_folder_checkbox);
            cbSaveMediaTagsToTxtFiles = Activity.FindViewById<CheckBox>(Resource.Id.save_media_tags_to_txt_files_checkbox);
            cbShowPaginator = Activity.FindViewById<CheckBox>(Resource.Id.show_paginator_checkbox);
            cbShowPaginatorDate = Activity.FindViewById<CheckBox>(Resource.Id.show_paginator_date_checkbox);
            cbShowPaginatorResolution = Activity.FindViewById<CheckBox>(Resource.Id.show_paginator_resolution_checkbox);
            cbIgnoreUnsupportedContent = Activity.FindViewById<CheckBox>(Resource.Id.ignore_unsupported_content_checkbox);
            cbUseATagForContentFiltering = Activity.FindViewById<CheckBox>(Resource.Id.use_a_tag_for_content_filtering_checkbox);
            cbGroupTagsByType = Activity.FindViewById<CheckBox>(Resource.Id.group_tags_by_type_checkbox);
            cbAllowTagsHistory = Activity.FindViewById<CheckBox>(Resource.Id.allow_tags_history_checkbox);
            btnClearTagsHistory = Activity.FindViewById<Button>(Resource.Id.clear_tags_history_button);
            cbFilterBlacklistsLocally = Activity.FindViewById<CheckBox>(Resource.Id.filter_blacklists_locally_checkbox);
            cbShouldSaveState = Activity.FindViewById<CheckBox>(Resource.Id.should_save_state_checkbox);
            acbPreferRestore = Activity.FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.my_button_small_circle_left);
            acbPreferPrompt = Activity.FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.my_button_small_circle_center);
            acbPreferNew = Activity.FindViewById<AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.my_button_small_circle_right);
            lvStorageDevices = Activity.FindViewById<ListView>(Resource.Id.lv_storage_devices);
            rlPlayStore = Activity.FindViewById<RelativeLayout>(Resource.Id.playstore_linearlayout);
            llPlayStore = Activity.FindViewById<LinearLayout>(Resource.Id.play_store_subscription_status_layout);
            tvSubscriptionFeatures = Activity.FindViewById<TextView>(Resource.Id.subscriptions_features);
            tvSubscriptionActiveFormat = Activity.FindViewById<TextView>(Resource.Id.subscription_active_format);
            tvSubscriptionActive = Activity.FindViewById<TextView>(Resource.Id.subscription_active);
            tvSubscriptionActiveThanks = Activity.FindViewById<TextView>(Resource.Id.subscription_active_thanks);
            btnConnecting = Activity.FindViewById<Button>(Resource.Id.play_store_subscription_status_connecting_button);
            btnRetryConnect = Activity.FindViewById<Button>(Resource.Id.play_store_subscription_status_retry_button);
            llSubscriptions = Activity.FindViewById<LinearLayout>(Resource.Id.subscriptions);
            tvSubscriptionsPricesAreIn = Activity.FindViewById<TextView>(Resource.Id.subscriptions_prices_are_in);
            tvSubscriptionsCurrency = Activity.FindViewById<TextView>(Resource.Id.subscriptions_currency);
            // Order here only affects theming and handler wiring. The handlers tell the buttons
            // apart by Tag, not by index.
            subscriptionsButtons = new[] {
                Activity.FindViewById<Button>(Resource.Id.buttonPlusMonthlySubscription),
                Activity.FindViewById<Button>(Resource.Id.buttonPlusYearlySubscription),
                Activity.FindViewById<Button>(Resource.Id.buttonPremiumMonthlySubscription),
                Activity.FindViewById<Button>(Resource.Id.buttonPremiumYearlySubscription),
                Activity.FindViewById<Button>(Resource.Id.buttonPremiumPlusYearlySubscription)
            };
            llDonations = Activity.FindViewById<LinearLayout>(Resource.Id.display_stuff);
            tvDonationsPricesAreIn = Activity.FindViewById<TextView>(Resource.Id.donations_prices_are_in);
            tvDonationsCurrency = Activity.FindViewById<TextView>(Resource.Id.donations_currency);
            donationsButtons = new[] {
                Activity.FindViewById<Button>(Resource.Id.buttonXSmallConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonSmallConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonMediumConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonLargeConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonUnlockAdvancedFunctionalitiesNonConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonErasePersonalDataNonConsumable),
                Activity.FindViewById<Button>(Resource.Id.buttonRestorePersonalDataNonConsumable),
            };
            rlPatreon = Activity.FindViewById<RelativeLayout>(Resource.Id.patreon_rl);
            llPatreon = Activity.FindViewById<LinearLayout>(Resource.Id.patreon_linearlayout);
            ivPatreon = Activity.FindViewById<ImageView>(Resource.Id.imageview_patreon);
            ivDalbeNia = Activity.FindViewById<ImageView>(Resource.Id.imageview_dalbenia);
            ivDiscord = Activity.FindViewById<ImageView>(Resource.Id.imageview_discord);
            tvEmail = Activity.FindViewById<TextView>(Resource.Id.textview_email);
            tvVersion = Activity.FindViewById<TextView>(Resource.Id.tv_version);
            tvWebsite = Activity.FindViewById<TextView>(Resource.Id.tv_website);

            // The adapter receives the view model itself. The selection is set right away from
            // SelectedBooruProfileIndex, so the spinner opens on the current profile.
            profileSpinnerAdapter = new ProfileSpinnerAdapter(Activity, Context, ViewModel);
            spSelectedProfile.Adapter = profileSpinnerAdapter;
            spSelectedProfile.SetSelection(ViewModel.SelectedBooruProfileIndex);
            // Theme labels are listed in AvailableThemes order. SpTheme_ItemSelected relies on
            // this when it indexes AvailableThemes by spinner position.
            spThemeAdapter = new ArrayAdapter<string>(Context, Resource.Layout.spinner_item_style, Resource.Id.topbar_title_textview, ViewModel.AvailableThemes.Select(x => x.Label).ToArray());
            spTheme.Adapter = spThemeAdapter;
            // Items are the display names of the ThumbnailScalingStrategy values, in the order
            // Enum.GetValues returns them, which is sorted by underlying value. Selection is
            // mapped between the enum and the spinner by casting position to value and back, so
            // this only lines up while the enum's values run 0, 1, 2 and so on with no gaps.
            spTGSScalingStrategyAdapter = new ArrayAdapter<string>(Context, Resource.Layout.spinner_item_style, Resource.Id.topbar_title_textview, Enum.GetValues(typeof(ThumbnailScalingStrategy)).Cast<ThumbnailScalingStrategy>().Select(imq => imq.GetDisplayNameForEnum()).ToArray());
            spTGSScalingStrategy.Adapter = spTGSScalingStrategyAdapter;
            // Same layout and the same position-equals-value rule, applied to
            // Services.ImageQualityMode.
            spZoomDisplayAdapter = new ArrayAdapter<string>(Context, Resource.Layout.spinner_item_style, Resource.Id.topbar_title_textview, Enum.GetValues(typeof(Services.ImageQualityMode)).Cast<Services.ImageQualityMode>().Select(imq => imq.GetDisplayNameForEnum()).ToArray());
            spZoomDisplay.Adapter = spZoomDisplayAdapter;
            // Only 1 and 4 are offered. A view-model value outside this list has no position in
            // this adapter.
            spMaxParallelDownloadsAdapter = new ArrayAdapter<int>(Context, Resource.Layout.spinner_item_style, Resource.Id.topbar_title_textview, new List<int>() { 1, 4 });
            spMaxParallelDownloads.Adapter = spMaxParallelDownloadsAdapter;
            // The storage list shows StorageHelper.StorageDeviceInfos.
            // SetListViewHeightBasedOnItems is called once the adapter is in place, and then
            // FileManager is asked to update its storage information.
            lvStorageDevices.Adapter = new StorageDeviceInfoAdapter(Activity, Context, StorageHelper.StorageDeviceInfos, ViewModel);
            UI.SetListViewHeightBasedOnItems(lvStorageDevices);
            FileManager.UpdateStorageInfo();

            // Subscribed before the replay below, so the handler is already wired when the initial
            // values go out. The add-profile and edit-profile events open the profile editor.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.OnAddNewProfile += ViewModel_OnAddNewProfile;
            ViewModel.OnEditProfile += ViewModel_OnEditProfile;

            // Replays every listened name as if the view model had just raised it. This copies the
            // current values into all the controls before any view handler is attached.
            foreach (var property in listeningViewModelProperties)
                ViewModel_PropertyChanged(ViewModel, new PropertyChangedEventArgs(property));

            // Each seek bar runs from 0 to Max: 0-7 columns, 0-10 ratio steps, 0-24 margin, 0-20
            // zoom steps, 0-100 paginator offset, and 0-5 and 0-8 for latency and bandwidth, whose
            // progress is cast straight to those enums. The ranges are set after the replay.
            // Android clamps a bar's current progress when its Max drops below it.
            sbTGSColumns.Max = 7;
            sbTGSRatio.Max = 10;
            sbTGSBetweenItems.Max = 24;
            sbDefaultZoomFactor.Max = 20;
            sbPaginatorOffset.Max = 100;
            sbLatency.Max = 5;
            sbBandwidth.Max = 8;

            // Set once here. No property case refreshes the version text.
            tvVersion.Text = ViewModel.AppVersion;

            // From here on, user edits flow back into the view model through these handlers.
            spSelectedProfile.ItemSelected += SpSelectedProfile_ItemSelected;
            swSafeSf.CheckedChange += SwSafeSf_CheckedChange;
            swQuestionableSf.CheckedChange += SwQuestionableSf_CheckedChange;
            swExplicitSf.CheckedChange += SwExplicitSf_CheckedChange;
            swGeneralDf.CheckedChange += SwGeneralDf_CheckedChange;
            swSensitiveDf.CheckedChange += SwSensitiveDf_CheckedChange;
            swQuestionableDf.CheckedChange += SwQuestionableDf_CheckedChange;
            swExplicitDf.CheckedChange += SwExplicitDf_CheckedChange;
            spTheme.ItemSelected += SpTheme_ItemSelected;
            cbAllowThemeOverrideDuringEvents.CheckedChange += CbAllowThemeOverrideDuringEvents_CheckedChange;
            cbShowDownloadButton.CheckedChange += CbShowDownloadButton_CheckedChange;
            cbShowFavoriteButton.CheckedChange += CbShowFavoriteButton_CheckedChange;
            spTGSScalingStrategy.ItemSelected += SpTGSScalingStrategy_ItemSelected;
            sbTGSColumns.ProgressChanged += SbTGSColumns_ProgressChanged;
            sbTGSRatio.ProgressChanged += SbTGSRatio_ProgressChanged;
            sbTGSBetweenItems.ProgressChanged += SbTGSBetweenItems_ProgressChanged;
            spZoomDisplay.ItemSelected += SpZoomDisplay_ItemSelected;
            swCreateMarginsOnZoom.CheckedChange += SwCreateMarginsOnZoom_CheckedChange;
            swIncreaseZoomOnEdges.CheckedChange += SwIncreaseZoomOnEdges_CheckedChange;
            sbDefaultZoomFactor.ProgressChanged += SbDefaultZoomFactor_ProgressChanged;
            sbPaginatorOffset.ProgressChanged += SbPaginatorOffset_ProgressChanged;
            swAutoPlayVideos.CheckedChange += SwAutoPlayVideos_CheckedChange;
            swAutoLoopVideos.CheckedChange += SwAutoLoopVideos_CheckedChange;
            swMuteOnStartup.CheckedChange += SwMuteOnStartup_CheckedChange;
            cbDisableTaskManagerPreview.CheckedChange += CbDisableTaskManagerPreview_CheckedChange;
            spMaxParallelDownloads.ItemSelected += SpMaxParallelDownloads_ItemSelected;
            sbLatency.ProgressChanged += SbLatency_ProgressChanged;
            sbBandwidth.ProgressChanged += SbBandwidth_ProgressChanged;
            cbSaveMediaToDownloadsFolder.CheckedChange += CbSaveMediaToDownloadsFolder_CheckedChange;
            cbSaveMediaTagsToTxtFiles.CheckedChange += CbSaveMediaTagsToTxtFiles_CheckedChange;
            cbReplaceThumbnailsWithLargerPictures.CheckedChange += CbReplaceThumbnailsWithLargerPictures_CheckedChange;
            cbUseLocalTagSuggestions.CheckedChange += CbUseLocalTagSuggestions_CheckedChange;
            cbUseSiteTagsAutocompleteIfPossible.CheckedChange += CbUseSiteTagsAutocompleteIfPossible_CheckedChange;
            cbReduceSpeedRestrictions.CheckedChange += CbReduceSpeedRestrictions_CheckedChange;
            cbUseAlternativeTagsAutocompleteIfPossible.CheckedChange += CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange;
            cbLoadContentFromLocalIfAvailable.CheckedChange += CbLoadContentFromLocalIfAvailable_CheckedChange;
            cbUseCachingForImprovedPerformance.CheckedChange += CbUseCachingForImprovedPerformance_CheckedChange;
            cbShowPaginator.CheckedChange += CbShowPaginator_CheckedChange;
            cbShowPaginatorDate.CheckedChange += CbShowPaginatorDate_CheckedChange;
            cbShowPaginatorResolution.CheckedChange += CbShowPaginatorResolution_CheckedChange;
            cbIgnoreUnsupportedContent.CheckedChange += CbIgnoreUnsupportedContent_CheckedChange;
            cbUseATagForContentFiltering.CheckedChange += CbUseATagForContentFiltering_CheckedChange;
            cbShouldSaveState.CheckedChange += CbShouldSaveState_CheckedChange;
            acbPreferRestore.Click += AcbPreferRestore_Click;
            acbPreferPrompt.Click += AcbPreferPrompt_Click;
            acbPreferNew.Click += AcbPreferNew_Click;
            cbGroupTagsByType.CheckedChange += CbGroupTagsByType_CheckedChange;
            cbAllowTagsHistory.CheckedChange += CbAllowTagsHistory_CheckedChange;
            btnClearTagsHistory.Click += BtnClearTagsHistory_Click;
            cbFilterBlacklistsLocally.CheckedChange += CbFilterBlacklistsLocally_CheckedChange;
            btnRetryConnect.Click += BtnRetryConnect_Click;
            // All purchase buttons of one kind share a single handler, which reads the product key
            // from the clicked button's Tag.
            foreach (var btn in subscriptionsButtons)
                btn.Click += SubscriptionButton_Click;
            foreach (var btn in donationsButtons)
                btn.Click += DonationButton_Click;
            ivPatreon.Click += IvPatreon_Click;
            ivDalbeNia.Click += IvDalbeNia_Click;
            ivDiscord.Click += IvDiscord_Click;
            tvEmail.Click += TvEmail_Click;
            tvWebsite.Click += TvWebsite_Click;

            // Subcategories

            foreach (var keyValue in SubcategoriesByCategoriesLayoutsIds)
            {
                // Each header gets the click handler. It is then called once with null event args,
                // which CategoryLayout_Click treats as the setup pass: it applies the stored
                // IsCollapsed state without toggling it.
                var categoryLayout = Activity.FindViewById<View>(keyValue.Key);
                categoryLayout.Click += CategoryLayout_Click;
                CategoryLayout_Click(categoryLayout, null);
            }

            // Both containers start hidden here, and nothing in this binder shows them again.
            rlPatreon.Visibility = ViewStates.Gone;
            llPatreon.Visibility = ViewStates.Gone;

            // Runs last because it reads the view fields and both purchase-button arrays filled
            // above.
            OverrideTheme();
        }

        /// <summary>
        /// Writes only when the switch and the model disagree. The MuteOnStartup case makes the
        /// same check in the other direction, so one change makes at most one round trip.
        /// </summary>
        private void SwMuteOnStartup_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.MuteOnStartup != swMuteOnStartup.Checked)
                 ViewModel.MuteOnStartup = swMuteOnStartup.Checked;
        }

        /// <summary>
        /// Same guarded write. This box is enabled only while SaveMediaToDownloadsFolder is on; the
        /// handler below does the gating.
        /// </summary>
        private void CbSaveMediaTagsToTxtFiles_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.SaveMediaTagsToTxtFiles != cbSaveMediaTagsToTxtFiles.Checked)
                ViewModel.SaveMediaTagsToTxtFiles = cbSaveMediaTagsToTxtFiles.Checked;
        }

        /// <summary>
        /// Besides storing its own flag, this gates the tags-to-txt option on it. With folder
        /// saving off, the tags box is disabled, dimmed to 0.7 alpha and unchecked. For example,
        /// unchecking this box stores false, disables the tags box and clears it if it was checked.
        /// Clearing it raises the tags box's own handler, which writes SaveMediaTagsToTxtFiles
        /// false. The gate reads the view model after the write, so it follows the stored value.
        /// </summary>
        private void CbSaveMediaToDownloadsFolder_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.SaveMediaToDownloadsFolder != cbSaveMediaToDownloadsFolder.Checked)
                ViewModel.SaveMediaToDownloadsFolder = cbSaveMediaToDownloadsFolder.Checked;

            cbSaveMediaTagsToTxtFiles.Enabled = ViewModel.SaveMediaToDownloadsFolder;
            cbSaveMediaTagsToTxtFiles.Alpha = ViewModel.SaveMediaToDownloadsFolder ? 1 : 0.7f;

            // Unchecks through the check box rather than the view model, so the tags box's handler
            // performs the model write.
            if (cbSaveMediaTagsToTxtFiles.Checked && ViewModel.SaveMediaToDownloadsFolder == false)
                cbSaveMediaTagsToTxtFiles.Checked = false;
        }

        /// <summary>
        /// Guarded write. The DisableTaskManagerPreview case mirrors it in the other direction.
        /// </summary>
        private void CbDisableTaskManagerPreview_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.DisableTaskManagerPreview != cbDisableTaskManagerPreview.Checked)
                ViewModel.DisableTaskManagerPreview = cbDisableTaskManagerPreview.Checked;
        }

        /// <summary>
        /// Guarded write for the favourite-button flag. The ShowFavoriteButton case is its other
        /// half.
        /// </summary>
        private void CbShowFavoriteButton_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.ShowFavoriteButton != cbShowFavoriteButton.Checked)
                ViewModel.ShowFavoriteButton = cbShowFavoriteButton.Checked;
        }

        /// <summary>
        /// Guarded write for the download-button flag. The ShowDownloadButton case is its other
        /// half.
        /// </summary>
        private void CbShowDownloadButton_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.ShowDownloadButton != cbShowDownloadButton.Checked)
                ViewModel.ShowDownloadButton = cbShowDownloadButton.Checked;
        }

        /// <summary>
        /// Stores whether an event theme may replace the chosen theme. Whether one currently does
        /// is shown by llThemeIsCurrentlyOverriden through the IsOverridenTheme case.
        /// </summary>
        private void CbAllowThemeOverrideDuringEvents_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel.AllowThemeOverrideDuringEvents != cbAllowThemeOverrideDuringEvents.Checked)
                ViewModel.AllowThemeOverrideDuringEvents = cbAllowThemeOverrideDuringEvents.Checked;
        }

        /// <summary>
        /// When the spinner position differs from SelectedThemeKindIndex, sets SelectedThemeKind to
        /// the theme at that position. The SelectedThemeKindIndex case then finds the spinner
        /// already in place and skips SetSelection. This depends on the adapter listing
        /// AvailableThemes in the same order.
        /// </summary>
        private void SpTheme_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (ViewModel.SelectedThemeKindIndex != spTheme.SelectedItemPosition)
                ViewModel.SelectedThemeKind = ViewModel.AvailableThemes[spTheme.SelectedItemPosition];
        }

        /// <summary>
        /// The three buttons set a three-state preference: true from the restore button, null from
        /// the prompt button and false from the new button. The ShouldRestoreStatePreference case
        /// highlights whichever one is current.
        /// </summary>
        private void AcbPreferRestore_Click(object sender, EventArgs e)
        {
            ViewModel.ShouldRestoreStatePreference = true;
        }
        private void AcbPreferPrompt_Click(object sender, EventArgs e)
        {
            ViewModel.ShouldRestoreStatePreference = null;
        }

        private void AcbPreferNew_Click(object sender, EventArgs e)
        {
            ViewModel.ShouldRestoreStatePreference = false;
        }

        /// <summary>
        /// Progress 0-100 goes straight into PaginatorOffset. The PaginatorOffset case then
        /// refreshes the offset label from PaginatorOffsetText.
        /// </summary>
        private void SbPaginatorOffset_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.PaginatorOffset = e.Progress;
        }
        /// <summary>
        /// Unlike the guarded handlers, these write on every change. The matching cases only set
        /// the check box when it differs, so a change still makes one pass.
        /// </summary>
        private void CbShowPaginatorResolution_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.ShowPaginatorResolution = e.IsChecked;
        }

        private void CbShowPaginatorDate_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.ShowPaginatorDate = e.IsChecked;
        }

        /// <summary>
        /// Stores whether the paginator is shown. The date and resolution boxes above are stored on
        /// their own and are not tied to this one here.
        /// </summary>
        private void CbShowPaginator_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.ShowPaginator = e.IsChecked;
        }

        /// <summary>
        /// Unguarded write. The ShouldSaveState case checks before setting the box back.
        /// </summary>
        private void CbShouldSaveState_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.ShouldSaveState = e.IsChecked;
        }

        /// <summary>
        /// Unguarded write. The AutoLoopVideos case checks before setting the switch back.
        /// </summary>
        private void SwAutoLoopVideos_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.AutoLoopVideos = e.IsChecked;
        }
        /// <summary>
        /// Unguarded write. The GroupTagsByType case checks before setting the box back.
        /// </summary>
        private void CbGroupTagsByType_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.GroupTagsByType = e.IsChecked;
        }

        /// <summary>
        /// Unguarded write. The IgnoreUnsupportedContent case checks before setting the box back.
        /// </summary>
        private void CbIgnoreUnsupportedContent_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.IgnoreUnsupportedContent = e.IsChecked;
        }

        /// <summary>
        /// Unguarded write. The AutoPlayVideos case checks before setting the switch back.
        /// </summary>
        private void SwAutoPlayVideos_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.AutoPlayVideos = e.IsChecked;
        }

        /// <summary>
        /// Expands or collapses one settings category. Null event args mark the setup call from
        /// DoBind, which applies the stored IsCollapsed as it is; a real click flips it first. The
        /// sender may be the header or a child inside it, so the code climbs parent views to the
        /// first view whose id is a dictionary key, and it returns without doing anything if no
        /// such view is found.
        /// </summary>
        private void CategoryLayout_Click(object sender, EventArgs e)
        {
            // Only DoBind passes null here. Click events supply non-null args.
            var IsFirstTime = e == null;

            var view = sender as View;
            // Walks up from the clicked view, so a click on an icon or label inside a header still
            // resolves to that header's id.
            while (view != null && !SubcategoriesByCategoriesLayoutsIds.ContainsKey(view.Id))
                view = view.Parent as View;

            if (view == null || !SubcategoriesByCategoriesLayoutsIds.ContainsKey(view.Id))
                return;

            var categoryHeader = SubcategoriesByCategoriesLayoutsIds[view.Id];

            // Toggles only on a real click, so the setup pass keeps any state remembered in the
            // static dictionary.
            if (e != null)
                categoryHeader.IsCollapsed = !categoryHeader.IsCollapsed;

            bool changedSomething = false;
            // Every row of the category gets the same state, Gone when collapsed and Visible when
            // expanded. Only rows whose visibility actually differs are written.
            var subcatViewState = categoryHeader.IsCollapsed ? ViewStates.Gone : ViewStates.Visible;
            foreach (var id in categoryHeader.SubcategoryLayoutIds)
            {
                var subcatView = Activity.FindViewById<View>(id);
                if (subcatView.Visibility != subcatViewState)
                {
                    subcatView.Visibility = subcatViewState;
                    changedSomething = true;
                }
            }

            // The chevron is refreshed when any row changed, or on the setup pass for an expanded
            // header (&& binds before ||). For example, a header left expanded during an earlier
            // binding, whose rows are already visible, gives changedSomething false, but
            // IsFirstTime with IsCollapsed false still sets chevron_up. A collapsed header gets
            // chevron_down.
            if (changedSomething || IsFirstTime && !categoryHeader.IsCollapsed)
            {
                var chevronDrawable = categoryHeader.IsCollapsed ?
                    ResourcesCompat.GetDrawable(Activity.Resources, Resource.Drawable.chevron_down, null)
                  : ResourcesCompat.GetDrawable(Activity.Resources, Resource.Drawable.chevron_up, null);
                var chevronImageView = Activity.FindViewById<ImageView>(categoryHeader.ChevronViewId);
                if (chevronImageView.Drawable != chevronDrawable)
                    chevronImageView.SetImageDrawable(chevronDrawable);
            }
        }

        /// <summary>
        /// ArrayAdapter reports an item's position as its id, so e.Id is the spinner position, cast
        /// to the enum under the rule noted where the adapter is built. Selecting position 2 stores
        /// the strategy whose value is 2.
        /// </summary>
        private void SpTGSScalingStrategy_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            ViewModel.ScalingStrategy = (ThumbnailScalingStrategy)(int)e.Id;
        }

        /// <summary>
        /// Progress 0-7 is stored as the column count. The Columns case then shows ColumnsText.
        /// </summary>
        private void SbTGSColumns_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.Columns = e.Progress;
        }

        /// <summary>
        /// The bar works on RatioI, an integer form of the ratio, not on Ratio itself. The Ratio
        /// case reads RatioI back for the bar and RatioText for the label.
        /// </summary>
        private void SbTGSRatio_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.RatioI = e.Progress;
        }

        /// <summary>
        /// Progress 0-24 is stored as the margin. The MarginBetweenItems case refreshes its label.
        /// </summary>
        private void SbTGSBetweenItems_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.MarginBetweenItems = e.Progress;
        }

        /// <summary>
        /// Both grid-settings buttons flip MoreGridSettingsIsVisible, so each press inverts the
        /// current state rather than forcing a value.
        /// </summary>
        private void BtnMoreGridSettings_Click(object sender, EventArgs e)
        {
            ViewModel.MoreGridSettingsIsVisible = !ViewModel.MoreGridSettingsIsVisible;
        }

        private void BtnLessGridSettings_Click(object sender, EventArgs e)
        {
            ViewModel.MoreGridSettingsIsVisible = !ViewModel.MoreGridSettingsIsVisible;
        }

        /// <summary>
        /// Undoes DoBind. The base unbind runs first, then the view handlers and the three
        /// view-model subscriptions are removed, and then every cached view and adapter is handed
        /// to GCHelper.DisposeAndSetNull. Handlers are removed while the fields still refer to the
        /// views.
        /// </summary>
        protected override void DoUnbind()
        {
            base.DoUnbind();

            spSelectedProfile.ItemSelected -= SpSelectedProfile_ItemSelected;
            swSafeSf.CheckedChange -= SwSafeSf_CheckedChange;
            swQuestionableSf.CheckedChange -= SwQuestionableSf_CheckedChange;
            swExplicitSf.CheckedChange -= SwExplicitSf_CheckedChange;
            swGeneralDf.CheckedChange -= SwGeneralDf_CheckedChange;
            swSensitiveDf.CheckedChange -= SwSensitiveDf_CheckedChange;
            swQuestionableDf.CheckedChange -= SwQuestionableDf_CheckedChange;
            swExplicitDf.CheckedChange -= SwExplicitDf_CheckedChange;
            spTheme.ItemSelected -= SpTheme_ItemSelected;
            cbAllowThemeOverrideDuringEvents.CheckedChange -= CbAllowThemeOverrideDuringEvents_CheckedChange;
            spTGSScalingStrategy.ItemSelected -= SpTGSScalingStrategy_ItemSelected;
            sbTGSColumns.ProgressChanged -= SbTGSColumns_ProgressChanged;
            sbTGSRatio.ProgressChanged -= SbTGSRatio_ProgressChanged;
            sbTGSBetweenItems.ProgressChanged -= SbTGSBetweenItems_ProgressChanged;
            spZoomDisplay.ItemSelected -= SpZoomDisplay_ItemSelected;
            swCreateMarginsOnZoom.CheckedChange -= SwCreateMarginsOnZoom_CheckedChange;
            swIncreaseZoomOnEdges.CheckedChange -= SwIncreaseZoomOnEdges_CheckedChange;
            sbDefaultZoomFactor.ProgressChanged -= SbDefaultZoomFactor_ProgressChanged;
            swAutoPlayVideos.CheckedChange -= SwAutoPlayVideos_CheckedChange;
            swAutoLoopVideos.CheckedChange -= SwAutoLoopVideos_CheckedChange;
            swMuteOnStartup.CheckedChange -= SwMuteOnStartup_CheckedChange;
            spMaxParallelDownloads.ItemSelected -= SpMaxParallelDownloads_ItemSelected;
            sbLatency.ProgressChanged -= SbLatency_ProgressChanged;
            sbBandwidth.ProgressChanged -= SbBandwidth_ProgressChanged;
            cbShowDownloadButton.CheckedChange -= CbShowDownloadButton_CheckedChange;
            cbShowFavoriteButton.CheckedChange -= CbShowFavoriteButton_CheckedChange;
            cbDisableTaskManagerPreview.CheckedChange -= CbDisableTaskManagerPreview_CheckedChange;
            cbSaveMediaToDownloadsFolder.CheckedChange -= CbSaveMediaToDownloadsFolder_CheckedChange;
            cbSaveMediaTagsToTxtFiles.CheckedChange -= CbSaveMediaTagsToTxtFiles_CheckedChange;
            cbReplaceThumbnailsWithLargerPictures.CheckedChange -= CbReplaceThumbnailsWithLargerPictures_CheckedChange;
            cbUseLocalTagSuggestions.CheckedChange -= CbUseLocalTagSuggestions_CheckedChange;
            cbUseSiteTagsAutocompleteIfPossible.CheckedChange -= CbUseSiteTagsAutocompleteIfPossible_CheckedChange;
            cbReduceSpeedRestrictions.CheckedChange -= CbReduceSpeedRestrictions_CheckedChange;
            cbUseAlternativeTagsAutocompleteIfPossible.CheckedChange -= CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange;
            cbLoadContentFromLocalIfAvailable.CheckedChange -= CbLoadContentFromLocalIfAvailable_CheckedChange;
            cbUseCachingForImprovedPerformance.CheckedChange -= CbUseCachingForImprovedPerformance_CheckedChange;
            cbShowPaginator.CheckedChange -= CbShowPaginator_CheckedChange;
            cbShowPaginatorDate.CheckedChange -= CbShowPaginatorDate_CheckedChange;
            cbShowPaginatorResolution.CheckedChange -= CbShowPaginatorResolution_CheckedChange;
            cbIgnoreUnsupportedContent.CheckedChange -= CbIgnoreUnsupportedContent_CheckedChange;
            cbUseATagForContentFiltering.CheckedChange -= CbUseATagForContentFiltering_CheckedChange;
            cbGroupTagsByType.CheckedChange -= CbGroupTagsByType_CheckedChange;
            cbAllowTagsHistory.CheckedChange -= CbAllowTagsHistory_CheckedChange;
            btnClearTagsHistory.Click -= BtnClearTagsHistory_Click;
            cbFilterBlacklistsLocally.CheckedChange -= CbFilterBlacklistsLocally_CheckedChange;
            cbShouldSaveState.CheckedChange -= CbShouldSaveState_CheckedChange;
            acbPreferRestore.Click -= AcbPreferRestore_Click;
            acbPreferPrompt.Click -= AcbPreferPrompt_Click;
            acbPreferNew.Click -= AcbPreferNew_Click;
            btnRetryConnect.Click -= BtnRetryConnect_Click;
            foreach (var btn in subscriptionsButtons)
                btn.Click -= SubscriptionButton_Click;
            foreach (var btn in donationsButtons)
                btn.Click -= DonationButton_Click;
            ivPatreon.Click -= IvPatreon_Click;
            ivDalbeNia.Click -= IvDalbeNia_Click;
            ivDiscord.Click -= IvDiscord_Click;
            tvEmail.Click -= TvEmail_Click;
            tvWebsite.Click -= TvWebsite_Click;

            // The header layouts are not kept in fields, so they are found again by id and
            // detached the same way they were attached.
            foreach (var keyValue in SubcategoriesByCategoriesLayoutsIds)
            {
                var categoryLayout = Activity.FindViewById<View>(keyValue.Key);
                categoryLayout.Click -= CategoryLayout_Click;
            }

            // The view-model subscriptions are dropped before the views are released, so a later
            // property change does not reach views that are being disposed.
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.OnAddNewProfile -= ViewModel_OnAddNewProfile;
            ViewModel.OnEditProfile -= ViewModel_OnEditProfile;

            GCHelper.DisposeAndSetNull(ref spSelectedProfile);
            GCHelper.DisposeAndSetNull(ref llDisplayContentSf);
            GCHelper.DisposeAndSetNull(ref swSafeSf);
            GCHelper.DisposeAndSetNull(ref swQuestionableSf);
            GCHelper.DisposeAndSetNull(ref swExplicitSf);
            GCHelper.DisposeAndSetNull(ref llDisplayContentDf);
            GCHelper.DisposeAndSetNull(ref swGeneralDf);
            GCHelper.DisposeAndSetNull(ref swSensitiveDf);
            GCHelper.DisposeAndSetNull(ref swQuestionableDf);
            GCHelper.DisposeAndSetNull(ref swExplicitDf);
            GCHelper.DisposeAndSetNull(ref llExtra1);
            GCHelper.DisposeAndSetNull(ref llExtra2);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreSubscriberOnlyOptions);
            GCHelper.DisposeAndSetNull(ref cbReplaceThumbnailsWithLargerPictures);
            GCHelper.DisposeAndSetNull(ref cbUseLocalTagSuggestions);
            GCHelper.DisposeAndSetNull(ref cbUseSiteTagsAutocompleteIfPossible);
            GCHelper.DisposeAndSetNull(ref cbReduceSpeedRestrictions);
            GCHelper.DisposeAndSetNull(ref cbUseAlternativeTagsAutocompleteIfPossible);
            GCHelper.DisposeAndSetNull(ref cbLoadContentFromLocalIfAvailable);
            GCHelper.DisposeAndSetNull(ref cbUseCachingForImprovedPerformance);
            GCHelper.DisposeAndSetNull(ref tvSpecialCustomizationsAvailable);
            GCHelper.DisposeAndSetNull(ref tvSpecialThankYou);
            GCHelper.DisposeAndSetNull(ref spTheme);
            GCHelper.DisposeAndSetNull(ref llEventTheme);
            GCHelper.DisposeAndSetNull(ref tvEventThemeValue);
            GCHelper.DisposeAndSetNull(ref llPleaseSaveSettingsToApplyTheme);
            GCHelper.DisposeAndSetNull(ref llThemeIsCurrentlyOverriden);
            GCHelper.DisposeAndSetNull(ref cbAllowThemeOverrideDuringEvents);
            GCHelper.DisposeAndSetNull(ref cbShowDownloadButton);
            GCHelper.DisposeAndSetNull(ref cbShowFavoriteButton);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreThemeOptions);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreGridLayoutOptions);
            GCHelper.DisposeAndSetNull(ref tvTGSOrientation);
            GCHelper.DisposeAndSetNull(ref spTGSScalingStrategy);
            GCHelper.DisposeAndSetNull(ref sbTGSColumns);
            GCHelper.DisposeAndSetNull(ref tvTGSColumnsValue);
            GCHelper.DisposeAndSetNull(ref sbTGSRatio);
            GCHelper.DisposeAndSetNull(ref tvTGSRatioValue);
            GCHelper.DisposeAndSetNull(ref sbTGSBetweenItems);
            GCHelper.DisposeAndSetNull(ref tvTGSBetweenItemsValue);
            GCHelper.DisposeAndSetNull(ref spZoomDisplay);
            GCHelper.DisposeAndSetNull(ref swCreateMarginsOnZoom);
            GCHelper.DisposeAndSetNull(ref swIncreaseZoomOnEdges);
            GCHelper.DisposeAndSetNull(ref sbDefaultZoomFactor);
            GCHelper.DisposeAndSetNull(ref tvDefaultZoomFactorValue);
            GCHelper.DisposeAndSetNull(ref swAutoPlayVideos);
            GCHelper.DisposeAndSetNull(ref swAutoLoopVideos);
            GCHelper.DisposeAndSetNull(ref swMuteOnStartup);
            GCHelper.DisposeAndSetNull(ref cbDisableTaskManagerPreview);
            GCHelper.DisposeAndSetNull(ref spMaxParallelDownloads);
            GCHelper.DisposeAndSetNull(ref sbLatency);
            GCHelper.DisposeAndSetNull(ref tvLatencyValue);
            GCHelper.DisposeAndSetNull(ref sbBandwidth);
            GCHelper.DisposeAndSetNull(ref tvBandwidthValue);
            GCHelper.DisposeAndSetNull(ref cbSaveMediaToDownloadsFolder);
            GCHelper.DisposeAndSetNull(ref cbSaveMediaTagsToTxtFiles);
            GCHelper.DisposeAndSetNull(ref cbShowPaginator);
            GCHelper.DisposeAndSetNull(ref cbShowPaginatorDate);
            GCHelper.DisposeAndSetNull(ref cbShowPaginatorResolution);
            GCHelper.DisposeAndSetNull(ref cbIgnoreUnsupportedContent);
            GCHelper.DisposeAndSetNull(ref cbUseATagForContentFiltering);
            GCHelper.DisposeAndSetNull(ref cbGroupTagsByType);
            GCHelper.DisposeAndSetNull(ref cbAllowTagsHistory);
            GCHelper.DisposeAndSetNull(ref btnClearTagsHistory);
            GCHelper.DisposeAndSetNull(ref cbFilterBlacklistsLocally);
            GCHelper.DisposeAndSetNull(ref cbShouldSaveState);
            GCHelper.DisposeAndSetNull(ref acbPreferRestore);
            GCHelper.DisposeAndSetNull(ref acbPreferPrompt);
            GCHelper.DisposeAndSetNull(ref acbPreferNew);
            GCHelper.DisposeAndSetNull(ref sbPaginatorOffset);
            GCHelper.DisposeAndSetNull(ref tvPagOffsetText);
            GCHelper.DisposeAndSetNull(ref lvStorageDevices);
            GCHelper.DisposeAndSetNull(ref rlPlayStore);
            GCHelper.DisposeAndSetNull(ref llPlayStore);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionActiveFormat);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionActive);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionActiveThanks);
            GCHelper.DisposeAndSetNull(ref btnConnecting);
            GCHelper.DisposeAndSetNull(ref btnRetryConnect);
            GCHelper.DisposeAndSetNull(ref llSubscriptions);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionFeatures);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionsPricesAreIn);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionsCurrency);
            GCHelper.DisposeAndSetNull(ref subscriptionsButtons, true);
            GCHelper.DisposeAndSetNull(ref llDonations);
            GCHelper.DisposeAndSetNull(ref tvDonationsPricesAreIn);
            GCHelper.DisposeAndSetNull(ref tvDonationsCurrency);
            GCHelper.DisposeAndSetNull(ref donationsButtons, true);
            GCHelper.DisposeAndSetNull(ref rlPatreon);
            GCHelper.DisposeAndSetNull(ref llPatreon);
            GCHelper.DisposeAndSetNull(ref ivPatreon);
            GCHelper.DisposeAndSetNull(ref ivDalbeNia);
            GCHelper.DisposeAndSetNull(ref ivDiscord);
            GCHelper.DisposeAndSetNull(ref tvEmail);
            GCHelper.DisposeAndSetNull(ref tvVersion);
            GCHelper.DisposeAndSetNull(ref tvWebsite);

            // Drops the profile remembered for a pending agreement.
            TargetOption = null;

            // Adapters are released after the views that used them.
            GCHelper.DisposeAndSetNull(ref profileSpinnerAdapter);
            GCHelper.DisposeAndSetNull(ref spThemeAdapter);
            GCHelper.DisposeAndSetNull(ref spTGSScalingStrategyAdapter);
            GCHelper.DisposeAndSetNull(ref spZoomDisplayAdapter);
            GCHelper.DisposeAndSetNull(ref spMaxParallelDownloadsAdapter);
        }

        /// <summary>
        /// Callback given to the agreement view model for a refusal. It moves the spinner to the
        /// first profile that SettingsHelper's default-profile check accepts. That profile needs no
        /// agreement, so the ItemSelected that follows passes straight through the gate. If no
        /// profile matches, the spinner is left where it is.
        /// </summary>
        private void OnRefuseUGCAgreement()
        {
            // FirstOrDefault yields null when no profile matches, which the null test below
            // handles.
            var onSaveSafebooruItem = ViewModel.BooruProfiles.FirstOrDefault(x => SettingsHelper.IsDefaultSafebooru(x));

            if (onSaveSafebooruItem != null)
                spSelectedProfile.SetSelection(ViewModel.BooruProfiles.IndexOf(onSaveSafebooruItem));
        }

        /// <summary>
        /// Callback for acceptance, based on the spinner's current item. The AddNewProfile and
        /// EditProfile entries, members of SettingsViewModel brought in by the static using, open
        /// the profile editor: with no profile for adding, and with
        /// PreviouslySelectedBooruProfileItem for editing. Any other item means a real profile was
        /// picked, so the remembered TargetOption is selected.
        /// </summary>
        private void OnAcceptUGCAgreement()
        {
            var selectedItem = ViewModel.BooruProfiles.ElementAt(spSelectedProfile.SelectedItemPosition);
            if (selectedItem == AddNewProfile)
            {
                // The first callback starts the profile activity, putting a reference made by
                // MakeExtra for the new view model under the "__vmr" extra, and returns true. The
                // last callback activates that view model with the settings set and the profile to
                // edit, which is null when adding.
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
                {
                    var intent = new Intent(Context, typeof(BooruProfileActivity));
                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                    Activity.StartActivity(intent);
                    return true;
                }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(ViewModel.SettingsSet, null, onSuccess));
            }
            else if (selectedItem == EditProfile)
            {
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
                {
                    var intent = new Intent(Context, typeof(BooruProfileActivity));
                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                    Activity.StartActivity(intent);
                    return true;
                }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(ViewModel.SettingsSet, ViewModel.PreviouslySelectedBooruProfileItem, onSuccess));
            }
            else
            {
                // IndexOf gives -1 if TargetOption is no longer in the list, and Math.Max turns
                // that into 0. For example, a target at index 3 selects 3, and a target that has
                // been removed selects max(-1, 0) = 0, the first profile.
                ViewModel.SelectedBooruProfileIndex = Math.Max(ViewModel.BooruProfiles.IndexOf(TargetOption), 0);
            }
        }

        /// <summary>
        /// Gate for profile changes. A selection applies at once when the cloud settings record a
        /// signed agreement, or when the chosen profile passes SettingsHelper's default-profile
        /// check. Otherwise the choice is stored in TargetOption and the agreement screen opens,
        /// with OnRefuseUGCAgreement and OnAcceptUGCAgreement as its outcome callbacks. The view
        /// model's index does not change until one of those callbacks runs.
        /// </summary>
        private void SpSelectedProfile_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // The row id doubles as the index into BooruProfiles. The write is skipped when the
            // index already matches.
            Action onSelectProfileItem = new Action(() => {
                if (ViewModel.SelectedBooruProfileIndex != e.Id)
                    ViewModel.SelectedBooruProfileIndex = (int)e.Id;
            });
            // A row id of -1 is skipped entirely, so it neither changes the selection nor opens
            // the agreement.
            if (e.Id != -1)
            {
                if (ViewModel.SettingsSet.CloudSettings.UCGAgreementHasBeenSigned || SettingsHelper.IsDefaultSafebooru(ViewModel.BooruProfiles[(int)e.Id]))
                {
                    onSelectProfileItem();
                }
                else
                {
                    TargetOption = ViewModel.BooruProfiles[(int)e.Id];
                    // The agreement view model is activated with a copy of the navigation context
                    // that carries this settings set, plus the refuse and accept callbacks.
                    DalbeNia.Emvvm.State.TryActivateAndAddToStack<UserGeneratedContentAgreementViewModel>(newViewModel =>
                    {
                        var intent = new Intent(Context, typeof(UserGeneratedContentAgreementActivity));
                        intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                        Activity.StartActivity(intent);
                        return true;
                    }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(ViewModel.NavigationContext.Clone(settingsSet: ViewModel.SettingsSet), OnRefuseUGCAgreement, OnAcceptUGCAgreement, onSuccess));
                }
            }
        }

        /// <summary>
        /// The Sf switches write on every change. Their cases set Checked without a guard, but
        /// Android raises CheckedChange only when the state actually changes, so the exchange stops
        /// after one pass.
        /// </summary>
        private void SwSafeSf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.StandardContentFilterShowSafe = e.IsChecked;
        }

        private void SwQuestionableSf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.StandardContentFilterShowQuestionable = e.IsChecked;
        }

        private void SwExplicitSf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.StandardContentFilterShowExplicit = e.IsChecked;
        }

        /// <summary>
        /// The Df switches follow the same pattern for the four-level filter inside
        /// llDisplayContentDf.
        /// </summary>
        private void SwGeneralDf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.DanbooruContentFilterShowGeneral = e.IsChecked;
        }

        private void SwSensitiveDf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.DanbooruContentFilterShowSensitive = e.IsChecked;
        }

        private void SwQuestionableDf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.DanbooruContentFilterShowQuestionable = e.IsChecked;
        }

        private void SwExplicitDf_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.DanbooruContentFilterShowExplicit = e.IsChecked;
        }

        /// <summary>
        /// Same position-to-enum cast as the scaling spinner, here for ImageQualityMode.
        /// </summary>
        private void SpZoomDisplay_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            ViewModel.ImageQualityMode = (ImageQualityMode)(int)e.Id;
        }

        private void SwCreateMarginsOnZoom_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.CreateMarginsOnZoom = e.IsChecked;
        }

        private void SwIncreaseZoomOnEdges_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.IncreaseZoomOnEdges = e.IsChecked;
        }

        /// <summary>
        /// Progress 0-20 is stored in DefaultZoomFactorI, the integer form. The DefaultZoomFactor
        /// case shows DefaultZoomFactorText.
        /// </summary>
        private void SbDefaultZoomFactor_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.DefaultZoomFactorI = e.Progress;
        }

        /// <summary>
        /// Both zoom-settings buttons flip MoreZoomSettingsIsVisible, so a press inverts the
        /// current state.
        /// </summary>
        private void BtnMoreZoomSettings_Click(object sender, EventArgs e)
        {
            ViewModel.MoreZoomSettingsIsVisible = !ViewModel.MoreZoomSettingsIsVisible;
        }

        private void BtnLessZoomSettings_Click(object sender, EventArgs e)
        {
            ViewModel.MoreZoomSettingsIsVisible = !ViewModel.MoreZoomSettingsIsVisible;
        }
        /// <summary>
        /// The position goes through the adapter: position 0 stores 1 and position 1 stores 4.
        /// </summary>
        private void SpMaxParallelDownloads_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            ViewModel.MaxParallelDownloads = spMaxParallelDownloadsAdapter.GetItem(e.Position);
        }

        /// <summary>
        /// Progress 0-5 is cast directly to LatencyLevel. The LatencyLevel case then labels it with
        /// that value's display name. For example, progress 3 stores (LatencyLevel)3.
        /// </summary>
        private void SbLatency_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.LatencyLevel = (LatencyLevel)e.Progress;
        }

        /// <summary>
        /// Progress 0-8 is cast directly to BandwidthLevel and labelled in the same way.
        /// </summary>
        private void SbBandwidth_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            ViewModel.BandwidthLevel = (BandwidthLevel)e.Progress;
        }

        /// <summary>
        /// The larger-thumbnails box drives SuperHeavyDataConsumptionMode; that case is its other
        /// half. These handlers read the box's Checked property instead of e.IsChecked, and both
        /// hold the new state inside the event.
        /// </summary>
        private void CbReplaceThumbnailsWithLargerPictures_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.SuperHeavyDataConsumptionMode = cbReplaceThumbnailsWithLargerPictures.Checked;
        }

        private void CbUseLocalTagSuggestions_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.UseLocalTagSuggestions = cbUseLocalTagSuggestions.Checked;
        }

        private void CbUseSiteTagsAutocompleteIfPossible_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.UseSiteTagsAutocompleteIfPossible = cbUseSiteTagsAutocompleteIfPossible.Checked;
        }

        /// <summary>
        /// When the subscription is not Active, the subscription case disables this box, so changes
        /// then come only from the view model setting Checked.
        /// </summary>
        private void CbReduceSpeedRestrictions_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.ReduceSpeedRestrictions = cbReduceSpeedRestrictions.Checked;
        }

        private void CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.UseAlternativeTagsAutocompleteIfPossible = cbUseAlternativeTagsAutocompleteIfPossible.Checked;
        }

        private void CbLoadContentFromLocalIfAvailable_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.LoadContentFromLocalIfAvailable = cbLoadContentFromLocalIfAvailable.Checked;
        }

        private void CbUseCachingForImprovedPerformance_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.UseCachingForImprovingPerformance = cbUseCachingForImprovedPerformance.Checked;
        }

        private void CbUseATagForContentFiltering_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.UseATagForContentFiltering = cbUseATagForContentFiltering.Checked;
        }

        private void CbAllowTagsHistory_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The box is named for tag history, but the model property it writes is
            // UseTagsHistory.
            ViewModel.UseTagsHistory = cbAllowTagsHistory.Checked;
        }

        /// <summary>
        /// Runs the view model's clear command with no parameter, and only when the command reports
        /// that it can run.
        /// </summary>
        private void BtnClearTagsHistory_Click(object sender, EventArgs e)
        {
            if (ViewModel.ClearTagsHistoryCommand.CanExecute(null))
                ViewModel.ClearTagsHistoryCommand.Execute(null);
        }

        private void CbFilterBlacklistsLocally_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            ViewModel.FilterBlacklistsLocally = cbFilterBlacklistsLocally.Checked;
        }

        /// <summary>
        /// Retries purchase-manager setup only after a failed attempt. The IsIAPManagerInitialized
        /// case shows this button only in that state.
        /// </summary>
        private void BtnRetryConnect_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.InitializationFailed)
                State.IAPManager.Initialize();
        }

        /// <summary>
        /// The clicked button's Tag string is the product key. The purchase starts only when the
        /// manager reports that this subscription can be bought.
        /// </summary>
        private void SubscriptionButton_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.CanPurchaseItem(ItemType.Subscription, ((Button)sender).Tag.ToString()))
                State.IAPManager.PurchaseItem(ItemType.Subscription, ((Button)sender).Tag.ToString());
        }

        /// <summary>
        /// Same flow for one-off items, with ItemType.InAppPurchase.
        /// </summary>
        private void DonationButton_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.CanPurchaseItem(ItemType.InAppPurchase, ((Button)sender).Tag.ToString()))
                State.IAPManager.PurchaseItem(ItemType.InAppPurchase, ((Button)sender).Tag.ToString());
        }

        /// <summary>
        /// Opens an external page in the browser. The returned task is not awaited, so the handler
        /// returns immediately.
        /// </summary>
        private void IvPatreon_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://patreon.com/examplestudio").ConfigureAwait(false);
        }

        /// <summary>
        /// Same unawaited browser call, for the website page.
        /// </summary>
        private void IvDalbeNia_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://studio.example/booru-nav").ConfigureAwait(false);
        }

        /// <summary>
        /// Same unawaited browser call, for the community page.
        /// </summary>
        private void IvDiscord_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://discord.gg/example").ConfigureAwait(false);
        }

        /// <summary>
        /// Passes a mailto address through the same browser call.
        /// </summary>
        private void TvEmail_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("mailto:contact@studio.example").ConfigureAwait(false);
        }

        /// <summary>
        /// Same page as the image handler above, reached from the website label.
        /// </summary>
        private void TvWebsite_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://studio.example/booru-nav").ConfigureAwait(false);
        }

        /// <summary>
        /// Raised by the view model to add a profile. It opens the profile editor the same way
        /// OnAcceptUGCAgreement does, with no profile to edit.
        /// </summary>
        private void ViewModel_OnAddNewProfile()
        {
            DalbeNia.Emvvm.State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
            {
                var intent = new Intent(Context, typeof(BooruProfileActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                Activity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(ViewModel.SettingsSet, null, onSuccess));
        }

        /// <summary>
        /// The edit version passes SelectedBooruProfileItem, whereas the agreement path passes
        /// PreviouslySelectedBooruProfileItem.
        /// </summary>
        private void ViewModel_OnEditProfile()
        {
            DalbeNia.Emvvm.State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
            {
                var intent = new Intent(Context, typeof(BooruProfileActivity));
                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                Activity.StartActivity(intent);
                return true;
            }, null, (newViewModel, onSuccess, onFailure) => newViewModel.Activate(ViewModel.SettingsSet, ViewModel.SelectedBooruProfileItem, onSuccess));
        }

        /// <summary>
        /// Forces a full refresh. After the base update, InvokeUpdate runs every listened name
        /// through the property-changed handler again, the same replay DoBind performs at setup.
        /// </summary>
        protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();
            InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }
        /// <summary>
        /// Model-to-view half of the binding. Each case reads current view-model values, not the
        /// event args, so replaying a name at any time gives the same result. Names whose views
        /// depend on each other share a case. Where a case writes a control that has a handler,
        /// either a guard or Android's own no-change check keeps the handler from writing the same
        /// value back.
        /// </summary>
        protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The adapter is refreshed before reselecting, since the index may refer to the
                // new list.
                case nameof(SettingsViewModel.BooruProfiles):
                    profileSpinnerAdapter?.EnforceUpdate();
                    spSelectedProfile?.SetSelection(ViewModel.SelectedBooruProfileIndex);
                    break;
                case nameof(SettingsViewModel.SelectedBooruProfileIndex):
                    // SetSelection leads to SpSelectedProfile_ItemSelected and its agreement gate,
                    // so it is called only when the spinner is showing a different row.
                    if (spSelectedProfile.SelectedItemPosition != ViewModel.SelectedBooruProfileIndex)
                        spSelectedProfile.SetSelection(ViewModel.SelectedBooruProfileIndex);
                    break;
                case nameof(SettingsViewModel.StandardContentFilterIsVisible):
                    llDisplayContentSf.Visibility = ViewModel.StandardContentFilterIsVisible ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(SettingsViewModel.StandardContentFilterShowSafe):
                    swSafeSf.Checked = ViewModel.StandardContentFilterShowSafe;
                    break;
                case nameof(SettingsViewModel.StandardContentFilterShowQuestionable):
                    swQuestionableSf.Checked = ViewModel.StandardContentFilterShowQuestionable;
                    break;
                case nameof(SettingsViewModel.StandardContentFilterShowExplicit):
                    swExplicitSf.Checked = ViewModel.StandardContentFilterShowExplicit;
                    break;
                case nameof(SettingsViewModel.DanbooruContentFilterIsVisible):
                    llDisplayContentDf.Visibility = ViewModel.DanbooruContentFilterIsVisible ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(SettingsViewModel.DanbooruContentFilterShowGeneral):
                    swGeneralDf.Checked = ViewModel.DanbooruContentFilterShowGeneral;
                    break;
                case nameof(SettingsViewModel.DanbooruContentFilterShowSensitive):
                    swSensitiveDf.Checked = ViewModel.DanbooruContentFilterShowSensitive;
                    break;
                case nameof(SettingsViewModel.DanbooruContentFilterShowQuestionable):
                    swQuestionableDf.Checked = ViewModel.DanbooruContentFilterShowQuestionable;
                    break;
                case nameof(SettingsViewModel.DanbooruContentFilterShowExplicit):
                    swExplicitDf.Checked = ViewModel.DanbooruContentFilterShowExplicit;
                    break;
                // The label shows LastKnownOrientationText, the view model's text for the
                // orientation. It has no control to set.
                case nameof(SettingsViewModel.LastKnownOrientation):
                    tvTGSOrientation.Text = ViewModel.LastKnownOrientationText;
                    break;
                case nameof(SettingsViewModel.ScalingStrategy):
                    // The enum is cast back to a position, under the same rule as when the adapter
                    // is built.
                    spTGSScalingStrategy.SetSelection((int)ViewModel.ScalingStrategy);
                    break;
                case nameof(SettingsViewModel.Columns):
                    sbTGSColumns.Progress = ViewModel.Columns;
                    tvTGSColumnsValue.Text = ViewModel.ColumnsText;
                    break;
                // Listens for Ratio, but reads RatioI for the bar and RatioText for the label.
                case nameof(SettingsViewModel.Ratio):
                    sbTGSRatio.Progress = ViewModel.RatioI;
                    tvTGSRatioValue.Text = ViewModel.RatioText;
                    break;
                case nameof(SettingsViewModel.MarginBetweenItems):
                    sbTGSBetweenItems.Progress = ViewModel.MarginBetweenItems;
                    tvTGSBetweenItemsValue.Text = ViewModel.MarginBetweenItemsText;
                    break;
                case nameof(SettingsViewModel.ImageQualityMode):
                    spZoomDisplay.SetSelection((int)ViewModel.ImageQualityMode);
                    break;
                case nameof(SettingsViewModel.CreateMarginsOnZoom):
                    if (swCreateMarginsOnZoom.Checked != ViewModel.CreateMarginsOnZoom)
                        swCreateMarginsOnZoom.Checked = ViewModel.CreateMarginsOnZoom;
                    break;
                case nameof(SettingsViewModel.IncreaseZoomOnEdges):
                    if (swIncreaseZoomOnEdges.Checked != ViewModel.IncreaseZoomOnEdges)
                        swIncreaseZoomOnEdges.Checked = ViewModel.IncreaseZoomOnEdges;
                    break;
                case nameof(SettingsViewModel.DefaultZoomFactor):
                    sbDefaultZoomFactor.Progress = ViewModel.DefaultZoomFactorI;
                    tvDefaultZoomFactorValue.Text = ViewModel.DefaultZoomFactorText;
                    break;
                // GetPosition maps the stored count back to its row: 1 to position 0, and 4 to
                // position 1.
                case nameof(SettingsViewModel.MaxParallelDownloads):
                    spMaxParallelDownloads.SetSelection(spMaxParallelDownloadsAdapter.GetPosition(ViewModel.MaxParallelDownloads));
                    break;
                // The bar and its label move together: the progress is the enum's integer value,
                // and the text is its display name.
                case nameof(SettingsViewModel.LatencyLevel):
                    sbLatency.Progress = (int)ViewModel.LatencyLevel;
                    tvLatencyValue.Text = ViewModel.LatencyLevel.GetDisplayNameForEnum();
                    break;
                case nameof(SettingsViewModel.BandwidthLevel):
                    sbBandwidth.Progress = (int)ViewModel.BandwidthLevel;
                    tvBandwidthValue.Text = ViewModel.BandwidthLevel.GetDisplayNameForEnum();
                    break;
                case nameof(SettingsViewModel.UseATagForContentFiltering):
                    cbUseATagForContentFiltering.Checked = ViewModel.UseATagForContentFiltering;
                    break;
                case nameof(SettingsViewModel.UseTagsHistory):
                    cbAllowTagsHistory.Checked = ViewModel.UseTagsHistory;
                    break;
                // Both names share this case because the label depends on status and value
                // together. When Active, the feature text is hidden, the thank-you texts are
                // recoloured and the status label is formatted. Otherwise three options are
                // hidden, the other premium controls are disabled and dimmed to 0.7 alpha, and the
                // subscriber-only notices appear. Label visibility is set after the branch in both
                // cases.
                case nameof(SettingsViewModel.SubscriptionStatus):
                case nameof(SettingsViewModel.ActiveSubscriptionValue):
                    if (ViewModel.SubscriptionStatus == BooruNav.Services.SubscriptionStatus.Active)
                    {
                        tvSubscriptionFeatures.Visibility = ViewStates.Gone;

                        tvSpecialCustomizationsAvailable.SetTextColor(Color.LightSkyBlue);
                        tvSpecialThankYou.SetTextColor(Color.LightGreen);
                        tvSubscriptionActiveThanks.SetTextColor(Color.LightGreen);
                        tvSubscriptionActive.SetTextColor(Color.LightGreen);
                        // The format comes from tvSubscriptionActiveFormat when the manager is
                        // initialised and the value is not "$0.00"; otherwise the label's own
                        // current text is used as the format. Either way, {0} receives
                        // ActiveSubscriptionValue and {1} ActiveSubscriptionCurrency.
                        tvSubscriptionActive.Text = string.Format(ViewModel.IsIAPManagerInitialized && !ViewModel.ActiveSubscriptionValue.Equals("$0.00")
                                                                        ? tvSubscriptionActiveFormat.Text
                                                                        : tvSubscriptionActive.Text, ViewModel.ActiveSubscriptionValue, ViewModel.ActiveSubscriptionCurrency);
                        llExtra1.Visibility = ViewStates.Visible;
                        llExtra2.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llExtra1.Visibility = ViewStates.Visible;
                        llExtra2.Visibility = ViewStates.Visible;

                        // The three tag and thumbnail options are hidden outright. The remaining
                        // paid options stay in view but are disabled and dimmed to 0.7 alpha.
                        cbReplaceThumbnailsWithLargerPictures.Visibility = ViewStates.Gone;
                        cbUseLocalTagSuggestions.Visibility = ViewStates.Gone;
                        cbUseSiteTagsAutocompleteIfPossible.Visibility = ViewStates.Gone;
                        cbReduceSpeedRestrictions.Enabled = false;
                        cbReduceSpeedRestrictions.Alpha = 0.7f;
                        cbUseAlternativeTagsAutocompleteIfPossible.Visibility = ViewStates.Gone;
                        cbLoadContentFromLocalIfAvailable.Enabled = false;
                        cbLoadContentFromLocalIfAvailable.Alpha = 0.7f;
                        cbUseCachingForImprovedPerformance.Enabled = false;
                        cbUseCachingForImprovedPerformance.Alpha = 0.7f;
                        spTGSScalingStrategy.Enabled = false;
                        spTGSScalingStrategy.Alpha = 0.7f;
                        sbTGSColumns.Enabled = false;
                        sbTGSColumns.Alpha = 0.7f;
                        sbTGSRatio.Enabled = false;
                        sbTGSRatio.Alpha = 0.7f;
                        sbTGSBetweenItems.Enabled = false;
                        sbTGSBetweenItems.Alpha = 0.7f;

                        tvSpecialCustomizationsAvailable.Visibility = ViewStates.Gone;
                        tvSpecialThankYou.Visibility = ViewStates.Gone;
                        tvPlayStoreSubscriberOnlyOptions.Visibility = ViewStates.Visible;
                        spTheme.Enabled = false;
                        spTheme.Alpha = 0.7f;

                        tvPlayStoreThemeOptions.Visibility = ViewStates.Visible;
                        tvPlayStoreGridLayoutOptions.Visibility = ViewStates.Visible;
                    }
                    // The thanks label always follows the status label's visibility.
                    tvSubscriptionActive.Visibility = ViewModel.SubscriptionStatus == SubscriptionStatus.Active ? ViewStates.Visible : ViewStates.Gone;
                    tvSubscriptionActiveThanks.Visibility = tvSubscriptionActive.Visibility;
                    break;
                // Three states come from the two flags. Neither flag set shows the connecting
                // button. Failed and not initialised shows the retry button. Initialised hides
                // both buttons and fills in the prices. For example, IsIAPManagerInitialized false
                // with IAPManagerInitializationFailed true gives connecting Gone and retry
                // Visible.
                case nameof(SettingsViewModel.IsIAPManagerInitialized):
                case nameof(SettingsViewModel.IAPManagerInitializationFailed):
                    btnConnecting.Visibility = ViewModel.IsIAPManagerInitialized || ViewModel.IAPManagerInitializationFailed ? ViewStates.Gone : ViewStates.Visible;
                    btnRetryConnect.Visibility = !ViewModel.IsIAPManagerInitialized && ViewModel.IAPManagerInitializationFailed ? ViewStates.Visible : ViewStates.Gone;
                    if (ViewModel.IsIAPManagerInitialized)
                    {
                        // Prices come from the manager for each button's Tag. The subscription
                        // block is hidden once the manager reports IsAdFree.
                        tvSubscriptionsCurrency.Text = State.IAPManager.Currency;
                        foreach (var subscriptionButton in subscriptionsButtons)
                            subscriptionButton.Text = State.IAPManager.GetPriceFor(ItemType.Subscription, subscriptionButton.Tag.ToString());
                        llSubscriptions.Visibility = State.IAPManager.IsAdFree ? ViewStates.Gone : ViewStates.Visible;

                        // The currency label is built by appending the manager's currency to the
                        // prices-are-in text. The other label is the source, so repeating this
                        // does not build up the text.
                        tvDonationsCurrency.Text = tvDonationsPricesAreIn.Text + State.IAPManager.Currency;
                        foreach (var donationButton in donationsButtons)
                            donationButton.Text = State.IAPManager.GetPriceFor(ItemType.InAppPurchase, donationButton.Tag.ToString());
                        llDonations.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llSubscriptions.Visibility = ViewStates.Gone;
                        llDonations.Visibility = ViewStates.Gone;
                    }

                    // donations stay hidden, as donating could otherwise be used instead of the ad-free subscription
                    llDonations.Visibility = ViewStates.Gone;
                    break;
                // Guarded like the other check-box cases. The check stops a change that started in
                // the box from being set back onto it.
                case nameof(SettingsViewModel.SuperHeavyDataConsumptionMode):
                    if (cbReplaceThumbnailsWithLargerPictures.Checked != ViewModel.SuperHeavyDataConsumptionMode)
                        cbReplaceThumbnailsWithLargerPictures.Checked = ViewModel.SuperHeavyDataConsumptionMode;
                    break;
                case nameof(SettingsViewModel.UseLocalTagSuggestions):
                    if (cbUseLocalTagSuggestions.Checked != ViewModel.UseLocalTagSuggestions)
                        cbUseLocalTagSuggestions.Checked = ViewModel.UseLocalTagSuggestions;
                    break;
                case nameof(SettingsViewModel.UseSiteTagsAutocompleteIfPossible):
                    if (cbUseSiteTagsAutocompleteIfPossible.Checked != ViewModel.UseSiteTagsAutocompleteIfPossible)
                        cbUseSiteTagsAutocompleteIfPossible.Checked = ViewModel.UseSiteTagsAutocompleteIfPossible;
                    break;
                case nameof(SettingsViewModel.ReduceSpeedRestrictions):
                    if (cbReduceSpeedRestrictions.Checked != ViewModel.ReduceSpeedRestrictions)
                        cbReduceSpeedRestrictions.Checked = ViewModel.ReduceSpeedRestrictions;
                    break;
                case nameof(SettingsViewModel.UseAlternativeTagsAutocompleteIfPossible):
                    if (cbUseAlternativeTagsAutocompleteIfPossible.Checked != ViewModel.UseAlternativeTagsAutocompleteIfPossible)
                        cbUseAlternativeTagsAutocompleteIfPossible.Checked = ViewModel.UseAlternativeTagsAutocompleteIfPossible;
                    break;
                case nameof(SettingsViewModel.FilterBlacklistsLocally):
                    if (cbFilterBlacklistsLocally.Checked != ViewModel.FilterBlacklistsLocally)
                        cbFilterBlacklistsLocally.Checked = ViewModel.FilterBlacklistsLocally;
                    break;
                case nameof(SettingsViewModel.LoadContentFromLocalIfAvailable):
                    if (cbLoadContentFromLocalIfAvailable.Checked != ViewModel.LoadContentFromLocalIfAvailable)
                        cbLoadContentFromLocalIfAvailable.Checked = ViewModel.LoadContentFromLocalIfAvailable;
                    break;
                case nameof(SettingsViewModel.UseCachingForImprovingPerformance):
                    if (cbUseCachingForImprovedPerformance.Checked != ViewModel.UseCachingForImprovingPerformance)
                        cbUseCachingForImprovedPerformance.Checked = ViewModel.UseCachingForImprovingPerformance;
                    break;
                case nameof(SettingsViewModel.AutoPlayVideos):
                    if (swAutoPlayVideos.Checked != ViewModel.AutoPlayVideos)
                        swAutoPlayVideos.Checked = ViewModel.AutoPlayVideos;
                    break;
                case nameof(SettingsViewModel.AutoLoopVideos):
                    if (swAutoLoopVideos.Checked != ViewModel.AutoLoopVideos)
                        swAutoLoopVideos.Checked = ViewModel.AutoLoopVideos;
                    break;
                case nameof(SettingsViewModel.MuteOnStartup):
                    if (swMuteOnStartup.Checked != ViewModel.MuteOnStartup)
                        swMuteOnStartup.Checked = ViewModel.MuteOnStartup;
                    break;
                case nameof(SettingsViewModel.IgnoreUnsupportedContent):
                    if (cbIgnoreUnsupportedContent.Checked != ViewModel.IgnoreUnsupportedContent)
                        cbIgnoreUnsupportedContent.Checked = ViewModel.IgnoreUnsupportedContent;
                    break;
                case nameof(SettingsViewModel.GroupTagsByType):
                    if (cbGroupTagsByType.Checked != ViewModel.GroupTagsByType)
                        cbGroupTagsByType.Checked = ViewModel.GroupTagsByType;
                    break;
                case nameof(SettingsViewModel.ShouldSaveState):
                    if (cbShouldSaveState.Checked != ViewModel.ShouldSaveState)
                        cbShouldSaveState.Checked = ViewModel.ShouldSaveState;
                    break;
                // Highlights the button that matches the three-state value. The current button
                // gets 0.93 alpha and the theme's DetailsMediaCopy colour as its tint; the other
                // two get 0.7 and DetailsNote. For example, null highlights the prompt button. The
                // tints read ThemeManager.CurrentTheme at the moment of the change.
                case nameof(SettingsViewModel.ShouldRestoreStatePreference):
                    acbPreferRestore.Alpha = ViewModel.ShouldRestoreStatePreference == true ? 0.93f : 0.7f;
                    acbPreferPrompt.Alpha = ViewModel.ShouldRestoreStatePreference == null ? 0.93f : 0.7f;
                    acbPreferNew.Alpha = ViewModel.ShouldRestoreStatePreference == false ? 0.93f : 0.7f;

                    ViewCompat.SetBackgroundTintList(acbPreferRestore, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(ViewModel.ShouldRestoreStatePreference == true ? ThemeButton.DetailsMediaCopy : ThemeButton.DetailsNote)));
                    ViewCompat.SetBackgroundTintList(acbPreferPrompt, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(ViewModel.ShouldRestoreStatePreference == null ? ThemeButton.DetailsMediaCopy : ThemeButton.DetailsNote)));
                    ViewCompat.SetBackgroundTintList(acbPreferNew, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(ViewModel.ShouldRestoreStatePreference == false ? ThemeButton.DetailsMediaCopy : ThemeButton.DetailsNote)));
                    break;
                case nameof(SettingsViewModel.ShowPaginator):
                    if (cbShowPaginator.Checked != ViewModel.ShowPaginator)
                        cbShowPaginator.Checked = ViewModel.ShowPaginator;
                    break;
                case nameof(SettingsViewModel.ShowPaginatorDate):
                    if (cbShowPaginatorDate.Checked != ViewModel.ShowPaginatorDate)
                        cbShowPaginatorDate.Checked = ViewModel.ShowPaginatorDate;
                    break;
                case nameof(SettingsViewModel.ShowPaginatorResolution):
                    if (cbShowPaginatorResolution.Checked != ViewModel.ShowPaginatorResolution)
                        cbShowPaginatorResolution.Checked = ViewModel.ShowPaginatorResolution;
                    break;
                // Only the bar is guarded. The label is refreshed every time.
                case nameof(SettingsViewModel.PaginatorOffset):
                    if (sbPaginatorOffset.Progress != ViewModel.PaginatorOffset)
                        sbPaginatorOffset.Progress = ViewModel.PaginatorOffset;
                    tvPagOffsetText.Text = ViewModel.PaginatorOffsetText;
                    break;
                // Moves the theme spinner only when it is elsewhere, since a selection raises
                // SpTheme_ItemSelected.
                case nameof(SettingsViewModel.SelectedThemeKindIndex):
                    var index = ViewModel.SelectedThemeKindIndex;
                    if (spTheme.SelectedItemPosition != index)
                        spTheme.SetSelection(index);
                    break;
                case nameof(SettingsViewModel.ThereIsEventTheme):
                    llEventTheme.Visibility = ViewModel.ThereIsEventTheme ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(SettingsViewModel.EventTheme):
                    // A missing event theme shows as an empty label.
                    tvEventThemeValue.Text = ViewModel.EventTheme?.Label ?? string.Empty;
                    break;
                case nameof(SettingsViewModel.ChangedTheme):
                    llPleaseSaveSettingsToApplyTheme.Visibility = ViewModel.ChangedTheme ? ViewStates.Visible : ViewStates.Gone;
                    break;
                // The theme spinner is enabled here only for an Active subscription, and is
                // otherwise disabled and dimmed to 0.7 alpha, the same dimming the subscription
                // case applies.
                case nameof(SettingsViewModel.IsOverridenTheme):
                    llThemeIsCurrentlyOverriden.Visibility = ViewModel.IsOverridenTheme ? ViewStates.Visible : ViewStates.Gone;
                    if (ViewModel.SubscriptionStatus == BooruNav.Services.SubscriptionStatus.Active)
                    {
                        spTheme.Enabled = true;
                        spTheme.Alpha = 1;
                    }
                    else
                    {
                        spTheme.Enabled = false;
                        spTheme.Alpha = 0.7f;
                    }
                    break;
                case nameof(SettingsViewModel.AllowThemeOverrideDuringEvents):
                    if (cbAllowThemeOverrideDuringEvents.Checked != ViewModel.AllowThemeOverrideDuringEvents)
                        cbAllowThemeOverrideDuringEvents.Checked = ViewModel.AllowThemeOverrideDuringEvents;
                    break;
                case nameof(SettingsViewModel.ShowFavoriteButton):
                    if (cbShowFavoriteButton.Checked != ViewModel.ShowFavoriteButton)
                        cbShowFavoriteButton.Checked = ViewModel.ShowFavoriteButton;
                    break;
                case nameof(SettingsViewModel.ShowDownloadButton):
                    if (cbShowDownloadButton.Checked != ViewModel.ShowDownloadButton)
                        cbShowDownloadButton.Checked = ViewModel.ShowDownloadButton;
                    break;
                case nameof(SettingsViewModel.DisableTaskManagerPreview):
                    if (cbDisableTaskManagerPreview.Checked != ViewModel.DisableTaskManagerPreview)
                        cbDisableTaskManagerPreview.Checked = ViewModel.DisableTaskManagerPreview;
                    break;
                // Once handlers are attached, setting Checked here raises
                // CbSaveMediaToDownloadsFolder_CheckedChange, which also updates the enabled state
                // of the tags box.
                case nameof(SettingsViewModel.SaveMediaToDownloadsFolder):
                    if (cbSaveMediaToDownloadsFolder.Checked != ViewModel.SaveMediaToDownloadsFolder)
                        cbSaveMediaToDownloadsFolder.Checked = ViewModel.SaveMediaToDownloadsFolder;
                    break;
                case nameof(SettingsViewModel.SaveMediaTagsToTxtFiles):
                    if (cbSaveMediaTagsToTxtFiles.Checked != ViewModel.SaveMediaTagsToTxtFiles)
                        cbSaveMediaTagsToTxtFiles.Checked = ViewModel.SaveMediaTagsToTxtFiles;
                    break;
            }
        }

        /// <summary>
        /// Mutable state for one collapsible category: the chevron image id, the row layout ids it
        /// shows or hides, and whether it is collapsed. Instances live in the static dictionary, so
        /// a change to IsCollapsed is seen by every binder in the process.
        /// </summary>
        private class CategoryHeader
        {
            internal int ChevronViewId;
            internal IEnumerable<int> SubcategoryLayoutIds;
            internal bool IsCollapsed;
        }
    }
}
