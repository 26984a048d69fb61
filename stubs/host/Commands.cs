// The device stand-in (not the app): one command a line, as taps and typing.
using System.Globalization;

namespace DeviceStandIn;

public static class Commands
{
	static T Find<T>(string name, Func<T, bool> extra = null) where T : View
	{
		var items = Screen.Items().Where(i => i.View is T && (extra == null || extra((T)i.View))).ToList();
		var it = items.FirstOrDefault(i => i.Name == name)
			?? items.FirstOrDefault(i => i.View is Button b && b.Text == name)
			?? items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
		return (T)it?.View;
	}

	/// <summary>Carries out one command; returns a line to print when it found nothing, else null.</summary>
	public static string Run(string line)
	{
		line = line.Trim();
		if (line == "" || line.StartsWith("#")) return null;
		string[] w = line.Split(' ', 2);
		string verb = w[0], rest = w.Length > 1 ? w[1] : "";
		string[] a = rest.Split(' ', 2);
		string a0 = a[0], a1 = a.Length > 1 ? a[1] : "";

		if (verb == "show") return null;
		if (verb == "wait") { HostDevice.Ui.PumpFor(double.Parse(rest, CultureInfo.InvariantCulture)); return null; }

		// Every input is user activity, as the platform's touch hook reports it.
		MultiClockIn.App.ip?.ActivityOccurred();

		switch (verb)
		{
			case "tap":
				Button b;
				if (int.TryParse(a0, out int row) && a1 != "")
					b = (Button)Screen.Items().FirstOrDefault(i => i.Row == row && i.View is Button x && x.Text == a1 && x.IsEnabled)?.View;
				else
					b = Find<Button>(rest, x => x.IsEnabled);
				if (b == null) return "no button " + rest;
				b.SendClicked();
				return null;
			case "type":
				var input = Find<InputView>(a0);
				if (input == null) return "no field " + a0;
				input.Text = a1;
				return null;
			case "enter":
				var entry = Find<Entry>(a0);
				if (entry == null) return "no entry " + a0;
				entry.SendCompleted();
				return null;
			case "pick":
				var picker = Find<Picker>(a0);
				if (picker == null || !picker.Items.Contains(a1)) return "no picker item " + rest;
				picker.SelectedIndex = picker.Items.IndexOf(a1);
				return null;
			case "toggle":
				Switch s = int.TryParse(rest, out int r)
					? (Switch)Screen.Items().FirstOrDefault(i => i.Row == r && i.View is Switch)?.View
					: Find<Switch>(rest);
				if (s == null) return "no switch " + rest;
				s.IsToggled = !s.IsToggled;
				return null;
			case "date":
				var dp = Find<DatePicker>(a0);
				if (dp == null) return "no date " + a0;
				dp.Date = DateTime.ParseExact(a1, "yyyy-MM-dd", CultureInfo.InvariantCulture);
				return null;
			case "time":
				var tp = Find<TimePicker>(a0);
				if (tp == null) return "no time " + a0;
				tp.Time = TimeSpan.ParseExact(a1, @"hh\:mm", CultureInfo.InvariantCulture);
				return null;
			case "tab":
				var tabs = HostDevice.Window.Page as TabbedPage;
				var tab = tabs?.Children.FirstOrDefault(c => c.Title == rest);
				if (tab == null) return "no tab " + rest;
				tabs.CurrentPage = tab;
				return null;
			case "answer":
				var d = HostDevice.Dialogs.LastOrDefault();
				if (d == null) return "no dialog";
				if (d.Kind != "prompt" && !d.Buttons.Contains(rest)) return "no dialog button " + rest;
				HostDevice.Dialogs.Remove(d);
				d.Answer(rest);
				return null;
		}
		return "unknown command " + verb;
	}
}
