// Stands in for Android.Graphics and Android.Graphics.Drawables of the Android platform.
using Android.Content.Res;

namespace Android.Graphics
{
	/// <summary>An ARGB colour, convertible to its int value as in the binding.</summary>
	public struct Color : IEquatable<Color>
	{
		/// <summary>
		/// Imitates Android colours, bitmaps and drawables. Images keep only their size, source and
		/// encoded bytes, read from the file header, and drawables store what they are given
		/// without drawing.
		/// </summary>
		readonly uint _argb;

		public Color(int argb) { _argb = (uint)argb; }
		public Color(byte r, byte g, byte b) : this(r, g, b, (byte)255) { }
		public Color(byte r, byte g, byte b, byte a) { _argb = (uint)(a << 24 | r << 16 | g << 8 | b); }
		public Color(int r, int g, int b) : this((byte)r, (byte)g, (byte)b, (byte)255) { }
		public Color(int r, int g, int b, int a) : this((byte)r, (byte)g, (byte)b, (byte)a) { }

		public byte A => (byte)(_argb >> 24);
		public byte R => (byte)(_argb >> 16);
		public byte G => (byte)(_argb >> 8);
		public byte B => (byte)_argb;

		public int ToArgb() => (int)_argb;
		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);

		/// <summary>Parses "#RGB", "#RRGGBB" or "#AARRGGBB".</summary>
		public static Color ParseColor(string colorString)
		{
			// Unlike Android, the '#' is optional and short forms are expanded: "#f80" becomes
			// ff8800, then 0xffff8800. Colour names such as "red" throw FormatException here.
			var s = colorString.Trim().TrimStart('#');
			if (s.Length == 3 || s.Length == 4) s = string.Concat(s.Select(c => new string(c, 2)));
			var v = Convert.ToUInt32(s, 16);
			return new Color((int)(s.Length == 6 ? v | 0xff000000 : v));
		}

		public static Color Black => new(unchecked((int)0xff000000));
		public static Color White => new(unchecked((int)0xffffffff));
		public static Color Transparent => new(0);
		public static Color Gray => new(unchecked((int)0xff808080));
		public static Color LightGray => new(unchecked((int)0xffd3d3d3));
		public static Color DarkSalmon => new(unchecked((int)0xffe9967a));
		public static Color Goldenrod => new(unchecked((int)0xffdaa520));
		public static Color Khaki => new(unchecked((int)0xfff0e68c));
		public static Color LightBlue => new(unchecked((int)0xffadd8e6));
		public static Color LightGreen => new(unchecked((int)0xff90ee90));
		public static Color LightSkyBlue => new(unchecked((int)0xff87cefa));
		public static Color Salmon => new(unchecked((int)0xfffa8072));

		public static implicit operator int(Color c) => c.ToArgb();
		public static bool operator ==(Color a, Color b) => a._argb == b._argb;
		public static bool operator !=(Color a, Color b) => a._argb != b._argb;
		public bool Equals(Color other) => _argb == other._argb;
		public override bool Equals(object obj) => obj is Color c && c._argb == _argb;
		public override int GetHashCode() => (int)_argb;
		public override string ToString() => "#" + _argb.ToString("x8");
	}

	/// <summary>An image: its size, and where it came from.</summary>
	public sealed class Bitmap : Java.Lang.Object
	{
		public Bitmap(int width, int height, string source = null) { Width = width; Height = height; Source = source; }

		public int Width { get; }
		public int Height { get; }
		/// <summary>The file or URL the image was made from, for the screen dump.</summary>
		public string Source { get; set; }
		/// <summary>The encoded image, when it came from bytes.</summary>
		public byte[] Data { get; set; }
		public bool IsRecycled { get; private set; }
		public void Recycle() => IsRecycled = true;
		/// <summary>
		/// The scaled copy keeps the source's encoded Data unchanged, and only Width and Height
		/// change.
		/// </summary>
		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight, src.Source) { Data = src.Data };

		public override string ToString() => $"bitmap {Width}x{Height}" + (Source != null ? " " + Source : "");
	}

	/// <summary>Decodes the size of PNG, GIF, JPEG, ICO and WebP images (no pixels are needed here).</summary>
	public static class BitmapFactory
	{
		public static Bitmap DecodeFile(string pathName) => System.IO.File.Exists(pathName) ? DecodeByteArray(System.IO.File.ReadAllBytes(pathName), 0, (int)new FileInfo(pathName).Length, pathName) : null;
		public static Bitmap DecodeStream(Stream stream) { using var ms = new MemoryStream(); stream.CopyTo(ms); var b = ms.ToArray(); return DecodeByteArray(b, 0, b.Length); }
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);

		/// <summary>With InJustDecodeBounds only the size is read into the options; InSampleSize divides the size.</summary>
		public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts)
		{
			var b = DecodeStream(stream);
			if (b == null || opts == null) return b;
			// Any sample size divides exactly, even when only bounds are wanted. A 1000x600 image
			// with 3 gives 333x200 here. Android rounds the size down to a power of two and
			// reports unscaled bounds.
			int n = Math.Max(1, opts.InSampleSize);
			opts.OutWidth = b.Width / n;
			opts.OutHeight = b.Height / n;
			return opts.InJustDecodeBounds ? null : n == 1 ? b : Bitmap.CreateScaledBitmap(b, opts.OutWidth, opts.OutHeight, true);
		}

		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds;
			public int InSampleSize = 1;
			public int OutWidth;
			public int OutHeight;
		}

		static Bitmap DecodeByteArray(byte[] data, int offset, int length, string source)
		{
			var d = data.AsSpan(offset, length);
			int w = 0, h = 0;
			if (d.Length > 24 && d[0] == 0x89 && d[1] == (byte)'P')
			{
				w = d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19];
				h = d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23];
			}
			else if (d.Length > 10 && d[0] == (byte)'G' && d[1] == (byte)'I')
			{
				w = d[6] | d[7] << 8;
				h = d[8] | d[9] << 8;
			}
			else if (d.Length > 4 && d[0] == 0xff && d[1] == 0xd8)
			{
				for (int i = 2; i + 9 < d.Length;)
				{
					if (d[i] != 0xff) { i++; continue; }
					var marker = d[i + 1];
					var len = d[i + 2] << 8 | d[i + 3];
					if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
					{
						h = d[i + 5] << 8 | d[i + 6];
						w = d[i + 7] << 8 | d[i + 8];
						break;
					}
					i += 2 + len;
				}
			}
			else if (d.Length > 8 && d[0] == 0 && d[1] == 0 && d[2] == 1 && d[3] == 0)
			{
				// ICO (favicons): the first entry's size, 0 standing for 256.
				w = d[6] == 0 ? 256 : d[6];
				h = d[7] == 0 ? 256 : d[7];
			}
			else if (d.Length > 30 && d[0] == (byte)'R' && d[8] == (byte)'W' && d[12] == (byte)'V')
			{
				switch ((char)d[15])
				{
					case 'X': w = 1 + (d[24] | d[25] << 8 | d[26] << 16); h = 1 + (d[27] | d[28] << 8 | d[29] << 16); break;
					case 'L': var b = d[21] | d[22] << 8 | d[23] << 16 | d[24] << 24; w = 1 + (b & 0x3fff); h = 1 + ((b >> 14) & 0x3fff); break;
					default: w = (d[26] | d[27] << 8) & 0x3fff; h = (d[28] | d[29] << 8) & 0x3fff; break;
				}
			}
			else return null;
			return new Bitmap(w, h, source) { Data = d.ToArray() };
		}
	}

	public class Point : Java.Lang.Object
	{
		public int X;
		public int Y;
	}

	public class Rect : Java.Lang.Object { }

	public class Paint : Java.Lang.Object
	{
		public virtual Color Color { get; set; }
	}

	public class PorterDuff : Java.Lang.Object
	{
		public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Darken, Lighten, Multiply, Screen, Add, Overlay }
	}

	public class ColorFilter : Java.Lang.Object { }

	public class PorterDuffColorFilter : ColorFilter
	{
		public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
		public Color Color { get; }
		public PorterDuff.Mode Mode { get; }
	}

	public class Typeface : Java.Lang.Object
	{
		public static Typeface Default { get; } = new();
		public TypefaceStyle Style { get; private set; }
		/// <summary>
		/// The family is ignored: every result is the default face with only the style set.
		/// </summary>
		public static Typeface Create(Typeface family, TypefaceStyle style) => new() { Style = style };
	}

	[Flags]
	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }
}

namespace Android.Graphics.Drawables
{
	/// <summary>Something drawable; keeps the tint and filter it is given.</summary>
	public abstract class Drawable : Java.Lang.Object
	{
		public virtual int Alpha { get; set; } = 255;
		public ColorFilter ColorFilter { get; private set; }
		public ColorStateList TintList { get; private set; }
		/// <summary>The resource name it was loaded from, for the screen dump.</summary>
		public string Name { get; set; }

		public virtual Drawable Mutate() => this;
		public virtual void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
		public virtual void SetColorFilter(ColorFilter colorFilter) => ColorFilter = colorFilter;
		public virtual void SetTint(int tintColor) => TintList = ColorStateList.ValueOf(new Color(tintColor));
		public virtual void SetTintList(ColorStateList tint) => TintList = tint;
		public override string ToString() => Name ?? GetType().Name;
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable() { }
		public ColorDrawable(Color color) { Color = color; }
		public virtual Color Color { get; set; }
		public override string ToString() => Name ?? Color.ToString();
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable() { }
		public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public virtual void SetAntiAlias(bool aa) { }
		public virtual void SetFilterBitmap(bool filter) { }
		public override string ToString() => Name ?? Bitmap?.ToString() ?? "bitmap";
	}

	public class GradientDrawable : Drawable
	{
		public GradientDrawable() { }
		/// <summary>
		/// The orientation is ignored, and the three setters below do nothing, so only Colors is
		/// kept.
		/// </summary>
		public GradientDrawable(Orientation orientation, int[] colors) { Colors = colors; }
		public int[] Colors { get; private set; }
		public virtual void SetColor(int argb) => Colors = new[] { argb };
		public virtual void SetCornerRadii(float[] radii) { }
		public virtual void SetSize(int width, int height) { }
		public virtual void SetStroke(int width, Color color) { }

		public sealed class Orientation : Java.Lang.Object
		{
			public static Orientation BottomTop { get; } = new();
		}
	}

	/// <summary>Layers with ids, as a layer-list resource makes them.</summary>
	public class LayerDrawable : Drawable
	{
		readonly List<(int Id, Drawable Drawable)> _layers = new();

		/// <summary>
		/// Layers given here all take id 0, so FindDrawableByLayerId(0) returns the first of them.
		/// Android gives such layers no id.
		/// </summary>
		public LayerDrawable(Drawable[] layers) { foreach (var l in layers) _layers.Add((0, l)); }
		internal void Add(int id, Drawable d) => _layers.Add((id, d));
		public virtual Drawable FindDrawableByLayerId(int id) => _layers.FirstOrDefault(l => l.Id == id).Drawable;

		public virtual bool SetDrawableByLayerId(int id, Drawable drawable)
		{
			var i = _layers.FindIndex(l => l.Id == id);
			if (i < 0) return false;
			_layers[i] = (id, drawable);
			return true;
		}
	}

	public class TransitionDrawable : LayerDrawable
	{
		public TransitionDrawable(Drawable[] layers) : base(layers) { }
		/// <summary>Whether the second layer shows (after StartTransition).</summary>
		public bool Reversed { get; private set; } = true;
		/// <summary>
		/// Switches at once and ignores the duration, whereas Android animates the cross-fade over
		/// it.
		/// </summary>
		public void StartTransition(int durationMillis) => Reversed = false;
		public void ReverseTransition(int duration) => Reversed = !Reversed;
	}

	public class ShapeDrawable : Drawable
	{
		public ShapeDrawable() { }
		public Paint Paint { get; } = new();
	}

	public abstract class DrawableWrapper : Drawable
	{
		protected DrawableWrapper(Drawable drawable) { Drawable = drawable; }
		public virtual Drawable Drawable { get; set; }
	}

	public class InsetDrawable : DrawableWrapper
	{
		public InsetDrawable(Drawable drawable, int insetLeft, int insetTop, int insetRight, int insetBottom) : base(drawable) { }
	}
}

namespace Android.Graphics.Drawables.Shapes { public static class Placeholder { } }
