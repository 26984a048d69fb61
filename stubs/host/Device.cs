// The device stand-in (not the app): supplies what the platform under MAUI would supply,
// a UI thread with its dispatcher, a preferences store kept in a file, dialogs and plain
// handlers, then starts the app through MauiProgram.CreateMauiApp().
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace DeviceStandIn;

/// <summary>The UI thread's queue: work posted here runs when the command loop pumps it.</summary>
public class UiContext : SynchronizationContext
{
	readonly BlockingCollection<(SendOrPostCallback, object)> m_queue = new();
	public Thread Thread = Thread.CurrentThread;

	public override void Post(SendOrPostCallback d, object state) => m_queue.Add((d, state));

	public override void Send(SendOrPostCallback d, object state)
	{
		if (Thread.CurrentThread == Thread) d(state);
		else
		{
			using var done = new ManualResetEventSlim();
			Post(_ => { try { d(state); } finally { done.Set(); } }, null);
			done.Wait();
		}
	}

	/// <summary>Runs what is queued, waiting up to timeout for the first item; true if anything ran.</summary>
	public bool RunOne(TimeSpan timeout)
	{
		if (!m_queue.TryTake(out var item, timeout)) return false;
		try { item.Item1(item.Item2); }
		catch (Exception e) { Console.WriteLine("! " + e.GetType().Name + ": " + e.Message); }
		return true;
	}

	/// <summary>Pumps until nothing has come for idleMs, or max has passed.</summary>
	public void Settle(int idleMs = 600, int maxMs = 15000)
	{
		var start = DateTime.Now;
		while ((DateTime.Now - start).TotalMilliseconds < maxMs && RunOne(TimeSpan.FromMilliseconds(idleMs))) { }
	}

	public void PumpFor(double seconds)
	{
		var end = DateTime.Now.AddSeconds(seconds);
		while (DateTime.Now < end) RunOne(TimeSpan.FromMilliseconds(50));
	}
}

class UiDispatcher : IDispatcher, IDispatcherProvider
{
	readonly UiContext m_ctx;
	public UiDispatcher(UiContext ctx) { m_ctx = ctx; }
	public IDispatcher GetForCurrentThread() => this;
	public bool IsDispatchRequired => Thread.CurrentThread != m_ctx.Thread;
	public bool Dispatch(Action action) { m_ctx.Post(_ => action(), null); return true; }
	public bool DispatchDelayed(TimeSpan delay, Action action) { Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
	public IDispatcherTimer CreateTimer() => new UiTimer(this);
}

class UiTimer : IDispatcherTimer
{
	readonly UiDispatcher m_dispatcher;
	Timer m_timer;
	public UiTimer(UiDispatcher dispatcher) { m_dispatcher = dispatcher; }
	public TimeSpan Interval { get; set; }
	public bool IsRepeating { get; set; } = true;
	public bool IsRunning => m_timer != null;
	public event EventHandler Tick;
	public void Start()
	{
		Stop();
		m_timer = new Timer(_ => m_dispatcher.Dispatch(() =>
		{
			if (!IsRepeating) Stop();
			Tick?.Invoke(this, EventArgs.Empty);
		}), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
	}
	public void Stop() { m_timer?.Dispose(); m_timer = null; }
}

/// <summary>Preferences kept as JSON in a file, so a second start finds the first one's.</summary>
public class FilePreferences : IPreferences
{
	readonly string m_path;
	readonly Dictionary<string, string> m_values;

	public FilePreferences(string dir)
	{
		Directory.CreateDirectory(dir);
		m_path = Path.Combine(dir, "preferences.json");
		m_values = File.Exists(m_path)
			? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(m_path))
			: new Dictionary<string, string>();
	}

	static string Key(string key, string sharedName) => sharedName == null ? key : sharedName + "/" + key;

	public bool ContainsKey(string key, string sharedName = null) { lock (m_values) return m_values.ContainsKey(Key(key, sharedName)); }
	public void Remove(string key, string sharedName = null) { lock (m_values) { m_values.Remove(Key(key, sharedName)); Save(); } }
	public void Clear(string sharedName = null) { lock (m_values) { m_values.Clear(); Save(); } }

	public void Set<T>(string key, T value, string sharedName = null)
	{
		lock (m_values)
		{
			if (value == null) m_values.Remove(Key(key, sharedName));
			else m_values[Key(key, sharedName)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
			Save();
		}
	}

	public T Get<T>(string key, T defaultValue, string sharedName = null)
	{
		lock (m_values)
		{
			if (!m_values.TryGetValue(Key(key, sharedName), out var s)) return defaultValue;
			return (T)Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	void Save() => File.WriteAllText(m_path, JsonSerializer.Serialize(m_values));
}

/// <summary>Point sizes for named font sizes ("Medium"), as a platform gives them.</summary>
class FontSizes : IFontNamedSizeService
{
	public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
	{
		NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Medium => 17,
		NamedSize.Large or NamedSize.Title => 22, NamedSize.Subtitle => 16, _ => 14
	};
}

/// <summary>An open alert, action sheet or prompt, waiting for `answer`.</summary>
public class Dialog
{
	public string Kind, Title, Message;
	public List<string> Buttons = new();
	public Action<string> Answer;
}

/// <summary>A handler with no platform view: it gives the element a MauiContext and finishes navigations.</summary>
class PlainHandler : IViewHandler
{
	public PlainHandler(IMauiContext ctx) { MauiContext = ctx; }
	public IMauiContext MauiContext { get; private set; }
	public IElement VirtualView { get; private set; }
	IView IViewHandler.VirtualView => VirtualView as IView;
	public object PlatformView => null;
	public bool HasContainer { get; set; }
	public object ContainerView => null;
	public void SetMauiContext(IMauiContext ctx) => MauiContext = ctx;
	public void SetVirtualView(IElement view) => VirtualView = view;
	public void UpdateValue(string property) { }
	public void DisconnectHandler() { }
	public Size GetDesiredSize(double w, double h) => Size.Zero;
	public void PlatformArrange(Rect frame) { }

	public void Invoke(string command, object args = null)
	{
		if (command == nameof(IStackNavigation.RequestNavigation) && args is NavigationRequest request && VirtualView is IStackNavigation nav)
			HostDevice.Ui.Post(_ => nav.NavigationFinished(request.NavigationStack), null);
	}
}

/// <summary>The window's services: the app's, plus the three dialog services the alert manager asks for.</summary>
class DeviceServices : IServiceProvider, IKeyedServiceProvider
{
	readonly IServiceProvider m_inner;
	public DeviceServices(IServiceProvider inner) { m_inner = inner; }
	public object GetService(Type type) => type == typeof(IKeyedServiceProvider) ? this : m_inner.GetService(type);
	public object GetRequiredKeyedService(Type type, object key) => GetKeyedService(type, key) ?? throw new InvalidOperationException("No service " + key);

	public object GetKeyedService(Type type, object key)
	{
		switch (key as string)
		{
			case "Microsoft.Maui.Controls.DisplayAlert":
				return new Func<Page, AlertArguments, Task<bool>>((page, a) =>
				{
					var tcs = new TaskCompletionSource<bool>();
					var buttons = new List<string>();
					if (a.Accept != null) buttons.Add(a.Accept);
					if (a.Cancel != null) buttons.Add(a.Cancel);
					HostDevice.Open(new Dialog { Kind = "alert", Title = a.Title, Message = a.Message, Buttons = buttons, Answer = s => tcs.TrySetResult(s == a.Accept) });
					return tcs.Task;
				});
			case "Microsoft.Maui.Controls.DisplayActionSheet":
				return new Func<Page, ActionSheetArguments, Task<string>>((page, a) =>
				{
					var tcs = new TaskCompletionSource<string>();
					var buttons = new List<string>();
					if (a.Destruction != null) buttons.Add(a.Destruction);
					buttons.AddRange(a.Buttons ?? Enumerable.Empty<string>());
					if (a.Cancel != null) buttons.Add(a.Cancel);
					HostDevice.Open(new Dialog { Kind = "sheet", Title = a.Title, Buttons = buttons, Answer = s => tcs.TrySetResult(s) });
					return tcs.Task;
				});
			case "Microsoft.Maui.Controls.DisplayPrompt":
				return new Func<Page, PromptArguments, Task<string>>((page, a) =>
				{
					var tcs = new TaskCompletionSource<string>();
					HostDevice.Open(new Dialog { Kind = "prompt", Title = a.Title, Message = a.Message, Buttons = new List<string> { a.Accept, a.Cancel }, Answer = s => tcs.TrySetResult(s == a.Cancel ? null : s) });
					return tcs.Task;
				});
		}
		return m_inner is IKeyedServiceProvider k ? k.GetKeyedService(type, key) : null;
	}
}

/// <summary>The device: starts the app and holds its window and open dialogs.</summary>
public static class HostDevice
{
	public static UiContext Ui;
	public static Window Window;
	public static Application App;
	public static readonly List<Dialog> Dialogs = new();
	static IMauiContext s_context;

	public static void Open(Dialog d) => Dialogs.Add(d);

	/// <summary>Sets up the platform on this thread and starts the app with its preferences in dataDir.</summary>
	public static Window Start(string dataDir)
	{
		Ui = new UiContext();
		SynchronizationContext.SetSynchronizationContext(Ui);
		Dialogs.Clear();
		var dispatcher = new UiDispatcher(Ui);
		DispatcherProvider.SetCurrent(dispatcher);
		DependencyService.RegisterSingleton<IFontNamedSizeService>(new FontSizes());
		typeof(Preferences).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)
			.Invoke(null, new object[] { new FilePreferences(dataDir) });

		MauiApp mauiApp = MultiClockIn.MauiProgram.CreateMauiApp();
		s_context = new MauiContext(new DeviceServices(mauiApp.Services));
		App = (Application)mauiApp.Services.GetRequiredService<IApplication>();
		App.Handler = new PlainHandler(s_context);
		Window = (Window)((IApplication)App).CreateWindow(new ActivationState(s_context));
		Window.Handler = new PlainHandler(s_context);
		object alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
		alerts.GetType().GetMethod("Subscribe").Invoke(alerts, null);
		((IWindow)Window).Activated();
		Attach();
		return Window;
	}

	/// <summary>Gives every page of the window a handler, as a platform does once a page is shown.</summary>
	public static void Attach()
	{
		void Walk(Element e)
		{
			if (e is Page p && p.Handler == null) p.Handler = new PlainHandler(s_context);
			if (e is TabbedPage t) foreach (var c in t.Children) Walk(c);
			if (e is NavigationPage n) foreach (var c in n.Navigation.NavigationStack) Walk(c);
		}
		Walk(Window.Page);
	}

	/// <summary>The page on show: the current tab's top page.</summary>
	public static Page Current
	{
		get
		{
			Page p = Window.Page;
			if (p is TabbedPage t) p = t.CurrentPage;
			if (p is NavigationPage n) p = n.CurrentPage;
			return p;
		}
	}
}
