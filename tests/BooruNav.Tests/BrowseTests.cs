using Xunit;
using static BooruNav.Tests.SearchTests;

namespace BooruNav.Tests;

/// <summary>Browsing the main grid and the super-safe filter of the default Safebooru profile.</summary>
public class BrowseTests
{
	[Fact]
	public void GridPagesWhileScrollingToTheEndAndShowsTheSiteError()
	{
		using var device = new Device();
		device.WaitFor("btnPromptAction2");
		device.Do("tap btnPromptAction2");
		PostTests.WaitForMatch(device, @"main_tv_paginator_status TextView ""Page \d+/\d+\+""");
		device.WaitFor("ThreadSafeImageView img=bitmap");
		device.Do("wait 3");
		// The first pages stop coming until the user nears their end.
		int total = Expected(0);
		Assert.InRange(Count(device.Do("show")), 1, total - 1);
		var end = ToEnd(device);
		Assert.Equal(total, Count(end));
		Assert.Matches(@"""Page (\d+)/\1""", end);

		Search(device, "stub_error");
		Assert.Equal(0, Count(device.WaitFor("main_tv_status_message TextView \"Safebooru answered 500 (Internal Server Error).\"")));
	}

	[Fact]
	public void SuperSafeFilterHidesPostsWithTheForbiddenTagsOfTheCodeAndTheNewsData()
	{
		using var device = new Device();
		device.StartToMain();
		// safebooru.org serves both: "choker" is on the code's own list, "wet clothes" on the news data's list for the site.
		foreach (var tag in new[] { "choker", "wet_clothes" })
		{
			Assert.NotEmpty(SiteTags(tag));
			Search(device, tag);
			Assert.Equal(0, Count(ToEnd(device)));
		}
		Search(device, "sky");
		Assert.Equal(Expected(0, "sky"), Count(ToEnd(device)));
	}
}
