using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace BooruNav.Tests;

/// <summary>Registering a device for sync and the sync settings. Every test signs in as the same
/// stand-in user (the app opens the login page itself), so assertions allow for devices and settings left by others.</summary>
public class SyncTests
{
	/// <summary>What the stand-in holds at the URL (relative ones under the backend), asked as the device's session.</summary>
	internal static JsonNode Backend(Device device, string url)
	{
		using var saved = new GZipStream(File.OpenRead(Path.Combine(device.Folder, "files", "___as")), CompressionMode.Decompress);
		using var http = new HttpClient();
		http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JsonNode.Parse(saved)["accessToken"]);
		return JsonNode.Parse(http.GetStringAsync(url.StartsWith("https:") ? url : "https://app.example/api/booru-nav/" + url).GetAwaiter().GetResult());
	}

	/// <summary>Asks again every half second until the condition holds; fails with the message after the seconds.</summary>
	internal static void Until(Func<bool> condition, int seconds, string message)
	{
		for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); Thread.Sleep(500))
			Assert.True(DateTime.UtcNow < end, message);
	}

	/// <summary>From the main grid, signed in: the drawer's Sync settings, a new device of that name, its sync settings.</summary>
	internal static string RegisterNewDevice(Device device, string name)
	{
		device.Do("menu home");
		device.Do("menu action_menu_item_sync_settings");
		Assert.Contains("tvMatchKind TextView \"New device\"", Row(device.WaitFor("\"Do not sync\"", 30), 0));
		device.Do("item rvSyncDeviceItems 0");
		device.WaitFor("screen: SyncDeviceActivity");
		device.Do("type etName " + name);
		device.Do("menu action_startRegister");
		return device.WaitFor("tvName TextView \"" + name + "\"", 30);
	}

	/// <summary>The lines of row N of the device list.</summary>
	static string Row(string screen, int n) => Regex.Match(screen, $@"#{n} LinearLayout\n(?: {{8}}.*\n)*").Value;

	/// <summary>The number of the first row of the device list showing all the texts.</summary>
	static int RowWith(string screen, params string[] texts) => Enumerable.Range(0, 30).First(n => texts.All(Row(screen, n).Contains));

	[Fact]
	public void NewDeviceTakesANameRegistersAndIsOfferedAsMatchingLater()
	{
		using var device = new Device();
		device.StartToMain();
		LoginTests.LogIn(device);
		device.Do("menu action_menu_item_sync_settings");
		var list = device.WaitFor("\"Do not sync\"", 30);
		Assert.Contains("screen: SyncSetupActivity", list);
		Assert.Contains("tvMatchKind TextView \"New device\"", Row(list, 0));
		Assert.Contains("tvName TextView \"Anonymous device\"", list);
		device.Do("item rvSyncDeviceItems 0");
		device.WaitFor("screen: SyncDeviceActivity");

		// An empty name is refused, by Register and by the keyboard's Done.
		device.Do("type etName ");
		device.Do("menu action_startRegister");
		device.Do("ime etName Done");
		Assert.Contains("screen: SyncDeviceActivity", device.Do("wait 2"));
		device.Do("type etName Phone register");
		device.Do("menu action_startRegister");
		Assert.Contains("screen: SyncSettingsActivity", device.WaitFor("tvName TextView \"Phone register\"", 30));
		var registered = Backend(device, "user/device");
		Assert.Equal("Phone register", (string)registered["n"]);

		// Signed out and in again, the list offers this device as the matching one; choosing it logs the device in.
		device.Do("back");
		device.Do("menu home");
		device.Do("menu action_menu_item_logout");
		device.Do("menu action_menu_item_logout");
		LoginTests.LogIn(device);
		device.Do("menu action_menu_item_sync_settings");
		list = device.WaitFor("\"Do not sync\"", 30);
		int row = RowWith(list, "Matching device");
		Assert.Contains("tvName TextView \"Phone register\"", Row(list, row));
		device.Do($"item rvSyncDeviceItems {row}");
		device.WaitFor("screen: SyncSettingsActivity", 30);
		device.WaitFor("tvName TextView \"Phone register\"", 10);
		Assert.Equal((long)registered["i"], (long)Backend(device, "user/device")["i"]);
	}

	[Fact]
	public void BackFromTheSyncScreensLeavesTheListUsableAndTheNextStartRestoring()
	{
		string folder;
		using (var device = new Device())
		{
			device.StartToMain();
			LoginTests.LogIn(device);
			device.Do("menu action_menu_item_sync_settings");
			device.WaitFor("\"Do not sync\"", 30);
			device.Do("item rvSyncDeviceItems 0");
			device.WaitFor("screen: SyncDeviceActivity");
			device.Do("back");
			device.WaitFor("screen: SyncSetupActivity");
			device.Do("item rvSyncDeviceItems 0");
			device.WaitFor("screen: SyncDeviceActivity", 10);
			device.Do("back");
			device.Do("back");

			// The sync screens that were left keep no screen opened later from being saved.
			device.WaitFor("#3 FrameLayout");
			device.Do("item main_rv 3");
			device.WaitFor("stack: MainActivity > PostActivity");
			device.Do("wait 8");
			folder = device.Folder;
		}
		using var restoring = new Device(folder);
		restoring.WaitFor("Remember my choice");
		restoring.Do("tap btnPromptAction1");
		restoring.WaitFor("screen: PostActivity [up]  (stack: MainActivity > PostActivity)");
	}

	[Fact]
	public void SyncChoicesAreStoredAndAnAppSettingReachesASecondDevice()
	{
		using var phone = new Device();
		phone.StartToMain();
		LoginTests.LogIn(phone);
		var screen = RegisterNewDevice(phone, "Phone sync");
		Assert.Matches("tvSyncStatus TextView \"\\w", screen);
		phone.Do("check swSyncDeviceSettings off");
		phone.Do("check swSyncAppSettings on");
		phone.Do("check swSyncFavoritePosts on");
		phone.Do("menu action_goBackAndSave");
		var choices = Backend(phone, "sync-settings");
		Assert.Equal((true, false, true), ((bool)choices["as"], (bool)choices["ds"], (bool)choices["fp"]));
		phone.Do("menu home");
		phone.Do("menu action_menu_item_sync_settings");
		screen = phone.WaitFor("tvName TextView \"Phone sync\"");
		Assert.Contains("swSyncDeviceSettings Switch [ ]", screen);
		Assert.Contains("swSyncAppSettings Switch [x]", screen);
		phone.Do("back");

		// A second device that syncs app settings, registered before the first upload; there the phone is offered as similar.
		using var tablet = new Device();
		tablet.StartToMain();
		LoginTests.LogIn(tablet);
		tablet.Do("menu action_menu_item_sync_settings");
		RowWith(tablet.WaitFor("\"Do not sync\"", 30), "tvName TextView \"Phone sync\"", "Similar device");
		tablet.Do("back");
		RegisterNewDevice(tablet, "Tablet sync");
		tablet.Do("menu action_goBackAndSave");
		JsonNode AppSettings() => Backend(phone, "settings").AsArray().Where(e => ((int)e["t"] & 1) != 0).MaxBy(e => (long)e["u"]);

		// An app setting changed on the tablet is pushed to the stand-in (every 47 s)...
		tablet.Do("menu main_action_settings");
		tablet.Do("tap llCategoryTagsDownloads");
		tablet.Do("check group_tags_by_type_checkbox off");
		tablet.Do("menu miSave");
		Until(() => AppSettings() is { } first && !(bool)first["j"]["gtbt"], 120, "the tablet's app setting did not reach the stand-in");

		// ...then one changed on the phone goes into the same entry, and the tablet takes it.
		phone.Do("menu main_action_settings");
		Assert.Contains("auto_loop_videos_switch Switch", phone.Do("tap llCategoryViewer"));
		bool loop = phone.Screen.Contains("auto_loop_videos_switch Switch [x]");
		phone.Do($"check auto_loop_videos_switch {(loop ? "off" : "on")}");
		phone.Do("menu miSave");
		Until(() => (bool)AppSettings()["j"]["alv"] == !loop, 120, "the changed app setting did not reach the stand-in");
		Assert.Single(Backend(phone, "settings").AsArray(), e => (bool)e["g"] && ((int)e["t"] & 1) != 0);
		Until(() =>
		{
			tablet.Do("menu main_action_settings");
			var viewer = tablet.Do("tap llCategoryViewer");
			tablet.Do("back");
			return viewer.Contains($"auto_loop_videos_switch Switch [{(loop ? " " : "x")}]");
		}, 90, "the phone's app setting did not reach the tablet");

		// Unlinking logs the tablet out.
		tablet.Do("menu home");
		tablet.Do("menu action_menu_item_sync_settings");
		tablet.WaitFor("btnUnlinkDevice");
		Assert.Contains("Do you want to unlink the device?", tablet.Do("tap btnUnlinkDevice"));
		tablet.Do("dialog OK");
		tablet.Do("menu home");
		tablet.WaitFor("action_menu_item_login \"Log in\"", 10);
	}
}
