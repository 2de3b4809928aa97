// Stands in for Glide (Bumptech.Glide, binding of com.bumptech.glide): requests built from a model (URL, file,
// drawable resource id) are fetched off the UI thread, made into a Bitmap holding the bytes and its size, and put
// into the target ImageView on the UI thread after the request listener has been asked.
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;

namespace Bumptech.Glide
{
	/// <summary>
	/// Entry point: a request manager for a context or view.
	/// </summary>
	public class Glide : Java.Lang.Object
	{
		/// <summary>
		/// The request manager of a context.
		/// </summary>
		public static RequestManager With(Context context) => new RequestManager(context);

		/// <summary>
		/// The request manager of a view's context.
		/// </summary>
		public static RequestManager With(View view) => new RequestManager(view.Context);
	}

	/// <summary>
	/// Starts loads and clears views.
	/// </summary>
	public class RequestManager : Java.Lang.Object
	{
		// The load running for each view; a newer load or a clear of the view cancels it.
		private static readonly ConditionalWeakTable<View, CancellationTokenSource> Running = new();

		internal Context Context { get; }

		internal RequestManager(Context context)
		{
			Context = context;
		}

		/// <summary>
		/// Loads a URL (or a file path).
		/// </summary>
		public virtual RequestBuilder Load(string @string) => new RequestBuilder(this, @string);

		/// <summary>
		/// Loads a local file.
		/// </summary>
		public virtual RequestBuilder Load(Java.IO.File file) => new RequestBuilder(this, file);

		/// <summary>
		/// Loads a model: a drawable resource id (an int), or a string, file or URI.
		/// </summary>
		public virtual RequestBuilder Load(Java.Lang.Object model) => new RequestBuilder(this, model);

		/// <summary>
		/// Cancels the view's load and removes its image.
		/// </summary>
		public virtual void Clear(View view)
		{
			if (view == null)
			{
				return;
			}
			Cancel(view);
			(view as ImageView)?.SetImageDrawable(null);
		}

		/// <summary>
		/// Cancels the view's load and registers a new one for it.
		/// </summary>
		internal static CancellationTokenSource Start(View view)
		{
			CancellationTokenSource load = new CancellationTokenSource();
			lock (Running)
			{
				Cancel(view);
				Running.Add(view, load);
			}
			return load;
		}

		/// <summary>
		/// Ends the view's load; false when the given load was superseded or cancelled.
		/// </summary>
		internal static bool Finish(View view, CancellationTokenSource load)
		{
			lock (Running)
			{
				if (!Running.TryGetValue(view, out CancellationTokenSource current) || current != load || load.IsCancellationRequested)
				{
					return false;
				}
				Running.Remove(view);
				return true;
			}
		}

		private static void Cancel(View view)
		{
			lock (Running)
			{
				if (Running.TryGetValue(view, out CancellationTokenSource current))
				{
					current.Cancel();
					Running.Remove(view);
				}
			}
		}
	}

	/// <summary>
	/// One load: its model, options and listener.
	/// </summary>
	public class RequestBuilder : BaseRequestOptions
	{
		private readonly RequestManager _manager;
		private readonly object _model;
		private IRequestListener _listener;

		internal RequestBuilder(RequestManager manager, object model)
		{
			_manager = manager;
			_model = model;
		}

		/// <summary>
		/// Adds the given options to this request's.
		/// </summary>
		public virtual RequestBuilder Apply(BaseRequestOptions requestOptions)
		{
			CopyFrom(requestOptions);
			return this;
		}

		/// <summary>
		/// Sets the listener told of the result before it is shown.
		/// </summary>
		public virtual RequestBuilder Listener(IRequestListener requestListener)
		{
			_listener = requestListener;
			return this;
		}

		/// <summary>
		/// Starts the load into the view: the view is emptied now; the image is set on the UI thread when loaded,
		/// unless the listener returns true. A later load or clear of the view cancels this one.
		/// </summary>
		public virtual ViewTarget Into(ImageView view)
		{
			ViewTarget target = new ViewTarget(view);
			CancellationTokenSource load = RequestManager.Start(view);
			view.SetImageDrawable(null);
			object model = _model is Java.Lang.Object o && o.Value != null ? o.Value : _model;
			Context context = _manager.Context ?? view.Context;
			// Async all the way, so many loads at once do not hold worker threads while they wait on the network.
			_ = Task.Run(async () =>
			{
				Bitmap bitmap = null;
				Exception error = null;
				DataSource source = DataSource.Local;
				try
				{
					string location = model switch
					{
						null => throw new GlideException("Received null model"),
						int => null,
						Java.IO.File file => file.AbsolutePath,
						_ => model.ToString(),
					};
					if (location != null)
					{
						source = location.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? DataSource.Remote : DataSource.Local;
						byte[] data = await LibraryHttp.ReadAsync(location, cancel: load.Token);
						bitmap = BitmapFactory.DecodeByteArray(data, 0, data.Length) ?? new Bitmap(0, 0) { Data = data };
						// Glide downsamples to the override size, keeping the image covering it (CENTER_OUTSIDE).
						if (OverrideSize is (int w, int h) && w > 0 && h > 0 && bitmap.Width > 0 && bitmap.Height > 0)
						{
							double scale = Math.Max((double)w / bitmap.Width, (double)h / bitmap.Height);
							bitmap = scale >= 1 ? bitmap : new Bitmap(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))) { Data = data };
						}
						bitmap.Source = location;
					}
				}
				catch (Exception e)
				{
					error = e;
				}
				Host.Post(() => Deliver(view, target, load, context, model, bitmap, source, error));
			});
			return target;
		}

		private void Deliver(ImageView view, ViewTarget target, CancellationTokenSource load, Context context, object model, Bitmap bitmap, DataSource source, Exception error)
		{
			if (!RequestManager.Finish(view, load))
			{
				return;
			}
			Drawable drawable = null;
			if (error == null)
			{
				try
				{
					drawable = model is int id ? context.Resources.GetDrawable(id) : new BitmapDrawable(bitmap);
					error = drawable == null ? new GlideException("No resource for " + model) : null;
				}
				catch (Exception e)
				{
					error = e;
				}
			}
			// The listener gets the view itself when it is a Glide target, so it can match the view it loaded.
			ITarget listenerTarget = view as ITarget ?? target;
			Java.Lang.Object modelObject = model switch { Java.Lang.Object m => m, int i => i, _ => model?.ToString() };
			if (error != null)
			{
				Host.Log("W", "Glide", "Load failed for " + model + ": " + error.Message);
				if (_listener?.OnLoadFailed(error as GlideException ?? new GlideException(error.Message), modelObject, listenerTarget, true) != true)
				{
					view.SetImageDrawable(null);
				}
				return;
			}
			if (_listener?.OnResourceReady(drawable, modelObject, listenerTarget, source, true) != true)
			{
				view.SetImageDrawable(drawable);
			}
		}
	}
}

namespace Bumptech.Glide.Load
{
	/// <summary>
	/// Where a loaded resource came from.
	/// </summary>
	public sealed class DataSource : Java.Lang.Object
	{
		private readonly string _name;
		private DataSource(string name) { _name = name; }

		/// <summary>Loaded from the device.</summary>
		public static DataSource Local { get; } = new DataSource("LOCAL");

		/// <summary>Loaded over the network.</summary>
		public static DataSource Remote { get; } = new DataSource("REMOTE");

		/// <inheritdoc/>
		public override string ToString() => _name;
	}

	/// <summary>
	/// The pixel format to decode to.
	/// </summary>
	public sealed class DecodeFormat : Java.Lang.Object
	{
		private readonly string _name;
		private DecodeFormat(string name) { _name = name; }

		/// <summary>32-bit ARGB.</summary>
		public static DecodeFormat PreferArgb8888 { get; } = new DecodeFormat("PREFER_ARGB_8888");

		/// <inheritdoc/>
		public override string ToString() => _name;
	}
}

namespace Bumptech.Glide.Load.Engine
{
	/// <summary>
	/// Why a load failed.
	/// </summary>
	public sealed class GlideException : Java.Lang.Exception
	{
		/// <summary>Makes one with a message.</summary>
		public GlideException(string message) : base(message) { }
	}
}

namespace Bumptech.Glide.Request
{
	/// <summary>
	/// Options of a request: the size to decode to (the pixel format has no effect here).
	/// </summary>
	public abstract class BaseRequestOptions : Java.Lang.Object
	{
		/// <summary>The width and height to decode to, if set.</summary>
		internal (int Width, int Height)? OverrideSize { get; set; }

		internal void CopyFrom(BaseRequestOptions options) => OverrideSize = options?.OverrideSize ?? OverrideSize;
	}

	/// <summary>
	/// A set of options to apply to requests.
	/// </summary>
	public class RequestOptions : BaseRequestOptions
	{
		/// <summary>Options decoding to the given size.</summary>
		public static RequestOptions OverrideOf(int width, int height) => new RequestOptions { OverrideSize = (width, height) };

		/// <summary>Options decoding to the given pixel format.</summary>
		public static RequestOptions FormatOf(DecodeFormat format) => new RequestOptions();
	}

	/// <summary>
	/// Told of a request's result before it is set on the target; returning true means it was handled.
	/// </summary>
	public interface IRequestListener : global::Android.Runtime.IJavaObject
	{
		/// <summary>The load failed.</summary>
		bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, ITarget p2, bool p3);

		/// <summary>The resource is ready.</summary>
		bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, ITarget p2, DataSource p3, bool p4);
	}
}

namespace Bumptech.Glide.Request.Target
{
	/// <summary>
	/// What a request loads into.
	/// </summary>
	public interface ITarget : global::Android.Runtime.IJavaObject { }

	/// <summary>
	/// A target that is a view.
	/// </summary>
	public class ViewTarget : Java.Lang.Object, ITarget
	{
		/// <summary>The view loaded into.</summary>
		public View View { get; }

		internal ViewTarget(View view)
		{
			View = view;
		}
	}
}

// Namespaces the app imports without using anything from them.
namespace Bumptech.Glide.Manager { internal static class Placeholder { } }
namespace Bumptech.Glide.Signature { internal static class Placeholder { } }
namespace Com.Bumptech.Glide { internal static class Placeholder { } }
namespace Com.Bumptech.Glide.Request.Target { internal static class Placeholder { } }
