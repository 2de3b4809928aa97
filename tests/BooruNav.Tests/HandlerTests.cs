/*
 * Each case adds a profile for the site, checks from the stored settings that the site check
 * picked the expected handler kind, and searches for "cat". It then waits until the grid's first
 * post links to the newest cat post that genericone.test's XML API lists. The "Denied" case ends
 * earlier, at the refusal message.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace BooruNav.Tests;

/// <summary>Every booru handler kind against its stand-in site, through the profile check and a tag search.</summary>
public class HandlerTests
{
	[Theory]
	[InlineData("Safebooru", "safebooru.org")]
	[InlineData("GenericOne", "genericone.test")]
	[InlineData("Konachan", "konachan.test")]
	[InlineData("E621v2", "e621v2.test")]
	[InlineData("E621", "e621.test")]
	[InlineData("Danbooru", "danbooru.test")]
	[InlineData("DanbooruEx", "danbooruex.test")]
	[InlineData("Derpibooru", "derpibooru.test")]
	[InlineData("Rails", "rails.test")]
	[InlineData("Cure", "cure.test")]
	[InlineData("Cursor", "cursor.test")]
	[InlineData("IBSearch", "ibsearch.test")]
	[InlineData("BooruOrgHTML", "booruorghtml.test")]
	[InlineData("BooruUsHTML", "booruushtml.test")]
	[InlineData("Shimmie2HTML", "shimmie2html.test")]
	[InlineData("Denied", "denied.test")]
	public async Task HandlerIsFoundAndParsesTheSitesPostsForATag(string handler, string site)
	{
		using var phone = new Device();
		phone.StartToMain();
		// A denied site never reaches "OK", so AddAndSelect's assertion would fail. Instead the
		// picker's add row (2) is chosen, the agreement accepted, and only the check's error
		// message is asserted.
		if (handler == "Denied")
		{
			ProfileTests.OpenProfiles(phone);
			phone.Do("select spinner_selected_profile 2");
			phone.Do("tap btnYesIAgree");
			Assert.Contains($"tvErrorMessage TextView \"The owners of {site} don't allow", ProfileTests.Check(phone, "X", site));
			return;
		}
		ProfileTests.AddAndSelect(phone, handler, site);
		// The profile's "t" value names the handler kind the check settled on, so this wait fails
		// if another kind was detected.
		ProfileTests.SettingsFile(phone, $"\"t\":\"{handler}\"");
		phone.Do("menu main_action_set_tags");
		phone.Do("type actvAddTagsAddNewTag cat");
		phone.Do("tap btnAddTagsAdd");
		phone.Do("menu miConfirm");
		// The newest post tagged cat (a general one, shown by every default filter), named by its file's md5, read through another site's API.
		using var http = new HttpClient();
		var newest = Regex.Match(await http.GetStringAsync("https://genericone.test/index.php?page=dapi&s=post&q=index&limit=1&tags=cat"), "md5=\"([0-9a-f]{32})\"").Groups[1].Value;
		var end = DateTime.UtcNow.AddSeconds(60);
		// FirstPostLink returns "" when the tap did not open a post screen, so the loop retries
		// every 500 ms for up to 60 seconds.
		while (!ProfileTests.FirstPostLink(phone).Contains(newest) && DateTime.UtcNow < end)
			Thread.Sleep(500);
		Assert.Contains(newest, ProfileTests.FirstPostLink(phone));
	}
}
