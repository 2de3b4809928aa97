using System.Text.RegularExpressions;
using Xunit;
using static BooruNav.Tests.PostTests;

namespace BooruNav.Tests;

/// <summary>Downloading a post, batch downloads and the downloads screen.</summary>
public class DownloadTests
{
	/// <summary>Grid position of the stand-in's post whose file fails first (it answers again within a minute).</summary>
	const int FlakyFilePost = 11;

	/// <summary>Pattern of row <paramref name="row"/> of the downloads list holding a line that starts with <paramref name="line"/>.</summary>
	static string Row(int row, string line) => $@"#{row} RelativeLayout\n(?: {{8}}.*\n)*? {{8}}{line}";

	static string Folder(Device device, string kind) => Path.Combine(device.Folder, "external", kind, "Booru Nav", "Safebooru");

	static void WaitForFiles(string folder, string pattern, int count, int seconds = 60)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!Directory.Exists(folder) || Directory.GetFiles(folder, pattern).Length < count)
		{
			if (DateTime.UtcNow > end) Assert.Fail($"{count} {pattern} not in {folder} within {seconds}s");
			Thread.Sleep(300);
		}
	}

	[Fact]
	public async Task DownloadSavesThePostAndItsTagsUnderTheProfileName()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("menu main_action_settings");
		device.Do("tap llCategoryTagsDownloads");
		device.Do("check save_media_to_downloads_folder_checkbox on");
		device.Do("check save_media_tags_to_txt_files_checkbox on");
		device.Do("menu miSave");
		device.Do("tap main_rv/0");
		device.Do("menu post_item_copy_link");
		var url = WaitForMatch(device, @"clipboard: (\S+)").Groups[1].Value;

		Assert.Contains("tvOperationMessage TextView \"Download queued", device.Do("menu post_item_download"));
		Assert.Contains("post_item_download \"Download\" (disabled)", device.Screen);
		// The storage chosen at the first start (Pictures) stays until another is picked in the settings.
		var file = Path.Combine(Folder(device, "Pictures"), url[(url.LastIndexOf('/') + 1)..]);
		WaitForFiles(Path.GetDirectoryName(file), "*.tags.txt", 1);
		Assert.Equal(await new HttpClient().GetByteArrayAsync(url), File.ReadAllBytes(file));
		var xml = await new HttpClient().GetStringAsync("https://safebooru.org/index.php?page=dapi&s=post&q=index&limit=1&pid=0");
		var tags = Regex.Match(xml, "tags=\" (.*?) \"").Groups[1].Value.Split(' ').Select(t => t.Replace('_', ' ')).Order();
		Assert.Equal(tags, File.ReadAllLines(file + ".tags.txt").Select(t => Regex.Replace(t, "^[a-z]+:", "")).Order());

		Assert.Contains("tvOperationMessage TextView \"Already downloaded!", device.Do("menu post_item_download"));
	}

	[Fact]
	public void BatchModeDownloadsTheHighlightedThumbnails()
	{
		using var device = new Device();
		device.StartToMain();
		WaitForMatch(device, "#3 FrameLayout");
		Assert.Contains("main_action_download_all_highlighted", device.Do("menu main_action_batch_download_mode"));
		// A highlight cancelled with the mode is not downloaded later.
		device.Do("tap main_rv/3");
		device.Do("menu main_action_cancel");
		device.Do("menu main_action_batch_download_mode");
		Assert.Contains("screen: MainActivity", device.Do("tap main_rv/1"));
		device.Do("tap main_rv/2");
		device.Do("menu main_action_download_all_highlighted");
		WaitForMatch(device, @"main_action_check_active_downloads ""Downloads"" action: ""2""");
		var standard = device.Do("menu main_action_cancel");
		Assert.Contains("main_action_batch_download_mode", standard);
		Assert.DoesNotContain("main_action_download_all_highlighted", standard);
		WaitForFiles(Folder(device, "Pictures"), "*.png", 2);
		Assert.Contains("screen: PostActivity", device.Do("tap main_rv/3"));
		Thread.Sleep(5000);
		Assert.Equal(2, Directory.GetFiles(Folder(device, "Pictures")).Length);
	}

	[Fact]
	public void DownloadsScreenCancelsRetriesAndOpensPosts()
	{
		using var device = new Device();
		device.StartToMain();
		WaitForMatch(device, $"#{FlakyFilePost} FrameLayout");
		device.Do($"tap main_rv/{FlakyFilePost}");
		foreach (var post in new[] { FlakyFilePost, FlakyFilePost - 1, FlakyFilePost - 2 })
		{
			device.Do($"select vpImageFlipViewer {post}");
			device.Do("menu post_item_download");
		}
		Assert.Contains("rvDownloads RecyclerView items=3", device.Do("menu post_item_check_downloads"));
		device.Do("tap rvDownloads/0/ivCancelDownload");
		WaitForMatch(device, Row(0, @"tvSizeProgress TextView ""Cancelled"""));
		WaitForMatch(device, Row(1, @"tvDownloadProgress TextView ""Done!"""));
		// The stand-in answers the flaky file with an error first; a retry fetches it.
		WaitForMatch(device, Row(2, "ivRetryDownload"));
		device.Do("tap rvDownloads/2/ivRetryDownload");
		WaitForMatch(device, Row(2, @"tvDownloadProgress TextView ""Done!"""));
		// A cancelled row shows no error or information icon.
		Assert.DoesNotMatch(Row(0, "ivDownloadStatus"), device.Screen);

		device.Do("tap rvDownloads/0/ivRetryDownload");
		Assert.Matches(Row(0, "ivCancelDownload"), device.Screen);
		// Only downloads that ended with an error are cancelled: the one started again goes on.
		device.Do("menu action_downloads_cancel_all");
		WaitForMatch(device, Row(0, @"tvDownloadProgress TextView ""Done!"""));
		Assert.Matches(Row(1, @"tvDownloadProgress TextView ""Done!"""), device.Screen);
		// A finished row shows no error or information icon.
		Assert.DoesNotMatch(Row(0, "ivDownloadStatus"), device.Screen);
		Assert.DoesNotMatch(Row(1, "ivDownloadStatus"), device.Screen);
		WaitForFiles(Folder(device, "Pictures"), "*.png", 3);
		Assert.Equal(3, Directory.GetFiles(Folder(device, "Pictures")).Length);

		var opened = device.Do("tap rvDownloads/2");
		Assert.Contains("screen: PostActivity", opened);
		Assert.Contains("page=2 of 3", opened);
	}
}
