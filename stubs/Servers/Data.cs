// Stands in for the content of the outside booru sites: one small data set of posts (searched for real) and the
// placeholder images and favicon every site serves.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BooruNav.Stubs.Servers;

/// <summary>How a booru site answers: the handler kind whose format it speaks.</summary>
internal enum Kind { Gelbooru, Konachan, E621, Danbooru, Derpibooru, Rails, Cure, Cursor, IBSearch, BooruOrgHtml, BooruUsHtml, Shimmie2Html, Standard, Denied }

/// <summary>One booru host: its format, the handler name the backend hints for it and its rating scheme.</summary>
internal sealed record Site(string Host, Kind Kind, string Handler, bool FourRatings = false, bool SafeOnly = false);

/// <summary>A post of the data set; tags are stored underscored, by type.</summary>
internal sealed class Post
{
	public long Id;
	public string Md5, Source;
	/// <summary>g(eneral), s(ensitive), q(uestionable) or e(xplicit).</summary>
	public char Rating;
	public int Score, Width, Height;
	public DateTime Created;
	public string[] General, Artist, Copyright, Character, Meta;
	/// <summary>A video post: its file is an MP4 and it has no sample.</summary>
	public bool Video;
	public string Ext => Video ? "mp4" : "png";

	/// <summary>All tags with their app tag type (General 1, Artist 2, Copyright 4, Character 8, Metadata 128).</summary>
	public IEnumerable<(string Name, int Type)> Tags =>
		Artist.Select(t => (t, 2)).Concat(Copyright.Select(t => (t, 4))).Concat(Character.Select(t => (t, 8)))
			.Concat(General.Select(t => (t, 1))).Concat(Meta.Select(t => (t, 128)));

	public string TagString => string.Join(' ', Tags.Select(t => t.Name).OrderBy(t => t, StringComparer.Ordinal));
}

/// <summary>Thrown by a search with the special tag <c>stub_error</c>, so error paths can be shown.</summary>
internal sealed class StubErrorException : Exception { }

internal static class Data
{
	/// <summary>Every booru host the stand-in answers for, with its kind.</summary>
	public static readonly Site[] Sites =
	[
		new("safebooru.org", Kind.Gelbooru, "Safebooru", true, true),
		new("genericone.test", Kind.Gelbooru, "GenericOne", true),
		new("konachan.test", Kind.Konachan, "Konachan"),
		new("e621v2.test", Kind.E621, "E621v2"),
		new("e621.test", Kind.E621, "E621"),
		new("danbooru.test", Kind.Danbooru, "Danbooru", true),
		new("danbooruex.test", Kind.Danbooru, "DanbooruEx", true),
		new("danbooru.donmai.us", Kind.Danbooru, "Danbooru", true),
		new("derpibooru.test", Kind.Derpibooru, "Derpibooru"),
		new("rails.test", Kind.Rails, "Rails"),
		new("cure.test", Kind.Cure, "Cure"),
		new("cursor.test", Kind.Cursor, "Cursor"),
		new("ibsearch.test", Kind.IBSearch, "IBSearch"),
		new("booruorghtml.test", Kind.BooruOrgHtml, "BooruOrgHTML"),
		new("booruushtml.test", Kind.BooruUsHtml, "BooruUsHTML"),
		new("shimmie2html.test", Kind.Shimmie2Html, "Shimmie2HTML"),
		new("standard.test", Kind.Standard, "Standard"),
		new("denied.test", Kind.Denied, "Denied"),
	];

	static readonly Dictionary<string, string[]> CharactersByCopyright = new()
	{
		["original"] = ["aoi_hana", "lily_white"],
		["blue_sky_academy"] = ["kuroda_rin", "sora_(blue_sky_academy)"],
		["star_garden"] = ["mira_(star_garden)", "nova_(star_garden)"],
		["mecha_force"] = ["captain_vega"],
	};
	static readonly string[] Artists = ["aoi_kaze", "hoshino_mika", "kuro_neko_studio", "midori_ink", "tanaka_ren", "yuki_sora"];
	static readonly string[] Generals = ["1girl", "solo", "long_hair", "short_hair", "smile", "blue_eyes", "red_eyes", "sky", "cloud",
		"flower", "cat", "school_uniform", "outdoors", "indoors", "sitting", "standing", "holding_umbrella", "night", "scenery",
		"dress", "hat", "open_mouth", "blonde_hair", "black_hair", "tree", "water", "book", "food", "robot", "city"];
	static readonly string[] Metas = ["highres", "absurdres", "commentary_request", "translated"];
	static readonly (int W, int H)[] Sizes = [(1200, 900), (900, 1200), (1920, 1080), (800, 800), (1000, 1500), (2400, 1600)];

	/// <summary>200 posts, ids 1001..1200, built from a fixed seed so every run serves the same set.</summary>
	public static readonly Post[] Posts = Build();

	/// <summary>Posts with special files: the video, the one whose full file fails unless it failed within the last
	/// minute (so a retried download succeeds) and the one whose sample answers slowly (so the app can be seen waiting).</summary>
	public const long VideoPost = 1181, FlakyFilePost = 1185, SlowSamplePost = 1183;
	static DateTime _flakyFailed;

	static Post[] Build()
	{
		var rnd = new Random(4242);
		var posts = new Post[200];
		for (int i = 0; i < posts.Length; i++)
		{
			long id = 1001 + i;
			string copyright = CharactersByCopyright.Keys.ElementAt(rnd.Next(CharactersByCopyright.Count));
			var chars = CharactersByCopyright[copyright];
			var size = Sizes[rnd.Next(Sizes.Length)];
			posts[i] = new Post
			{
				Id = id,
				Md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("post-" + id))),
				Rating = "ggggggssqe"[i % 10],
				Score = rnd.Next(0, 150),
				Width = size.W,
				Height = size.H,
				Created = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(37 * i),
				Artist = [Artists[rnd.Next(Artists.Length)]],
				Copyright = [copyright],
				Character = chars.OrderBy(_ => rnd.Next()).Take(rnd.Next(0, chars.Length + 1)).ToArray(),
				General = Generals.OrderBy(_ => rnd.Next()).Take(rnd.Next(4, 9)).ToArray(),
				Meta = Metas.OrderBy(_ => rnd.Next()).Take(rnd.Next(0, 2)).ToArray(),
				Source = i % 3 == 0 ? "" : $"https://art.example/works/{id}",
				Video = id == VideoPost,
			};
			if (id == VideoPost)
				posts[i].Meta = [.. posts[i].Meta, "video"];
			// A few old posts carry tags the super-safe filter hides: a choker (general) and wet clothes (sensitive).
			if (i < 40 && i % 10 is 0 or 7)
				posts[i].General = [.. posts[i].General, i % 10 == 0 ? "choker" : "wet_clothes"];
		}
		return posts;
	}

	public static Site SiteFor(string host) => Sites.FirstOrDefault(s => s.Host == host);

	/// <summary>The posts a site holds, newest first (safebooru.org only keeps the safe ones, like the real site).</summary>
	public static IEnumerable<Post> Visible(Site site) =>
		Posts.Where(p => !site.SafeOnly || p.Rating is 'g' or 's').OrderByDescending(p => p.Id);

	/// <summary>The rating word in the site's scheme: four Danbooru levels, or safe/questionable/explicit.</summary>
	public static string RatingWord(Post p, Site site) => (p.Rating, site.FourRatings) switch
	{
		('g', true) => "general",
		('s', true) => "sensitive",
		('g' or 's', false) => "safe",
		('q', _) => "questionable",
		_ => "explicit",
	};

	/// <summary>Derpibooru keeps ratings as ordinary tags.</summary>
	public static string DerpiRating(Post p) => p.Rating switch { 'g' => "safe", 's' => "suggestive", 'q' => "questionable", _ => "explicit" };

	static readonly string[] DerpiRatings = ["safe", "suggestive", "questionable", "explicit", "semi-grimdark", "grimdark", "grotesque"];
	static readonly string[] TypePrefixes = ["artist:", "character:", "copyright:", "series:", "general:", "meta:", "oc:", "tag:"];

	/// <summary>Splits a site's query into terms: by spaces or pluses, or by commas for Derpibooru.</summary>
	public static string[] Terms(string query, bool commas = false) =>
		(query ?? "").Split(commas ? [','] : [' ', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

	/// <summary>Searches a site's posts: every term must match; '-' or '!' negates; rating:a,b; '*' wildcards.</summary>
	public static List<Post> Search(Site site, IEnumerable<string> terms)
	{
		var list = terms.Select(t => t.Trim().ToLowerInvariant().Replace(' ', '_')).Where(t => t is not ("" or "all" or "*")).ToList();
		if (list.Any(t => t.TrimStart('-', '!') == "stub_error"))
			throw new StubErrorException();
		return Visible(site).Where(p => list.All(t => t[0] is '-' or '!' ? !Matches(p, site, t[1..]) : Matches(p, site, t))).ToList();
	}

	static bool Matches(Post p, Site site, string term)
	{
		if (term.StartsWith("rating:"))
		{
			char own = RatingWord(p, site)[0];
			return term[7..].Split(',', StringSplitOptions.RemoveEmptyEntries).Any(v => v[0] == own);
		}
		if (site.Kind == Kind.Derpibooru && DerpiRatings.Contains(term))
			return DerpiRating(p) == term;
		if (term.StartsWith("order:") || term.StartsWith("sort:"))
			return true;
		string prefix = TypePrefixes.FirstOrDefault(term.StartsWith);
		if (prefix != null)
			term = term[prefix.Length..];
		if (term.Contains('*'))
		{
			var rx = new Regex("^" + Regex.Escape(term).Replace("\\*", ".*") + "$");
			return p.Tags.Any(t => rx.IsMatch(t.Name));
		}
		// Cure searches by words, so "long hair" arrives as two terms that each match a word of a tag.
		return p.Tags.Any(t => t.Name == term || site.Kind == Kind.Cure && t.Name.Split('_').Contains(term));
	}

	/// <summary>Tags of a site's posts with their type and post count, most used first.</summary>
	public static List<(string Name, int Type, int Count)> TagCounts(IEnumerable<Post> posts) =>
		posts.SelectMany(p => p.Tags).GroupBy(t => t.Name)
			.Select(g => (g.Key, g.First().Type, g.Count())).OrderByDescending(t => t.Item3).ThenBy(t => t.Key, StringComparer.Ordinal).ToList();

	/// <summary>Tags starting with a text (or matching it as a '*' pattern), most used first.</summary>
	public static List<(string Name, int Type, int Count)> Suggest(Site site, string text, int limit)
	{
		text = (text ?? "").Trim().ToLowerInvariant().Replace(' ', '_');
		var rx = new Regex("^" + Regex.Escape(text.Contains('*') ? text : text + "*").Replace("\\*", ".*") + "$");
		return text.Trim('*').Length == 0 ? [] : TagCounts(Visible(site)).Where(t => rx.IsMatch(t.Name)).Take(limit).ToList();
	}

	/// <summary>A stable id for a tag name (sites number their tags).</summary>
	public static int TagId(string name) => (int)(BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes(name))) % 900000) + 100000;

	/// <summary>Danbooru's category number for an app tag type.</summary>
	public static int DanbooruCategory(int type) => type switch { 2 => 1, 4 => 3, 8 => 4, 128 => 5, _ => 0 };

	/// <summary>Scales a size down to fit a box, keeping the ratio.</summary>
	public static (int W, int H) Fit(int w, int h, int box)
	{
		double f = Math.Min(1.0, Math.Min((double)box / w, (double)box / h));
		return (Math.Max(1, (int)(w * f)), Math.Max(1, (int)(h * f)));
	}

	#region images
	static readonly ConcurrentDictionary<string, byte[]> ImageCache = new();
	static readonly Regex Md5InPath = new("[0-9a-f]{32}");

	/// <summary>The placeholder image of the post whose md5 the path names, sized by the kind of file asked for.</summary>
	public static IResult Image(string path)
	{
		var m = Md5InPath.Match(path);
		var post = m.Success ? Posts.FirstOrDefault(p => p.Md5 == m.Value) : null;
		if (post == null)
			return Results.NotFound();
		if (post.Video && path.EndsWith(".mp4"))
			return Results.Bytes(Mp4(post.Width, post.Height, 12000), "video/mp4");
		if (post.Id == FlakyFilePost && path.Contains("/images/"))
			lock (ImageCache)
				if (DateTime.UtcNow - _flakyFailed > TimeSpan.FromMinutes(1))
				{
					_flakyFailed = DateTime.UtcNow;
					return Results.StatusCode(503);
				}
		if (post.Id == SlowSamplePost && path.Contains("sample"))
			Thread.Sleep(12000);
		// Real pixels stay small; the sizes the APIs declare are the post's own.
		int box = path.Contains("thumb") || path.StartsWith("/t") || path.EndsWith("-t") ? 75
			: path.Contains("sample") || path.EndsWith("-m") ? 160 : 240;
		var (w, h) = Fit(post.Width, post.Height, box);
		return Results.Bytes(ImageCache.GetOrAdd(post.Md5 + w, _ => Png(w, h, Convert.FromHexString(post.Md5))), "image/png");
	}

	/// <summary>The headers of an MP4 (ftyp; moov with mvhd and one track's tkhd) giving its size and duration; no frames.</summary>
	static byte[] Mp4(int w, int h, int durationMs)
	{
		static byte[] Box(string type, byte[] body) => [.. BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(8 + body.Length)), .. Encoding.ASCII.GetBytes(type), .. body];
		static void Put(byte[] b, int at, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(at), v);
		byte[] mvhd = new byte[100], tkhd = new byte[84];
		Put(mvhd, 12, 1000); Put(mvhd, 16, durationMs); Put(mvhd, 20, 0x10000); Put(mvhd, 96, 2);
		Put(tkhd, 0, 3); Put(tkhd, 12, 1); Put(tkhd, 20, durationMs); Put(tkhd, 76, w << 16); Put(tkhd, 80, h << 16);
		return [.. Box("ftyp", [.. Encoding.ASCII.GetBytes("isom"), 0, 0, 2, 0, .. Encoding.ASCII.GetBytes("isommp41")]),
			.. Box("moov", [.. Box("mvhd", mvhd), .. Box("trak", Box("tkhd", tkhd))])];
	}

	/// <summary>A 16x16 icon (ICO holding a PNG) for /favicon.ico.</summary>
	public static byte[] Favicon(string host)
	{
		var png = Png(16, 16, MD5.HashData(Encoding.UTF8.GetBytes(host)));
		var ico = new MemoryStream();
		var bw = new BinaryWriter(ico);
		bw.Write((short)0); bw.Write((short)1); bw.Write((short)1);
		bw.Write((byte)16); bw.Write((byte)16); bw.Write((byte)0); bw.Write((byte)0);
		bw.Write((short)1); bw.Write((short)32); bw.Write(png.Length); bw.Write(22);
		bw.Write(png);
		return ico.ToArray();
	}

	/// <summary>Encodes a small RGB PNG: a diagonal blend between two colours taken from the seed bytes.</summary>
	public static byte[] Png(int w, int h, byte[] seed)
	{
		var raw = new MemoryStream();
		for (int y = 0; y < h; y++)
		{
			raw.WriteByte(0);
			for (int x = 0; x < w; x++)
			{
				double f = (double)(x + y) / Math.Max(1, w + h - 2);
				for (int c = 0; c < 3; c++)
					raw.WriteByte((byte)(seed[c] * (1 - f) + seed[c + 3] * f));
			}
		}
		var z = new MemoryStream();
		using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
			raw.WriteTo(zs);
		var png = new MemoryStream();
		png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
		var ihdr = new byte[13];
		System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
		ihdr[8] = 8; ihdr[9] = 2;
		Chunk(png, "IHDR", ihdr);
		Chunk(png, "IDAT", z.ToArray());
		Chunk(png, "IEND", []);
		return png.ToArray();
	}

	static void Chunk(Stream s, string type, byte[] data)
	{
		var head = new byte[8];
		System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
		Encoding.ASCII.GetBytes(type, head.AsSpan(4));
		s.Write(head);
		s.Write(data);
		uint crc = 0xFFFFFFFF;
		foreach (byte b in head.Skip(4).Concat(data))
		{
			crc ^= b;
			for (int k = 0; k < 8; k++)
				crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
		}
		var tail = new byte[4];
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
		s.Write(tail);
	}
	#endregion
}
