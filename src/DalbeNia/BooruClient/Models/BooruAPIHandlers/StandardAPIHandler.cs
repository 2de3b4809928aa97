/*
 * Fetches a page of posts from the API, as either a tag search or a gallery view, and maps them
 * into ImageDataItem objects. DoGetPostsAt picks the URL and the request kind from IsGalleryMode,
 * streams the JSON array and deserializes one Post at a time. Gallery pages are then passed to
 * DownloadManager and, for personal favorites, to ApiService. Post, Image and Tag mirror a compact
 * wire format with short keys.
 */
using System.Net;

using Newtonsoft.Json;

using DalbeNia.Common.Services;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;

using DalbeNia.BooruClient.Enums;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using System.IO;
using DalbeNia.Common.Enums;
using System.Text;
using System;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.ImageData;
using static BooruNav.State;
using DownloadManager = BooruNav.Services.DownloadManager;
using DalbeNia.Booru.Helpers;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
	[JsonObject(MemberSerialization.OptIn)]
	public class StandardAPIHandler : BooruAPIHandler, IPostsPerPageSelectableAPIHandler, IStandardContentFilterableAPIHandler
	{
		/// <summary>
		/// When true, DoGetPostsAt requests gallery GalleryId of owner OwnerId with a
		/// user-authenticated request instead of searching, and sets each item's BooruReference
		/// from the post's fqdn.
		/// </summary>
		[JsonIgnore]
		internal bool IsGalleryMode { get; set; } = false;

		/// <summary>
		/// Copied into each item's F flag; in gallery mode it also makes the fetched items be
		/// acknowledged as favorited.
		/// </summary>
		[JsonIgnore]
		internal bool IsPersonalFavorites { get; set; } = false;

		[JsonIgnore]
		internal long GalleryId { get; set; }

		[JsonIgnore]
		internal long OwnerId { get; set; }

		internal override (string fqdn, string schema)[] CompatibleFQDNs => new (string, string)[]{
			("dalbenia.com", "https")
		};

		internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel
			=> BooruAPIHandlerQualityLevel.Excellent;

		public override TagType SupportedTagTypes
			=> TagType.General
			   | TagType.Artist
			   | TagType.Copyright
			   | TagType.Character;

		[JsonProperty("PostsPerPage")]
		[Obsolete]
		public override int PostsPerPageEX
		{
			set => PostsPerPage = value;
		}
		[JsonProperty("ppp")]
		public override int PostsPerPage { get; set; } = 20;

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

		internal override Task UpdateParametersAsync()
		{
			DetectedContentFilterType = ContentFilterType.Standard;
			return Task.CompletedTask;
		}

		internal protected override Task Prepare()
		{
			return Task.CompletedTask;
		}

		protected override async Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
		{
			var items = new List<ImageDataItem>();

			// Each tag becomes its own repeated parameter after HTML- and then URL-encoding, e.g.
			// whitelist cat and blacklist dog give "&t=cat&b=dog".
			var whitelist = string.Join("", TagsWhitelisted.Select(t => $"&t={WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}"));
			var blacklist = string.Join("", TagsBlacklisted.Select(t => $"&b={WebUtility.UrlEncode(WebUtility.HtmlEncode(t.Text))}"));

			// Search sends the filter's integer value as r. Gallery mode ignores both the filter
			// and the tag lists and sends r=7. Example: page 3, no tags and a filter value of 1
			// give {URL}/search/images/?p=3&r=1.
			var requestUri = new Uri(IsGalleryMode ? $"{BooruProfile.URL}?g={GalleryId}&o={OwnerId}&p={page}&r=7" : $"{BooruProfile.URL}/search/images/?p={page}&r={(int)StandardContentFilter}{whitelist}{blacklist}");
			if (HttpClient is null)
			{
				HttpClient = WebExtensions.GetNewHttpClient(BooruProfile);
			}

			jsonSerializer ??= new JsonSerializer();
			using (var drs = await Web.GetUrlContentStreamV2(HttpClient, IsGalleryMode?AppInfo.GetAuthenticatedHttpRequestTo(requestUri, JwtTokenKind.User):GetAPIRequestTo(requestUri)))
			{
				using (var sr = new StreamReader(drs.Stream))
				{
					using (JsonTextReader jr = new JsonTextReader(sr))
					{

						// If the first token is not StartArray, nothing is parsed and an empty
						// array is returned.
						jr.Read();
						if (jr.TokenType == JsonToken.StartArray)
						{
							jr.Read();

							while (jr.TokenType == JsonToken.StartObject)
							{
								// Deserialize consumes the whole object and leaves the reader on
								// its EndObject. The Read at the loop's end is what reaches the
								// next StartObject or the closing EndArray that stops the loop.
								var post = jsonSerializer.Deserialize<Post>(jr);
								
								// Several sources are joined with " , ", a single source is used
								// as is, and none gives an empty string. Any image size whose url
								// is null becomes null, and a missing date falls back to the local
								// current time.
								items.Add(ImageDataItemPropagator.Propagate(
									new ImageDataItem
									{
										P = true,

										SourceLink = post.sources != null && post.sources.Length > 0 ? post.sources.Length > 1 ? string.Join(" , ", post.sources) : post.sources[0] : string.Empty,
										PageNumber = page,
										Rating = RatingHelper.FromInt(post.rating),

										PostId = post.postId,
										Tags = post.tags.Select(t => new Booru.Models.TagReference { CompositeText = WebUtility.HtmlDecode(t.text), Type = (Booru.Enums.TagType)t.type }).ToList(),
										Thumbnail = post.thumbnail.url != null ? new ThumbnailImageData
										{
											Uri = new(post.thumbnail.url),
											Width = post.thumbnail.width,
											Height = post.thumbnail.height,
										} : null,
										MediumImage = post.mediumImage.url != null ? new MediumImageData
										{
											Uri = new(post.mediumImage.url),
											Width = post.mediumImage.width,
											Height = post.mediumImage.height,
										} : null,
										LargeImage = post.largeImage.url != null ? new LargeImageData
										{
											Uri = new(post.largeImage.url),
											Width = post.largeImage.width,
											Height = post.largeImage.height,
										} : null,
										ZoomImage = post.zoomImage.url != null ? new ZoomImageData
										{
											Uri = new(post.zoomImage.url),
											Width = post.zoomImage.width,
											Height = post.zoomImage.height,
										} : null,
										FullImage = post.fullImage.url != null ? new FullImageData
										{
											Uri = new(post.fullImage.url),
											Width = post.fullImage.width,
											Height = post.fullImage.height,
										} : null,
										Date = post.date ?? DateTime.Now,
										UpdatedOn = post.date ?? DateTime.Now,

										BooruReference = IsGalleryMode?new Booru.Models.BooruReference { Name = post.fqdn, Fqdn = post.fqdn }:null,

										F = IsPersonalFavorites
									}
								));

								jr.Read();
							}
						}

					}

				}

			}

			// Only non-empty gallery pages are handed on; searches skip both calls.
			if (IsGalleryMode && items.Any())
			{
				DownloadManager.SetOptimalBooruProfileForView(items, BooruProfile);
				if (IsPersonalFavorites)
				{
					ApiService.AcknowledgeAsFavorited(items);
				}
			}

			return items.ToArray();
		}

		/// <summary>
		/// Matches flag combinations: one rating gives a positive tag, and two ratings negate the
		/// third, e.g. Safe|Questionable yields "-rating:explicit". All, None and anything else
		/// give no tag.
		/// </summary>
		protected override string? DoGetRatingTag()
			=> StandardContentFilter switch
			{
				StandardContentFilter.Safe => "rating:safe",
				(StandardContentFilter.Safe | StandardContentFilter.Questionable) => "-rating:explicit",
				(StandardContentFilter.Safe | StandardContentFilter.Explicit) => "-rating:questionable",
				StandardContentFilter.All => null,
				StandardContentFilter.Questionable => "rating:questionable",
				(StandardContentFilter.Questionable | StandardContentFilter.Explicit) => "-rating:safe",
				StandardContentFilter.Explicit => "rating:explicit",
				StandardContentFilter.None => null,
				_ => null,
			};

		[JsonObject(MemberSerialization.OptOut)]
		public struct Post
		{
			/// <summary>
			/// Ticks from "dt" become a UTC DateTime and are written back as the same ticks; null
			/// leaves date null.
			/// </summary>
			[JsonProperty(PropertyName = "dt")]
			public long? _date
			{
				get => date?.Ticks;
				set => date = value.HasValue?new DateTime(value.Value, DateTimeKind.Utc):null;
			}
			[JsonIgnore]
			public DateTime? date { get; set; }

			[JsonProperty(PropertyName = "p")]
			public long postId { get; set; }

			[JsonProperty(PropertyName = "src")]
			public string[] sources { get; set; }

			[JsonProperty(PropertyName = "t")]
			public Tag[] tags { get; set; }

			/// <summary>
			/// Alternate tag encoding: each tag is written as type, ':' and text, with tags
			/// separated by the letter 'I'. For example, type 1 "cat" and type 4 "Iris" give
			/// "1:catI4:Iris".
			/// </summary>
			[JsonProperty(PropertyName = "ts")]
			public string tagString
			{
				get
				{
					var sb = new StringBuilder();
					if (tags != null)
					{
						foreach (Tag t in tags)
						{
							if (sb.Length > 0)
							{
								sb.Append('I');
							}
							
							sb.Append(t.type);
							sb.Append(':');
							sb.Append(t.text);
						}
					}

					return sb.ToString();
				}
				// Splitting on 'I' also cuts texts containing 'I'. A piece without a leading
				// integer and ':' is rejoined to the previous tag with the 'I' restored. Tracing
				// "1:catI4:Iris" gives the pieces "1:cat", "4:" and "ris", which rebuild "Iris"
				// for type 4. An empty string yields no tags, and an unparsable piece that comes
				// before any tag is dropped.
				set
				{
					var tl = new List<Tag>();

					if (value.Length > 0)
					{
						int i = 0;
						foreach(string te in value.Split('I'))
						{
							i = te.IndexOf(':');
							if (i > 0 && int.TryParse(te.Substring(0, i), out int ty))
							{
								tl.Add(new Tag { type = ty, text = te.Substring(i + 1) });
							}
							else if (tl.Count > 0)
							{
								var last = tl[tl.Count - 1];
								last.text += "I" + te;
								tl[tl.Count - 1] = last;
							}
						}
					}

					tags = tl.ToArray();
					tl.Clear();
					tl = null;
				}
			}

			[JsonProperty(PropertyName = "s")]
			public int score { get; set; }

			[JsonProperty(PropertyName = "r")]
			public int rating { get; set; }

			/// <summary>
			/// A JSON null leaves the default Image with a null url, which DoGetPostsAt maps to no
			/// image.
			/// </summary>
			[JsonProperty(PropertyName = "ti", NullValueHandling = NullValueHandling.Ignore)]
			public Image thumbnail { get; set; }

			[JsonProperty(PropertyName = "mi", NullValueHandling = NullValueHandling.Ignore)]
			public Image mediumImage { get; set; }

			[JsonProperty(PropertyName = "li", NullValueHandling = NullValueHandling.Ignore)]
			public Image largeImage { get; set; }

			[JsonProperty(PropertyName = "zi", NullValueHandling = NullValueHandling.Ignore)]
			public Image zoomImage { get; set; }

			[JsonProperty(PropertyName = "fi", NullValueHandling = NullValueHandling.Ignore)]
			public Image fullImage { get; set; }

			[JsonProperty(PropertyName = "f")]
			public string fqdn { get; set; }
		}

		[JsonObject(MemberSerialization.OptOut)]
		public struct Image
		{
			[JsonProperty(PropertyName = "u")]
			public string url;

			[JsonProperty(PropertyName = "x")]
			public int width;

			[JsonProperty(PropertyName = "y")]
			public int height;
		}

		[JsonObject(MemberSerialization.OptOut)]
		public struct Tag
		{
			[JsonProperty(PropertyName = "x")]
			public string text;

			/// <summary>
			/// The integer is cast directly to TagType when the items are built.
			/// </summary>
			[JsonProperty(PropertyName = "y")]
			public int type;
		}

	}

}
