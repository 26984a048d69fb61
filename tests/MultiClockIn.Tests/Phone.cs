// Test helpers: the app started on the device stand-in, driven by its commands, against the
// web service stand-in started on a free loopback port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Microsoft.Maui.Storage;
using MultiClockIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiClockIn.Tests;

/// <summary>The web service stand-in, run as its own process for one test.</summary>
public sealed class Server : IDisposable
{
	readonly Process m_process;
	public readonly string Address;

	public static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public Server(string version = "1040", string address = null)
	{
		Address = address ?? "127.0.0.1:" + FreePort();
		string dir = AppContext.BaseDirectory;
		while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
		string bin = Path.Combine(dir, "stubs", "server", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0");
		m_process = Process.Start(new ProcessStartInfo("dotnet", $"Server.dll --urls http://{Address} --version {version}")
			{ WorkingDirectory = bin, RedirectStandardOutput = true, RedirectStandardError = true });
		for (int i = 0; i < 100; i++)
		{
			try { using var c = new TcpClient(); c.Connect(IPEndPoint.Parse(Address)); return; }
			catch (SocketException) { Thread.Sleep(100); }
		}
		throw new Exception("server did not start");
	}

	public void Dispose() { m_process.Kill(); m_process.WaitForExit(); }
}

/// <summary>The app on the device stand-in.</summary>
public static class Phone
{
	/// <summary>Starts the app on fresh preferences holding these values.</summary>
	public static void Start(params (string, string)[] prefs)
	{
		// The app's timers and confirm pages each hold a pool thread while they wait.
		ThreadPool.SetMinThreads(64, 64);
		string dir = Path.Combine(Path.GetTempPath(), "mci-tests", Guid.NewGuid().ToString("N"));
		var store = new FilePreferences(dir);
		foreach (var (k, v) in prefs) store.Set(k, v);
		HostDevice.Start(dir);
		HostDevice.Ui.Settle(200, 2000);
	}

	/// <summary>Starts the app pointed at the server, with the given filter and service version.</summary>
	public static void StartOn(Server s, params (string, string)[] prefs) =>
		Start(new[] { ("IPAddress", s?.Address ?? "127.0.0.1:" + Server.FreePort()) }.Concat(prefs).ToArray());

	/// <summary>Runs the commands as a user would type them and returns the screen after the last.</summary>
	public static string Do(params string[] commands)
	{
		foreach (string c in commands)
		{
			string said = Commands.Run(c);
			Assert.True(said == null, c + ": " + said + "\n" + Screen.Draw());
			HostDevice.Ui.Settle();
		}
		return Screen.Draw();
	}

	public static string Login(string user = "manager", string password = "supervisor1") =>
		Do("tap Login", "type tbName " + user, "type tbPassword " + password, "tap Login");

	public static string Page => HostDevice.Current.GetType().Name;
	public static string Pref(string key) => Preferences.Default.Get<string>(key, null);
}
