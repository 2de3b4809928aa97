// Stands in for the outside booru sites: each host answers in the format of one handler kind (Gelbooru-style XML
// at safebooru.org, and one name under .test per other kind), computed from the shared data set.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BooruNav.Stubs.Servers;

/// <summary>
/// Fakes the booru sites' web APIs and HTML pages from the shared data set. Handle serves the
/// favicon first, then passes each request to the builder for the site's kind. Each builder reads
/// its query, searches and pages Data's posts, and writes them in that site's format. When a
/// builder returns null because it does not know the path, Handle serves Data.Image for that path
/// instead. Kinds with no builder get a 403, and a StubErrorException becomes a plain-text 500.
/// </summary>
internal static class Boorus
{
	static readonly JsonSerializerOptions Plain = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	static IResult Json(object o) => Results.Json(o, Plain);
	static IResult Html(string body) => Results.Content("<!DOCTYPE html>\n<html><head><title>stand-in</title></head><body>\n" + body + "\n</body></html>", "text/html; charset=utf-8");
	static string Q(HttpRequest r, string k) => r.Query[k].ToString();
	static int Int(string s, int fallback) => int.TryParse(s, out var v) ? v : fallback;
	static string E(string s) => WebUtility.HtmlEncode(s);
	static long Unix(DateTime d) => new DateTimeOffset(d).ToUnixTimeSeconds();
	static string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'");
	static List<Post> Page(List<Post> posts, int page0, int limit) => posts.Skip(Math.Max(0, page0) * limit).Take(limit).ToList();

	static string Url(Site s, string path) => $"https://{s.Host}{path}";
	static string FileUrl(Site s, Post p) => Url(s, $"/images/{p.Md5[..2]}/{p.Md5}.{p.Ext}");
	static string SampleUrl(Site s, Post p) => p.Video ? FileUrl(s, p) : Url(s, $"/samples/{p.Md5[..2]}/sample_{p.Md5}.jpg");
	static string PreviewUrl(Site s, Post p) => Url(s, $"/thumbnails/{p.Md5[..2]}/thumbnail_{p.Md5}.jpg");
	static (int W, int H) Sample(Post p) => Data.Fit(p.Width, p.Height, 850);
	static (int W, int H) Preview(Post p) => Data.Fit(p.Width, p.Height, 150);
	static string Letter(Post p, Site s) => Data.RatingWord(p, s)[..1];

	/// <summary>Answers one request to a booru host; paths no format claims are served as the post images.</summary>
	public static IResult Handle(HttpContext ctx, Site site)
	{
		var req = ctx.Request;
		string path = req.Path.Value ?? "/";
		if (path == "/favicon.ico")
			return Results.Bytes(Data.Favicon(site.Host), "image/x-icon");
		try
		{
			var result = site.Kind switch
			{
				Kind.Gelbooru => Gelbooru(site, req, path),
				Kind.Konachan => path == "/post.json" ? Moebooru(site, req) : path == "/tag/index.json" ? TagIndex(site, req) : null,
				Kind.Rails => path == "/post/index.json" ? Moebooru(site, req) : path == "/tag/index.json" ? TagIndex(site, req) : null,
				Kind.E621 => E621(site, req, path),
				// danbooru.donmai.us also serves the HTML pages, so the HTML handlers (whose tag autocomplete only
				// works on that host) can browse it too.
				Kind.Danbooru => Danbooru(site, req, path) ?? (site.Host == "danbooru.donmai.us" && path == "/index.php" ? BooruOrg(site, req) ?? BooruUs(site, req) : null),
				Kind.Derpibooru => Derpibooru(site, req, path),
				Kind.Cure => path.StartsWith("/booru/api/json/") ? Cure(site, req, path) : null,
				Kind.Cursor => Cursor(site, req, path),
				Kind.IBSearch => path == "/api/v1/images.json" ? IBSearch(site, req) : null,
				Kind.BooruOrgHtml => path == "/index.php" ? BooruOrg(site, req) : null,
				Kind.BooruUsHtml => path == "/index.php" ? BooruUs(site, req) : null,
				Kind.Shimmie2Html => Shimmie2(site, req, path),
				Kind.Standard => path.TrimEnd('/') == "/search/images" ? Standard(site, req) : null,
				_ => Results.StatusCode(403),
			};
			return result ?? Data.Image(path);
		}
		catch (StubErrorException)
		{
			return Results.Text("stub_error: the stand-in was asked to fail", statusCode: 500);
		}
	}

	#region Gelbooru (dapi XML and its three autocompletes)
	static IResult Gelbooru(Site s, HttpRequest r, string path)
	{
		if (path == "/autocomplete.php")
			return Json(Data.Suggest(s, Q(r, "q"), 10).Select(t => new { value = t.Name }));
		if (path != "/index.php")
			return null;
		string page = Q(r, "page");
		if (page == "autocomplete2")
			return Json(Data.Suggest(s, Q(r, "term"), 10).Select(t => new { label = t.Name, post_count = t.Count,
				category = t.Type switch { 2 => "artist", 4 => "copyright", 8 => "character", 128 => "metadata", _ => "tag" } }));
		if (page == "autocomplete")
			return Json(Data.Suggest(s, Q(r, "term"), 10).Select(t => t.Name));
		if (page == "post" && Q(r, "s") == "view")
			return PostPage(s, Int(Q(r, "id"), 0));
		if (page != "dapi" || Q(r, "s") != "post")
			return null;
		var found = Data.Search(s, Data.Terms(Q(r, "tags")));
		int limit = Math.Clamp(Int(Q(r, "limit"), 100), 0, 1000), pid = Int(Q(r, "pid"), 0);
		var xml = new XElement("posts", new XAttribute("count", found.Count), new XAttribute("offset", pid * limit),
			Page(found, pid, limit).Select(p => GelbooruPost(s, p)));
		return Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml.ToString(SaveOptions.DisableFormatting), "application/xml; charset=utf-8");
	}

	/// <summary>One dapi post, with its fields both as attributes (older API) and as child elements (newer API).</summary>
	static XElement GelbooruPost(Site s, Post p)
	{
		var (sw, sh) = Sample(p);
		var (pw, ph) = Preview(p);
		(string, object)[] f =
		[
			("height", p.Height), ("score", p.Score), ("file_url", FileUrl(s, p)), ("parent_id", ""), ("sample_url", SampleUrl(s, p)),
			("sample_width", sw), ("sample_height", sh), ("preview_url", PreviewUrl(s, p)), ("rating", Data.RatingWord(p, s)),
			("tags", $" {p.TagString} "), ("id", p.Id), ("width", p.Width), ("change", Unix(p.Created)), ("md5", p.Md5),
			("created_at", new DateTimeOffset(p.Created).ToString("ddd MMM dd HH:mm:ss zzz yyyy", System.Globalization.CultureInfo.InvariantCulture)),
			("source", p.Source), ("preview_width", pw), ("preview_height", ph),
		];
		// Unlike Gelbooru, which reports a post's real parent and last change, this stub always
		// leaves parent_id empty and sets change to the creation time.
		return new XElement("post", f.Select(x => new XAttribute(x.Item1, x.Item2)), f.Select(x => new XElement(x.Item1, x.Item2)));
	}

	/// <summary>The post page a post link opens in a browser.</summary>
	static IResult PostPage(Site s, long id)
	{
		var p = Data.Visible(s).FirstOrDefault(x => x.Id == id);
		return p == null ? Results.NotFound() : Html($"<h1>Post {p.Id}</h1><img id=\"image\" src=\"{FileUrl(s, p)}\" width=\"{p.Width}\" height=\"{p.Height}\"/><p>{E(p.TagString)}</p>");
	}
	#endregion

	#region Moebooru / Danbooru 1 (Konachan, Rails)
	static IResult Moebooru(Site s, HttpRequest r)
	{
		var found = Data.Search(s, Data.Terms(Q(r, "tags")));
		return Json(Page(found, Int(Q(r, "page"), 1) - 1, Math.Clamp(Int(Q(r, "limit"), 20), 1, 100)).Select(p =>
		{
			var (sw, sh) = Sample(p);
			var (pw, ph) = Preview(p);
			return new
			{
				id = p.Id, tags = p.TagString, created_at = Unix(p.Created), source = p.Source, score = p.Score, md5 = p.Md5, file_url = FileUrl(s, p),
				preview_url = PreviewUrl(s, p), preview_width = pw, preview_height = ph,
				sample_url = SampleUrl(s, p), sample_width = sw, sample_height = sh, jpeg_url = Url(s, $"/jpeg/{p.Md5[..2]}/{p.Md5}.jpg"),
				jpeg_width = p.Width, jpeg_height = p.Height, rating = Letter(p, s), parent_id = (long?)null, width = p.Width, height = p.Height,
			};
		}));
	}

	static IResult TagIndex(Site s, HttpRequest r) =>
		Json(Data.Suggest(s, Q(r, "name"), Math.Clamp(Int(Q(r, "limit"), 5), 1, 100))
			.Select(t => new { name = t.Name, count = t.Count, type = Data.DanbooruCategory(t.Type) }));
	#endregion

	#region E621 (v2 API: {"posts":[...]})
	static IResult E621(Site s, HttpRequest r, string path)
	{
		if (path == "/tags/autocomplete.json")
			return Json(Data.Suggest(s, Q(r, "search[name_matches]"), Math.Clamp(Int(Q(r, "limit"), 10), 1, 100)).Select(t => new
			{
				name = t.Name, post_count = t.Count, category = t.Type switch { 2 => 1, 4 => 3, 8 => 4, 128 => 7, _ => 0 },
			}));
		if (path != "/posts.json")
			return null;
		var found = Data.Search(s, Data.Terms(Q(r, "tags")));
		var page = Page(found, Int(Q(r, "page"), 1) - 1, Math.Clamp(Int(Q(r, "limit"), 75), 1, 320));
		return Json(new
		{
			posts = page.Select(p =>
			{
				var (sw, sh) = Sample(p);
				var (pw, ph) = Preview(p);
				return new
				{
					id = p.Id, created_at = Iso(p.Created),
					file = new { width = p.Width, height = p.Height, ext = p.Ext, size = p.Width * p.Height / 4, md5 = p.Md5, url = FileUrl(s, p) },
					preview = new { width = pw, height = ph, url = PreviewUrl(s, p) },
					sample = new { has = true, width = sw, height = sh, url = SampleUrl(s, p) },
					score = new { total = p.Score },
					tags = new Dictionary<string, string[]>
					{
						["general"] = p.General, ["species"] = [], ["character"] = p.Character, ["copyright"] = p.Copyright,
						["artist"] = p.Artist, ["invalid"] = [], ["lore"] = [], ["meta"] = p.Meta,
					},
					rating = Letter(p, s), sources = string.IsNullOrEmpty(p.Source) ? Array.Empty<string>() : [p.Source],
					relationships = new { parent_id = (long?)null },
				};
			}),
		});
	}
	#endregion

	#region Danbooru 2 (posts.json array, tags.json, tag autocomplete)
	static IResult Danbooru(Site s, HttpRequest r, string path)
	{
		switch (path)
		{
			case "/posts.json":
				var found = Data.Search(s, Data.Terms(Q(r, "tags")));
				return Json(Page(found, Int(Q(r, "page"), 1) - 1, Math.Clamp(Int(Q(r, "limit"), 20), 1, 200)).Select(p => DanbooruPost(s, p)));
			case "/tags.json":
			case "/tags/autocomplete.json":
				return Json(Data.Suggest(s, Q(r, "search[name_matches]"), Math.Clamp(Int(Q(r, "limit"), 10), 1, 100)).Select(t => new
				{
					name = t.Name, post_count = t.Count, category = Data.DanbooruCategory(t.Type),
				}));
		}
		return null;
	}

	/// <summary>
	/// Gives only part of the fields a Danbooru post has (no file_size or per-category tag counts,
	/// for example), and parent_id is always null instead of the real parent.
	/// </summary>
	static object DanbooruPost(Site s, Post p) => new
	{
		id = p.Id, created_at = Iso(p.Created), score = p.Score, source = p.Source, md5 = p.Md5, rating = Letter(p, s), image_width = p.Width, image_height = p.Height,
		tag_string = p.TagString, tag_string_general = string.Join(' ', p.General), tag_string_artist = string.Join(' ', p.Artist),
		tag_string_copyright = string.Join(' ', p.Copyright), tag_string_character = string.Join(' ', p.Character),
		tag_string_meta = string.Join(' ', p.Meta), file_ext = p.Ext, parent_id = (long?)null, file_url = FileUrl(s, p), large_file_url = SampleUrl(s, p),
		preview_file_url = PreviewUrl(s, p),
	};
	#endregion

	#region Derpibooru (Philomena API)
	/// <summary>Philomena tag names: spaces, namespaces for artists and characters.</summary>
	static string DerpiName(string name, int type) => (type == 2 ? "artist:" : type == 8 ? "oc:" : "") + name.Replace('_', ' ');

	static IResult Derpibooru(Site s, HttpRequest r, string path)
	{
		if (path == "/api/v1/json/search/tags")
		{
			string q = Q(r, "q");
			q = q.StartsWith("name:") ? q[5..] : q;
			var tags = Data.Suggest(s, q, Math.Clamp(Int(Q(r, "per_page"), 25), 1, 50));
			return Json(new
			{
				tags = tags.Select(t => new
				{
					name = DerpiName(t.Name, t.Type), images = t.Count,
					category = t.Type switch { 2 => "origin", 8 => "character", 4 => "content-official", _ => (string)null },
				}),
			});
		}
		if (path != "/api/v1/json/search/images")
			return null;
		var found = Data.Search(s, Data.Terms(Q(r, "q").Replace(" AND ", ","), true));
		return Json(new
		{
			images = Page(found, Int(Q(r, "page"), 1) - 1, Math.Clamp(Int(Q(r, "per_page"), 25), 1, 50)).Select(p => new
			{
				id = p.Id, created_at = Iso(p.Created), width = p.Width, height = p.Height, score = p.Score,
				tags = p.Tags.Select(t => DerpiName(t.Name, t.Type)).Prepend(Data.DerpiRating(p)).ToArray(), source_url = p.Source,
				representations = new { full = FileUrl(s, p), large = SampleUrl(s, p), medium = SampleUrl(s, p), thumb = PreviewUrl(s, p) },
			}),
		});
	}
	#endregion

	#region Cure, Cursor, IBSearch
	static IResult Cure(Site s, HttpRequest r, string path)
	{
		string f = Q(r, "f");
		var found = Data.Search(s, Data.Terms(Q(r, "q")))
			.Where(p => f is "" or "a" || Letter(p, s) == f).ToList();
		const int perPage = 24;
		return Json(new
		{
			success = true,
			results = Page(found, Int(path["/booru/api/json/".Length..].Trim('/'), 0), perPage).Select(p => new
			{
				id = p.Id, created = Unix(p.Created), source = p.Source, page = Url(s, $"/booru/post/{p.Id}"), sourceURL = p.Source,
				tags = p.TagString, url = FileUrl(s, p), preview = PreviewUrl(s, p), rating = Letter(p, s), width = p.Width, height = p.Height,
			}),
			total = found.Count,
		});
	}

	static IResult Cursor(Site s, HttpRequest r, string path)
	{
		if (path == "/api/legacy/query/tag")
			return Json(new { data = Data.Suggest(s, Q(r, "prefix"), Math.Clamp(Int(Q(r, "limit"), 10), 1, 100)).ToDictionary(t => CursorTag(t.Name, t.Type), t => t.Count) });
		if (path != "/api/legacy/query/entity")
			return null;
		// The cursor is the offset of the next page ("o20"); none when the results are done.
		const int perPage = 20;
		var found = Data.Search(s, Data.Terms(Q(r, "query")));
		string cursor = Q(r, "cursor");
		int offset = cursor.StartsWith('o') ? Int(cursor[1..], 0) : 0;
		return Json(new
		{
			data = found.Skip(offset).Take(perPage).Select(p => new
			{
				key = p.Md5, contentType = "image/png",
				tags = p.Tags.ToDictionary(t => CursorTag(t.Name, t.Type), t => Data.Posts.Count(x => x.Tags.Contains(t))),
				ratings = new Dictionary<string, int> { ["safe"] = p.Rating is 'g' or 's' ? 10 : 0, ["questionable"] = p.Rating == 'q' ? 10 : 0, ["explicit"] = p.Rating == 'e' ? 10 : 0 },
				transforms = new Dictionary<string, string> { [""] = p.Md5, ["x=150:image/png"] = p.Md5 + "-t", ["x=400:image/png"] = p.Md5 + "-m" },
				attributes = new { width = p.Width, height = p.Height, color = new { r = 120, g = 130, b = 140, a = 1.0 }, edgeColor = new { r = 20, g = 20, b = 20, a = 1.0 } },
			}),
			cursor = offset + perPage < found.Count ? "o" + (offset + perPage) : null,
		});
	}

	static string CursorTag(string name, int type) => name + type switch { 2 => "#artist", 4 => "#origin", 8 => "#character", _ => "" };

	static IResult IBSearch(Site s, HttpRequest r) =>
		Json(Page(Data.Search(s, Data.Terms(Q(r, "q"))), Int(Q(r, "page"), 0), Math.Clamp(Int(Q(r, "limit"), 20), 1, 100)).Select(p => new
		{
			id = p.Id, tags = p.TagString, rating = Letter(p, s), width = p.Width, height = p.Height, server = "i1",
			path = $"images/{p.Md5[..2]}/{p.Md5}.png",
		}));
	#endregion

	#region HTML sites (BooruOrg, BooruUs, Shimmie2)
	/// <summary>Thumbnail title tokens in the HTML sites' style: type prefixes for artists, characters and series.</summary>
	static IEnumerable<string> Prefixed(Post p) =>
		p.Tags.Select(t => t.Type switch { 2 => "artist:", 8 => "character:", 4 => "series:", _ => "" } + t.Name);

	static IResult BooruOrg(Site s, HttpRequest r)
	{
		if (Q(r, "page") != "post")
			return null;
		if (Q(r, "s") == "view")
		{
			var p = Data.Visible(s).FirstOrDefault(x => x.Id == Int(Q(r, "id"), 0));
			if (p == null)
				return Results.NotFound();
			return Html($"""
				<div class="sidebar"><ul>
				<li>Id: {p.Id}</li>
				<li>Posted: {p.Created:yyyy-MM-dd HH:mm:ss}</li>
				<li>Source: {E(p.Source)}</li>
				<li>Rating: {Data.RatingWord(p, s)}</li>
				<li>Score: {p.Score}</li>
				<li>Size: {p.Width}x{p.Height}</li>
				</ul></div>
				<div class="content"><img id="image" alt="post" src="{FileUrl(s, p)}" width="{p.Width}" height="{p.Height}"/></div>
				""");
		}
		if (Q(r, "s") != "list")
			return null;
		var found = Data.Search(s, Data.Terms(Q(r, "tags")));
		var sb = new StringBuilder("<div class=\"content\">\n");
		foreach (var p in found.Skip(Int(Q(r, "pid"), 0)).Take(20))
			sb.Append($"<span class=\"thumb\" id=\"s{p.Id}\"><a id=\"p{p.Id}\" href=\"index.php?page=post&amp;s=view&amp;id={p.Id}\">" +
				$"<img src=\"{PreviewUrl(s, p)}\" alt=\"post\" class=\"preview\" title=\" {E(string.Join(' ', Prefixed(p)))} score:{p.Score} rating:{Data.RatingWord(p, s)}\"/></a></span>\n");
		return Html(sb.Append("</div>").ToString());
	}

	static IResult BooruUs(Site s, HttpRequest r)
	{
		string route = Q(r, "r");
		string Thumb(Post p) => Url(s, $"/assets/{p.Md5[..2]}/thumbnail_{p.Md5}.png");
		if (route == "posts/view")
		{
			var p = Data.Visible(s).FirstOrDefault(x => x.Id == Int(Q(r, "id"), 0));
			if (p == null)
				return Results.NotFound();
			string cls(int type) => type switch { 2 => "artist-tag", 8 => "character-tag", 4 => "copyright-tag", 128 => "metadata-tag", _ => "general-tag" };
			var sb = new StringBuilder("<div class=\"container\"><ul>\n");
			foreach (var t in p.Tags)
				sb.Append($"<li class=\"{cls(t.Type)}\"><a href=\"index.php?r=posts/index&amp;q={WebUtility.UrlEncode(t.Name)}\">{E(t.Name)}</a> <span>{Data.Posts.Count(x => x.Tags.Contains(t))}</span></li>\n");
			sb.Append($"<li class=\"stats\">Score: {p.Score}</li>\n<li class=\"stats\">Size: {p.Width}wx{p.Height}h</li>\n</ul>\n");
			sb.Append($"<img src=\"{Url(s, $"/images/img/{p.Md5[..2]}/{p.Md5}.png")}\" alt=\"post\"/></div>");
			return Html(sb.ToString());
		}
		if (route != "posts/index")
			return null;
		int page = Int(Q(r, "page"), 0);
		var shown = Page(Data.Search(s, Data.Terms(Q(r, "q"))), page, 20);
		if (shown.Count == 0)
			return Html("<div class=\"container\"><p>No results found.</p></div>");
		var list = new StringBuilder("<div class=\"thumbail-container\">\n");
		foreach (var p in shown)
			list.Append($"<div><a id=\"{p.Id}\" href=\"index.php?r=posts/view&amp;id={p.Id}\"><img src=\"{Thumb(p)}\" alt=\"post\" " +
				$"title=\"{E(string.Join(", ", Prefixed(p)))}, score:{p.Score}, rating:{Data.RatingWord(p, s)}\"/></a></div>\n");
		return Html(list.Append($"</div>\n<div class=\"pagination\"><b>{page + 1}</b></div>").ToString());
	}

	static IResult Shimmie2(Site s, HttpRequest r, string path)
	{
		if (path == "/api/internal/autocomplete")
			return Json(Data.Suggest(s, Q(r, "s"), 10).ToDictionary(t => t.Name, t => t.Count));
		if (path.StartsWith("/post/view/"))
		{
			var p = Data.Visible(s).FirstOrDefault(x => x.Id == Int(path["/post/view/".Length..], 0));
			if (p == null)
				return Results.NotFound();
			return Html($"""
				<img class="shm-main-image" id="main_image" alt="main image" src="{FileUrl(s, p)}"/>
				<table class="image_info form"><tr><td>Tags {E(p.TagString)}
				</td></tr><tr><td>Source {E(p.Source)}
				</td></tr></table>
				""");
		}
		if (!path.StartsWith("/post/list"))
			return null;
		var parts = path["/post/list".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
		int page = parts.Length > 0 ? Int(parts[^1], 1) : 1;
		var found = Data.Search(s, parts.Length > 1 ? Data.Terms(parts[0]) : []);
		var sb = new StringBuilder("<div class=\"shm-image-list\">\n");
		foreach (var p in Page(found, page - 1, 20))
		{
			var (pw, ph) = Preview(p);
			sb.Append($"<span class=\"thumb\"><a id=\"thumb_{p.Id}\" href=\"/post/view/{p.Id}\"><img id=\"thumb_{p.Id}\" src=\"{PreviewUrl(s, p)}\" width=\"{pw}\" height=\"{ph}\" " +
				$"title=\"{E(string.Join(' ', Prefixed(p)))} // {p.Width}x{p.Height} // {p.Width * p.Height / 4096}KB\" alt=\"post\"/></a></span>\n");
		}
		return Html(sb.Append("</div>").ToString());
	}
	#endregion

	#region Standard (compact JSON, also the favourites gallery's format)
	static IResult Standard(Site s, HttpRequest r)
	{
		int filter = Int(Q(r, "r"), 7);
		var terms = r.Query["t"].Select(t => t).Concat(r.Query["b"].Select(b => "-" + b)).Select(WebUtility.HtmlDecode);
		var found = Data.Search(s, terms).Where(p => (filter & RatingBit(p.Rating)) != 0).ToList();
		return Json(Page(found, Int(Q(r, "p"), 0), 20).Select(p => StandardPost(s, p)));
	}

	/// <summary>The Standard-format flag of a rating: Safe 1, Questionable 2, Explicit 4.</summary>
	public static int RatingBit(char rating) => rating switch { 'q' => 2, 'e' => 4, _ => 1 };

	static object StandardPost(Site s, Post p)
	{
		var (sw, sh) = Sample(p);
		var (pw, ph) = Preview(p);
		return new Dictionary<string, object>
		{
			["dt"] = p.Created.Ticks, ["p"] = p.Id, ["src"] = string.IsNullOrEmpty(p.Source) ? Array.Empty<string>() : new[] { p.Source },
			["t"] = p.Tags.Select(t => new { x = t.Name.Replace('_', ' '), y = t.Type }), ["s"] = p.Score, ["r"] = RatingBit(p.Rating),
			["ti"] = new { u = PreviewUrl(s, p), x = pw, y = ph }, ["li"] = new { u = SampleUrl(s, p), x = sw, y = sh },
			["fi"] = new { u = FileUrl(s, p), x = p.Width, y = p.Height }, ["f"] = s.Host,
		};
	}
	#endregion
}
