using System.Text.RegularExpressions;
using Xunit;
using static BooruNav.Tests.SearchTests;

namespace BooruNav.Tests;

/// <summary>Viewing a post's tags and searching from them.</summary>
public class ViewTagsTests
{
	[Fact]
	public void PostTagsAreGroupedByTypeAndAcceptedOnesReSearchTheGrid()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("tap main_rv/0");
		device.WaitFor("screen: PostActivity");
		device.Do("menu post_item_view_tags");
		// Types come from the tag bundle (the site's posts carry none): each group's header, then its tags.
		var screen = device.WaitFor("- TextView \"Artist\"");
		Assert.Matches(@"- TextView ""Copyright""\s+#\d+ LinearLayout\s+- Button ""(original|blue sky academy|star garden|mecha force)""", screen);
		Assert.Matches(@"- TextView ""Artist""\s+#\d+ LinearLayout\s+- Button ""(aoi kaze|hoshino mika|kuro neko studio|midori ink|tanaka ren|yuki sora)""", screen);
		// Captures the first three buttons under General, so a, b and c are whatever the post's
		// first general tags happen to be.
		var general = Regex.Match(screen, @"- TextView ""General""\s+#\d+ LinearLayout\s+- Button ""([^""]+)""\s+#\d+ LinearLayout\s+- Button ""([^""]+)""\s+#\d+ LinearLayout\s+- Button ""([^""]+)""");
		Assert.True(general.Success, screen);
		string a = general.Groups[1].Value, b = general.Groups[2].Value, c = general.Groups[3].Value;
		TapTag(device, "lvTags", a);
		TapTag(device, "lvTags", b);
		// Tapping b again with option 0 turns it into an excluded tag, shown as "-b".
		Assert.Contains($"Button \"-{b}\"", TapTag(device, "lvTags", b, 0));
		TapTag(device, "lvTags", c);
		TapTag(device, "lvTags", c, 2);
		device.Do("menu menu_accept");
		// Accepting returns to MainActivity as the only screen on the stack.
		Assert.Contains("(stack: MainActivity)", device.WaitFor("screen: MainActivity"));
		Stored(device, a, "-" + b);
		// The grid, scrolled to its end, must hold as many posts as SearchTests expects for a and
		// not b.
		Assert.Equal(Expected(0, a, "-" + b), Count(ToEnd(device)));
	}
}
