// Stands in for the phone's screen and touch input: a text dump of what shows, and the device's commands.
using System.Globalization;
using System.Text;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Navigation;

namespace Android.StandIn
{
	public static partial class Host
	{
		/// <summary>
		/// Runs one text command at a time against the current activity and returns what the screen
		/// then shows. Execute splits a line into a command, an argument and the rest; the
		/// device-wide commands (show, wait, back, dialog, menu, permissions) act directly, and
		/// every other command resolves its argument with Find, as an id path, and acts on that
		/// view on the UI thread. After each command it waits for the UI to settle, then Screen
		/// lays out if needed and writes the activity stack, the visible views, the menu and the
		/// dialogs. These three counters hold how many toasts, records and errors were already
		/// written, so each one is reported only once.
		/// </summary>
		static int _toastsSeen, _recordsSeen, _errorsSeen;

		/// <summary>How long a command waits for the UI to settle.</summary>
		public static TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(5);

		/// <summary>The name of a view's id (from the app's Resource.Id), "#id" when unnamed, null for no id.</summary>
		public static string IdName(View v) => v.Id <= 0 ? null : ResourceLoader.GetName("Id", v.Id) ?? SystemIdName(v.Id) ?? "#" + v.Id;

		static string SystemIdName(int id) => typeof(Resource.Id).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id) is { } f ? "android:" + f.Name : null;

		/// <summary>
		/// Finds a shown view: "name" (an id of Resource.Id, depth-first), "name/N" (item N of that list, pager or
		/// recycler), "name/N/child" (a view inside item N). Options-menu action views are searched too.
		/// </summary>

		static View Find(string path)
		{
			var parts = path.Split('/');
			var a = CurrentActivity;
			var roots = new List<View>();
			if (a?.Content != null) roots.Add(a.Content);
			if (a?.OptionsMenu != null) roots.AddRange(a.OptionsMenu.Items.Where(i => i.ActionView != null).Select(i => i.ActionView));
			int id = IdOf(parts[0]);
			var v = roots.SelectMany(Walk).FirstOrDefault(x => x.Id == id && x.IsShown);
			if (v == null || parts.Length < 2) return v;
			var item = ItemView(v, int.Parse(parts[1]));
			if (item == null || parts.Length < 3) return item;
			// "#K" is the item's K-th child, for views made in code without an id.
			return parts[2].StartsWith('#') ? (item as ViewGroup)?.GetChildAt(int.Parse(parts[2][1..])) : item.FindViewById(IdOf(parts[2]));
		}

		static int IdOf(string name) => int.TryParse(name, out var n) ? n : ResourceLoader.GetId("Id", name) is var i and not 0 ? i : -2;

		/// <summary>The view of item N of a list, spinner, recycler or pager.</summary>
		static View ItemView(View list, int n) => list switch
		{
			RecyclerView r => r.Holders.FirstOrDefault(h => h.Position == n)?.ItemView,
			AdapterView av => av.GetChildAt(n),
			ViewPager p => p.CurrentItem == n ? p.CurrentPageView : null,
			_ => null,
		};

		/// <summary>Runs one device command and returns its message followed by the screen.</summary>
		public static string Execute(string line)
		{
			var words = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0) return Screen();
			string msg;
			try { msg = Command(words[0].ToLowerInvariant(), words.Length > 1 ? words[1] : null, words.Length > 2 ? words[2] : null); }
			catch (System.Reflection.TargetInvocationException e) { ReportError(e); msg = "failed: " + (e.InnerException ?? e).Message; }
			catch (Exception e) when (e is FormatException or TimeoutException or OverflowException) { msg = "failed: " + e.Message; }
			WaitIdle(CommandTimeout);
			try { return (msg != null ? msg + "\n" : "") + Screen(); }
			catch (Exception e) { return (msg != null ? msg + "\n" : "") + "screen failed: " + e.Message + "\n"; }
		}

		static string Command(string cmd, string arg, string rest)
		{
			switch (cmd)
			{
				case "show": return null;
				case "wait":
					Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg ?? "1", CultureInfo.InvariantCulture)));
					return null;
				case "back":
					RunOnUi(() => { if (Dialogs.LastOrDefault() is { } d) d.Cancel(); else CurrentActivity?.OnBackPressed(); });
					return null;
				case "dialog":
					return RunOnUi(() => Dialogs.LastOrDefault() is AlertDialog d ? (d.Press(arg + (rest != null ? " " + rest : "")) ? null : "no such button") : "no dialog");
				case "menu":
					return RunOnUi(() => Menu(arg));
				case "permissions":
					Permissions.Grant = arg != "deny";
					return "permission requests will be " + (Permissions.Grant ? "granted" : "denied");
			}
			if (arg == null) return "usage: " + cmd + " ID ...";
			return RunOnUi(() =>
			{
				var v = Find(arg);
				if (v == null) return "no shown view " + arg;
				if (!v.Enabled && cmd is "tap" or "check" or "type" or "select" or "item") return arg + " is disabled";
				switch (cmd)
				{
					case "tap":
						// As a finger would: the view's click, else its touch handling, else the first clickable view inside it.
						return v.PerformClick() || Touch(v, 1) || Walk(v).Skip(1).Where(x => x.IsShown && x.Enabled).Any(x => x.PerformClick()) ? null : arg + " has no click or touch handler";
					case "doubletap":
						return Touch(v, 2) ? null : arg + " has no touch handler";
					case "check":
						if (v is not CompoundButton b) return arg + " is not checkable";
						if (rest == null || (rest == "on") != b.Checked) b.PerformClick();
						return null;
					case "type":
						if (v is not TextView t) return arg + " is not a text view";
						t.RequestFocus();
						t.Text = rest ?? "";
						return null;
					case "ime":
						if (v is not TextView e) return arg + " is not a text view";
						e.OnEditorAction(Enum.TryParse<Views.InputMethods.ImeAction>(rest ?? "Done", true, out var act) ? act : Views.InputMethods.ImeAction.Done);
						return null;
					case "select":
						var n = int.Parse(rest ?? "0");
						switch (v)
						{
							case AbsSpinner s: s.SetSelection(n); return null;
							case SeekBar sb: sb.Drag(n); return null;
							case ViewPager p: p.CurrentItem = n; return null;
							case RadioGroup g: return g.Children.OfType<RadioButton>().ElementAtOrDefault(n) is { } r ? (r.PerformClick() ? null : null) : "no radio button " + n;
							default: return arg + " is not selectable";
						}
					case "item":
						var i = int.Parse(rest ?? "0");
						switch (v)
						{
							case AutoCompleteTextView ac: if (!ac.IsPopupShowing) return "no suggestions shown"; if (i >= ac.Adapter.Count) return "no suggestion " + i; ac.PerformCompletion(i); return null;
							case AbsSpinner s: s.SetSelection(i); return null;
							case AdapterView av: return i < av.Count ? (av.PerformItemClick(av.GetChildAt(i), i, av.RawAdapter.GetItemId(i)) ? null : "no item click handler") : "no item " + i;
							case RecyclerView r: return r.PerformItemClick(i) ? null : "item " + i + " is not shown or has no click handler";
							default: return arg + " has no items";
						}
					case "scroll":
						var dy = rest != null ? int.Parse(rest) : Math.Max(v.Height, RecyclerView.RowHeight);
						v.ScrollBy(0, dy);
						return null;
					default:
						return "unknown command " + cmd;
				}
			});
		}

		/// <summary>Taps by touch events (down, up; twice 100 ms apart for a double tap) at the view's middle.</summary>
		static bool Touch(View v, int taps)
		{
			bool handled = false;
			long t = Environment.TickCount64;
			for (int i = 0; i < taps; i++, t += 100)
			{
				handled |= v.DispatchTouchEvent(Views.MotionEvent.Obtain(t, t, Views.MotionEventActions.Down, v.Width / 2f, v.Height / 2f, 0));
				handled |= v.DispatchTouchEvent(Views.MotionEvent.Obtain(t, t + 50, Views.MotionEventActions.Up, v.Width / 2f, v.Height / 2f, 0));
			}
			return handled;
		}

		/// <summary>Picks an options-menu item (or a drawer's navigation item); "home" is the Up button.</summary>
		static string Menu(string name)
		{
			var a = CurrentActivity;
			if (a == null) return "no activity";
			EnsureMenu(a);
			if (name == null) return "usage: menu ID";
			if (name == "home")
			{
				var home = new Views.Menu(a).Add(0, Resource.Id.Home, 0, "Up");
				a.OnOptionsItemSelected(home);
				return null;
			}
			var id = IdOf(name);
			if (a.MenuShown && a.OptionsMenu.FindItem(id) is MenuItem item)
			{
				if (!item.IsVisible) return name + " is hidden";
				// An action view is the app's own view: disabling its menu item leaves it tappable, as on a phone.
				if (item.ActionView != null && item.ActionView.PerformClick()) return null;
				if (!item.IsEnabled) return name + " is disabled";
				if (item.IsCheckable) item.SetChecked(!item.IsChecked);
				a.OnOptionsItemSelected(item);
				return null;
			}
			foreach (var nav in Walk(a.Content).OfType<NavigationView>())
				if (nav.Menu.FindItem(id) is MenuItem ni && ni.IsVisible)
				{
					nav.SelectItem(ni);
					return null;
				}
			return "no menu item " + name;
		}

		/// <summary>The screen as text: the activity, each shown view (id, kind, text or state), menu, dialogs, new toasts, records and errors.</summary>
		public static string Screen() => RunOnUi(() =>
		{
			if (_layoutRequested) LayoutPass();
			var sb = new StringBuilder();
			var a = CurrentActivity;
			if (a == null) sb.AppendLine("screen: (no activity; the app is closed)");
			else
			{
				EnsureMenu(a);
				sb.Append("screen: ").Append(a.GetType().Name);
				if (a is AppCompatActivity { SupportActionBar: { HomeAsUp: true } }) sb.Append(" [up]");
				sb.Append("  (stack: ").Append(string.Join(" > ", ActivityStack.Select(x => x.GetType().Name))).AppendLine(")");
				if (a.Content != null) foreach (var c in a.Content.Children.ToArray()) Dump(sb, c, 1, null);
				if (a.MenuShown && a.OptionsMenu.Items.Any(i => i.IsVisible))
				{
					sb.AppendLine("menu:");
					foreach (var i in a.OptionsMenu.Items.Where(i => i.IsVisible)) DumpItem(sb, i, 1);
				}
			}
			lock (Dialogs)
				foreach (var d in Dialogs.OfType<AlertDialog>())
					sb.AppendLine($"dialog: \"{d.Title}\" {Quote(d.Message)} buttons: {string.Join(" ", d.Buttons.Where(b => b.Text != null).Select(b => "[" + b.Text + "]"))}");
			lock (Toasts) { foreach (var t in Toasts.Skip(_toastsSeen)) sb.AppendLine("toast: " + Quote(t)); _toastsSeen = Toasts.Count; }
			lock (Records) { foreach (var r in Records.Skip(_recordsSeen)) sb.AppendLine(r.Kind + ": " + r.Text); _recordsSeen = Records.Count; }
			lock (Errors) { foreach (var e in Errors.Skip(_errorsSeen)) sb.AppendLine("error: " + e.GetType().Name + ": " + e.Message); _errorsSeen = Errors.Count; }
			return sb.ToString();
		});

		static void DumpItem(StringBuilder sb, MenuItem i, int depth)
		{
			sb.Append(' ', depth * 2).Append(ResourceLoader.GetName("Id", i.ItemId) ?? "#" + i.ItemId).Append(' ').Append(Quote(i.Title));
			if (!i.IsEnabled) sb.Append(" (disabled)");
			if (i.IsCheckable) sb.Append(i.IsChecked ? " [x]" : " [ ]");
			if (i.Icon is { Alpha: < 255 } icon) sb.Append(" icon alpha=").Append(icon.Alpha);
			if (i.ActionView is { } av && Walk(av).OfType<TextView>().Where(t => t.IsShown && t.Text != "").Select(t => Quote(t.Text)).ToList() is { Count: > 0 } texts) sb.Append(" action: ").Append(string.Join(" ", texts));
			sb.AppendLine();
			if (i.Sub != null) foreach (var s in i.Sub.Items.Where(s => s.IsVisible)) DumpItem(sb, s, depth + 1);
		}

		static string Quote(string s) => s == null ? "" : "\"" + (s.Length > 100 ? s[..100] + "…" : s).Replace("\n", "⏎") + "\"";

		static void Dump(StringBuilder sb, View v, int depth, string label)
		{
			if (v.Visibility != ViewStates.Visible) return;
			var name = IdName(v);
			var state = State(v);
			var show = name != null || state != null || label != null;
			if (show)
			{
				sb.Append(' ', depth * 2);
				if (label != null) sb.Append(label).Append(' ');
				if (name != null || label == null) sb.Append(name ?? "-").Append(' ');
				sb.Append(v.GetType().Name).Append(state).AppendLine(v.Enabled ? "" : " (disabled)");
				depth++;
			}
			if (v is NavigationView nav)
			{
				foreach (var c in nav.Children.ToArray()) Dump(sb, c, depth, null);
				foreach (var i in ((Views.Menu)nav.Menu).Items.Where(i => i.IsVisible)) DumpItem(sb, i, depth);
				return;
			}
			if (v is not ViewGroup g) return;
			var drawer = (g as DrawerLayout);
			for (int k = 0; k < g.ChildCount; k++)
			{
				var c = g.GetChildAt(k);
				if (drawer != null && k > 0 && !drawer.IsDrawerOpen(c)) { sb.Append(' ', depth * 2).Append(IdName(c) ?? "-").Append(' ').Append(c.GetType().Name).AppendLine(" [closed drawer]"); continue; }
				string itemLabel = g switch
				{
					RecyclerView r => "#" + r.Holders.FirstOrDefault(h => h.ItemView == c)?.Position,
					AdapterView and not AbsSpinner => "#" + k,
					ViewPager p => p.PageOf(c) is var pg and >= 0 ? (pg == p.CurrentItem ? "page " + pg + " (shown)" : "page " + pg) : null,
					_ => null,
				};
				Dump(sb, c, depth, itemLabel);
			}
		}

		static string State(View v) => v switch
		{
			CompoundButton b => (b.Checked ? " [x]" : " [ ]") + (b.Text != "" ? " " + Quote(b.Text) : ""),
			EditText e => " " + Quote(e.Text) + (e.Text == "" && e.Hint != null ? " (hint " + Quote(e.Hint) + ")" : "") + (e is AutoCompleteTextView { IsPopupShowing: true } ac && ac.Adapter != null ? " suggestions: " + string.Join(", ", Enumerable.Range(0, Math.Min(ac.Adapter.Count, 10)).Select(i => Quote(ac.Adapter.GetItem(i)?.ToString()))) : ""),
			TextView t => t.Text != "" ? " " + Quote(t.Text) : null,
			SeekBar s => $" {s.Progress}/{s.Max}",
			ProgressBar p => p.Indeterminate ? " (busy)" : $" {p.Progress}/{p.Max}",
			ImageView i => i.Drawable != null ? " img=" + i.Drawable : null,
			AbsSpinner s => $" sel={s.SelectedItemPosition} of {s.Count}",
			AdapterView av => $" items={av.Count}",
			RecyclerView r => $" items={r.GetAdapter()?.ItemCount ?? 0}" + (r.FirstPosition > 0 ? $" from={r.FirstPosition}" : ""),
			ViewPager p => $" page={p.CurrentItem} of {p.Adapter?.Count ?? 0}",
			Webkit.WebView w => w.Url != null ? " url=" + w.Url : null,
			AndroidX.AppCompat.Widget.Toolbar tb => tb.Title != null ? " " + Quote(tb.Title) : null,
			_ => null,
		};
	}
}
