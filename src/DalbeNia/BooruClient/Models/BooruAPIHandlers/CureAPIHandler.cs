/*
 * Fetches one page of posts from a JSON search endpoint under the profile URL and turns them into
 * ImageDataItem objects. DoGetPostsAt maps the content filter to a one-letter rating code and
 * joins the whitelisted tags and the negated blacklisted tags with "+". It then sends the request
 * through the HttpClient, creating the client on first use, and deserializes the whole body into
 * Response. Post converts the Unix "created" value on deserialization and derives thumbnail sizes
 * locally.
 */
using System.Net;

using Newtonsoft.Json;

using DalbeNia.Common.Enums;
using DalbeNia.Common.Helpers;
using DalbeNia.Common.Services;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;

using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.ImageData;

using BooruNav.Helpers;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
	[JsonObject(MemberSerialization.OptIn)]
	public class CureAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
	{
		internal override bool CanFavorite
			=> false;

		internal override (string fqdn, string schema)[] CompatibleFQDNs
			=> Array.Empty<(string, string)>();

		internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel
			=> BooruAPIHandlerQualityLevel.Acceptable;

		public override TagType SupportedTagTypes
			=> TagType.General
			   | TagType.Artist
			   | TagType.Copyright
			   | TagType.Character;

		/// <summary>
		/// Setter-only and keyed by the older name, so a stored "PostsPerPage" value is read into
		/// PostsPerPage (saved as "ppp") but never written back; the Username and Password shims
		/// work the same way.
		/// </summary>
		[JsonProperty("PostsPerPage")]
		[Obsolete]
		public override int PostsPerPageEX
		{
			set => PostsPerPage = value;
		}
		[JsonProperty("ppp")]
		public override int PostsPerPage { get; set; } = 96;

		[JsonIgnore]
		public AuthenticationType AuthenticationType
			=> AuthenticationType.HTTPStandard;

		[JsonProperty("u")]
		public string? Username { get; set; }
		[JsonProperty("Username")]
		[Obsolete]
		public string? UsernameEX
		{
			set => Username = value;
		}

		[JsonProperty("p")]
		public string? Password { get; set; }
		[JsonProperty("Password")]
		[Obsolete]
		public string? PasswordEX
		{
			set => Password = value;
		}

		public StandardContentFilter StandardContentFilter
		{
			get => Settings.StandardContentFilter;
			set => Settings.StandardContentFilter = value;
		}
		internal override ContentFilterType FallbackContentFilterType
			=> ContentFilterType.Standard;

		public JsonSerializer? jsonSerializer;

		/// <summary>
		/// Search-function prefixes: a tag whose text starts with one of these is sent with an
		/// extra "tag:" prefix in DoGetPostsAt.
		/// </summary>
		private readonly string[] functions = {
			"width:",
			"height:",
			"aspect:",
			"date:",
			"hash:",
			"rating:",
			"created:",
			"tag:",
			"url:",
		};

		internal override Task UpdateParametersAsync()
		{
			DetectedContentFilterType = ContentFilterType.Standard;
			return Task.CompletedTask;
		}

		protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
		{
			var items = new List<ImageDataItem>();

			// Starts as "a", and None or any unlisted value keeps it, so those request the same as
			// All.
			var _rating = "a";
			switch (StandardContentFilter)
			{
				case StandardContentFilter.Safe:
					_rating = "s";
					break;
				case StandardContentFilter.Questionable:
					_rating = "q";
					break;
				case StandardContentFilter.Explicit:
					_rating = "e";
					break;
				case StandardContentFilter.All:
					_rating = "a";
					break;
				case StandardContentFilter.None:
				default:
					break;
			}

			// Each tag is HTML-encoded, then URL-encoded, then joined with "+"; blacklisted tags
			// get a leading "-" after any "tag:" prefix is applied.
			string whitelist = string.Join("+", TagsWhitelisted
				.Select(t => functions.Any(f => t.Text.StartsWith(f))
					? $"tag:{WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}"
					: $"{WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}"));
			string blacklist = string.Join("+", TagsBlacklisted
				.Select(t => $"-{(functions.Any(f => t.Text.StartsWith(f))
					? $"tag:{WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}"
					: $"{WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}")}" ));

			// Example: page 2, Safe, whitelist cat and blacklist dog give
			// {URL}/booru/api/json/2?f=s&q=cat+-dog; the joining "+" is added only when the
			// blacklist is non-empty.
			var requestUri = new Uri($"{BooruProfile.URL}/booru/api/json/{page}?f={_rating}&q={whitelist}{(blacklist.Length > 0 ? "+" : "")}{blacklist}");
			if (HttpClient is null)
			{
				HttpClient = WebExtensions.GetNewHttpClient(BooruProfile);
			}

			jsonSerializer ??= new JsonSerializer();
			
			var result = JsonConvert.DeserializeObject<Response>(await Web.GetUrlContentV2(HttpClient, GetAPIRequestTo(requestUri), BooruProfile.Name, null));

			// Items are added only when the response reports success and holds at least one
			// result; otherwise an empty array is returned.
			if (result.success && result.results?.Length > 0)
			{
				foreach (var post in result.results)
				{
					// Blank sourceURL becomes null. Space-separated tags are lowercased, have
					// underscores turned into spaces and are HTML-decoded, e.g. "Long_Hair"
					// becomes "long hair". The created time serves as both Date and UpdatedOn.
					items.Add(ImageDataItemPropagator.Propagate(
						new ImageDataItem
						{
							SourceLink = string.IsNullOrWhiteSpace(post.sourceURL) ? null : post.sourceURL,
							PostLink = post.page,
							PageNumber = page,
							Rating = DalbeNia.Booru.Helpers.RatingHelper.FromString(post.rating),

							PostId = post.id,
							Tags = post.tags.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t=>new DalbeNia.Booru.Models.TagReference { CompositeText = WebUtility.HtmlDecode(t.Replace('_', ' ').ToLower()) }).ToList(),
							Thumbnail = new ThumbnailImageData
							{
								Uri = new(post.preview),
								Width = post.preview_width,
								Height = post.preview_height,
							},
							FullImage = new FullImageData
							{
								Uri = new(post.url),
								Width = post.width,
								Height = post.height,
							},
							Date = post.created,
							UpdatedOn = post.created
						}
					));
				}
			}

			return items.ToArray();
		}

		protected override string? DoGetRatingTag()
			=> null;

		[JsonObject(MemberSerialization.OptOut)]
		public struct Post
		{
			public long id { get; set; }

			/// <summary>
			/// Write-only hook: the JSON "created" Unix timestamp is converted through TimeHelper
			/// into the ignored created property.
			/// </summary>
			[JsonProperty("created")]
			public int _created { set => created = TimeHelper.UnixTimeStampToDateTime(value); }
			[JsonIgnore]
			public DateTime created { get; set; }
			public string? source { get; set; }
			public string? page { get; set; }
			public string? sourceURL { get; set; }
			public string tags { get; set; }
			public string url { get; set; }
			public string preview { get; set; }
			public string rating { get; set; }
			public int width { get; set; }
			public int height { get; set; }
			/// <summary>
			/// Not read from the response: the full size is scaled down to fit a 300 by 300 box.
			/// </summary>
			public int preview_width
				=> (int)ScaleHelper.DownscaleToFitDimensions((width, height), (300, 300)).width;
			public int preview_height
				=> (int)ScaleHelper.DownscaleToFitDimensions((width, height), (300, 300)).height;
		}

		[JsonObject(MemberSerialization.OptOut)]
		public struct Response
		{
			public bool success { get; set; }
			public Post[]? results { get; set; }
			public int total { get; set; }
		}
	}
}
