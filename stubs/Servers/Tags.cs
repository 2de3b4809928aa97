// Stands in for the tag-bundle and tag-suggestion servers the backend's news data names (tags.services.example):
// bundles in the gzip format TagIdentifier reads and suggestions as TagSuggestionsResponse, built from the data set.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BooruNav.Stubs.Servers;

internal static class Tags
{
	public const string Host = "tags.services.example";
	public static string BaseUrl => "https://" + Host;
	/// <summary>Pseudo-host of the bundle that holds every site's tags.</summary>
	const string Macro = "macro";

	/// <summary>The key the app gives a host: lowercase hex SHA-256 (tag suggestions) or SHA-1 (tag bundles).</summary>
	public static string Key(string host, bool sha1 = false) =>
		Convert.ToHexStringLower(sha1 ? SHA1.HashData(Encoding.UTF8.GetBytes(host)) : SHA256.HashData(Encoding.UTF8.GetBytes(host)));

	static IEnumerable<string> BundleHosts => Data.Sites.Select(s => s.Host).Append(Macro);

	/// <summary>The host a checksum key names, or null.</summary>
	static string HostFor(string key, bool sha1) => BundleHosts.FirstOrDefault(h => Key(h, sha1) == key);

	static readonly ConcurrentDictionary<string, byte[]> Bundles = new();

	public static IResult Handle(HttpContext ctx)
	{
		var parts = (ctx.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
		// GET /tags/{sha1(fqdn)}/1 -> {"timestamp"}; GET /tags/{sha1(fqdn)}/0 -> the gzip bundle.
		if (parts.Length == 3 && parts[0] == "tags" && parts[2] is "0" or "1")
		{
			string host = HostFor(parts[1], true);
			if (host == null)
				return Results.NotFound();
			var bundle = Bundles.GetOrAdd(host, Bundle);
			return parts[2] == "1"
				? Results.Json(new { timestamp = Convert.ToHexStringLower(SHA1.HashData(bundle))[..16] })
				: Results.Bytes(bundle, "application/gzip");
		}
		// GET /tag-suggestions/{0 super-safe | 1}/{checksum(fqdn)}/{text}
		if (parts.Length == 4 && parts[0] == "tag-suggestions")
		{
			var site = Data.SiteFor(HostFor(parts[2], false) ?? "");
			if (site == null)
				return Results.NotFound();
			var posts = Data.Visible(site).Where(p => parts[1] != "0" || p.Rating is 'g' or 's');
			string text = Uri.UnescapeDataString(parts[3]).Trim().ToLowerInvariant().Replace(' ', '_');
			var found = Data.TagCounts(posts).Where(t => t.Name.StartsWith(text)).Take(10).ToList();
			return Results.Json(new
			{
				ts = string.Join('I', found.Select(t => $"{t.Type}:{t.Name.Replace('_', ' ')}")),
				fo = found.Count > 0 && found[0].Name == text,
			});
		}
		return Results.NotFound();
	}

	/// <summary>
	/// Builds a bundle: header of three 8-hex numbers (hint table length, block step, tag data length), the hints
	/// (3 key chars, 'N'-padded, + 4-hex block), then sorted records "_LLLLLLLL_\t{text}T{type}" (L = body length).
	/// </summary>
	static byte[] Bundle(string host)
	{
		var posts = host == Macro ? Data.Posts : Data.Visible(Data.SiteFor(host));
		var data = new StringBuilder();
		var hints = new SortedDictionary<string, int>(StringComparer.Ordinal);
		foreach (var (text, type) in Data.TagCounts(posts).Select(t => (t.Name.Replace('_', ' '), t.Type)).OrderBy(t => t.Item1, StringComparer.Ordinal))
		{
			// The block step is 1, so a hint is the record's offset + 2 (the reader seeks 2 before it).
			for (int n = 1; n <= Math.Min(3, text.Length); n++)
				hints.TryAdd(text[..n].PadRight(3, 'N'), data.Length + 2);
			string body = $"\t{text}T{type}";
			data.Append('_').Append(body.Length.ToString("X8")).Append('_').Append(body);
		}
		// An empty record and padding keep the last records inside the reader's scan bound.
		data.Append("_00000000_").Append(' ', 48);
		string hintTable = string.Concat(hints.Select(h => h.Key + h.Value.ToString("X4")));
		string all = hintTable.Length.ToString("X8") + "00000001" + data.Length.ToString("X8") + hintTable + data;
		var ms = new MemoryStream();
		using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
			gz.Write(Encoding.UTF8.GetBytes(all));
		return ms.ToArray();
	}
}
