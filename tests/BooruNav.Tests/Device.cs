using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using BooruNav.Stubs.Servers;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BooruNav.Tests;

/// <summary>
/// The stand-in servers on 127.0.0.1:443, started once for the test run unless they already answer there.
/// </summary>
public static class Servers
{
	static WebApplication _app;

	/// <summary>Makes sure the stand-in servers listen.</summary>
	public static void EnsureUp()
	{
		lock (typeof(Servers))
		{
			if (_app != null || Answers()) return;
			_app = StandInServers.Create(443);
			_app.StartAsync().GetAwaiter().GetResult();
		}
	}

	/// <summary>Takes the servers down, when this run started them; false when they are not ours to stop.</summary>
	public static bool TryStop()
	{
		EnsureUp();
		if (_app == null) return false;
		_app.StopAsync().GetAwaiter().GetResult();
		_app = null;
		return true;
	}

	static bool Answers()
	{
		try { using var c = new TcpClient(); c.Connect("127.0.0.1", 443); return true; }
		catch (SocketException) { return false; }
	}
}

/// <summary>
/// The phone: the device program of stubs/ in its own process, with a fresh storage folder, driven by the
/// commands a user types. Each command returns what the device printed: its message and the screen.
/// </summary>
public sealed class Device : IDisposable
{
	readonly Process _process;
	readonly BlockingQueue _lines = new();
	public string Folder { get; }
	public string Screen { get; private set; }

	public Device(string folder = null, bool startServers = true)
	{
		if (startServers) Servers.EnsureUp();
		Folder = folder ?? Path.Combine(Path.GetTempPath(), "booru-device-" + Guid.NewGuid().ToString("N")[..8]);
		var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "Device", "debug", "Device.dll"));
		var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		psi.ArgumentList.Add(dll);
		psi.ArgumentList.Add(Folder);
		_process = Process.Start(psi);
		_process.OutputDataReceived += (_, e) => _lines.Add(e.Data);
		_process.ErrorDataReceived += (_, _) => { };
		_process.BeginOutputReadLine();
		_process.BeginErrorReadLine();
		Screen = ReadUntilPrompt();
	}

	/// <summary>Types one command and returns what the device printed.</summary>
	public string Do(string command)
	{
		_process.StandardInput.WriteLine(command);
		return Screen = ReadUntilPrompt();
	}

	/// <summary>Looks at the screen until it shows <paramref name="text"/>; fails with the last screen otherwise.</summary>
	public string WaitFor(string text, int seconds = 60)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!Do("show").Contains(text))
		{
			if (DateTime.UtcNow > end) Assert.Fail($"'{text}' not shown within {seconds}s; screen:\n{Screen}");
			Thread.Sleep(300);
		}
		return Screen;
	}

	/// <summary>From a first start to the filled main grid, granting the storage permission.</summary>
	public string StartToMain()
	{
		WaitFor("btnPromptAction2");
		Do("tap btnPromptAction2");
		return WaitFor("ThreadSafeImageView img=bitmap");
	}

	string ReadUntilPrompt()
	{
		var text = new StringBuilder();
		while (true)
		{
			var line = _lines.Take(TimeSpan.FromSeconds(120)) ?? throw new InvalidOperationException("device stopped:\n" + text);
			if (line == "ready>") return text.ToString();
			text.AppendLine(line);
		}
	}

	public void Dispose()
	{
		try { _process.StandardInput.WriteLine("quit"); if (!_process.WaitForExit(5000)) _process.Kill(true); }
		catch (Exception) { }
		_process.Dispose();
	}

	sealed class BlockingQueue
	{
		readonly System.Collections.Concurrent.BlockingCollection<string> _queue = new();
		bool _ended;
		public void Add(string line) { if (line == null) { _ended = true; _queue.Add("\0end"); } else _queue.Add(line); }
		public string Take(TimeSpan timeout) => _queue.TryTake(out var line, timeout) && line != "\0end" ? line : _ended ? null : throw new TimeoutException("device did not answer");
	}
}
