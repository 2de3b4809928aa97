using Xunit;

namespace BooruNav.Tests;

/// <summary>Logging in and out from the drawer.</summary>
public class LoginTests
{
	/// <summary>From the main grid to the drawer of a signed-in user (the stand-in's login page signs in as "tester").</summary>
	internal static string LogIn(Device device)
	{
		device.Do("menu home");
		device.WaitFor("action_menu_item_login \"Log in\"", 10);
		// The stand-in signs the request in as the WebView opens login?r=, so polling may close the screen before it prints.
		var screen = device.Do("menu action_menu_item_login");
		Assert.True(screen.Contains("screen: LoginActivity") || !screen.Contains("action_menu_item_login \"Log in\""), screen);
		device.WaitFor("screen: MainActivity", 30);
		device.Do("menu home");
		return device.WaitFor("main_tv_username TextView \"tester\"", 30);
	}

	[Fact]
	public void LoginFillsTheDrawerAndDoubleTappedLogoutEmptiesIt()
	{
		using var device = new Device();
		device.StartToMain();
		var drawer = LogIn(device);
		Assert.Contains("main_tv_kind TextView \"Standard user\"", drawer);
		Assert.Matches(@"main_tsiv_profile_picture ThreadSafeImageView img=bitmap \d+x\d+ https://app.example/avatars/\d+\.png", drawer);
		Assert.Matches(@"main_tsiv_profile_header ThreadSafeImageView img=bitmap \d+x\d+ https://app.example/avatars/\d+-header\.png", drawer);
		Assert.Contains("action_menu_item_favorites \"Favorites\"", drawer);
		Assert.Contains("action_menu_item_sync_settings \"Sync settings\"", drawer);
		Assert.Contains("action_menu_item_logout \"Log out\"", drawer);
		Assert.DoesNotContain("action_menu_item_login", drawer);

		// One tap only warns; the second within a second logs out.
		Assert.Contains("Double tap \"Logout\" button to confirm logout", device.Do("menu action_menu_item_logout"));
		device.Do("menu home");
		Assert.Contains("main_tv_username TextView \"tester\"", device.Screen);
		device.Do("menu action_menu_item_logout");
		device.Do("menu home");
		drawer = device.WaitFor("action_menu_item_login \"Log in\"", 10);
		Assert.Contains("main_tv_kind TextView \"Anonymous user\"", drawer);
		Assert.DoesNotContain("action_menu_item_logout", drawer);
		Assert.False(File.Exists(Path.Combine(device.Folder, "files", "___usi")));
	}

	[Fact]
	public void LoginWithTheSignInServerDownShowsErrorAndRetryWorks()
	{
		using var device = new Device();
		device.StartToMain();
		// Only servers this run started can be taken down (CI); a shared server on 443 stays up.
		if (!Servers.TryStop()) return;
		try
		{
			device.Do("menu home");
			device.Do("menu action_menu_item_login");
			var screen = device.WaitFor("tvErrorMessage TextView \"Failed to reach the server!", 30);
			Assert.Contains("btnRetry Button", screen);
		}
		finally { Servers.EnsureUp(); }
		device.Do("tap btnRetry");
		device.WaitFor("screen: MainActivity", 30);
		Assert.Contains("main_tv_username TextView \"tester\"", device.Do("menu home"));
	}
}
