using System.Text.RegularExpressions;
using Xunit;

namespace BooruNav.Tests;

/// <summary>The post viewer, sharing a link and wallpapers.</summary>
public class PostTests
{
	/// <summary>Grid positions of the stand-in's special safebooru.org posts (newest first): its video and its slowly loading sample.</summary>
	internal const int VideoPost = 15, SlowSamplePost = 13;

	/// <summary>Looks at the screen (the last one shown first, as records show once) until <paramref name="pattern"/>
	/// matches; fails with the last screen otherwise.</summary>
	internal static Match WaitForMatch(Device device, string pattern, int seconds = 60)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		Match m = Regex.Match(device.Screen, pattern);
		while (!m.Success && !(m = Regex.Match(device.Do("show"), pattern)).Success)
		{
			if (DateTime.UtcNow > end) Assert.Fail($"/{pattern}/ not shown within {seconds}s; screen:\n{device.Screen}");
			Thread.Sleep(300);
		}
		return m;
	}

	/// <summary>Pattern of a shown pager page whose larger image has loaded over its thumbnail; group 1 is that image's size.</summary>
	internal static string Loaded(int page) => $@"page {page} \(shown\) FrameLayout\s+- ThreadSafeImageView img=bitmap \S+\s+- ThreadSafeImageView img=bitmap (\S+)";

	[Fact]
	public void ThumbnailOpensThePostToFlipTapZoomAndPlayVideo()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("tap main_rv/0");
		WaitForMatch(device, Loaded(0));
		Assert.Matches(@"tvPaginatorStatus TextView ""Post 1/\d+\+ \(Page 1\)""", device.Screen);

		Assert.DoesNotContain("tvPaginatorStatus", device.Do("tap vpImageFlipViewer/0"));
		Assert.DoesNotContain("toolbar Toolbar", device.Screen);
		device.Do("wait 1");
		Assert.Contains("tvPaginatorStatus", device.Do("tap vpImageFlipViewer/0"));

		Assert.Contains("\"Post 2/", device.Do("select vpImageFlipViewer 1"));
		WaitForMatch(device, Loaded(1));
		Assert.Contains("\"Post 1/", device.Do("select vpImageFlipViewer 0"));

		// A video post: the player controls follow the player's state.
		WaitForMatch(device, @"page=\d+ of ([2-9]\d|\d{3})");
		device.Do($"select vpImageFlipViewer {VideoPost}");
		WaitForMatch(device, @"btnPause ImageButton[\s\S]*sbCurrentTime SeekBar \d+/12\s+tvToTime TextView ""00:12""");
		Assert.Contains("ivContentType ImageView img=VideoIconEtheron", device.Screen);
		device.Do("tap btnPause");
		var paused = WaitForMatch(device, @"btnPlay ImageButton[\s\S]*tvCurrentTime TextView ""00:(\d\d)""").Groups[1].Value;
		Thread.Sleep(1500);
		Assert.Contains($"tvCurrentTime TextView \"00:{paused}\"", device.Do("show"));
		device.Do("tap btnForward");
		WaitForMatch(device, $@"tvCurrentTime TextView ""00:{Math.Min(int.Parse(paused) + 5, 12):00}""", 5);
		Assert.Contains("btnSound", device.Screen);
		Assert.Contains("btnMute", device.Do("tap btnSound"));
		device.Do("select sbCurrentTime 2");
		WaitForMatch(device, @"tvCurrentTime TextView ""00:02""", 5);
		device.Do("tap btnPlay");
		WaitForMatch(device, @"btnPause ImageButton[\s\S]*tvCurrentTime TextView ""00:0[3-9]""", 10);

		// Once the posts stop coming, flipping to the last one loads the next pages.
		int count = 0;
		for (int last = -1; count != last; Thread.Sleep(3000))
			(last, count) = (count, int.Parse(Regex.Match(device.Do("show"), @"page=\d+ of (\d+)").Groups[1].Value));
		device.Do($"select vpImageFlipViewer {count - 1}");
		WaitForMatch(device, $@"page={count - 1} of (?!{count}\b)\d+");

		var zoomed = device.Do($"doubletap vpImageFlipViewer/{count - 1}");
		Assert.Contains("post_content_horizontal HorizontalScrollView", zoomed);
		Assert.DoesNotContain("vpImageFlipViewer PostFlipViewer", zoomed);
		// Zooming in and back by double taps leaves the overlays as they were (the zoom view takes its second double tap).
		device.Do("doubletap post_content_horizontal");
		var unzoomed = device.Do("doubletap post_content_horizontal");
		Assert.Contains("vpImageFlipViewer PostFlipViewer", unzoomed);
		Assert.Contains("toolbar Toolbar", unzoomed);
		Assert.Contains("tvPaginatorStatus", unzoomed);
	}

	[Fact]
	public void ShareHandsOverTheSmartTextAndCopyPutsTheUrlOnTheClipboard()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("tap main_rv/0");
		device.Do("menu post_item_share_link");
		var share = WaitForMatch(device, @"share: Safebooru\nCheck out this .+ by .+ at Safebooru\n.*\n(https://safebooru\.org/images/\S+)\n");
		var copied = device.Do("menu post_item_copy_link");
		Assert.Contains("toast: \"URL copied to clipboard\"", copied);
		Assert.Contains("clipboard: " + share.Groups[1].Value + "\n", copied);
	}

	[Fact]
	public void WallpaperAndLockScreenTakeTheLoadedImageOnly()
	{
		using var device = new Device();
		device.StartToMain();
		WaitForMatch(device, $@"#{SlowSamplePost} FrameLayout");
		device.Do($"tap main_rv/{SlowSamplePost}");
		var early = device.Do("menu post_item_set_wall");
		Assert.Contains("toast: \"Please wait for the image to load!\"", early);
		Assert.DoesNotContain("wallpaper:", early);

		var size = WaitForMatch(device, Loaded(SlowSamplePost)).Groups[1].Value;
		var wall = device.Do("menu post_item_set_wall");
		Assert.Contains("toast: \"Image set as wallpaper!\"", wall);
		Assert.Contains($"wallpaper: System bitmap {size}\n", wall);
		var locked = device.Do("menu post_item_set_lock");
		Assert.Contains("toast: \"Image set as lock screen!\"", locked);
		Assert.Contains($"wallpaper: Lock bitmap {size}\n", locked);
	}
}
