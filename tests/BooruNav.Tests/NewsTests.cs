using Xunit;

namespace BooruNav.Tests;

/// <summary>Reading the news and the supporter progress.</summary>
public class NewsTests
{
	[Fact]
	public void NewsShowItemsAndProgressClearTheBadgeAndRetryOnceTheBackendIsBack()
	{
		using (var device = new Device())
		{
			Assert.Contains("main_action_check_news \"News\" action: \"1\"", device.StartToMain());
			var news = device.Do("menu main_action_check_news");
			Assert.Contains("tvPatreonProgressText TextView \"$180 of $250 per month\"", news);
			Assert.Contains("pbPatreonProgressBar ProgressBar 72/100", news);
			Assert.Contains("tvCurrentVersion TextView \"You are currently running Booru Nav version 1.0.0.\"", news);
			Assert.Matches(@"rvNewsItems RecyclerView items=3\s+#0 LinearLayout\s+- TextView ""Welcome""", news);
			var main = device.Do("back");
			Assert.DoesNotContain("main_action_check_news", main);
			Assert.Contains("main_action_secondary_check_news \"News\"", main);
			Assert.Contains("\"latestNewsReadId\":3", File.ReadAllText(Directory.GetFiles(device.Folder, "NewsHistory.json", SearchOption.AllDirectories).Single()));
		}

		// The backend goes down after the connection check, so the news fetch fails. A shared server that this
		// run did not start is not ours to stop.
		using var later = new Device();
		later.WaitFor("btnPromptAction2");
		if (!Servers.TryStop()) return;
		try
		{
			var device = later;
			device.Do("tap btnPromptAction2");
			device.WaitFor("screen: MainActivity");
			Assert.DoesNotContain("rvNewsItems RecyclerView items=3", device.Do("menu main_action_secondary_check_news"));
			Servers.EnsureUp();
			device.Do("tap btnRetry");
			device.WaitFor("rvNewsItems RecyclerView items=3");
		}
		finally { Servers.EnsureUp(); }
	}
}
