// Stands in for ExoPlayer 2 (Com.Google.Android.Exoplayer2, binding of com.google.android.exoplayer2): a player that
// loads its progressive media source (HTTP or file), reads the video size and duration from the MP4 or WebM
// headers (no decoding), keeps playback state on a clock (play/pause, position, seek, volume, repeat) and raises
// RenderedFirstFrame on the UI thread once loaded with a video surface set.
using System.Buffers.Binary;
using Android.StandIn;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Upstream;

namespace Com.Google.Android.Exoplayer2
{
	/// <summary>
	/// Player constants.
	/// </summary>
	public static class Player
	{
		/// <summary>No repeat.</summary>
		public const int RepeatModeOff = 0;

		/// <summary>Repeat the current item.</summary>
		public const int RepeatModeOne = 1;

	}

	/// <summary>
	/// The format of a media track.
	/// </summary>
	public sealed class Format : Java.Lang.Object
	{
		/// <summary>The video width in pixels.</summary>
		public int Width { get; internal set; }

		/// <summary>The video height in pixels.</summary>
		public int Height { get; internal set; }
	}

	/// <summary>
	/// A media item: its URI.
	/// </summary>
	public sealed class MediaItem : Java.Lang.Object
	{
		internal string Uri { get; private set; }

		/// <summary>Makes an item playing the URI.</summary>
		public static MediaItem FromUri(global::Android.Net.Uri uri) => new MediaItem { Uri = uri?.ToString() };

		/// <summary>Makes an item playing the URI string.</summary>
		public static MediaItem FromUri(string uri) => new MediaItem { Uri = uri };
	}

	/// <summary>
	/// A player of one media source.
	/// </summary>
	public class SimpleExoPlayer : Java.Lang.Object
	{
		/// <summary>Builds players.</summary>
		public sealed class Builder : Java.Lang.Object
		{
			private readonly global::Android.Content.Context _context;

			/// <summary>A builder for the context.</summary>
			public Builder(global::Android.Content.Context context)
			{
				_context = context;
			}

			/// <summary>Builds the player.</summary>
			public SimpleExoPlayer Build() => new SimpleExoPlayer();
		}

		private readonly object _lock = new object();
		private ProgressiveMediaSource _source;
		private global::Android.Views.TextureView _surface;
		private global::Android.Views.TextureView _renderedSurface;
		private CancellationTokenSource _loading;
		private bool _loaded, _released, _playWhenReady;
		private long _duration = TimeUnset, _basePosition;
		private DateTime? _playingSince;
		private int _repeatMode;

		/// <summary>The duration value when it is not known.</summary>
		public const long TimeUnset = long.MinValue + 1;

		/// <summary>
		/// Raised on the UI thread when the first frame is shown on a surface.
		/// </summary>
		public event EventHandler RenderedFirstFrame;

		/// <summary>The video format once loaded.</summary>
		public virtual Format VideoFormat { get; private set; }

		/// <summary>The volume, 0 (muted) to 1.</summary>
		public virtual float Volume { get; set; } = 1f;

		/// <summary>The duration in milliseconds, or <see cref="TimeUnset"/> until loaded.</summary>
		public virtual long Duration { get { lock (_lock) return _duration; } }

		/// <summary>How far the media is loaded, in milliseconds.</summary>
		public virtual long BufferedPosition { get { lock (_lock) return _loaded ? _duration : 0; } }

		/// <summary>The playback position in milliseconds.</summary>
		public virtual long CurrentPosition { get { lock (_lock) return Position(); } }

		/// <summary>Whether playback is advancing now.</summary>
		public virtual bool IsPlaying { get { lock (_lock) { Position(); return _playingSince != null; } } }

		/// <summary>Whether to play once ready.</summary>
		public virtual bool PlayWhenReady
		{
			get { lock (_lock) return _playWhenReady; }
			set { lock (_lock) { _basePosition = Position(); _playWhenReady = value; UpdateClock(); } }
		}

		/// <summary>The repeat mode, one of the <see cref="Player"/> constants.</summary>
		public virtual int RepeatMode
		{
			get { lock (_lock) return _repeatMode; }
			set { lock (_lock) { _basePosition = Position(); _repeatMode = value; UpdateClock(); } }
		}

		/// <summary>Sets the media to play; <see cref="Prepare"/> loads it.</summary>
		public virtual void SetMediaSource(IMediaSource mediaSource)
		{
			lock (_lock)
			{
				_source = mediaSource as ProgressiveMediaSource;
				_loading?.Cancel();
				_loaded = false;
				_duration = TimeUnset;
				_basePosition = 0;
				_playingSince = null;
				VideoFormat = null;
			}
		}

		/// <summary>Loads the media source off the UI thread.</summary>
		public virtual void Prepare()
		{
			ProgressiveMediaSource source;
			CancellationTokenSource loading = new CancellationTokenSource();
			lock (_lock)
			{
				if (_released || _source == null)
				{
					return;
				}
				source = _source;
				_loading?.Cancel();
				_loading = loading;
			}
			_ = Task.Run(async () =>
			{
				try
				{
					byte[] data = await LibraryHttp.ReadAsync(source.Item.Uri, source.UserAgent, loading.Token);
					(long durationMs, int width, int height) = MediaHeaders.Read(data);
					lock (_lock)
					{
						if (loading.IsCancellationRequested)
						{
							return;
						}
						_loaded = true;
						_duration = durationMs;
						VideoFormat = new Format { Width = width, Height = height };
						UpdateClock();
					}
					Host.Post(RenderIfReady);
				}
				catch (Exception e) when (e is not OutOfMemoryException)
				{
					Host.Log("E", "ExoPlayer", "Playback error for " + source.Item.Uri + ": " + e.Message);
				}
			});
		}

		/// <summary>Sets the view the video is shown on.</summary>
		public virtual void SetVideoTextureView(global::Android.Views.TextureView textureView)
		{
			lock (_lock)
			{
				_surface = textureView;
			}
			Host.Post(RenderIfReady);
		}

		/// <summary>Moves playback to the position.</summary>
		public virtual void SeekTo(long positionMs)
		{
			lock (_lock)
			{
				_basePosition = Math.Max(0, _loaded ? Math.Min(positionMs, _duration) : positionMs);
				UpdateClock();
			}
		}

		/// <summary>Stops playback, keeping the position; the player must be prepared again.</summary>
		public virtual void Stop()
		{
			lock (_lock)
			{
				_basePosition = Position();
				_loading?.Cancel();
				_loaded = false;
				_playingSince = null;
			}
		}

		/// <summary>Releases the player; it does nothing afterwards.</summary>
		public virtual void Release()
		{
			Stop();
			lock (_lock)
			{
				_released = true;
				_surface = null;
			}
		}

		private void RenderIfReady()
		{
			global::Android.Views.TextureView surface;
			lock (_lock)
			{
				if (_released || !_loaded || _surface == null || _surface == _renderedSurface)
				{
					return;
				}
				surface = _renderedSurface = _surface;
			}
			RenderedFirstFrame?.Invoke(this, EventArgs.Empty);
		}

		// The position from the clock: advancing while playing, wrapping with repeat, stopping at the end.
		private long Position()
		{
			if (_playingSince == null)
			{
				return _basePosition;
			}
			long position = _basePosition + (long)(DateTime.UtcNow - _playingSince.Value).TotalMilliseconds;
			if (position < _duration)
			{
				return position;
			}
			if (_repeatMode != Player.RepeatModeOff && _duration > 0)
			{
				return position % _duration;
			}
			_basePosition = _duration;
			_playingSince = null;
			return _duration;
		}

		private void UpdateClock()
		{
			bool playing = _loaded && !_released && _playWhenReady && _duration > 0 && (_basePosition < _duration || _repeatMode != Player.RepeatModeOff);
			if (_basePosition >= _duration && playing)
			{
				_basePosition = 0;
			}
			_playingSince = playing ? DateTime.UtcNow : null;
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			Release();
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Reads duration and video size from MP4 (moov/mvhd/tkhd) or WebM/Matroska (EBML) headers.
	/// </summary>
	internal static class MediaHeaders
	{
		internal static (long DurationMs, int Width, int Height) Read(byte[] data)
		{
			long duration = -1;
			int width = 0, height = 0;
			if (data.Length >= 4 && BinaryPrimitives.ReadUInt32BigEndian(data) == 0x1A45DFA3)
			{
				double scale = 1_000_000, units = -1;
				ReadEbml(data, 0, data.Length, ref scale, ref units, ref width, ref height);
				duration = units < 0 ? -1 : (long)(units * scale / 1_000_000);
			}
			else
			{
				ReadMp4(data, 0, data.Length, ref duration, ref width, ref height);
			}
			if (duration < 0)
			{
				throw new InvalidDataException("Unrecognized media format");
			}
			return (duration, width, height);
		}

		private static void ReadMp4(byte[] d, int start, int end, ref long duration, ref int width, ref int height)
		{
			for (int i = start; i + 8 <= end;)
			{
				long size = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i));
				string type = System.Text.Encoding.ASCII.GetString(d, i + 4, 4);
				int header = 8;
				if (size == 1 && i + 16 <= end) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(i + 8)); header = 16; }
				else if (size == 0) size = end - i;
				if (size < header || i + size > end) return;
				int body = i + header, version = d[body];
				if (type is "moov" or "trak")
				{
					ReadMp4(d, body, (int)(i + size), ref duration, ref width, ref height);
				}
				else if (type == "mvhd")
				{
					int at = body + (version == 1 ? 20 : 12);
					long timescale = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at));
					long units = version == 1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(at + 4)) : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at + 4));
					duration = timescale > 0 ? units * 1000 / timescale : 0;
				}
				else if (type == "tkhd" && width == 0)
				{
					int at = body + (version == 1 ? 88 : 76);
					width = (int)(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at)) >> 16);
					height = (int)(BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at + 4)) >> 16);
				}
				i += (int)size;
			}
		}

		private static void ReadEbml(byte[] d, int start, int end, ref double scale, ref double units, ref int width, ref int height)
		{
			for (int i = start; i < end;)
			{
				long id = ReadVint(d, ref i, end, false), size = ReadVint(d, ref i, end, true);
				if (id < 0 || size < -1) return;
				int stop = size < 0 ? end : (int)Math.Min(end, i + size);
				switch (id)
				{
					// EBML header (skipped), Segment, Info, Tracks, TrackEntry, Video: look inside.
					case 0x18538067: case 0x1549A966: case 0x1654AE6B: case 0xAE: case 0xE0:
						ReadEbml(d, i, stop, ref scale, ref units, ref width, ref height);
						break;
					case 0x1F43B675: // Cluster: frames follow, the headers are done.
						return;
					case 0x2AD7B1: scale = ReadUInt(d, i, stop); break;
					case 0x4489: units = stop - i == 4 ? BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(i)) : BinaryPrimitives.ReadDoubleBigEndian(d.AsSpan(i)); break;
					case 0xB0: if (width == 0) width = (int)ReadUInt(d, i, stop); break;
					case 0xBA: if (height == 0) height = (int)ReadUInt(d, i, stop); break;
				}
				i = stop;
			}
		}

		// A variable-length integer: an element id keeps its marker bit, a size drops it (all ones = unknown, -1).
		private static long ReadVint(byte[] d, ref int i, int end, bool isSize)
		{
			if (i >= end || d[i] == 0) return -2;
			int length = System.Numerics.BitOperations.LeadingZeroCount(d[i]) - 23;
			if (i + length > end) return -2;
			long value = isSize ? d[i] & (0xFF >> length) : d[i];
			bool allOnes = value == (0xFF >> length);
			for (int k = 1; k < length; k++) { value = (value << 8) | d[i + k]; allOnes &= d[i + k] == 0xFF; }
			i += length;
			return isSize && allOnes ? -1 : value;
		}

		private static long ReadUInt(byte[] d, int start, int stop)
		{
			long value = 0;
			for (int i = start; i < stop; i++) value = (value << 8) | d[i];
			return value;
		}
	}
}

namespace Com.Google.Android.Exoplayer2.Source
{
	/// <summary>
	/// A source of media.
	/// </summary>
	public interface IMediaSource : global::Android.Runtime.IJavaObject { }

	/// <summary>
	/// Media read progressively from a URI.
	/// </summary>
	public sealed class ProgressiveMediaSource : Java.Lang.Object, IMediaSource
	{
		internal MediaItem Item { get; }
		internal string UserAgent { get; }

		private ProgressiveMediaSource(MediaItem item, string userAgent)
		{
			Item = item;
			UserAgent = userAgent;
		}

		/// <summary>Makes progressive media sources reading through a data source factory.</summary>
		public sealed class Factory : Java.Lang.Object
		{
			private readonly IDataSourceFactory _dataSourceFactory;

			/// <summary>A factory reading through the data sources.</summary>
			public Factory(IDataSourceFactory dataSourceFactory)
			{
				_dataSourceFactory = dataSourceFactory;
			}

			/// <summary>Makes the source of the item.</summary>
			public ProgressiveMediaSource CreateMediaSource(MediaItem mediaItem) => new ProgressiveMediaSource(mediaItem, _dataSourceFactory?.UserAgent);
		}
	}
}

namespace Com.Google.Android.Exoplayer2.Upstream
{
	/// <summary>
	/// Makes data sources; here it only carries the user agent of HTTP reads.
	/// </summary>
	public interface IDataSourceFactory : global::Android.Runtime.IJavaObject
	{
		/// <summary>The User-Agent sent on HTTP reads, or null.</summary>
		internal string UserAgent { get; }
	}

	/// <summary>
	/// Data sources reading files, and HTTP through a base factory.
	/// </summary>
	public sealed class DefaultDataSource
	{
		/// <summary>The factory.</summary>
		public sealed class Factory : Java.Lang.Object, IDataSourceFactory
		{
			private readonly IDataSourceFactory _baseDataSourceFactory;

			/// <summary>A factory using the base factory for HTTP.</summary>
			public Factory(global::Android.Content.Context context, IDataSourceFactory baseDataSourceFactory)
			{
				_baseDataSourceFactory = baseDataSourceFactory;
			}

			string IDataSourceFactory.UserAgent => _baseDataSourceFactory?.UserAgent;
		}
	}

	/// <summary>
	/// HTTP data sources.
	/// </summary>
	public sealed class DefaultHttpDataSource
	{
		/// <summary>The factory.</summary>
		public sealed class Factory : Java.Lang.Object, IDataSourceFactory
		{
			private string _userAgent;

			/// <summary>Sets the User-Agent header.</summary>
			public Factory SetUserAgent(string userAgent)
			{
				_userAgent = userAgent;
				return this;
			}

			string IDataSourceFactory.UserAgent => _userAgent;
		}
	}
}

namespace Com.Google.Android.Exoplayer2.Util
{
	/// <summary>
	/// ExoPlayer's logger (the app only aliases it).
	/// </summary>
	public sealed class Log : Java.Lang.Object { }
}

// Namespace the app imports without using anything from it.
namespace Com.Google.Android.Exoplayer2.Analytics { internal static class Placeholder { } }
