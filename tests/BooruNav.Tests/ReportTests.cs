/*
 * Drives a device through reporting a post twice: first with no reason, which is refused, then
 * with a picked reason and with a typed one. It then polls the backend's report list until both
 * new entries appear. Each entry must carry the copied post link, and both must share one device
 * id.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace BooruNav.Tests;

/// <summary>Reporting inappropriate content.</summary>
public class ReportTests
{
	/// <summary>The reports the stand-in backend keeps.</summary>
	static async Task<JsonArray> Reports() =>
		JsonNode.Parse(await new HttpClient().GetStringAsync("https://app.example/api/booru-nav/inappropriate-content-report")).AsArray();

	[Fact]
	public async Task ReportNeedsAReasonAndReachesTheBackend()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("tap main_rv/0");
		device.Do("menu post_item_copy_link");
		// The copied link is what each stored report's json must contain later on.
		var url = PostTests.WaitForMatch(device, @"clipboard: (\S+)").Groups[1].Value;
		Assert.Contains("screen: InappropriateContentReportActivity", device.Do("menu post_item_report_inapp"));
		// The count is taken before submitting, so the new reports can be found by skipping the
		// older ones.
		int before = (await Reports()).Count;

		var refused = device.Do("tap btnSubmitReport");
		Assert.Contains("toast: \"Please fill the reason for the report!\"", refused);
		Assert.Contains("screen: InappropriateContentReportActivity", refused);

		// Option 1 of rgReason is stored with the reason "Drugs", as the check below requires.
		device.Do("select rgReason 1");
		var sent = device.Do("tap btnSubmitReport");
		Assert.Contains("toast: \"Report has been successfully submitted!\"", sent);
		Assert.Contains("screen: PostActivity", sent);

		// The random suffix makes this typed reason unique, so it cannot match a report left by an
		// earlier run.
		var other = "spam " + Guid.NewGuid().ToString("N")[..8];
		device.Do("menu post_item_report_inapp");
		device.Do($"type etOther {other}");
		Assert.Contains("screen: PostActivity", device.Do("tap btnSubmitReport"));

		var end = DateTime.UtcNow.AddSeconds(30);
		JsonArray reports;
		while ((reports = await Reports()).Count < before + 2 && DateTime.UtcNow < end) Thread.Sleep(300);
		var mine = reports.Skip(before).Select(r => r.AsObject()).Where(r => r["reason"]?.ToString() is "Drugs" || r["reason"]?.ToString() == other).ToList();
		Assert.Equal(["Drugs", other], mine.Select(r => r["reason"].ToString()));
		Assert.All(mine, r => Assert.Contains(url, r["json"].ToString()));
		// Both reports were sent from the same device, so exactly one distinct deviceId is
		// expected.
		Assert.Single(mine.Select(r => r["deviceId"].ToString()).Distinct());
	}
}
