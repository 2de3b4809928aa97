/*
 * Drives the settings screen on a fresh Device and confirms each outcome from the app's data files
 * through ProfileTests.SettingsFile, which polls until a text appears or disappears. Where a saved
 * option should change the grid, the grid's first post link is compared with the newest matching
 * post from an HTTP query to the same site. Profiles are added with ProfileTests.AddAndSelect
 * first, because the rating switches belong to the selected profile.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Xunit;

namespace BooruNav.Tests;

/// <summary>The settings screen and its store block.</summary>
public class SettingsTests
{
	[Fact]
	public async Task SaveStoresAndAppliesTheOptionsWhileBackLeavesThemUnsaved()
	{
		using var phone = new Device();
		phone.StartToMain();
		ProfileTests.AddAndSelect(phone, "Kona", "konachan.test");
		// "cf" is 1 while only the safe rating is shown. Showing explicit alone gives 4 and safe
		// plus explicit gives 5, so the values add: 1 + 4 = 5.
		ProfileTests.SettingsFile(phone, "\"cf\":1");

		// OpenProfiles shows General expanded (chevron up). The first tap collapses it and hides
		// the switches; the second reopens it so a switch can be set.
		var screen = ProfileTests.OpenProfiles(phone);
		Assert.Contains("ivChevronGeneral ImageView img=chevron_up", screen);
		screen = phone.Do("tap llCategoryGeneral");
		Assert.DoesNotContain("content_filter_sf_show_safe_switch", screen);
		Assert.Contains("ivChevronGeneral ImageView img=chevron_down", screen);
		phone.Do("tap llCategoryGeneral");
		phone.Do("check content_filter_sf_show_explicit_switch on");
		// miActionBack leaves without saving. The pause gives any stray save time to land before
		// "cf" is checked to be still 1.
		Assert.Contains("screen: MainActivity", phone.Do("menu miActionBack"));
		Thread.Sleep(1000);
		ProfileTests.SettingsFile(phone, "\"cf\":1");

		ProfileTests.OpenProfiles(phone);
		phone.Do("check content_filter_sf_show_safe_switch off");
		phone.Do("check content_filter_sf_show_explicit_switch on");
		phone.Do("tap llCategoryAppearance");
		phone.Do("check show_paginator_checkbox off");
		phone.Do("menu miSave");
		// 4 means explicit only. "sp":false hides the paginator, which the post screen checks at
		// the end.
		var json = ProfileTests.SettingsFile(phone, "\"cf\":4");
		Assert.Contains("\"sp\":false", json);

		// The grid reloads with only explicit posts: its first is the site's newest explicit post.
		using var http = new HttpClient();
		var newest = JsonNode.Parse(await http.GetStringAsync("https://konachan.test/post.json?limit=1&tags=rating:explicit"))[0]["file_url"].ToString();
		// Waiting for the end of results lets the reload after the save finish before the first
		// post is compared.
		phone.WaitFor("No more results found");
		Assert.Equal(newest, ProfileTests.FirstPostLink(phone));
		screen = phone.Do("item main_rv 0");
		Assert.Contains("screen: PostActivity", screen);
		Assert.DoesNotContain("tvPaginatorStatus", screen);
	}

	[Fact]
	public async Task TwoAllowedRatingsLeaveOutOnlyTheThird()
	{
		using var phone = new Device();
		phone.StartToMain();
		ProfileTests.AddAndSelect(phone, "IBS", "ibsearch.test");
		ProfileTests.OpenProfiles(phone);
		phone.Do("check content_filter_sf_show_explicit_switch on");
		phone.Do("menu miSave");
		ProfileTests.SettingsFile(phone, "\"cf\":5");

		// The grid's first post is the site's newest post that is not questionable.
		using var http = new HttpClient();
		// "-rating:q" leaves out questionable posts. The reload is asynchronous, so the check is
		// polled for up to 60 seconds.
		var path = JsonNode.Parse(await http.GetStringAsync("https://ibsearch.test/api/v1/images.json?limit=1&q=-rating:q"))[0]["path"].ToString();
		SyncTests.Until(() => ProfileTests.FirstPostLink(phone).Contains(path), 60, "the first post is not the newest safe or explicit one");
	}

	[Fact]
	public void ASaveThatCouldNotBeWrittenIsWrittenByTheNextSave()
	{
		using var phone = new Device();
		phone.StartToMain();
		// The settings file cannot be written while a folder stands in its place.
		var file = Path.Combine(phone.Folder, "files", "Data", "Settings.json");
		// The first write must have happened, so the file can be deleted and replaced with a
		// folder before the settings are saved.
		ProfileTests.SettingsFile(phone, "\"sp\":true");
		File.Delete(file);
		Directory.CreateDirectory(file);
		phone.Do("menu main_action_settings");
		phone.Do("tap llCategoryAppearance");
		phone.Do("check show_paginator_checkbox off");
		phone.Do("menu miSave");
		// The pause lets the failed write happen while the folder is in place. Removing the folder
		// afterwards lets the next save through.
		Thread.Sleep(1000);
		Directory.Delete(file);
		// Confirming the search unchanged saves the same settings again.
		phone.Do("menu main_action_set_tags");
		phone.Do("menu miConfirm");
		// "sp":false shows the unsaved change was kept in memory and written by that later save.
		ProfileTests.SettingsFile(phone, "\"sp\":false");
	}

	[Fact]
	public void ClearingTheTagsHistoryEmptiesIt()
	{
		using var phone = new Device();
		phone.StartToMain();
		phone.Do("menu main_action_set_tags");
		phone.Do("type actvAddTagsAddNewTag cat");
		phone.Do("tap btnAddTagsAdd");
		phone.Do("menu miConfirm");
		phone.WaitFor("main_tb Toolbar");
		// The history must already hold "cat", so that clearing it has something to remove.
		ProfileTests.SettingsFile(phone, "\"Text\":\"cat\"", file: "TagsHistory.json");
		phone.Do("menu main_action_settings");
		phone.Do("tap llCategoryTagsDownloads");
		phone.Do("tap clear_tags_history_button");
		phone.Do("menu miSave");
		ProfileTests.SettingsFile(phone, "\"TagRecords\":[]", file: "TagsHistory.json");
	}

	[Fact]
	public void TheChosenStorageLocationIsApplied()
	{
		using var phone = new Device();
		phone.StartToMain();
		phone.Do("menu main_action_settings");
		var screen = phone.Do("tap llCategoryTagsDownloads");
		Assert.Contains("tvPath TextView \"/Pictures/Booru Nav\"", screen);
		phone.Do("check save_media_to_downloads_folder_checkbox on");
		phone.Do("menu miSave");
		ProfileTests.SettingsFile(phone, "\"smtdf\":true");
		phone.Do("menu main_action_settings");
		screen = phone.Do("show");
		// After the downloads folder is chosen, the storage list shows the Download path with the
		// default option off. Tapping row 0 turns it on.
		Assert.Contains("rbIsDefault RadioButton [ ]", screen);
		Assert.Contains("tvPath TextView \"/Download/Booru Nav\"", screen);
		Assert.Contains("rbIsDefault RadioButton [x]", phone.Do("tap lv_storage_devices/0"));
		phone.Do("menu miSave");
		ProfileTests.SettingsFile(phone, "external/Download/Booru Nav\"");
	}

	[Fact]
	public void TheStoreAsksForPricesButStaysUnpaid()
	{
		using var phone = new Device();
		phone.StartToMain();
		// The billing record may come after the screen prints, so it is waited for separately.
		if (!phone.Do("menu main_action_settings").Contains("billing: prices asked: plus_monthly"))
			phone.WaitFor("billing: prices asked: plus_monthly", 10);
		var screen = phone.Do("tap llCategoryGeneral");
		// With no purchase made, the paid options stay disabled.
		Assert.Contains("default_paid CheckBox [x] \"Reduce speed restrictions\" (disabled)", screen);
		Assert.Contains("textview_use_caching_for_improved_performance_title CheckBox [ ] \"Use caching for improved performance\" (disabled)", screen);
		screen = phone.Do("tap llCategorySupport");
		Assert.Contains("buttonPlusMonthlySubscription Button \"-\"", screen);
		// The purchase record can also come late. It reports "not completed", so no subscription
		// becomes active.
		if (!phone.Do("tap buttonPlusMonthlySubscription").Contains("billing: purchase plus_monthly not completed"))
			phone.WaitFor("billing: purchase plus_monthly not completed", 10);
		screen = phone.Do("tap llCategoryAbout");
		Assert.Contains("subscriptions LinearLayout", screen);
		Assert.DoesNotContain("subscription_active ", screen);
		Assert.Matches("tv_version TextView \"Booru Nav [^Z]", screen);
	}
}
