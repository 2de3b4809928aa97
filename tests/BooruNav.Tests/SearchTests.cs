using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace BooruNav.Tests;

/// <summary>Searching by tags on the Set tags screen.</summary>
public class SearchTests
{
	/// <summary>The number of posts the grid shows.</summary>
	internal static int Count(string screen) => int.Parse(Regex.Match(screen, @"main_rv ThumbnailGridView items=(\d+)").Groups[1].Value);

	/// <summary>The tags of each post safebooru.org finds for <paramref name="tags"/>, in its order.</summary>
	internal static List<string> SiteTags(params string[] tags)
	{
		using var http = new HttpClient();
		var query = Uri.EscapeDataString(string.Join('+', tags.Select(t => t.Replace(' ', '_'))));
		var xml = XDocument.Parse(http.GetStringAsync("https://safebooru.org/index.php?page=dapi&s=post&q=index&limit=1000&pid=0&tags=" + query).Result);
		return xml.Root.Elements("post").Select(p => p.Attribute("tags").Value).ToList();
	}

	/// <summary>How many posts the grid ends with: the site's results from the start page on (20 a page), less
	/// those the super-safe filter hides (the code's "choker", the news data's "wet clothes").</summary>
	internal static int Expected(int startPage, params string[] tags) =>
		SiteTags(tags).Skip(startPage * 20).Count(t => !Regex.IsMatch(t, @" (choker|wet_clothes) "));

	/// <summary>Scrolls the grid to its end until the engine says there are no more results; returns that screen.</summary>
	internal static string ToEnd(Device device)
	{
		device.Do("wait 2");
		for (int i = 0; i < 40 && !device.Do("scroll main_rv 100000").Contains("\"No more results found\""); i++) device.Do("wait 1");
		Assert.Contains("\"No more results found\"", device.Screen);
		return device.Screen;
	}

	/// <summary>From the main grid: Set tags, remove all, type each tag and confirm.</summary>
	internal static string Search(Device device, params string[] tags)
	{
		device.Do("menu main_action_set_tags");
		device.Do("tap btnSetTagsRemoveAllTags");
		foreach (var tag in tags)
		{
			device.Do("type actvAddTagsAddNewTag " + tag);
			device.Do("ime actvAddTagsAddNewTag Next");
		}
		device.Do("menu miConfirm");
		return device.WaitFor("screen: MainActivity");
	}

	/// <summary>Taps a tag's text in a tag list (selecting it), or its row's child <paramref name="child"/> ("-" 0, "X" 2).</summary>
	internal static string TapTag(Device device, string list, string tag, int child = -1)
	{
		var row = Regex.Match(device.Screen, $@"#(\d+) LinearLayout\s+(- Button ""-""\s+)?- Button ""{Regex.Escape(tag)}""");
		Assert.True(row.Success, $"no tag {tag}:\n{device.Screen}");
		return device.Do($"tap {list}/{row.Groups[1].Value}/#{(child >= 0 ? child : row.Groups[2].Success ? 1 : 0)}");
	}

	/// <summary>Waits for the saved settings to hold the search tags and for the tag history, saved after them,
	/// to hold the first.</summary>
	internal static void Stored(Device device, params string[] tags)
	{
		string data = Path.Combine(device.Folder, "files", "Data"), saved = null, history = null;
		for (int i = 0; i < 60; i++, Thread.Sleep(500))
		{
			try
			{
				saved = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "Settings.json")))["LocalSettings"]["Tags"].ToJsonString();
				history = File.ReadAllText(Path.Combine(data, "TagsHistory.json"));
			}
			catch (IOException) { }
			if (saved != null && tags.All(t => saved.Contains($"\"{t}\"")) && saved.Count(c => c == '"') == tags.Length * 2
				&& history != null && history.Contains($"\"Text\":\"{tags[0]}\""))
				return;
		}
		Assert.Fail($"saved tags {saved}, wanted {string.Join(", ", tags)}; tag history {history}");
	}

	[Fact]
	public void TagsAreSuggestedAddedNegatedRemovedAndSearchedFromTheStartPage()
	{
		using var device = new Device();
		device.StartToMain();
		device.Do("menu main_action_set_tags");
		device.Do("type actvAddTagsAddNewTag");
		Assert.Contains("tvSetTagsNoTags TextView \"No tags\"", device.Do("ime actvAddTagsAddNewTag Next"));
		// With no history to match, the tag-suggestion server's answer opens the list when it arrives.
		device.Do("type actvAddTagsAddNewTag ho");
		PostTests.WaitForMatch(device, @"suggestions: ""ho[^""]*""");
		device.Do("type actvAddTagsAddNewTag Cat");
		device.Do("ime actvAddTagsAddNewTag Next");
		device.Do("type actvAddTagsAddNewTag sky");
		device.Do("ime actvAddTagsAddNewTag Next");
		TapTag(device, "lvSetTagsCurrentlyUsingTags", "sky");
		TapTag(device, "lvSetTagsCurrentlyUsingTags", "sky", 0);
		PostTests.WaitForMatch(device, @"- TextView ""Blacklist""\s+#\d+ LinearLayout\s+- Button ""-""\s+- Button ""-sky""");
		// Remove all keeps the negated tag; X removes it.
		Assert.DoesNotContain("Button \"cat\"", device.Do("tap btnSetTagsRemoveAllTags"));
		Assert.Contains("\"No tags\"", TapTag(device, "lvSetTagsCurrentlyUsingTags", "-sky", 2));
		device.Do("type actvAddTagsAddNewTag cat");
		device.Do("ime actvAddTagsAddNewTag Next");
		device.Do("menu miConfirm");
		Assert.Equal(Expected(0, "cat"), Count(ToEnd(device)));
		Stored(device, "cat");

		// History first, then the tag-suggestion server's (at most 3, without the tags in use), 5 at most.
		device.Do("menu main_action_set_tags");
		device.Do("type actvAddTagsAddNewTag c");
		var picked = PostTests.WaitForMatch(device, @"suggestions: ""cat"", ""([^""]+)""(, ""c[^""]+""){0,2}\n").Groups[1].Value;
		device.Do("item actvAddTagsAddNewTag 1");
		TapTag(device, "lvSetTagsCurrentlyUsingTags", "cat");
		TapTag(device, "lvSetTagsCurrentlyUsingTags", "cat", 0);
		Assert.Contains("tvSetTagsSetStartFromPageSliderShowValue TextView \"2\"", device.Do("select sbSetTagsSetStartFromPage 1"));
		device.Do("menu miConfirm");
		Assert.Equal(Expected(1, picked, "-cat"), Count(ToEnd(device)));
		Stored(device, picked, "-cat");
	}
}
