using Xunit;

namespace BooruNav.Tests;

/// <summary>Favourites on a post and the favourites gallery. The star shows on by its dimmed icon.</summary>
public class FavouriteTests
{
	/// <summary>
	/// Screen-dump text of the star in its favourited state; tests look for it in or out of
	/// device.Screen.
	/// </summary>
	const string Favourited = "post_item_favorite \"Favorite\" icon alpha=160";

	/// <summary>The post ids the stand-in's favourites service holds for the device's user.</summary>
	static List<long> Favourites(Device device)
	{
		const string services = "https://services.example/api/booru-nav/supporter/";
		// Only the first gallery in "g" is read; its "i" and "o" values are passed back as g and
		// o, and r=7 sets all three Standard rating flags (1, 2 and 4), so no rating is filtered
		// out.
		var gallery = SyncTests.Backend(device, services + "galleries/short-info")["g"][0];
		var posts = SyncTests.Backend(device, $"{services}favorites?g={gallery["i"]}&o={gallery["o"]}&p=0&r=7").AsArray();
		return posts.Select(p => (long)p["p"]).ToList();
	}

	static string FavouriteTap(Device device) => device.Do("menu post_item_favorite");

	/// <summary>Taps thumbnail N (again while the grid still binds it) until its post shows with its menu.</summary>
	static string OpenPost(Device device, int n)
	{
		SyncTests.Until(() => device.Do($"item main_rv {n}").Contains("screen: PostActivity"), 30, "the post did not open");
		return device.WaitFor("post_item_favorite");
	}

	[Fact]
	public void FavouriteNeedsLoginSyncAndItsChoiceThenIsKeptMarkedAndRemoved()
	{
		using var phone = new Device();
		phone.StartToMain();
		OpenPost(phone, 2);
		// Each later tap shows the next blocking message, so these steps must stay in this order.
		Assert.Contains("toast: \"Please log-in and enable Sync to save Favorites!\"", FavouriteTap(phone));
		phone.Do("back");
		LoginTests.LogIn(phone);
		phone.Do("back");
		OpenPost(phone, 2);
		Assert.Contains("toast: \"Please enable Sync to save Favorites!\"", FavouriteTap(phone));
		phone.Do("back");
		SyncTests.RegisterNewDevice(phone, "Phone favourites");
		phone.Do("check swSyncFavoritePosts off");
		phone.Do("menu action_goBackAndSave");
		OpenPost(phone, 2);
		Assert.Contains("toast: \"Please allow Sync to save Favorites!\"", FavouriteTap(phone));
		// A refused tap must leave the star off.
		Assert.DoesNotContain(Favourited, phone.Screen);
		phone.Do("back");
		phone.Do("menu home");
		phone.Do("menu action_menu_item_sync_settings");
		phone.WaitFor("swSyncFavoritePosts");
		phone.Do("check swSyncFavoritePosts on");
		phone.Do("menu action_goBackAndSave");

		// Snapshot taken first so the set difference below yields the new id; Assert.Single fails
		// if zero or several ids were added.
		var before = Favourites(phone);
		OpenPost(phone, 2);
		Assert.Contains("tvOperationMessage TextView \"Saving favorite", FavouriteTap(phone));
		Assert.Contains(Favourited, phone.Screen);
		SyncTests.Until(() => Favourites(phone).Count > before.Count, 10, "the favourite did not reach the stand-in");
		var added = Assert.Single(Favourites(phone).Except(before));

		// A second device of the user gets the mark through check-if-present; removing there takes a second tap.
		using var tablet = new Device();
		tablet.StartToMain();
		LoginTests.LogIn(tablet);
		tablet.Do("back");
		SyncTests.RegisterNewDevice(tablet, "Tablet favourites");
		tablet.Do("menu action_goBackAndSave");
		OpenPost(tablet, 2);
		// The mark comes from the service, not from a tap, so this waits for it.
		tablet.WaitFor(Favourited, 30);
		// On a favourited post the first tap only asks for confirmation; the next check proves
		// nothing was removed yet.
		Assert.Contains("tvOperationMessage TextView \"Please confirm remove favorite", FavouriteTap(tablet));
		Assert.Contains(added, Favourites(tablet));
		Assert.Contains("tvOperationMessage TextView \"Removing favorite", FavouriteTap(tablet));
		Assert.DoesNotContain(Favourited, tablet.Screen);
		SyncTests.Until(() => !Favourites(tablet).Contains(added), 10, "the removed favourite is still held");
	}

	[Fact]
	public void DrawerFavoritesShowsTheFavouritedPostsByDateAndOpensThem()
	{
		using var device = new Device();
		device.StartToMain();
		LoginTests.LogIn(device);
		device.Do("back");
		SyncTests.RegisterNewDevice(device, "Phone gallery");
		device.Do("menu action_goBackAndSave");
		device.Do("wait 2");
		OpenPost(device, 3);
		// Tapping only when the star is off keeps the post favourited; on a favourited post a tap
		// would start the remove confirmation instead.
		if (!device.Screen.Contains(Favourited)) FavouriteTap(device);
		device.Do("back");
		device.Do("menu home");
		device.Do("menu action_menu_item_favorites");
		device.WaitFor("screen: GalleryActivity", 30);
		var gallery = device.WaitFor("ThreadSafeImageView img=bitmap", 30);
		Assert.Contains("toolbar Toolbar \"Favorites\"", gallery);
		// The first header of the gallery is a relative date bucket or a month and year.
		Assert.Matches(@"#0 TextView ""(Today|Yesterday|\w+day|Last week|This month|\w+ \d{4})""", gallery);
		device.Do("item rvImages 1");
		var post = device.WaitFor("screen: PostActivity");
		Assert.Contains("(stack: MainActivity > GalleryActivity > PostActivity)", post);
		Assert.Contains(Favourited, post);
	}
}
