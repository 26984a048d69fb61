// The device stand-in (not the app): draws the page on show as text and carries out the
// user's taps and typing on its views.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls.Internals;

namespace DeviceStandIn;

public static class Screen
{
	/// <summary>One view on show, with the name a user calls it by and its list row (0: none).</summary>
	public record Item(View View, string Name, int Row);

	/// <summary>x:Name of each named view of a page, read from the page's fields.</summary>
	static Dictionary<object, string> Names(Page page)
	{
		var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
		foreach (var f in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
			if (typeof(View).IsAssignableFrom(f.FieldType) && f.GetValue(page) is View v && !names.ContainsKey(v))
				names[v] = f.Name;
		return names;
	}

	/// <summary>The visible views of the page on show, in tree order; list rows drawn through their template.</summary>
	public static List<Item> Items()
	{
		var items = new List<Item>();
		Page page = HostDevice.Current;
		var names = Names(page);
		string lastLabel = null;

		void Walk(Element e, int row)
		{
			if (e is VisualElement ve && !ve.IsVisible) return;
			if (e is View v)
			{
				names.TryGetValue(v, out var name);
				if (v is Label l) lastLabel = l.Text;
				// A switch with no x:Name goes by the label before it.
				if (name == null && v is Switch && row == 0) name = lastLabel;
				items.Add(new Item(v, name, row));
			}
			if (e is ListView lv && lv.ItemTemplate != null && lv.ItemsSource != null)
			{
				int r = 1;
				foreach (Cell c in ((ITemplatedItemsView<Cell>)lv).TemplatedItems)
				{
					if (c is ViewCell vc) Walk(vc.View, r);
					r++;
				}
				return;
			}
			foreach (var child in ((IVisualTreeElement)e).GetVisualChildren())
				if (child is Element ce) Walk(ce, row);
		}
		Walk(page, 0);
		return items;
	}

	static string ColourName(Color c)
	{
		if (c == null) return null;
		foreach (var f in typeof(Colors).GetFields(BindingFlags.Public | BindingFlags.Static))
			if (f.GetValue(null) is Color k && k.Equals(c)) return f.Name.ToLowerInvariant();
		return c.ToArgbHex();
	}

	static string Describe(Item it)
	{
		string n = it.Name != null ? it.Name + " " : "";
		switch (it.View)
		{
			case Label l:
				if (string.IsNullOrEmpty(l.Text)) return null;
				string text = l.Text.Trim().Replace("\r\n", " / ").Replace("\n", " / ");
				return l.TextColor != null && it.Row > 0 ? text + " (" + ColourName(l.TextColor) + ")" : text;
			case Button b: return "[" + b.Text + "]" + (b.IsEnabled ? "" : " [disabled]");
			case Entry e: return n + "= " + (e.IsPassword ? new string('*', (e.Text ?? "").Length) : e.Text) + (e.IsEnabled ? "" : " [disabled]");
			case Editor ed: return n + "= " + ed.Text;
			case Picker p:
				return n + "< " + string.Join(" | ", p.Items.Select((s, i) => i == p.SelectedIndex ? "*" + s + "*" : s)) + " >";
			case Switch s: return n + (s.IsToggled ? "on" : "off");
			case DatePicker d: return n + d.Date?.ToString("yyyy-MM-dd");
			case TimePicker t: return n + t.Time?.ToString(@"hh\:mm");
			case Image i: return "image " + n + (i.BackgroundColor != null ? "(" + ColourName(i.BackgroundColor) + ")" : "");
		}
		return null;
	}

	public static string Draw()
	{
		HostDevice.Attach();
		var sb = new StringBuilder();
		string tab = (HostDevice.Window.Page as TabbedPage)?.CurrentPage?.Title;
		sb.AppendLine("== " + tab + " | " + HostDevice.Current.GetType().Name);
		int lastRow = 0;
		var line = new StringBuilder();
		foreach (var it in Items())
		{
			string s = Describe(it);
			if (s == null) continue;
			if (it.Row > 0)
			{
				if (it.Row != lastRow && line.Length > 0) { sb.AppendLine(line.ToString()); line.Clear(); }
				if (line.Length == 0) line.Append("  " + it.Row + ".");
				line.Append(" " + s);
				lastRow = it.Row;
				continue;
			}
			if (line.Length > 0) { sb.AppendLine(line.ToString()); line.Clear(); lastRow = 0; }
			sb.AppendLine("  " + s);
		}
		if (line.Length > 0) sb.AppendLine(line.ToString());
		foreach (var d in HostDevice.Dialogs)
		{
			sb.AppendLine("-- " + d.Kind + ": " + d.Title + (d.Message != null ? ": " + d.Message.Replace("\r\n", " / ").Replace("\n", " / ") : ""));
			sb.AppendLine("   " + string.Join(" ", d.Buttons.Select(b => "[" + b + "]")));
		}
		return sb.ToString();
	}
}
