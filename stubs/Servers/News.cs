// Stands in for the backend's news master data (news-master-data): news items, supporter progress, per-site
// super-safe filter data, the tag-bundle and tag-suggestion server maps and the handler hints, built from the data set.
using System.Security.Cryptography;
using System.Text;

namespace BooruNav.Stubs.Servers;

internal static class News
{
	/// <summary>The news the backend publishes (newest last).</summary>
	static readonly (int Id, string Title, string Text, DateTime Date)[] Items =
	[
		(1, "Welcome", "Thanks for trying Booru Nav! Pick a site in Settings and start browsing.", new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc)),
		(2, "Settings sync", "Sign in and register this device to keep your settings and favourites on every device.", new DateTime(2024, 6, 15, 9, 30, 0, DateTimeKind.Utc)),
		(3, "More sites", "Many more booru engines can now be added as profiles; the compatibility check finds the right one.", new DateTime(2024, 11, 2, 18, 0, 0, DateTimeKind.Utc)),
	];

	/// <summary>Supporter goal and pledges per month, in dollars.</summary>
	const int Goal = 250, Pledged = 180;

	static string B64Hash(Func<byte[], byte[]> hash, string text) => Convert.ToBase64String(hash(Encoding.UTF8.GetBytes(text)));

	public static object MasterData(int users) => new
	{
		patreon = new
		{
			goal = Goal, pledged = Pledged, progressBarColor = "#f96854", showProgressBar = true,
			specialMessage = $"{users} signed-in user(s) on this server. Thank you!", specialMessageColor = "#ffffff",
			specialThanks = "Special thanks to every supporter!", specialThanksColor = "#ffd54f", specialThanksBadgeColor = "#f96854",
			showPatreonProgressTemporally = true, allowPercentageOverflow = false,
		},
		news = Items.Select(n => new Dictionary<string, object>
		{
			["id"] = n.Id, ["title"] = n.Title, ["text"] = n.Text, ["date"] = n.Date, ["linkURL"] = "https://app.example/",
			["ppu"] = "https://app.example/avatars/team.png", ["r"] = "The Booru Nav team", ["tpu"] = null, ["ipu"] = null,
		}),
		superSafeFilterData = Data.Sites.Where(s => s.Kind != Kind.Denied).Select(SuperSafe),
		availableServers = new[] { "https://app.example/api" },
		availableTSServers = Data.Sites.ToDictionary(s => Tags.Key(s.Host), _ => Tags.BaseUrl),
		availableTBServers = Data.Sites.Select(s => s.Host).Append("macro").ToDictionary(h => Tags.Key(h, true), _ => Tags.BaseUrl),
		availableAAServers = new Dictionary<string, string>(),
		// Hints: a = base64(SHA256(handler name)), f = base64(SHA256(host)) as the app looks hosts up.
		ah = Data.Sites.Where(s => s.Kind != Kind.Standard).GroupBy(s => s.Handler).Select(g => new
		{
			a = B64Hash(SHA256.HashData, g.Key),
			f = g.Select(s => B64Hash(SHA256.HashData, s.Host)),
		}),
	};

	/// <summary>Per-site super-safe data: tags found only on posts rated above general; no post is banned outright (banned ids
	/// are hidden even with the filter off).</summary>
	static object SuperSafe(Site s)
	{
		var posts = Data.Visible(s).ToList();
		var safeTags = posts.Where(p => p.Rating == 'g').SelectMany(p => p.Tags).Select(t => t.Name).ToHashSet();
		return new
		{
			fqdn = s.Host, initialPageWithTags = 0, initialPageWithoutTags = 0, dontTrustPostsAfterId = -1, trustPostsBeforeId = -1,
			enforceSafe = true, enforceAcceptable = true,
			forbiddenSearchableApproximateTags = Array.Empty<string>(), forbiddenApproximateTags = Array.Empty<string>(),
			forbiddenSearchableExactTags = new[] { "rating:explicit", "rating:questionable", "rating:e", "rating:q" },
			forbiddenExactTags = posts.Where(p => p.Rating != 'g').SelectMany(p => p.Tags).Select(t => t.Name).Distinct().Where(t => !safeTags.Contains(t)).Select(t => t.Replace('_', ' ')),
			forbiddenPostsIds = Array.Empty<long>(),
		};
	}
}
