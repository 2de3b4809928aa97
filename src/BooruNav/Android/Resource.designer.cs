#pragma warning disable 1591

namespace BooruNav.Android
{
	// Aapt auto-generated file.
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.1.99.25")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f080000
			public const int button_background = 2131230720;
			
			// aapt resource value: 0x7f080001
			public const int chevron_down = 2131230721;
			
			// aapt resource value: 0x7f080002
			public const int chevron_up = 2131230722;
			
			// aapt resource value: 0x7f080003
			public const int DownloadIcon = 2131230723;
			
			// aapt resource value: 0x7f080004
			public const int FavoriteIcon = 2131230724;
			
			// aapt resource value: 0x7f080005
			public const int GIFIconEtheronSpanish = 2131230725;
			
			// aapt resource value: 0x7f080006
			public const int globant_back_arrow = 2131230726;
			
			// aapt resource value: 0x7f080007
			public const int globant_menu_more_icon = 2131230727;
			
			// aapt resource value: 0x7f080008
			public const int ic_menu_more = 2131230728;
			
			// aapt resource value: 0x7f080009
			public const int ic_page_icons_gif_type_text_light = 2131230729;
			
			// aapt resource value: 0x7f08000a
			public const int ic_page_icons_picture_type_text_light = 2131230730;
			
			// aapt resource value: 0x7f08000b
			public const int ic_page_icons_text_default_light = 2131230731;
			
			// aapt resource value: 0x7f08000c
			public const int ic_page_icons_videos_type_text_light = 2131230732;
			
			// aapt resource value: 0x7f08000d
			public const int Icon_ProfileAdd_Color = 2131230733;
			
			// aapt resource value: 0x7f08000e
			public const int Icon_ProfileCopy_Color = 2131230734;
			
			// aapt resource value: 0x7f08000f
			public const int Icon_ProfileDelete_Color = 2131230735;
			
			// aapt resource value: 0x7f080010
			public const int messages_background = 2131230736;
			
			// aapt resource value: 0x7f080011
			public const int PhotoIconEtheron = 2131230737;
			
			// aapt resource value: 0x7f080012
			public const int placeholder = 2131230738;
			
			// aapt resource value: 0x7f080013
			public const int progress_background_full_perc = 2131230739;
			
			// aapt resource value: 0x7f080014
			public const int UnknownTypeIcon = 2131230740;
			
			// aapt resource value: 0x7f080015
			public const int VideoIconEtheron3 = 2131230741;
			
			// aapt resource value: 0x7f080016
			public const int WarningIcon = 2131230742;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Id {
			
			// aapt resource value: 0x7f0a0000
			public const int ProfileSpinnerAdapter_IconId = 2131361792;
			
			// aapt resource value: 0x7f0a0001
			public const int action_downloads_back = 2131361793;
			
			// aapt resource value: 0x7f0a0002
			public const int action_downloads_cancel_all = 2131361794;
			
			// aapt resource value: 0x7f0a0003
			public const int action_goBack = 2131361795;
			
			// aapt resource value: 0x7f0a0004
			public const int action_goBackAndDiscard = 2131361796;
			
			// aapt resource value: 0x7f0a0005
			public const int action_goBackAndSave = 2131361797;
			
			// aapt resource value: 0x7f0a0006
			public const int action_menu_item_downloads = 2131361798;
			
			// aapt resource value: 0x7f0a0007
			public const int action_menu_item_favorites = 2131361799;
			
			// aapt resource value: 0x7f0a0008
			public const int action_menu_item_login = 2131361800;
			
			// aapt resource value: 0x7f0a0009
			public const int action_menu_item_logout = 2131361801;
			
			// aapt resource value: 0x7f0a000a
			public const int action_menu_item_sync_settings = 2131361802;
			
			// aapt resource value: 0x7f0a000b
			public const int action_patreon = 2131361803;
			
			// aapt resource value: 0x7f0a000c
			public const int action_profile_back = 2131361804;
			
			// aapt resource value: 0x7f0a000d
			public const int action_profile_save = 2131361805;
			
			// aapt resource value: 0x7f0a000e
			public const int action_startRegister = 2131361806;
			
			// aapt resource value: 0x7f0a000f
			public const int action_website = 2131361807;
			
			// aapt resource value: 0x7f0a0010
			public const int activity_root = 2131361808;
			
			// aapt resource value: 0x7f0a0011
			public const int actvAddTagsAddNewTag = 2131361809;
			
			// aapt resource value: 0x7f0a0012
			public const int allow_tags_history_checkbox = 2131361810;
			
			// aapt resource value: 0x7f0a0013
			public const int allow_theme_override_during_events = 2131361811;
			
			// aapt resource value: 0x7f0a0014
			public const int appbar = 2131361812;
			
			// aapt resource value: 0x7f0a0015
			public const int auto_loop_videos_switch = 2131361813;
			
			// aapt resource value: 0x7f0a0016
			public const int auto_play_videos_switch = 2131361814;
			
			// aapt resource value: 0x7f0a0017
			public const int background = 2131361815;
			
			// aapt resource value: 0x7f0a0018
			public const int bandwidth_value = 2131361816;
			
			// aapt resource value: 0x7f0a0019
			public const int between_items_value = 2131361817;
			
			// aapt resource value: 0x7f0a001a
			public const int boruProfileRootView = 2131361818;
			
			// aapt resource value: 0x7f0a001b
			public const int borupRVToolbar = 2131361819;
			
			// aapt resource value: 0x7f0a001c
			public const int btnAddTagsAdd = 2131361820;
			
			// aapt resource value: 0x7f0a001d
			public const int btnBackward = 2131361821;
			
			// aapt resource value: 0x7f0a001e
			public const int btnBecomeAPatron = 2131361822;
			
			// aapt resource value: 0x7f0a001f
			public const int btnCompatibilityCheck = 2131361823;
			
			// aapt resource value: 0x7f0a0020
			public const int btnForward = 2131361824;
			
			// aapt resource value: 0x7f0a0021
			public const int btnMute = 2131361825;
			
			// aapt resource value: 0x7f0a0022
			public const int btnNoIRefuse = 2131361826;
			
			// aapt resource value: 0x7f0a0023
			public const int btnPause = 2131361827;
			
			// aapt resource value: 0x7f0a0024
			public const int btnPlay = 2131361828;
			
			// aapt resource value: 0x7f0a0025
			public const int btnPromptAction1 = 2131361829;
			
			// aapt resource value: 0x7f0a0026
			public const int btnPromptAction2 = 2131361830;
			
			// aapt resource value: 0x7f0a0027
			public const int btnRemoveAll = 2131361831;
			
			// aapt resource value: 0x7f0a0028
			public const int btnRetry = 2131361832;
			
			// aapt resource value: 0x7f0a0029
			public const int btnSetTagsRemoveAllTags = 2131361833;
			
			// aapt resource value: 0x7f0a002a
			public const int btnSetTagsSetZeroPage = 2131361834;
			
			// aapt resource value: 0x7f0a002b
			public const int btnSetTagsSetZeroPageTextInput = 2131361835;
			
			// aapt resource value: 0x7f0a002c
			public const int btnSound = 2131361836;
			
			// aapt resource value: 0x7f0a002d
			public const int btnSubmitReport = 2131361837;
			
			// aapt resource value: 0x7f0a002e
			public const int btnUnlinkDevice = 2131361838;
			
			// aapt resource value: 0x7f0a002f
			public const int btnYesIAgree = 2131361839;
			
			// aapt resource value: 0x7f0a0030
			public const int buttonErasePersonalDataNonConsumable = 2131361840;
			
			// aapt resource value: 0x7f0a0031
			public const int buttonLargeConsumable = 2131361841;
			
			// aapt resource value: 0x7f0a0032
			public const int buttonMediumConsumable = 2131361842;
			
			// aapt resource value: 0x7f0a0033
			public const int buttonPlusMonthlySubscription = 2131361843;
			
			// aapt resource value: 0x7f0a0034
			public const int buttonPlusYearlySubscription = 2131361844;
			
			// aapt resource value: 0x7f0a0035
			public const int buttonPremiumMonthlySubscription = 2131361845;
			
			// aapt resource value: 0x7f0a0036
			public const int buttonPremiumPlusYearlySubscription = 2131361846;
			
			// aapt resource value: 0x7f0a0037
			public const int buttonPremiumYearlySubscription = 2131361847;
			
			// aapt resource value: 0x7f0a0038
			public const int buttonRestorePersonalDataNonConsumable = 2131361848;
			
			// aapt resource value: 0x7f0a0039
			public const int buttonSmallConsumable = 2131361849;
			
			// aapt resource value: 0x7f0a003a
			public const int buttonUnlockAdvancedFunctionalitiesNonConsumable = 2131361850;
			
			// aapt resource value: 0x7f0a003b
			public const int buttonXSmallConsumable = 2131361851;
			
			// aapt resource value: 0x7f0a003c
			public const int cbPromptOption1 = 2131361852;
			
			// aapt resource value: 0x7f0a003d
			public const int clRoot = 2131361853;
			
			// aapt resource value: 0x7f0a003e
			public const int clear_tags_history_button = 2131361854;
			
			// aapt resource value: 0x7f0a003f
			public const int collapsingToolbar = 2131361855;
			
			// aapt resource value: 0x7f0a0040
			public const int columns_value = 2131361856;
			
			// aapt resource value: 0x7f0a0041
			public const int container = 2131361857;
			
			// aapt resource value: 0x7f0a0042
			public const int content_filter_df_show_explicit_switch = 2131361858;
			
			// aapt resource value: 0x7f0a0043
			public const int content_filter_df_show_general_switch = 2131361859;
			
			// aapt resource value: 0x7f0a0044
			public const int content_filter_df_show_questionable_switch = 2131361860;
			
			// aapt resource value: 0x7f0a0045
			public const int content_filter_df_show_sensitive_switch = 2131361861;
			
			// aapt resource value: 0x7f0a0046
			public const int content_filter_sf_show_explicit_switch = 2131361862;
			
			// aapt resource value: 0x7f0a0047
			public const int content_filter_sf_show_questionable_switch = 2131361863;
			
			// aapt resource value: 0x7f0a0048
			public const int content_filter_sf_show_safe_switch = 2131361864;
			
			// aapt resource value: 0x7f0a0049
			public const int create_margins_on_zoom_switch = 2131361865;
			
			// aapt resource value: 0x7f0a004a
			public const int default_paid = 2131361866;
			
			// aapt resource value: 0x7f0a004b
			public const int default_zoom_factor_value = 2131361867;
			
			// aapt resource value: 0x7f0a004c
			public const int disable_task_manager_preview_checkbox = 2131361868;
			
			// aapt resource value: 0x7f0a004d
			public const int display_content_df = 2131361869;
			
			// aapt resource value: 0x7f0a004e
			public const int display_content_sf = 2131361870;
			
			// aapt resource value: 0x7f0a004f
			public const int display_stuff = 2131361871;
			
			// aapt resource value: 0x7f0a0050
			public const int donations_currency = 2131361872;
			
			// aapt resource value: 0x7f0a0051
			public const int donations_prices_are_in = 2131361873;
			
			// aapt resource value: 0x7f0a0052
			public const int etName = 2131361874;
			
			// aapt resource value: 0x7f0a0053
			public const int etOther = 2131361875;
			
			// aapt resource value: 0x7f0a0054
			public const int etPassword = 2131361876;
			
			// aapt resource value: 0x7f0a0055
			public const int etSetTagsSetStartFromPage = 2131361877;
			
			// aapt resource value: 0x7f0a0056
			public const int etSiteName = 2131361878;
			
			// aapt resource value: 0x7f0a0057
			public const int etUseURL = 2131361879;
			
			// aapt resource value: 0x7f0a0058
			public const int etUsername = 2131361880;
			
			// aapt resource value: 0x7f0a0059
			public const int event_theme_linearlayout = 2131361881;
			
			// aapt resource value: 0x7f0a005a
			public const int event_theme_value = 2131361882;
			
			// aapt resource value: 0x7f0a005b
			public const int extra_stuff = 2131361883;
			
			// aapt resource value: 0x7f0a005c
			public const int extra_stuff2 = 2131361884;
			
			// aapt resource value: 0x7f0a005d
			public const int filter_blacklists_locally_checkbox = 2131361885;
			
			// aapt resource value: 0x7f0a005e
			public const int gallery_action_batch_download_mode = 2131361886;
			
			// aapt resource value: 0x7f0a005f
			public const int gallery_action_cancel = 2131361887;
			
			// aapt resource value: 0x7f0a0060
			public const int gallery_action_check_active_downloads = 2131361888;
			
			// aapt resource value: 0x7f0a0061
			public const int gallery_action_download_all_highlighted = 2131361889;
			
			// aapt resource value: 0x7f0a0062
			public const int gallery_action_set_tags = 2131361890;
			
			// aapt resource value: 0x7f0a0063
			public const int gallery_action_settings = 2131361891;
			
			// aapt resource value: 0x7f0a0064
			public const int gallery_action_slideshow_mode = 2131361892;
			
			// aapt resource value: 0x7f0a0065
			public const int gallery_action_standard_mode = 2131361893;
			
			// aapt resource value: 0x7f0a0066
			public const int group_tags_by_type_checkbox = 2131361894;
			
			// aapt resource value: 0x7f0a0067
			public const int ignore_unsupported_content_checkbox = 2131361895;
			
			// aapt resource value: 0x7f0a0068
			public const int imageViewIcon = 2131361896;
			
			// aapt resource value: 0x7f0a0069
			public const int image_viewer_icon_background = 2131361897;
			
			// aapt resource value: 0x7f0a006a
			public const int image_viewer_icon_container = 2131361898;
			
			// aapt resource value: 0x7f0a006b
			public const int image_viewer_icon_image = 2131361899;
			
			// aapt resource value: 0x7f0a006c
			public const int imageview_dalbenia = 2131361900;
			
			// aapt resource value: 0x7f0a006d
			public const int imageview_discord = 2131361901;
			
			// aapt resource value: 0x7f0a006e
			public const int imageview_patreon = 2131361902;
			
			// aapt resource value: 0x7f0a006f
			public const int increase_zoom_on_edges_switch = 2131361903;
			
			// aapt resource value: 0x7f0a0070
			public const int ivCancelDownload = 2131361904;
			
			// aapt resource value: 0x7f0a0071
			public const int ivContentType = 2131361905;
			
			// aapt resource value: 0x7f0a0072
			public const int ivDownloadStatusError = 2131361906;
			
			// aapt resource value: 0x7f0a0073
			public const int ivDownloadStatusInformation = 2131361907;
			
			// aapt resource value: 0x7f0a0074
			public const int ivDownloadingSymbol = 2131361908;
			
			// aapt resource value: 0x7f0a0075
			public const int ivFavoritingSymbol = 2131361909;
			
			// aapt resource value: 0x7f0a0076
			public const int ivHint = 2131361910;
			
			// aapt resource value: 0x7f0a0077
			public const int ivPriority = 2131361911;
			
			// aapt resource value: 0x7f0a0078
			public const int ivRetryDownload = 2131361912;
			
			// aapt resource value: 0x7f0a0079
			public const int ivSetTagsSetStartFromPageChangeToSlider = 2131361913;
			
			// aapt resource value: 0x7f0a007a
			public const int ivSetTagsSetStartFromPageChangeToText = 2131361914;
			
			// aapt resource value: 0x7f0a007b
			public const int ivSiteFavico = 2131361915;
			
			// aapt resource value: 0x7f0a007c
			public const int ivSplashIcon = 2131361916;
			
			// aapt resource value: 0x7f0a007d
			public const int ivThumbnail = 2131361917;
			
			// aapt resource value: 0x7f0a007e
			public const int ivWarningSymbol = 2131361918;
			
			// aapt resource value: 0x7f0a007f
			public const int last_known_orientation_value = 2131361919;
			
			// aapt resource value: 0x7f0a0080
			public const int latency_value = 2131361920;
			
			// aapt resource value: 0x7f0a0081
			public const int llActivityRootContainer = 2131361921;
			
			// aapt resource value: 0x7f0a0082
			public const int llAuthentication = 2131361922;
			
			// aapt resource value: 0x7f0a0083
			public const int llError = 2131361923;
			
			// aapt resource value: 0x7f0a0084
			public const int llErrorPrompt = 2131361924;
			
			// aapt resource value: 0x7f0a0085
			public const int llFiller = 2131361925;
			
			// aapt resource value: 0x7f0a0086
			public const int llHint = 2131361926;
			
			// aapt resource value: 0x7f0a0087
			public const int llLoading = 2131361927;
			
			// aapt resource value: 0x7f0a0088
			public const int llMediaPlayer = 2131361928;
			
			// aapt resource value: 0x7f0a0089
			public const int llMessages = 2131361929;
			
			// aapt resource value: 0x7f0a008a
			public const int llPaginator = 2131361930;
			
			// aapt resource value: 0x7f0a008b
			public const int llPaginatorRoot = 2131361931;
			
			// aapt resource value: 0x7f0a008c
			public const int llPatreon = 2131361932;
			
			// aapt resource value: 0x7f0a008d
			public const int llPrompt = 2131361933;
			
			// aapt resource value: 0x7f0a008e
			public const int llPromptOptions = 2131361934;
			
			// aapt resource value: 0x7f0a008f
			public const int lvSetTagsCurrentlyUsingTags = 2131361935;
			
			// aapt resource value: 0x7f0a0090
			public const int lvTags = 2131361936;
			
			// aapt resource value: 0x7f0a0091
			public const int lv_storage_devices = 2131361937;
			
			// aapt resource value: 0x7f0a0092
			public const int main_abl = 2131361938;
			
			// aapt resource value: 0x7f0a0093
			public const int main_action_batch_download_mode = 2131361939;
			
			// aapt resource value: 0x7f0a0094
			public const int main_action_cancel = 2131361940;
			
			// aapt resource value: 0x7f0a0095
			public const int main_action_check_active_downloads = 2131361941;
			
			// aapt resource value: 0x7f0a0096
			public const int main_action_check_news = 2131361942;
			
			// aapt resource value: 0x7f0a0097
			public const int main_action_download_all_highlighted = 2131361943;
			
			// aapt resource value: 0x7f0a0098
			public const int main_action_item_count = 2131361944;
			
			// aapt resource value: 0x7f0a0099
			public const int main_action_secondary_check_news = 2131361945;
			
			// aapt resource value: 0x7f0a009a
			public const int main_action_set_tags = 2131361946;
			
			// aapt resource value: 0x7f0a009b
			public const int main_action_settings = 2131361947;
			
			// aapt resource value: 0x7f0a009c
			public const int main_action_slideshow_mode = 2131361948;
			
			// aapt resource value: 0x7f0a009d
			public const int main_action_standard_mode = 2131361949;
			
			// aapt resource value: 0x7f0a009e
			public const int main_coordinator = 2131361950;
			
			// aapt resource value: 0x7f0a009f
			public const int main_ctbl = 2131361951;
			
			// aapt resource value: 0x7f0a00a0
			public const int main_drawer_layout = 2131361952;
			
			// aapt resource value: 0x7f0a00a1
			public const int main_ll_navigation_header_layout = 2131361953;
			
			// aapt resource value: 0x7f0a00a2
			public const int main_ll_paginator = 2131361954;
			
			// aapt resource value: 0x7f0a00a3
			public const int main_ll_paginator_root = 2131361955;
			
			// aapt resource value: 0x7f0a00a4
			public const int main_navigation_view = 2131361956;
			
			// aapt resource value: 0x7f0a00a5
			public const int main_rl_navigation_header_layout_new = 2131361957;
			
			// aapt resource value: 0x7f0a00a6
			public const int main_rl_paginator_root = 2131361958;
			
			// aapt resource value: 0x7f0a00a7
			public const int main_rv = 2131361959;
			
			// aapt resource value: 0x7f0a00a8
			public const int main_tb = 2131361960;
			
			// aapt resource value: 0x7f0a00a9
			public const int main_tsiv_profile_header = 2131361961;
			
			// aapt resource value: 0x7f0a00aa
			public const int main_tsiv_profile_picture = 2131361962;
			
			// aapt resource value: 0x7f0a00ab
			public const int main_tv_kind = 2131361963;
			
			// aapt resource value: 0x7f0a00ac
			public const int main_tv_paginator_status = 2131361964;
			
			// aapt resource value: 0x7f0a00ad
			public const int main_tv_status_message = 2131361965;
			
			// aapt resource value: 0x7f0a00ae
			public const int main_tv_username = 2131361966;
			
			// aapt resource value: 0x7f0a00af
			public const int main_v_paginator_progress = 2131361967;
			
			// aapt resource value: 0x7f0a00b0
			public const int main_v_paginator_remaining = 2131361968;
			
			// aapt resource value: 0x7f0a00b1
			public const int menu_accept = 2131361969;
			
			// aapt resource value: 0x7f0a00b2
			public const int menu_back = 2131361970;
			
			// aapt resource value: 0x7f0a00b3
			public const int menu_close = 2131361971;
			
			// aapt resource value: 0x7f0a00b4
			public const int miActionBack = 2131361972;
			
			// aapt resource value: 0x7f0a00b5
			public const int miConfirm = 2131361973;
			
			// aapt resource value: 0x7f0a00b6
			public const int miSave = 2131361974;
			
			// aapt resource value: 0x7f0a00b7
			public const int mute_on_startup_switch = 2131361975;
			
			// aapt resource value: 0x7f0a00b8
			public const int my_button_small_circle_center = 2131361976;
			
			// aapt resource value: 0x7f0a00b9
			public const int my_button_small_circle_left = 2131361977;
			
			// aapt resource value: 0x7f0a00ba
			public const int my_button_small_circle_right = 2131361978;
			
			// aapt resource value: 0x7f0a00bb
			public const int patreon_linearlayout = 2131361979;
			
			// aapt resource value: 0x7f0a00bc
			public const int patreon_rl = 2131361980;
			
			// aapt resource value: 0x7f0a00bd
			public const int pbDownloadProgress = 2131361981;
			
			// aapt resource value: 0x7f0a00be
			public const int pbPatreonProgressBar = 2131361982;
			
			// aapt resource value: 0x7f0a00bf
			public const int pbUsage = 2131361983;
			
			// aapt resource value: 0x7f0a00c0
			public const int play_store_subscription_status_connecting_button = 2131361984;
			
			// aapt resource value: 0x7f0a00c1
			public const int play_store_subscription_status_layout = 2131361985;
			
			// aapt resource value: 0x7f0a00c2
			public const int play_store_subscription_status_retry_button = 2131361986;
			
			// aapt resource value: 0x7f0a00c3
			public const int playstore_linearlayout = 2131361987;
			
			// aapt resource value: 0x7f0a00c4
			public const int playstore_only_grid_layout_options = 2131361988;
			
			// aapt resource value: 0x7f0a00c5
			public const int playstore_only_options = 2131361989;
			
			// aapt resource value: 0x7f0a00c6
			public const int playstore_only_theme_options = 2131361990;
			
			// aapt resource value: 0x7f0a00c7
			public const int please_save_settings_to_apply_theme = 2131361991;
			
			// aapt resource value: 0x7f0a00c8
			public const int post_content_horizontal = 2131361992;
			
			// aapt resource value: 0x7f0a00c9
			public const int post_content_root = 2131361993;
			
			// aapt resource value: 0x7f0a00ca
			public const int post_content_scroll = 2131361994;
			
			// aapt resource value: 0x7f0a00cb
			public const int post_item_check_downloads = 2131361995;
			
			// aapt resource value: 0x7f0a00cc
			public const int post_item_copy_link = 2131361996;
			
			// aapt resource value: 0x7f0a00cd
			public const int post_item_download = 2131361997;
			
			// aapt resource value: 0x7f0a00ce
			public const int post_item_favorite = 2131361998;
			
			// aapt resource value: 0x7f0a00cf
			public const int post_item_menu_check_downloads = 2131361999;
			
			// aapt resource value: 0x7f0a00d0
			public const int post_item_menu_download = 2131362000;
			
			// aapt resource value: 0x7f0a00d1
			public const int post_item_menu_favorite = 2131362001;
			
			// aapt resource value: 0x7f0a00d2
			public const int post_item_report_inapp = 2131362002;
			
			// aapt resource value: 0x7f0a00d3
			public const int post_item_saved = 2131362003;
			
			// aapt resource value: 0x7f0a00d4
			public const int post_item_set_lock = 2131362004;
			
			// aapt resource value: 0x7f0a00d5
			public const int post_item_set_wall = 2131362005;
			
			// aapt resource value: 0x7f0a00d6
			public const int post_item_share_link = 2131362006;
			
			// aapt resource value: 0x7f0a00d7
			public const int post_item_unfavorite = 2131362007;
			
			// aapt resource value: 0x7f0a00d8
			public const int post_item_view_tags = 2131362008;
			
			// aapt resource value: 0x7f0a00d9
			public const int post_paginator_bar = 2131362009;
			
			// aapt resource value: 0x7f0a00da
			public const int preparingScrollView = 2131362010;
			
			// aapt resource value: 0x7f0a00db
			public const int ratio_value = 2131362011;
			
			// aapt resource value: 0x7f0a00dc
			public const int rbDrugs = 2131362012;
			
			// aapt resource value: 0x7f0a00dd
			public const int rbExplicit = 2131362013;
			
			// aapt resource value: 0x7f0a00de
			public const int rbIsDefault = 2131362014;
			
			// aapt resource value: 0x7f0a00df
			public const int rbOther = 2131362015;
			
			// aapt resource value: 0x7f0a00e0
			public const int rbViolence = 2131362016;
			
			// aapt resource value: 0x7f0a00e1
			public const int replace_thumbnails_checkbox = 2131362017;
			
			// aapt resource value: 0x7f0a00e2
			public const int rgReason = 2131362018;
			
			// aapt resource value: 0x7f0a00e3
			public const int rlPaginator = 2131362019;
			
			// aapt resource value: 0x7f0a00e4
			public const int rlPaginatorRoot = 2131362020;
			
			// aapt resource value: 0x7f0a00e5
			public const int rlPostBase = 2131362021;
			
			// aapt resource value: 0x7f0a00e6
			public const int rlSetTagsSetStartFromPageViaSlider = 2131362022;
			
			// aapt resource value: 0x7f0a00e7
			public const int rlSetTagsSetStartFromPageViaText = 2131362023;
			
			// aapt resource value: 0x7f0a00e8
			public const int rlSupportRequest = 2131362024;
			
			// aapt resource value: 0x7f0a00e9
			public const int rlSyncAppSettings = 2131362025;
			
			// aapt resource value: 0x7f0a00ea
			public const int rlSyncDeviceSettings = 2131362026;
			
			// aapt resource value: 0x7f0a00eb
			public const int rlSyncFavoritePosts = 2131362027;
			
			// aapt resource value: 0x7f0a00ec
			public const int rootLayout = 2131362028;
			
			// aapt resource value: 0x7f0a00ed
			public const int rvDownloads = 2131362029;
			
			// aapt resource value: 0x7f0a00ee
			public const int rvImages = 2131362030;
			
			// aapt resource value: 0x7f0a00ef
			public const int rvNewsItems = 2131362031;
			
			// aapt resource value: 0x7f0a00f0
			public const int rvSyncDeviceItems = 2131362032;
			
			// aapt resource value: 0x7f0a00f1
			public const int save_media_tags_to_txt_files_checkbox = 2131362033;
			
			// aapt resource value: 0x7f0a00f2
			public const int save_media_to_downloads_folder_checkbox = 2131362034;
			
			// aapt resource value: 0x7f0a00f3
			public const int sbCurrentTime = 2131362035;
			
			// aapt resource value: 0x7f0a00f4
			public const int sbSetTagsSetStartFromPage = 2131362036;
			
			// aapt resource value: 0x7f0a00f5
			public const int seekBar_bandwidth = 2131362037;
			
			// aapt resource value: 0x7f0a00f6
			public const int seekBar_default_zoom_factor = 2131362038;
			
			// aapt resource value: 0x7f0a00f7
			public const int seekBar_latency = 2131362039;
			
			// aapt resource value: 0x7f0a00f8
			public const int seekBar_paginator_offset = 2131362040;
			
			// aapt resource value: 0x7f0a00f9
			public const int seekBar_tgs_between_items = 2131362041;
			
			// aapt resource value: 0x7f0a00fa
			public const int seekBar_tgs_columns = 2131362042;
			
			// aapt resource value: 0x7f0a00fb
			public const int seekBar_tgs_ratio = 2131362043;
			
			// aapt resource value: 0x7f0a00fc
			public const int settings_back_btn = 2131362044;
			
			// aapt resource value: 0x7f0a00fd
			public const int settings_toolbar = 2131362045;
			
			// aapt resource value: 0x7f0a00fe
			public const int should_save_state_checkbox = 2131362046;
			
			// aapt resource value: 0x7f0a00ff
			public const int show_download_button_checkbox = 2131362047;
			
			// aapt resource value: 0x7f0a0100
			public const int show_favorite_button_checkbox = 2131362048;
			
			// aapt resource value: 0x7f0a0101
			public const int show_paginator_checkbox = 2131362049;
			
			// aapt resource value: 0x7f0a0102
			public const int show_paginator_date_checkbox = 2131362050;
			
			// aapt resource value: 0x7f0a0103
			public const int show_paginator_offset_value = 2131362051;
			
			// aapt resource value: 0x7f0a0104
			public const int show_paginator_resolution_checkbox = 2131362052;
			
			// aapt resource value: 0x7f0a0105
			public const int special_customizations_available = 2131362053;
			
			// aapt resource value: 0x7f0a0106
			public const int special_thank_you = 2131362054;
			
			// aapt resource value: 0x7f0a0107
			public const int spinner_max_parallel_downloads = 2131362055;
			
			// aapt resource value: 0x7f0a0108
			public const int spinner_scaling_strategy = 2131362056;
			
			// aapt resource value: 0x7f0a0109
			public const int spinner_selected_profile = 2131362057;
			
			// aapt resource value: 0x7f0a010a
			public const int spinner_theme = 2131362058;
			
			// aapt resource value: 0x7f0a010b
			public const int spinner_zoom_display = 2131362059;
			
			// aapt resource value: 0x7f0a010c
			public const int subscription_active = 2131362060;
			
			// aapt resource value: 0x7f0a010d
			public const int subscription_active_format = 2131362061;
			
			// aapt resource value: 0x7f0a010e
			public const int subscription_active_thanks = 2131362062;
			
			// aapt resource value: 0x7f0a010f
			public const int subscriptions = 2131362063;
			
			// aapt resource value: 0x7f0a0110
			public const int subscriptions_currency = 2131362064;
			
			// aapt resource value: 0x7f0a0111
			public const int subscriptions_features = 2131362065;
			
			// aapt resource value: 0x7f0a0112
			public const int subscriptions_prices_are_in = 2131362066;
			
			// aapt resource value: 0x7f0a0113
			public const int swSyncAppSettings = 2131362067;
			
			// aapt resource value: 0x7f0a0114
			public const int swSyncDeviceSettings = 2131362068;
			
			// aapt resource value: 0x7f0a0115
			public const int swSyncFavoritePosts = 2131362069;
			
			// aapt resource value: 0x7f0a0116
			public const int textViewBadge = 2131362070;
			
			// aapt resource value: 0x7f0a0117
			public const int textview_email = 2131362071;
			
			// aapt resource value: 0x7f0a0118
			public const int textview_load_content_from_local_if_available_title = 2131362072;
			
			// aapt resource value: 0x7f0a0119
			public const int textview_use_alternative_tags_autocomplete_if_possible_title = 2131362073;
			
			// aapt resource value: 0x7f0a011a
			public const int textview_use_caching_for_improved_performance_title = 2131362074;
			
			// aapt resource value: 0x7f0a011b
			public const int textview_use_local_tag_suggestions_title = 2131362075;
			
			// aapt resource value: 0x7f0a011c
			public const int textview_use_site_tags_autocomplete_if_possible_title = 2131362076;
			
			// aapt resource value: 0x7f0a011d
			public const int theme_is_currently_overriden_because_of_event = 2131362077;
			
			// aapt resource value: 0x7f0a011e
			public const int toolbar = 2131362078;
			
			// aapt resource value: 0x7f0a011f
			public const int topbar_title_textview = 2131362079;
			
			// aapt resource value: 0x7f0a0120
			public const int tsivThumbnail = 2131362080;
			
			// aapt resource value: 0x7f0a0121
			public const int tvActionSummary = 2131362081;
			
			// aapt resource value: 0x7f0a0122
			public const int tvContentType = 2131362082;
			
			// aapt resource value: 0x7f0a0123
			public const int tvCurrentTime = 2131362083;
			
			// aapt resource value: 0x7f0a0124
			public const int tvCurrentVersion = 2131362084;
			
			// aapt resource value: 0x7f0a0125
			public const int tvDownloadProgress = 2131362085;
			
			// aapt resource value: 0x7f0a0126
			public const int tvErrorLabel = 2131362086;
			
			// aapt resource value: 0x7f0a0127
			public const int tvErrorMessage = 2131362087;
			
			// aapt resource value: 0x7f0a0128
			public const int tvHint = 2131362088;
			
			// aapt resource value: 0x7f0a0129
			public const int tvKey = 2131362089;
			
			// aapt resource value: 0x7f0a012a
			public const int tvLastSynchronization = 2131362090;
			
			// aapt resource value: 0x7f0a012b
			public const int tvLastTimeSync = 2131362091;
			
			// aapt resource value: 0x7f0a012c
			public const int tvLoadingText = 2131362092;
			
			// aapt resource value: 0x7f0a012d
			public const int tvManufacturerAndModel = 2131362093;
			
			// aapt resource value: 0x7f0a012e
			public const int tvMatchKind = 2131362094;
			
			// aapt resource value: 0x7f0a012f
			public const int tvName = 2131362095;
			
			// aapt resource value: 0x7f0a0130
			public const int tvNoTags = 2131362096;
			
			// aapt resource value: 0x7f0a0131
			public const int tvOperatingSystemAndVersion = 2131362097;
			
			// aapt resource value: 0x7f0a0132
			public const int tvOperationMessage = 2131362098;
			
			// aapt resource value: 0x7f0a0133
			public const int tvPaginatorStatus = 2131362099;
			
			// aapt resource value: 0x7f0a0134
			public const int tvPath = 2131362100;
			
			// aapt resource value: 0x7f0a0135
			public const int tvPatreonPleaseHelpUs = 2131362101;
			
			// aapt resource value: 0x7f0a0136
			public const int tvPatreonProgressPercentageText = 2131362102;
			
			// aapt resource value: 0x7f0a0137
			public const int tvPatreonProgressText = 2131362103;
			
			// aapt resource value: 0x7f0a0138
			public const int tvPatreonSpecialMessage = 2131362104;
			
			// aapt resource value: 0x7f0a0139
			public const int tvPatreonSpecialThanks = 2131362105;
			
			// aapt resource value: 0x7f0a013a
			public const int tvPlayStore = 2131362106;
			
			// aapt resource value: 0x7f0a013b
			public const int tvPlayStoreHelpUs = 2131362107;
			
			// aapt resource value: 0x7f0a013c
			public const int tvPreparing = 2131362108;
			
			// aapt resource value: 0x7f0a013d
			public const int tvPromptDetails = 2131362109;
			
			// aapt resource value: 0x7f0a013e
			public const int tvPromptMessage = 2131362110;
			
			// aapt resource value: 0x7f0a013f
			public const int tvProtocol = 2131362111;
			
			// aapt resource value: 0x7f0a0140
			public const int tvSelect = 2131362112;
			
			// aapt resource value: 0x7f0a0141
			public const int tvSetTagsNoTags = 2131362113;
			
			// aapt resource value: 0x7f0a0142
			public const int tvSetTagsSetStartFromPageSliderShowValue = 2131362114;
			
			// aapt resource value: 0x7f0a0143
			public const int tvSizeProgress = 2131362115;
			
			// aapt resource value: 0x7f0a0144
			public const int tvStatus = 2131362116;
			
			// aapt resource value: 0x7f0a0145
			public const int tvStatusMessage = 2131362117;
			
			// aapt resource value: 0x7f0a0146
			public const int tvSyncStatus = 2131362118;
			
			// aapt resource value: 0x7f0a0147
			public const int tvToTime = 2131362119;
			
			// aapt resource value: 0x7f0a0148
			public const int tvTopBar = 2131362120;
			
			// aapt resource value: 0x7f0a0149
			public const int tvUsageBytes = 2131362121;
			
			// aapt resource value: 0x7f0a014a
			public const int tvUsagePercentage = 2131362122;
			
			// aapt resource value: 0x7f0a014b
			public const int tv_version = 2131362123;
			
			// aapt resource value: 0x7f0a014c
			public const int tv_website = 2131362124;
			
			// aapt resource value: 0x7f0a014d
			public const int use_a_tag_for_content_filtering_checkbox = 2131362125;
			
			// aapt resource value: 0x7f0a014e
			public const int vDownloadSeparator = 2131362126;
			
			// aapt resource value: 0x7f0a014f
			public const int vPaginatorProgress = 2131362127;
			
			// aapt resource value: 0x7f0a0150
			public const int vPaginatorRemaining = 2131362128;
			
			// aapt resource value: 0x7f0a0151
			public const int vpImageFlipViewer = 2131362129;
			
			// aapt resource value: 0x7f0a0152
			public const int wvLogin = 2131362130;
			
			// aapt resource value: 0x7f0a019d
			public const int imageView205 = 2131362205;
			
			// aapt resource value: 0x7f0a01a6
			public const int imageView214 = 2131362214;
			
			// aapt resource value: 0x7f0a01aa
			public const int imageView218 = 2131362218;
			
			// aapt resource value: 0x7f0a01ad
			public const int imageView221 = 2131362221;
			
			// aapt resource value: 0x7f0a01ae
			public const int imageView222 = 2131362222;
			
			// aapt resource value: 0x7f0a01af
			public const int ivChevronGeneral = 2131362223;
			
			// aapt resource value: 0x7f0a01b1
			public const int imageView225 = 2131362225;
			
			// aapt resource value: 0x7f0a01b2
			public const int imageView226 = 2131362226;
			
			// aapt resource value: 0x7f0a01b3
			public const int imageView227 = 2131362227;
			
			// aapt resource value: 0x7f0a01b4
			public const int imageView228 = 2131362228;
			
			// aapt resource value: 0x7f0a01b5
			public const int imageView229 = 2131362229;
			
			// aapt resource value: 0x7f0a01b6
			public const int imageView230 = 2131362230;
			
			// aapt resource value: 0x7f0a01b7
			public const int imageView231 = 2131362231;
			
			// aapt resource value: 0x7f0a01b8
			public const int imageView232 = 2131362232;
			
			// aapt resource value: 0x7f0a01b9
			public const int ivChevronAppearance = 2131362233;
			
			// aapt resource value: 0x7f0a01ba
			public const int imageView234 = 2131362234;
			
			// aapt resource value: 0x7f0a01bb
			public const int imageView235 = 2131362235;
			
			// aapt resource value: 0x7f0a01bd
			public const int imageView237 = 2131362237;
			
			// aapt resource value: 0x7f0a01be
			public const int ivChevronViewer = 2131362238;
			
			// aapt resource value: 0x7f0a01bf
			public const int imageView239 = 2131362239;
			
			// aapt resource value: 0x7f0a01c0
			public const int imageView240 = 2131362240;
			
			// aapt resource value: 0x7f0a01c1
			public const int imageView241 = 2131362241;
			
			// aapt resource value: 0x7f0a01c2
			public const int imageView242 = 2131362242;
			
			// aapt resource value: 0x7f0a01c3
			public const int ivChevronTagsDownloads = 2131362243;
			
			// aapt resource value: 0x7f0a01c4
			public const int imageView244 = 2131362244;
			
			// aapt resource value: 0x7f0a01c5
			public const int imageView245 = 2131362245;
			
			// aapt resource value: 0x7f0a01c6
			public const int imageView246 = 2131362246;
			
			// aapt resource value: 0x7f0a01c7
			public const int imageView247 = 2131362247;
			
			// aapt resource value: 0x7f0a01c8
			public const int imageView248 = 2131362248;
			
			// aapt resource value: 0x7f0a01c9
			public const int imageView249 = 2131362249;
			
			// aapt resource value: 0x7f0a01cb
			public const int imageView251 = 2131362251;
			
			// aapt resource value: 0x7f0a01cc
			public const int ivChevronSupport = 2131362252;
			
			// aapt resource value: 0x7f0a01cd
			public const int imageView253 = 2131362253;
			
			// aapt resource value: 0x7f0a01ce
			public const int imageView254 = 2131362254;
			
			// aapt resource value: 0x7f0a01cf
			public const int imageView255 = 2131362255;
			
			// aapt resource value: 0x7f0a01d0
			public const int imageView256 = 2131362256;
			
			// aapt resource value: 0x7f0a01d1
			public const int imageView257 = 2131362257;
			
			// aapt resource value: 0x7f0a01d2
			public const int imageView258 = 2131362258;
			
			// aapt resource value: 0x7f0a01d3
			public const int imageView259 = 2131362259;
			
			// aapt resource value: 0x7f0a01d4
			public const int imageView260 = 2131362260;
			
			// aapt resource value: 0x7f0a01d5
			public const int imageView261 = 2131362261;
			
			// aapt resource value: 0x7f0a01d6
			public const int imageView262 = 2131362262;
			
			// aapt resource value: 0x7f0a01d7
			public const int ivChevronAbout = 2131362263;
			
			// aapt resource value: 0x7f0a01d8
			public const int imageView264 = 2131362264;
			
			// aapt resource value: 0x7f0a01d9
			public const int imageView265 = 2131362265;
			
			// aapt resource value: 0x7f0a025c
			public const int llCategoryGeneral = 2131362396;
			
			// aapt resource value: 0x7f0a025d
			public const int llCategoryAppearance = 2131362397;
			
			// aapt resource value: 0x7f0a025e
			public const int llCategoryViewer = 2131362398;
			
			// aapt resource value: 0x7f0a025f
			public const int llCategoryTagsDownloads = 2131362399;
			
			// aapt resource value: 0x7f0a0260
			public const int llCategorySupport = 2131362400;
			
			// aapt resource value: 0x7f0a0261
			public const int llCategoryAbout = 2131362401;
			
			// aapt resource value: 0x7f0a0266
			public const int llGeneral1 = 2131362406;
			
			// aapt resource value: 0x7f0a0267
			public const int llGeneral2 = 2131362407;
			
			// aapt resource value: 0x7f0a0268
			public const int llAbout3 = 2131362408;
			
			// aapt resource value: 0x7f0a0269
			public const int llAbout4 = 2131362409;
			
			// aapt resource value: 0x7f0a026a
			public const int llViewer1 = 2131362410;
			
			// aapt resource value: 0x7f0a026b
			public const int llViewer2 = 2131362411;
			
			// aapt resource value: 0x7f0a026c
			public const int llAppearance1 = 2131362412;
			
			// aapt resource value: 0x7f0a026d
			public const int llAppearance2 = 2131362413;
			
			// aapt resource value: 0x7f0a026e
			public const int llTagsDownloads1 = 2131362414;
			
			// aapt resource value: 0x7f0a026f
			public const int llTagsDownloads2 = 2131362415;
			
			// aapt resource value: 0x7f0a0270
			public const int llTagsDownloads5 = 2131362416;
			
			// aapt resource value: 0x7f0a0271
			public const int llTagsDownloads6 = 2131362417;
			
			// aapt resource value: 0x7f0a0272
			public const int llAppearance3 = 2131362418;
			
			// aapt resource value: 0x7f0a0273
			public const int llAppearance4 = 2131362419;
			
			// aapt resource value: 0x7f0a0274
			public const int llSupport1 = 2131362420;
			
			// aapt resource value: 0x7f0a0275
			public const int llSupport2 = 2131362421;
			
			// aapt resource value: 0x7f0a0276
			public const int llTagsDownloads3 = 2131362422;
			
			// aapt resource value: 0x7f0a0277
			public const int llTagsDownloads4 = 2131362423;
			
			// aapt resource value: 0x7f0a0278
			public const int llAbout1 = 2131362424;
			
			// aapt resource value: 0x7f0a0279
			public const int llAbout2 = 2131362425;
			
			// aapt resource value: 0x7f0a027a
			public const int llGeneral5 = 2131362426;
			
			// aapt resource value: 0x7f0a027b
			public const int llGeneral6 = 2131362427;
			
			// aapt resource value: 0x7f0a027c
			public const int llGeneral3 = 2131362428;
			
			// aapt resource value: 0x7f0a027d
			public const int llGeneral4 = 2131362429;
			
			static Id() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f0d0000
			public const int active_downloads_icon_layout = 2131558400;
			
			// aapt resource value: 0x7f0d0001
			public const int activity_gallery = 2131558401;
			
			// aapt resource value: 0x7f0d0002
			public const int activity_inappropriate_content_report = 2131558402;
			
			// aapt resource value: 0x7f0d0003
			public const int activity_login = 2131558403;
			
			// aapt resource value: 0x7f0d0004
			public const int activity_main = 2131558404;
			
			// aapt resource value: 0x7f0d0005
			public const int activity_news = 2131558405;
			
			// aapt resource value: 0x7f0d0006
			public const int activity_post = 2131558406;
			
			// aapt resource value: 0x7f0d0007
			public const int activity_set_tags = 2131558407;
			
			// aapt resource value: 0x7f0d0008
			public const int activity_settings = 2131558408;
			
			// aapt resource value: 0x7f0d0009
			public const int activity_settings_sync_device = 2131558409;
			
			// aapt resource value: 0x7f0d000a
			public const int activity_settings_sync_settings = 2131558410;
			
			// aapt resource value: 0x7f0d000b
			public const int activity_settings_sync_setup = 2131558411;
			
			// aapt resource value: 0x7f0d000c
			public const int activity_splash = 2131558412;
			
			// aapt resource value: 0x7f0d000d
			public const int BooruProfile = 2131558413;
			
			// aapt resource value: 0x7f0d000e
			public const int DeviceItemLayout = 2131558414;
			
			// aapt resource value: 0x7f0d000f
			public const int Downloads = 2131558415;
			
			// aapt resource value: 0x7f0d0010
			public const int downloads_item_layout_mc_x_dl = 2131558416;
			
			// aapt resource value: 0x7f0d0011
			public const int gallery_action_item_layout = 2131558417;
			
			// aapt resource value: 0x7f0d0012
			public const int image_viewer_icon_layout = 2131558418;
			
			// aapt resource value: 0x7f0d0013
			public const int main_action_item_layout = 2131558419;
			
			// aapt resource value: 0x7f0d0014
			public const int main_navigation_header = 2131558420;
			
			// aapt resource value: 0x7f0d0015
			public const int spinner_item_style = 2131558421;
			
			// aapt resource value: 0x7f0d0016
			public const int StorageDeviceInfoLayout = 2131558422;
			
			// aapt resource value: 0x7f0d0017
			public const int UserGeneratedContentAgreementView = 2131558423;
			
			// aapt resource value: 0x7f0d0018
			public const int ViewTagsView = 2131558424;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Menu {
			
			// aapt resource value: 0x7f0e0000
			public const int booru_profile_menu = 2131623936;
			
			// aapt resource value: 0x7f0e0001
			public const int changelog_menu = 2131623937;
			
			// aapt resource value: 0x7f0e0002
			public const int downloads_menu = 2131623938;
			
			// aapt resource value: 0x7f0e0003
			public const int gallery_menu = 2131623939;
			
			// aapt resource value: 0x7f0e0004
			public const int main_menu = 2131623940;
			
			// aapt resource value: 0x7f0e0005
			public const int main_navigation_menu = 2131623941;
			
			// aapt resource value: 0x7f0e0006
			public const int menu_set_tags = 2131623942;
			
			// aapt resource value: 0x7f0e0007
			public const int menu_settings = 2131623943;
			
			// aapt resource value: 0x7f0e0008
			public const int news_toolbar_menu = 2131623944;
			
			// aapt resource value: 0x7f0e0009
			public const int post_page_menu = 2131623945;
			
			// aapt resource value: 0x7f0e000a
			public const int toolbar_sync_registration = 2131623946;
			
			// aapt resource value: 0x7f0e000b
			public const int toolbar_sync_settings = 2131623947;
			
			// aapt resource value: 0x7f0e000c
			public const int toolbar_sync_setup = 2131623948;
			
			// aapt resource value: 0x7f0e000d
			public const int viewtags_menu = 2131623949;
			
			static Menu() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Menu() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7f100000
			public const int app_name = 2131755008;
			
			// aapt resource value: 0x7f100001
			public const int current_version = 2131755009;
			
			// aapt resource value: 0x7f100002
			public const int donations_prices_are_in = 2131755010;
			
			// aapt resource value: 0x7f100003
			public const int report_reason_drugs = 2131755011;
			
			// aapt resource value: 0x7f100004
			public const int report_reason_explicit = 2131755012;
			
			// aapt resource value: 0x7f100005
			public const int report_reason_violence = 2131755013;
			
			// aapt resource value: 0x7f100006
			public const int subscription_active = 2131755014;
			
			// aapt resource value: 0x7f100007
			public const int subscription_active_format = 2131755015;
			
			// aapt resource value: 0x7f100008
			public const int ugc_agreement = 2131755016;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}
#pragma warning restore 1591
