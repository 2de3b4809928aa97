// Stands in for all the app's outside servers at once: one HTTPS listener on 127.0.0.1 (port 443 unless told
// otherwise) that picks the site by the request's Host header. Run `stubs/setup.sh` first (hosts, certificate).
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace BooruNav.Stubs.Servers;

public static class StandInServers
{
	/// <summary>Every host name served; stubs/setup.sh points the same names at 127.0.0.1 and puts them in the certificate.</summary>
	public static IEnumerable<string> HostNames =>
		new[] { Backend.Host, Backend.ServicesHost, Tags.Host, "i1.ibsearch.test" }.Concat(Data.Sites.Select(s => s.Host));

	/// <summary>
	/// Builds the stand-in (not started): listens on 127.0.0.1:<paramref name="port"/> with the PEM certificate
	/// server.crt/server.key from <paramref name="certDir"/> (default $BOORU_STUBS_CERTS or /var/lib/booru-stubs);
	/// keeps the backend's data in memory, and also in <paramref name="dataDir"/> when given (or $BOORU_STUBS_DATA).
	/// </summary>
	public static WebApplication Create(int port = 443, string certDir = null, string dataDir = null)
	{
		certDir ??= Environment.GetEnvironmentVariable("BOORU_STUBS_CERTS") ?? "/var/lib/booru-stubs";
		var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.crt"), Path.Combine(certDir, "server.key"));
		var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [], ContentRootPath = AppContext.BaseDirectory });
		builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
		builder.Logging.SetMinimumLevel(LogLevel.Warning);
		var app = builder.Build();
		Backend.Initialize(dataDir ?? Environment.GetEnvironmentVariable("BOORU_STUBS_DATA"));
		app.Map("/{**path}", (Delegate)Dispatch);
		return app;
	}

	/// <summary>Sends a request to the site its Host header names.</summary>
	static async Task<IResult> Dispatch(HttpContext ctx)
	{
		string host = ctx.Request.Host.Host.ToLowerInvariant();
		if (host == Backend.Host)
			return await Backend.Handle(ctx);
		if (host == Backend.ServicesHost)
			return await Backend.HandleServices(ctx);
		if (host == Tags.Host)
			return Tags.Handle(ctx);
		if (host == "i1.ibsearch.test")
			return Data.Image(ctx.Request.Path.Value ?? "");
		var site = Data.SiteFor(host);
		return site == null ? Results.NotFound() : Boorus.Handle(ctx, site);
	}

	/// <summary>Runs the stand-in: <c>--port N</c> or $BOORU_STUBS_PORT (default 443), <c>--certs DIR</c>, <c>--data DIR</c>.</summary>
	public static async Task Main(string[] args)
	{
		string Arg(string name, string env) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? Environment.GetEnvironmentVariable(env);
		int port = int.TryParse(Arg("--port", "BOORU_STUBS_PORT"), out int p) ? p : 443;
		var app = Create(port, Arg("--certs", "BOORU_STUBS_CERTS"), Arg("--data", "BOORU_STUBS_DATA"));
		Console.WriteLine($"Stand-in servers on https://127.0.0.1:{port} for: {string.Join(' ', HostNames)}");
		await app.RunAsync();
	}
}
