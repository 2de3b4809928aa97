using System.Text.RegularExpressions;
using Xunit;

namespace BooruNav.Tests;

/// <summary>Booru profiles from the settings' profile picker and the user-generated-content agreement.</summary>
public class ProfileTests
{
	/// <summary>Opens settings from the main grid with the General category (the profile picker) shown.</summary>
	public static string OpenProfiles(Device phone) =>
		phone.Do("menu main_action_settings").Contains("spinner_selected_profile") ? phone.Screen : phone.Do("tap llCategoryGeneral");

	/// <summary>Real profiles in the picker, which adds four rows: blank, add, edit, delete.</summary>
	static int Profiles(string screen) => int.Parse(Regex.Match(screen, @"spinner_selected_profile Spinner sel=\d+ of (\d+)").Groups[1].Value) - 4;

	/// <summary>On the profile screen: types a name and a site, runs the check and waits for it to end.</summary>
	public static string Check(Device phone, string name, string site)
	{
		phone.Do($"type etSiteName {name}");
		phone.Do($"type etUseURL {site}");
		phone.Do("tap btnCompatibilityCheck");
		var end = DateTime.UtcNow.AddSeconds(90);
		while (!Regex.IsMatch(phone.Do("show"), "tvStatus TextView \"(OK|FAILED)\"") && DateTime.UtcNow < end)
			Thread.Sleep(300);
		return phone.Screen;
	}

	/// <summary>From the main grid: adds a profile for the site (agreeing when asked), selects it and saves.</summary>
	public static string AddAndSelect(Device phone, string name, string site)
	{
		int profiles = Profiles(OpenProfiles(phone));
		if (phone.Do($"select spinner_selected_profile {profiles + 1}").Contains("btnYesIAgree"))
			phone.Do("tap btnYesIAgree");
		Assert.Contains("tvStatus TextView \"OK\"", Check(phone, name, site));
		phone.Do("menu action_profile_save");
		phone.Do($"select spinner_selected_profile {profiles}");
		phone.Do("menu miSave");
		// Settings reopened before the queued save ends would start from the older copy.
		SettingsFile(phone, $"\"SelectedBooruProfileIndex\":{profiles}");
		return phone.WaitFor($"main_tb Toolbar \"{name}\"");
	}

	/// <summary>Waits until the app's stored settings (or another of its data files) hold, or no longer hold, a text; returns them.</summary>
	public static string SettingsFile(Device phone, string text, bool holds = true, string file = "Settings.json")
	{
		file = Path.Combine(phone.Folder, "files", "Data", file);
		var end = DateTime.UtcNow.AddSeconds(20);
		string json;
		while ((json = File.Exists(file) ? File.ReadAllText(file) : "").Contains(text) != holds && DateTime.UtcNow < end)
			Thread.Sleep(300);
		Assert.True(json.Contains(text) == holds, $"{Path.GetFileName(file)} {(holds ? "lacks" : "holds")} {text}:\n{json}");
		return json;
	}

	/// <summary>The image address of the grid's first post, copied from its post screen.</summary>
	public static string FirstPostLink(Device phone)
	{
		phone.WaitFor("ThreadSafeImageView img=bitmap");
		if (!phone.Do("item main_rv 0").Contains("screen: PostActivity"))
			return "";
		var link = Regex.Match(phone.Do("menu post_item_copy_link"), @"clipboard: (\S+)").Groups[1].Value;
		phone.Do("back");
		return link;
	}

	[Fact]
	public void NewProfileAsksForTheAgreementThenIsCheckedSavedSelectedAndBrowsed()
	{
		using var phone = new Device();
		phone.StartToMain();
		OpenProfiles(phone);
		Assert.Contains("screen: UserGeneratedContentAgreementActivity", phone.Do("select spinner_selected_profile 2"));
		Assert.Contains("action_profile_save \"Save\" (disabled)", phone.Do("tap btnYesIAgree"));
		var screen = Check(phone, "Kona", "Konachan.test");
		Assert.Contains("tvStatus TextView \"OK\"", screen);
		Assert.Matches("ivSiteFavico ImageView img=bitmap .*-favicon.ico", screen);
		Assert.Matches("action_profile_save \"Save\"\r?\n", screen);
		phone.Do("menu action_profile_save");
		Assert.Contains("TextView \"Kona\"", phone.Do("select spinner_selected_profile 1"));
		Assert.Contains("content_filter_sf_show_safe_switch", phone.Screen);
		phone.Do("menu miSave");
		phone.WaitFor("main_tb Toolbar \"Kona\"");
		phone.WaitFor("ThreadSafeImageView img=bitmap");
		Assert.StartsWith("https://konachan.test/", FirstPostLink(phone));
		var json = SettingsFile(phone, "\"f\":\"konachan.test\"");
		Assert.Contains("\"t\":\"Konachan\"", json);
		Assert.Contains("\"uahbs\":true", json);
	}

	[Fact]
	public void CheckFailsForUnknownAndUnreachableSitesAndShowsADeniedSitesRefusal()
	{
		using var phone = new Device();
		phone.StartToMain();
		OpenProfiles(phone);
		phone.Do("select spinner_selected_profile 2");
		phone.Do("tap btnYesIAgree");
		foreach (var site in new[] { "nowhere.test", "app.example" })
		{
			var screen = Check(phone, "X", site);
			Assert.Contains("tvStatus TextView \"FAILED\"", screen);
			Assert.Contains("action_profile_save \"Save\" (disabled)", screen);
		}
		Assert.Contains("tvErrorMessage TextView \"The owners of denied.test don't allow third-party apps", Check(phone, "X", "denied.test"));
		Assert.Contains("tvStatus TextView \"FAILED\"", phone.Screen);
	}

	[Fact]
	public void EditAndDeleteActOnTheSelectedProfile()
	{
		using var phone = new Device();
		phone.StartToMain();
		AddAndSelect(phone, "Kona", "konachan.test");
		OpenProfiles(phone);
		var screen = phone.Do("select spinner_selected_profile 4");
		Assert.Contains("etSiteName EditText \"Kona\"", screen);
		Assert.Contains("etUseURL EditText \"konachan.test\" (disabled)", screen);
		phone.Do("type etSiteName Kona Two");
		Assert.Contains("TextView \"Kona Two\"", phone.Do("menu action_profile_save"));
		SettingsFile(phone, "\"n\":\"Kona Two\"");
		screen = phone.Do("select spinner_selected_profile 5");
		Assert.Contains("spinner_selected_profile Spinner sel=0 of 5", screen);
		Assert.Contains("TextView \"Safebooru\"", screen);
		phone.Do("menu miSave");
		phone.WaitFor("main_tb Toolbar \"Safebooru\"");
		SettingsFile(phone, "konachan.test", holds: false);
	}

	[Fact]
	public void RefusingTheAgreementKeepsTheDefaultSafebooru()
	{
		using var phone = new Device();
		phone.StartToMain();
		OpenProfiles(phone);
		// The blank row and "<Delete selected profile>" are no site: neither asks for the agreement.
		Assert.Contains("spinner_selected_profile Spinner sel=0 of 5", phone.Do("select spinner_selected_profile 1"));
		Assert.Contains("spinner_selected_profile Spinner sel=0 of 5", phone.Do("select spinner_selected_profile 4"));
		phone.Do("select spinner_selected_profile 2");
		var screen = phone.Do("tap btnNoIRefuse");
		Assert.Contains("screen: SettingsActivity", screen);
		Assert.Contains("spinner_selected_profile Spinner sel=0 of 5", screen);
		Assert.Contains("TextView \"Safebooru\"", screen);
		Assert.Contains("\"uahbs\":false", SettingsFile(phone, "\"n\":\"Safebooru\""));
		Assert.Contains("screen: UserGeneratedContentAgreementActivity", phone.Do("select spinner_selected_profile 2"));
	}
}
