// Stands in for the app's own backend and sign-in service at app.example (status, news master data, reports, user
// info, sync settings, settings sync, devices, sign-in requests and tokens) and for the service URLs it hands out at
// services.example (galleries, favourites, downloads). It keeps what it is sent, per user, and answers from it.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BooruNav.Stubs.Servers;

/// <summary>Everything the backend keeps; saved as JSON in the data folder when one is set.</summary>
internal sealed class BackendState
{
	public string Secret { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
	public long NextId { get; set; } = 1;
	public List<User> Users { get; set; } = [];
	public List<Device> Devices { get; set; } = [];
	public List<SettingsEntry> Settings { get; set; } = [];
	public List<GalleryItem> Gallery { get; set; } = [];
	public List<JsonObject> Reports { get; set; } = [];
	public List<string> RevokedTokens { get; set; } = [];

	public sealed class User
	{
		public long Id { get; set; }
		public string Name { get; set; }
		/// <summary>Sync choices (SyncSettings JSON) per device id ("0" = no device).</summary>
		public Dictionary<string, JsonObject> Sync { get; set; } = [];
	}

	public sealed class Device
	{
		public long Id { get; set; }
		public long UserId { get; set; }
		/// <summary>The DeviceInformation as sent (i, n, mo, ma, osk, osn, osv, k, p, ...).</summary>
		public JsonObject Info { get; set; }
		public DateTime? LastSync { get; set; }
		public int SyncTargets { get; set; }
	}

	public sealed class SettingsEntry
	{
		public long Id { get; set; }
		public long UserId { get; set; }
		/// <summary>0 for global settings, else the device they belong to.</summary>
		public long DeviceId { get; set; }
		public bool Global { get; set; }
		public int Target { get; set; }
		public JsonNode Json { get; set; }
		public long Created { get; set; }
		public long Updated { get; set; }
	}

	public sealed class GalleryItem
	{
		public long UserId { get; set; }
		/// <summary>"favorites" or "downloads".</summary>
		public string Service { get; set; }
		public string Fqdn { get; set; }
		public long PostId { get; set; }
		/// <summary>The ImageDataItem JSON as the app sent it.</summary>
		public JsonObject Post { get; set; }
		public long AddedTicks { get; set; }
	}
}

internal static class Backend
{
	public const string Host = "app.example", ServicesHost = "services.example";
	static readonly JsonSerializerOptions Plain = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	static readonly object Lock = new();
	static BackendState state = new();
	static string dataFile;

	/// <summary>Sign-in requests waiting for the login page (kept in memory only).</summary>
	sealed record AuthRequest(string Id, string Secret, DateTime Created)
	{
		public long SignedInUser { get; set; }
	}
	static readonly Dictionary<string, AuthRequest> Requests = [];

	/// <summary>Loads the saved state from a data folder (optional) and saves there after each change.</summary>
	public static void Initialize(string dataDir)
	{
		if (string.IsNullOrEmpty(dataDir))
			return;
		Directory.CreateDirectory(dataDir);
		dataFile = Path.Combine(dataDir, "backend.json");
		if (File.Exists(dataFile))
			state = JsonSerializer.Deserialize<BackendState>(File.ReadAllText(dataFile)) ?? new();
	}

	static void Save()
	{
		if (dataFile != null)
			File.WriteAllText(dataFile, JsonSerializer.Serialize(state));
	}

	static IResult Json(object o, string actionRequired = null, HttpContext ctx = null)
	{
		if (actionRequired != null)
			ctx.Response.Headers["X-Action-Required"] = actionRequired;
		// Serialized here, inside the lock, so lazy queries never see the state change under them.
		return Results.Content(JsonSerializer.Serialize(o, Plain), "application/json; charset=utf-8");
	}

	static async Task<JsonObject> Body(HttpRequest r)
	{
		try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? []; }
		catch (JsonException) { return []; }
	}

	static long NextId() => state.NextId++;
	static long? Long(JsonNode n) => n is JsonValue v && v.TryGetValue(out long l) ? l : n is JsonValue d && d.TryGetValue(out double x) ? (long)x : null;

	#region tokens
	static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	static byte[] UnB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

	/// <summary>Issues an HS256 JWT carrying the user, the token kind, the device (0 = none) and the expiry.</summary>
	static string Token(long user, string kind, long device, TimeSpan life)
	{
		var payload = new JsonObject
		{
			["sub"] = user.ToString(), ["kind"] = kind, ["dev"] = device, ["jti"] = Guid.NewGuid().ToString("N"),
			["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["exp"] = DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds(),
		};
		string head = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
		return head + "." + B64(HMACSHA256.HashData(Convert.FromBase64String(state.Secret), Encoding.ASCII.GetBytes(head)));
	}

	/// <summary>The claims of a valid, unexpired, unrevoked token of one of the kinds, or null.</summary>
	static JsonObject Claims(string token, params string[] kinds)
	{
		var parts = (token ?? "").Split('.');
		if (parts.Length != 3)
			return null;
		try
		{
			var sig = HMACSHA256.HashData(Convert.FromBase64String(state.Secret), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
			if (!CryptographicOperations.FixedTimeEquals(sig, UnB64(parts[2])))
				return null;
			var claims = JsonNode.Parse(UnB64(parts[1])) as JsonObject;
			bool ok = kinds.Contains((string)claims["kind"]) && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
				&& !state.RevokedTokens.Contains((string)claims["jti"]);
			return ok ? claims : null;
		}
		catch (FormatException) { return null; }
	}

	/// <summary>The user and device of the request's bearer token of one of the kinds, or null.</summary>
	static (BackendState.User User, long Device)? Caller(HttpRequest r, params string[] kinds)
	{
		string auth = r.Headers.Authorization.ToString();
		var claims = auth.StartsWith("Bearer ") ? Claims(auth[7..], kinds) : null;
		var user = claims == null ? null : state.Users.FirstOrDefault(u => u.Id.ToString() == (string)claims["sub"]);
		return user == null ? null : (user, (long)claims["dev"]);
	}

	static object TokenSet(long user, long device) => new
	{
		accessToken = Token(user, "AccessToken", device, TimeSpan.FromHours(1)),
		idToken = device == 0 ? Token(user, "IdToken", 0, TimeSpan.FromHours(1)) : null,
		refreshToken = Token(user, "RefreshToken", device, TimeSpan.FromDays(30)),
		elevated = device == 0,
	};
	#endregion

	/// <summary>Answers a request to app.example.</summary>
	public static async Task<IResult> Handle(HttpContext ctx)
	{
		var r = ctx.Request;
		string path = (r.Path.Value ?? "/").TrimEnd('/');
		string method = r.Method;
		JsonObject body = method == "POST" ? await Body(r) : null;
		lock (Lock)
		{
			Requests.Where(x => x.Value.Created < DateTime.UtcNow.AddMinutes(-15)).ToList().ForEach(x => Requests.Remove(x.Key));
			var result = Route(ctx, method, path, body);
			if (method == "POST" || path == "/login")
				Save();
			return result;
		}
	}

	static IResult Route(HttpContext ctx, string method, string path, JsonObject body)
	{
		var r = ctx.Request;
		const string bn = "/api/booru-nav";
		switch (method, path)
		{
			case ("GET", ""):
				return Results.Content("<html><body><h1>Booru Nav</h1><a href=\"/login\">Sign in</a></body></html>", "text/html");
			case ("GET", "/favicon.ico"):
				return Results.Bytes(Data.Favicon(Host), "image/x-icon");
			case ("GET", "/login"):
				return LoginPage(r);
			case ("GET", bn + "/status"):
				return Json(new { status = "ok", time = DateTime.UtcNow });
			case ("GET", bn + "/news-master-data"):
				return Json(News.MasterData(state.Users.Count));
			case ("POST", bn + "/inappropriate-content-report"):
				body["receivedAt"] = DateTime.UtcNow;
				body["userAgent"] = r.Headers.UserAgent.ToString();
				state.Reports.Add(body);
				return Json(new { id = state.Reports.Count, received = true });
			case ("GET", bn + "/inappropriate-content-report"):
				// Not an app endpoint: lets a check read back the reports the stand-in keeps.
				return Json(state.Reports);
			case ("POST", "/api/auth/requests"):
			{
				var req = new AuthRequest(B64(RandomNumberGenerator.GetBytes(12)), B64(RandomNumberGenerator.GetBytes(24)), DateTime.UtcNow);
				Requests[req.Id] = req;
				return Json(new { requestId = req.Id, secret = req.Secret });
			}
			case ("POST", "/api/auth/token"):
			{
				var claims = Claims((string)body["refreshToken"], "RefreshToken");
				return claims == null ? Results.StatusCode(401) : Json(TokenSet(long.Parse((string)claims["sub"]), (long)claims["dev"]));
			}
			case ("POST", "/api/auth/device"):
			{
				var c = Caller(r, "IdToken");
				long dev = Long(body["deviceId"]) ?? 0;
				if (c == null)
					return Results.StatusCode(401);
				return state.Devices.Any(d => d.Id == dev && d.UserId == c.Value.User.Id) ? Json(TokenSet(c.Value.User.Id, dev)) : Results.StatusCode(403);
			}
			case ("POST", "/api/auth/logout"):
			{
				var claims = Claims((string)body["refreshToken"], "RefreshToken");
				if (claims != null)
					state.RevokedTokens.Add((string)claims["jti"]);
				return Results.Ok();
			}
		}
		if (path.StartsWith("/api/auth/requests/"))
			return AuthRequestCall(method, path["/api/auth/requests/".Length..].Split('/'), body);
		if (path.StartsWith("/avatars/"))
			return Results.Bytes(Data.Png(48, 48, MD5.HashData(Encoding.UTF8.GetBytes(path))), "image/png");
		if (!path.StartsWith(bn + "/"))
			return Results.NotFound();

		// Everything below needs a signed-in caller; device registration and listing use the id token.
		bool idCalls = path is bn + "/user/devices" || (method, path) is ("POST", bn + "/user/device");
		var caller = Caller(r, idCalls ? "IdToken" : "AccessToken");
		if (caller == null)
			return Results.StatusCode(401);
		var (user, device) = caller.Value;
		string rest = path[bn.Length..];
		return (method, rest) switch
		{
			("GET", "/user/short-info") => Json(ShortInfo(user, device)),
			("GET", "/sync-settings") => Json(user.Sync.GetValueOrDefault(device.ToString()) ?? new JsonObject { ["as"] = false, ["ds"] = false, ["fp"] = false, ["dh"] = true, ["th"] = true }),
			("POST", "/sync-settings") => SaveSync(user, device, body),
			("POST", "/user/device") => RegisterDevice(user, body),
			("GET", "/user/device") => state.Devices.FirstOrDefault(d => d.Id == device && d.UserId == user.Id) is { } d ? Json(DeviceJson(d, (string)d.Info["k"])) : Results.NotFound(),
			("GET", "/user/devices") => Json(state.Devices.Where(d => d.UserId == user.Id).Select(d => DeviceJson(d, r.Query["k"].ToString()))),
			_ when rest.StartsWith("/settings") => SettingsCall(ctx, method, rest, user, device, body),
			_ => Results.NotFound(),
		};
	}

	#region sign-in
	/// <summary>The login page: opening it with ?r= marks that pending request as signed in (as ?u= or "tester").</summary>
	static IResult LoginPage(HttpRequest r)
	{
		string id = r.Query["r"], name = r.Query["u"];
		string message = "Sign in to continue.";
		if (!string.IsNullOrEmpty(id))
		{
			if (Requests.TryGetValue(id, out var req))
			{
				name = string.IsNullOrWhiteSpace(name) ? "tester" : name.Trim();
				var user = state.Users.FirstOrDefault(u => u.Name == name);
				if (user == null)
					state.Users.Add(user = new BackendState.User { Id = NextId(), Name = name });
				req.SignedInUser = user.Id;
				message = $"Signed in as {WebUtility.HtmlEncode(name)}. You can go back to the app.";
			}
			else
				message = "This sign-in request has expired. Please try again from the app.";
		}
		return Results.Content($"<html><head><title>Sign in</title></head><body><h1>Booru Nav</h1><p id=\"message\">{message}</p></body></html>", "text/html");
	}

	static IResult AuthRequestCall(string method, string[] parts, JsonObject body)
	{
		if (!Requests.TryGetValue(parts[0], out var req))
			return Results.StatusCode(method == "GET" ? 404 : 410);
		if (method == "GET" && parts.Length == 1)
			return Json(new { foundWaiting = req.SignedInUser == 0 });
		if (method != "POST" || parts.Length != 2 || parts[1] != "complete")
			return Results.NotFound();
		if ((string)body["secret"] != req.Secret)
			return Results.StatusCode(403);
		if (req.SignedInUser == 0)
			return Results.StatusCode(409);
		Requests.Remove(req.Id);
		return Json(TokenSet(req.SignedInUser, 0));
	}
	#endregion

	#region user, sync choices and devices
	static object ShortInfo(BackendState.User user, long device) => new
	{
		k = 1, u = user.Name, h = user.Id.ToString("D4"), t = (string)null, a = device != 0 ? "Syncing" : "Browsing", s = 2,
		pp = new { t = 1, u = $"https://{Host}/avatars/{user.Id}.png" }, ph = new { t = 1, u = $"https://{Host}/avatars/{user.Id}-header.png" },
		pc = false, se = device != 0,
		su = new { g = "KP/ABNS/galleries", f = "KP/ABNS/favorites", d = "KP/ABNS/downloads" },
	};

	static IResult SaveSync(BackendState.User user, long device, JsonObject body)
	{
		user.Sync[device.ToString()] = body;
		// The device record shows what it syncs as SettingsTarget flags: app 1 (Cloud), device 4, favourites 0x1000.
		if (state.Devices.FirstOrDefault(d => d.Id == device && d.UserId == user.Id) is { } dev)
			dev.SyncTargets = ((bool?)body["as"] == true ? 1 : 0) | ((bool?)body["ds"] == true ? 4 : 0) | ((bool?)body["fp"] == true ? 0x1000 : 0);
		return Json(body);
	}

	static IResult RegisterDevice(BackendState.User user, JsonObject body)
	{
		long id = Long(body["i"]) ?? 0;
		var dev = state.Devices.FirstOrDefault(d => d.Id == id && d.UserId == user.Id);
		if (dev == null)
			state.Devices.Add(dev = new BackendState.Device { Id = NextId(), UserId = user.Id });
		body["i"] = dev.Id;
		dev.Info = body;
		dev.SyncTargets = (int)(Long(body["ssr"]) ?? dev.SyncTargets);
		return Json(new { i = dev.Id });
	}

	/// <summary>A device as the app reads it: no pin and no key, but whether the key matches the asking device.</summary>
	static JsonObject DeviceJson(BackendState.Device d, string key)
	{
		var o = d.Info.DeepClone().AsObject();
		o["i"] = d.Id;
		o["mk"] = key != null && (string)o["k"] == key && key != "anonymous";
		o["hp"] = !string.IsNullOrEmpty((string)o["p"]);
		o["ls"] = d.LastSync;
		o["ssr"] = d.SyncTargets;
		o.Remove("p");
		o.Remove("k");
		return o;
	}
	#endregion

	#region settings sync
	static object Stamp(BackendState.SettingsEntry e) => new { i = e.Id, u = e.Updated };

	static IResult SettingsCall(HttpContext ctx, string method, string rest, BackendState.User user, long device, JsonObject body)
	{
		// A device session whose device is gone must reset ("RS": log out and reset settings).
		if (device != 0 && !state.Devices.Any(d => d.Id == device && d.UserId == user.Id))
			return Json(rest == "/settings" && method == "GET" ? Array.Empty<object>() : new { }, "RS", ctx);
		var mine = state.Settings.Where(e => e.UserId == user.Id && (e.Global || e.DeviceId == device));
		if (state.Devices.FirstOrDefault(d => d.Id == device) is { } dev)
			dev.LastSync = DateTime.UtcNow;
		var parts = rest.Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (method == "GET" && parts.Length == 1)
			return Json(mine.Select(e => new { i = e.Id, j = e.Json, g = e.Global, c = e.Created, u = e.Updated, t = e.Target }));
		if (method == "GET")
		{
			var e = long.TryParse(parts[1], out long id) ? mine.FirstOrDefault(x => x.Id == id) : null;
			if (e == null)
				return Results.NotFound();
			return parts.Length == 3 && parts[2] == "timestamp" ? Json(Stamp(e)) : Json(new { i = e.Id, j = e.Json, g = e.Global, c = e.Created, u = e.Updated, t = e.Target });
		}
		// POST /settings {i (null = new), j, g, t, u (the update time the client last saw)}.
		// One global entry per user and target: a push without an id updates the one the user has (the update-time
		// check applies when the push names the time it last saw).
		long? sid = Long(body["i"]);
		bool global = (bool?)body["g"] ?? false;
		int target = (int)(Long(body["t"]) ?? 0);
		var entry = sid != null ? mine.FirstOrDefault(x => x.Id == sid) : global ? mine.FirstOrDefault(x => x.Global && x.Target == target) : null;
		long now = DateTime.UtcNow.Ticks;
		if (entry == null)
		{
			state.Settings.Add(entry = new BackendState.SettingsEntry
			{
				Id = NextId(), UserId = user.Id, DeviceId = global ? 0 : device, Global = global, Target = target, Created = now,
			});
		}
		else if ((sid != null || body["u"] != null) && entry.Updated != (Long(body["u"]) ?? 0))
			return Json(Stamp(entry), "UT", ctx);
		entry.Json = body["j"]?.DeepClone();
		entry.Updated = Math.Max(now, entry.Updated + 1);
		return Json(Stamp(entry));
	}
	#endregion

	#region services.example: galleries, favourites, downloads
	static long GalleryId(BackendState.User u) => u.Id * 100 + 1;

	/// <summary>Answers a request to services.example (paths under /api/booru-nav/supporter/).</summary>
	public static async Task<IResult> HandleServices(HttpContext ctx)
	{
		var r = ctx.Request;
		string path = (r.Path.Value ?? "").TrimEnd('/');
		JsonObject body = r.Method == "POST" ? await Body(r) : null;
		const string root = "/api/booru-nav/supporter/";
		if (!path.StartsWith(root))
			return Results.NotFound();
		lock (Lock)
		{
			var caller = Caller(r, "AccessToken");
			if (caller == null)
				return Results.StatusCode(401);
			var user = caller.Value.User;
			var parts = path[root.Length..].Split('/');
			if (parts is ["galleries", "short-info"])
				return Json(new { g = new[] { new { i = GalleryId(user), n = "Default", @is = true, pc = state.Gallery.Count(x => x.UserId == user.Id), pl = 1000, o = user.Id } } });
			if (parts[0] is not ("favorites" or "downloads"))
				return Results.NotFound();
			string service = parts[0];
			long g = Long(body?["g"]) ?? (long.TryParse(r.Query["g"], out long qg) ? qg : 0), o = Long(body?["o"]) ?? (long.TryParse(r.Query["o"], out long qo) ? qo : 0);
			if (g != GalleryId(user) || o != user.Id)
				return Results.StatusCode(403);
			var items = state.Gallery.Where(x => x.UserId == user.Id && x.Service == service);
			var result = (r.Method, parts.Length > 1 ? parts[1] : "") switch
			{
				("GET", "") => Json(Listing(items, r)),
				("POST", "add-post") => AddPost(user, service, body, items),
				("POST", "delete-post") => DeletePost(body, items),
				("POST", "check-if-present") => Results.Text(CheckIfPresent(body, items), "text/plain"),
				_ => Results.NotFound(),
			};
			Save();
			return result;
		}
	}

	static IResult AddPost(BackendState.User user, string service, JsonObject body, IEnumerable<BackendState.GalleryItem> items)
	{
		var post = body["p"] as JsonObject;
		long id = Long(post?["pid"]) ?? 0;
		string fqdn = (string)body["b"]?["f"] ?? "";
		if (post == null || items.Any(x => x.PostId == id && x.Fqdn == fqdn))
			return Json(new { ac = 0, g = GalleryId(user) });
		state.Gallery.Add(new BackendState.GalleryItem { UserId = user.Id, Service = service, Fqdn = fqdn, PostId = id, Post = post.DeepClone().AsObject(), AddedTicks = DateTime.UtcNow.Ticks });
		return Json(new { ac = 1, g = GalleryId(user) });
	}

	static IResult DeletePost(JsonObject body, IEnumerable<BackendState.GalleryItem> items)
	{
		long id = Long(body["p"]) ?? 0;
		string fqdn = (string)body["b"]?["f"] ?? "";
		int removed = state.Gallery.RemoveAll(x => items.Contains(x) && x.PostId == id && x.Fqdn == fqdn);
		return Json(new { ac = removed, dc = removed, g = Long(body["g"]) });
	}

	/// <summary>One bit per asked post (group order, then id order), most significant bit first, as base64.</summary>
	static string CheckIfPresent(JsonObject body, IEnumerable<BackendState.GalleryItem> items)
	{
		var bits = new List<bool>();
		foreach (var group in body["pg"]?.AsArray() ?? [])
		{
			string fqdn = (string)group["b"]?["f"] ?? "";
			foreach (var id in group["p"]?.AsArray() ?? [])
				bits.Add(items.Any(x => x.Fqdn == fqdn && x.PostId == Long(id)));
		}
		var bytes = new byte[(bits.Count + 7) / 8];
		for (int i = 0; i < bits.Count; i++)
			if (bits[i])
				bytes[i / 8] |= (byte)(0x80 >> (i % 8));
		return Convert.ToBase64String(bytes);
	}

	/// <summary>A page (?p=, 20 a page, newest first) of the kept posts in the Standard format, filtered by ?r= rating flags.</summary>
	static IEnumerable<object> Listing(IEnumerable<BackendState.GalleryItem> items, HttpRequest r)
	{
		int page = int.TryParse(r.Query["p"], out int p) ? p : 0, filter = int.TryParse(r.Query["r"], out int f) ? f : 7;
		static object Image(JsonNode i) => i is JsonObject o && o["u"] != null ? new { u = (string)o["u"], x = (int)((double?)o["x"] ?? 0), y = (int)((double?)o["y"] ?? 0) } : null;
		return items.Where(x =>
			{
				// The app's Rating: Safe 1, Questionable 2, Explicit 4, General 8 (counted as safe), Unknown 0 (always shown).
				int rating = (int)(Long(x.Post["r"]) ?? 0);
				return rating == 0 || (filter & (rating == 8 ? 1 : rating)) != 0;
			})
			.OrderByDescending(x => x.AddedTicks).Skip(page * 20).Take(20).Select(x =>
			{
				var it = x.Post;
				var o = new Dictionary<string, object>
				{
					["dt"] = DateTime.TryParse((string)it["d"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d.Ticks : x.AddedTicks,
					["p"] = x.PostId, ["src"] = it["s"]?.DeepClone() ?? new JsonArray(), ["s"] = Long(it["sc"]) ?? 0, ["r"] = Long(it["r"]) ?? 0, ["f"] = x.Fqdn,
					["t"] = (it["t"]?.AsArray() ?? []).Select(t => new { x = (string)t["t"], y = Long(t["y"]) ?? 0 }),
				};
				foreach (var key in new[] { "ti", "mi", "li", "zi", "fi" })
					if (Image(it[key]) is { } img)
						o[key] = img;
				return o;
			}).ToList();
	}
	#endregion
}
