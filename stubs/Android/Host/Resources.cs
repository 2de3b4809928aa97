// Stands in for Android's resource system (aapt/R, LayoutInflater, MenuInflater, drawables): reads the app's
// Resources/ XML and maps names to ids through the app's generated Resource class.
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	/// <summary>Finds the app's resources and builds views, menus and drawables from them.</summary>
	public static class ResourceLoader
	{
		static Type _resource;
		static string _dir;
		static readonly Dictionary<string, Dictionary<string, int>> _ids = new();
		static readonly Dictionary<string, Dictionary<int, string>> _names = new();
		static Dictionary<string, string> _values;
		static Dictionary<string, Type> _viewTypes;

		/// <summary>The app's assembly (holds its Resource class; its Resources/ folder is copied beside it).</summary>
		public static Assembly AppAssembly { get; set; }

		/// <summary>The app's generated Resource class (nested Layout, Id, Menu, Drawable, ...).</summary>
		public static Type ResourceClass
		{
			get => _resource ??= FindResourceClass();
			set { _resource = value; _ids.Clear(); _names.Clear(); }
		}

		/// <summary>The app's Resources folder: beside the app assembly (Resources/ or BooruNav/Android/Resources/), else src/BooruNav/Android/Resources found walking up from the current folder.</summary>
		public static string ResourcesDir
		{
			get => _dir ??= FindResourcesDir();
			set { _dir = value; _values = null; }
		}

		static Type FindResourceClass()
		{
			var asms = AppAssembly != null ? new[] { AppAssembly } : AppDomain.CurrentDomain.GetAssemblies();
			var all = asms.Where(a => a != typeof(ResourceLoader).Assembly).SelectMany(Types)
				.Where(t => t.Name == "Resource" && t.GetNestedType("Id") != null && t.Namespace != "Android").ToList();
			return all.FirstOrDefault(t => t.Namespace?.EndsWith(".Android") == true) ?? all.FirstOrDefault();
		}

		static IEnumerable<Type> Types(Assembly a)
		{
			try { return a.GetTypes(); }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		}

		static string FindResourcesDir()
		{
			var asm = AppAssembly ?? ResourceClass?.Assembly;
			if (asm != null && !string.IsNullOrEmpty(asm.Location))
			{
				foreach (var sub in new[] { "Resources", "BooruNav/Android/Resources" })
				{
					var beside = Path.Combine(Path.GetDirectoryName(asm.Location), sub);
					if (Directory.Exists(Path.Combine(beside, "layout"))) return beside;
				}
			}
			for (var d = new DirectoryInfo(System.Environment.CurrentDirectory); d != null; d = d.Parent)
			{
				var p = Path.Combine(d.FullName, "src", "BooruNav", "Android", "Resources");
				if (Directory.Exists(p)) return p;
			}
			return null;
		}

		/// <summary>The id of a resource by kind (Layout, Id, Menu, Drawable, String, Style, Color) and name; 0 if unknown.</summary>
		public static int GetId(string kind, string name) => Ids(kind).TryGetValue(name, out var v) ? v : 0;

		/// <summary>The name of a resource id of a kind, or null.</summary>
		public static string GetName(string kind, int id)
		{
			Ids(kind);
			return _names[kind].TryGetValue(id, out var n) ? n : null;
		}

		static Dictionary<string, int> Ids(string kind)
		{
			if (_ids.TryGetValue(kind, out var map)) return map;
			map = new Dictionary<string, int>(StringComparer.Ordinal);
			var names = new Dictionary<int, string>();
			var nested = ResourceClass?.GetNestedType(kind);
			if (nested != null)
				foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
					if (f.FieldType == typeof(int))
					{
						var v = (int)f.GetValue(null);
						map[f.Name] = v;
						names.TryAdd(v, f.Name);
					}
			_names[kind] = names;
			return _ids[kind] = map;
		}

		/// <summary>An app or system id from "@+id/x", "@id/x", "@android:id/x" or "@+id/0x7f..".</summary>
		internal static int ParseId(string value)
		{
			if (string.IsNullOrEmpty(value)) return -1;
			var (pkg, kind, name) = Ref(value);
			if (name.StartsWith("0x")) return Convert.ToInt32(name, 16);
			if (pkg == "android") return SystemId(kind, name);
			var id = GetId(Kind(kind), name);
			if (id == 0) Warn($"no Resource.Id.{name}");
			return id == 0 ? -1 : id;
		}

		static int SystemId(string kind, string name)
		{
			var t = typeof(Resource).GetNestedType(Kind(kind));
			var f = t?.GetFields().FirstOrDefault(x => string.Equals(x.Name, name.Replace("_", ""), StringComparison.OrdinalIgnoreCase));
			return f != null ? (int)f.GetValue(null) : -1;
		}

		static (string Pkg, string Kind, string Name) Ref(string value)
		{
			var s = value.TrimStart('@', '+', '?');
			string pkg = null;
			var colon = s.IndexOf(':');
			if (colon >= 0 && colon < s.IndexOf('/')) { pkg = s[..colon]; s = s[(colon + 1)..]; }
			var slash = s.IndexOf('/');
			return slash < 0 ? (pkg, "", s) : (pkg, s[..slash], s[(slash + 1)..]);
		}

		static string Kind(string xmlKind) => xmlKind switch { "id" => "Id", "layout" => "Layout", "menu" => "Menu", "drawable" or "mipmap" => "Drawable", "string" => "String", "color" => "Color", "style" => "Style", "dimen" => "Dimension", _ => xmlKind };

		static void Warn(string message) => Host.Log("W", "Resources", message);

		/// <summary>The file of a resource: its folder kind (layout, menu, drawable...) and name, case-insensitive, any extension.</summary>
		static string FindFile(string folder, string name)
		{
			var root = ResourcesDir;
			if (root == null || name == null) return null;
			// The stub takes the first matching folder with the shortest path, so the unqualified
			// folder wins whatever the configuration; Android chooses among qualified folders by
			// the device's configuration.
			foreach (var dir in Directory.EnumerateDirectories(root).Where(d => Path.GetFileName(d) == folder || Path.GetFileName(d).StartsWith(folder + "-")).OrderBy(d => d.Length))
				foreach (var f in Directory.EnumerateFiles(dir))
					if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) return f;
			return null;
		}

		static XElement Load(string folder, string kind, int id)
		{
			var name = GetName(kind, id);
			var file = FindFile(folder, name);
			if (file == null) { Warn($"no {folder} file for {kind} {name ?? id.ToString()}"); return null; }
			return XDocument.Load(file).Root;
		}

		/// <summary>Values from res/values*/*.xml ("string/name", "color/name", "dimen/name").</summary>
		static Dictionary<string, string> Values()
		{
			if (_values != null) return _values;
			var map = new Dictionary<string, string>();
			var root = ResourcesDir;
			if (root != null)
				foreach (var dir in Directory.EnumerateDirectories(root, "values"))
					foreach (var f in Directory.EnumerateFiles(dir, "*.xml"))
						foreach (var e in XDocument.Load(f).Root.Elements())
							if (e.Attribute("name") is { } n) map[e.Name.LocalName + "/" + n.Value] = e.Value;
			return _values = map;
		}

		/// <summary>A literal, or the value of "@string/x" / "@color/x" / "@dimen/x".</summary>
		static string Value(string v)
		{
			if (v == null || !v.StartsWith("@")) return v;
			var (pkg, kind, name) = Ref(v);
			// A non-colour @android: reference gives its bare name here, where Android returns the
			// system resource's real value.
			if (pkg == "android") return kind == "color" ? SystemColor(name) : name;
			return Values().TryGetValue(kind + "/" + name, out var s) ? Value(s) : null;
		}

		/// <summary>
		/// Only white and black are known here; every other system colour becomes transparent,
		/// unlike Android, which has its real value.
		/// </summary>
		static string SystemColor(string name) => name switch { "white" => "#ffffffff", "black" => "#ff000000", _ => "#00000000" };

		public static string GetString(int id) => Value("@string/" + GetName("String", id)) ?? "";

		/// <summary>Pixels from "12dp", "12sp", "12px", "12dip" or "@dimen/x".</summary>
		static int Dimension(string v)
		{
			v = Value(v);
			if (string.IsNullOrEmpty(v)) return 0;
			var num = new string(v.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
			if (!float.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f)) return 0;
			var unit = v[num.Length..];
			// Units other than dp, dip and sp, such as pt, in or mm, are taken as plain pixels
			// here, while Android converts them.
			return (int)Math.Round(unit is "dp" or "dip" ? f * Host.Metrics.Density : unit == "sp" ? f * Host.Metrics.ScaledDensity : f);
		}

		// ---- drawables ----

		/// <summary>A drawable resource of the app (or a system one): layer-list, transition, shape, color, vector, bitmap, image file.</summary>
		public static Drawable LoadDrawable(int id)
		{
			if (id == Resource.Drawable.IcDialogAlert) return new BitmapDrawable { Name = "ic_dialog_alert" };
			var name = GetName("Drawable", id);
			var file = FindFile("drawable", name) ?? FindFile("mipmap", name);
			if (file == null) { Warn($"no drawable {name ?? id.ToString()}"); return new BitmapDrawable { Name = "missing:" + (name ?? id.ToString()) }; }
			var d = file.EndsWith(".xml") ? FromXml(XDocument.Load(file).Root) : new BitmapDrawable(BitmapFactory.DecodeFile(file));
			d.Name ??= name;
			return d;
		}

		static Drawable DrawableRef(string value)
		{
			value = value?.Trim();
			if (string.IsNullOrEmpty(value) || value == "@null") return null;
			if (value.StartsWith("#")) return new ColorDrawable(Color.ParseColor(value));
			var (pkg, kind, name) = Ref(value);
			if (kind == "color") { var c = Value(value); return c != null && c.StartsWith("#") ? new ColorDrawable(Color.ParseColor(c)) { Name = name } : new ColorDrawable() { Name = name }; }
			// System drawables become empty named bitmaps here instead of Android's platform
			// images.
			if (pkg == "android") return new BitmapDrawable { Name = "android:" + name };
			var id = GetId("Drawable", name);
			if (id == 0) { Warn($"no Resource.Drawable.{name}"); return new BitmapDrawable { Name = "missing:" + name }; }
			return LoadDrawable(id);
		}

		static string A(XElement e, string name) => e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

		static Drawable FromXml(XElement e)
		{
			switch (e.Name.LocalName)
			{
				case "layer-list":
				case "transition":
					var layers = e.Elements().Where(x => x.Name.LocalName == "item").Select(i => (Id: A(i, "id") is { } s ? ParseId(s) : 0, D: A(i, "drawable") is { } d ? DrawableRef(d) : i.Elements().Select(FromXml).FirstOrDefault())).ToList();
					LayerDrawable l = e.Name.LocalName == "transition" ? new TransitionDrawable(Array.Empty<Drawable>()) : new LayerDrawable(Array.Empty<Drawable>());
					foreach (var (lid, d) in layers) l.Add(lid, d);
					return l;
				case "shape":
					var g = new GradientDrawable();
					// Only the solid colour is read here; corners, stroke, gradient and padding,
					// which Android's GradientDrawable draws, are ignored.
					if (e.Elements().FirstOrDefault(x => x.Name.LocalName == "solid") is { } solid && Value(A(solid, "color")) is { } sc && sc.StartsWith("#")) g.SetColor(Color.ParseColor(sc));
					return g;
				case "color":
					return new ColorDrawable(Value(A(e, "color")) is { } c && c.StartsWith("#") ? Color.ParseColor(c) : Color.Transparent);
				case "selector":
					// The last item's drawable is used for every state here; Android builds a
					// StateListDrawable that picks an item from the view's current state.
					var first = e.Elements().LastOrDefault();
					return first == null ? new ColorDrawable() : A(first, "drawable") is { } fd ? DrawableRef(fd) : first.Elements().Select(FromXml).FirstOrDefault() ?? new ColorDrawable();
				case "inset":
					return new InsetDrawable(A(e, "drawable") is { } idr ? DrawableRef(idr) : e.Elements().Select(FromXml).FirstOrDefault(), 0, 0, 0, 0);
				case "bitmap":
					return A(e, "src") is { } src ? DrawableRef(src) : new BitmapDrawable();
				default:
					// Vector and other unlisted drawables become empty bitmaps here, whereas
					// Android renders vectors as VectorDrawable.
					return new BitmapDrawable();
			}
		}

		// ---- layouts ----

		/// <summary>Inflates a layout resource; with attachToRoot the views join root and root is returned.</summary>
		public static View InflateLayout(Context context, int resource, ViewGroup root, bool attachToRoot)
		{
			if (resource is Resource.Layout.SimpleSpinnerDropDownItem or Resource.Layout.SimpleSpinnerItem or Resource.Layout.SimpleListItem1)
			{
				var tv = new TextView(context) { Id = Resource.Id.Text1 };
				if (root != null && attachToRoot) { root.AddView(tv); return root; }
				return tv;
			}
			var xml = Load("layout", "Layout", resource) ?? throw new Android.Content.Res.Resources.NotFoundException($"Resource ID #0x{resource:x}");
			if (xml.Name.LocalName == "merge")
			{
				if (root == null || !attachToRoot) throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				Children(context, xml, root);
				return root;
			}
			var view = Create(context, xml, root);
			if (root != null && attachToRoot) { root.AddView(view); return root; }
			return view;
		}

		static void Children(Context context, XElement xml, ViewGroup parent)
		{
			foreach (var c in xml.Elements())
			{
				var n = c.Name.LocalName;
				// These elements are skipped here; Android requests focus, sets the tag or
				// inflates the fragment.
				if (n is "requestFocus" or "tag" or "fragment") continue;
				if (n == "include")
				{
					var layout = GetId("Layout", Ref(A(c, "layout")).Name);
					int before = parent.ChildCount;
					InflateLayout(context, layout, parent, true);
					if (parent.ChildCount == before + 1 && parent.GetChildAt(before) is { } inc && Load("layout", "Layout", layout)?.Name.LocalName != "merge")
					{
						if (A(c, "id") is { } iid) inc.Id = ParseId(iid);
						if (A(c, "visibility") is { } vis) inc.Visibility = Visibility(vis);
					}
					continue;
				}
				parent.AddView(Create(context, c, parent));
			}
		}

		static ViewStates Visibility(string v) => v switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };

		/// <summary>Creates a view from an element: plain names from Android.Widget / Views / Webkit, dotted names by their last segment.</summary>
		static View Create(Context context, XElement e, ViewGroup parent)
		{
			var name = e.Name.LocalName == "view" ? A(e, "class") : e.Name.LocalName;
			var type = ViewType(name);
			// View constructors get an empty attribute set here, so styles and custom attributes
			// never reach the view, unlike Android, which passes the parsed XML attributes.
			var attrs = new XmlAttributes();
			View v;
			if (type == null)
			{
				Warn($"unknown view {name}");
				v = e.HasElements ? new FrameLayout(context) : new View(context);
			}
			else
			{
				var c2 = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
				v = c2 != null ? (View)Invoke(c2, context, attrs) : (View)Invoke(type.GetConstructor(new[] { typeof(Context) }) ?? throw new MissingMethodException(type.FullName + "(Context)"), context);
			}
			Apply(context, v, e, parent);
			if (v is ViewGroup g) Children(context, e, g);
			return v;
		}

		static object Invoke(ConstructorInfo c, params object[] args)
		{
			try { return c.Invoke(args); }
			catch (TargetInvocationException t) when (t.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(t.InnerException); throw; }
		}

		static Type ViewType(string name)
		{
			for (int pass = 0; pass < 2; pass++)
			{
				// Types may load after the first look-up (the app's own views): build the table again once.
				if (_viewTypes == null || pass == 1) BuildViewTypes();
				if (_viewTypes.TryGetValue(name, out var t)) return t;
				if (name.Contains('.') && _viewTypes.TryGetValue("*" + name[(name.LastIndexOf('.') + 1)..], out t)) return t;
			}
			return null;
		}

		static void BuildViewTypes()
		{
			var views = AppDomain.CurrentDomain.GetAssemblies().SelectMany(Types).Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract && !t.IsNested).ToList();
			_viewTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			foreach (var ns in new[] { "Android.Widget", "Android.Views", "Android.Webkit" })
				foreach (var t in views.Where(t => t.Namespace == ns)) _viewTypes.TryAdd(t.Name, t);
			foreach (var t in views) _viewTypes.TryAdd(t.FullName, t);
			foreach (var t in views) _viewTypes.TryAdd("*" + t.Name, t);
		}

		static void Apply(Context context, View v, XElement e, ViewGroup parent)
		{
			int w = ViewGroup.LayoutParams.WrapContent, h = ViewGroup.LayoutParams.WrapContent;
			foreach (var a in e.Attributes())
			{
				var val = a.Value;
				// Only the attributes below are applied here; padding, gravity, textColor,
				// textSize, style and the rest, which Android applies, are dropped.
				switch (a.Name.LocalName)
				{
					case "id": v.Id = ParseId(val); break;
					case "layout_width": w = Size(val); break;
					case "layout_height": h = Size(val); break;
					case "visibility": v.Visibility = Visibility(val); break;
					case "enabled": v.Enabled = val != "false"; break;
					case "tag": v.Tag = Value(val); break;
					case "background": v.Background = DrawableRef(val); break;
					case "alpha": v.Alpha = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
					case "text" when v is TextView t: t.Text = Value(val); break;
					case "hint" when v is TextView t: t.Hint = Value(val); break;
					case "checked" when v is CompoundButton b: b.Checked = val == "true"; break;
					case "orientation" when v is LinearLayout l: l.Orientation = val == "vertical" ? Orientation.Vertical : Orientation.Horizontal; break;
					case "src" or "srcCompat" when v is ImageView i: i.SetImageDrawable(DrawableRef(val)); break;
					case "max" when v is ProgressBar p: p.Max = int.Parse(val); break;
					case "progress" when v is ProgressBar p: p.Progress = int.Parse(val); break;
					case "menu" when v is Google.Android.Material.Navigation.NavigationView n: n.InflateMenu(GetId("Menu", Ref(val).Name)); break;
					case "headerLayout" when v is Google.Android.Material.Navigation.NavigationView n: n.InflateHeaderView(GetId("Layout", Ref(val).Name)); break;
				}
			}
			// Without a parent the view still gets MarginLayoutParams here, while Android's
			// inflater sets no layout parameters on a root inflated without a root ViewGroup.
			var lp = parent != null ? parent.MakeLayoutParams(w, h) : new ViewGroup.MarginLayoutParams(w, h);
			if (lp is ViewGroup.MarginLayoutParams m)
			{
				int all = A(e, "layout_margin") is { } s ? Dimension(s) : 0;
				m.SetMargins(Margin(e, "Left", "Start", all), Margin(e, "Top", null, all), Margin(e, "Right", "End", all), Margin(e, "Bottom", null, all));
			}
			if (lp is Google.Android.Material.AppBar.AppBarLayout.LayoutParams ab && A(e, "layout_scrollFlags") is { } sf)
				ab.ScrollFlags = (sf.Contains("scroll") ? 1 : 0) | (sf.Contains("exitUntilCollapsed") ? 2 : 0) | (sf.Contains("enterAlways") ? 4 : 0) | (sf.Contains("snap") ? 16 : 0);
			if (lp is LinearLayout.LayoutParams ll && A(e, "layout_weight") is { } wt) ll.Weight = float.Parse(wt, System.Globalization.CultureInfo.InvariantCulture);
			v.LayoutParameters = lp;
		}

		static int Margin(XElement e, string side, string alt, int all) => A(e, "layout_margin" + side) is { } s ? Dimension(s) : alt != null && A(e, "layout_margin" + alt) is { } s2 ? Dimension(s2) : all;

		static int Size(string v) => v switch { "match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent, "wrap_content" => ViewGroup.LayoutParams.WrapContent, _ => Dimension(v) };

		/// <summary>The attribute set handed to view constructors (the inflater applies the attributes itself).</summary>
		sealed class XmlAttributes : Java.Lang.Object, IAttributeSet { }

		// ---- menus ----

		/// <summary>Fills a menu from menu XML: items (id, title, icon, visible, enabled, checkable, checked, showAsAction, actionLayout), groups and sub-menus.</summary>
		public static void InflateMenu(Context context, int menuRes, Menu menu)
		{
			var xml = Load("menu", "Menu", menuRes);
			if (xml != null) MenuItems(context, xml, menu, 0);
		}

		static void MenuItems(Context context, XElement xml, Menu menu, int group)
		{
			foreach (var e in xml.Elements())
			{
				if (e.Name.LocalName == "group") { MenuItems(context, e, menu, A(e, "id") is { } gid ? ParseId(gid) : 0); continue; }
				if (e.Name.LocalName != "item") continue;
				var item = (MenuItem)menu.Add(group, A(e, "id") is { } id ? ParseId(id) : 0, 0, Value(A(e, "title")) ?? "");
				if (A(e, "icon") is { } icon) item.SetIcon(DrawableRef(icon));
				if (A(e, "visible") == "false") item.SetVisible(false);
				if (A(e, "enabled") == "false") item.SetEnabled(false);
				if (A(e, "checkable") == "true") item.SetCheckable(true);
				if (A(e, "checked") == "true") item.SetChecked(true);
				// Only always, ifRoom and never are mapped here; withText and collapseActionView,
				// which Android honours, are dropped.
				if (A(e, "showAsAction") is { } show) item.SetShowAsAction(show.Contains("always") ? ShowAsAction.Always : show.Contains("ifRoom") ? ShowAsAction.IfRoom : ShowAsAction.Never);
				if (A(e, "actionLayout") is { } al) item.SetActionView(GetId("Layout", Ref(al).Name));
				if (e.Elements().FirstOrDefault(x => x.Name.LocalName == "menu") is { } sub) MenuItems(context, sub, item.AddSubMenu(), 0);
			}
		}
	}
}
