// The rules, branches and error paths that the jobs rest on.
using System.IO.IsolatedStorage;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using DeviceStandIn;
using MultiClockIn.Views;

namespace MultiClockIn.Tests;

/// <summary>A tiny listener that records what the app posts and answers with the given replies in turn.</summary>
sealed class Listener : IDisposable
{
	/// <summary>
	/// Serves a single loopback prefix on a free port.
	/// </summary>
	readonly HttpListener m_http = new();
	public readonly string Address = "127.0.0.1:" + Server.FreePort();
	public readonly List<string> Requests = new();

	public Listener(params string[] replies)
	{
		m_http.Prefixes.Add("http://" + Address + "/");
		m_http.Start();
		// Requests are served one at a time; request i gets replies[i], and once the replies run
		// out the last one repeats, so Listener("a", null) answers "a" first and then status 500
		// with an empty body.
		Task.Run(async () =>
		{
			for (int i = 0; ; i++)
			{
				var ctx = await m_http.GetContextAsync();
				// The lock is needed because the tests read Requests while this loop adds to it on
				// a pool thread.
				lock (Requests) Requests.Add(ctx.Request.Url.AbsolutePath + "?" + new StreamReader(ctx.Request.InputStream).ReadToEnd());
				string reply = replies[Math.Min(i, replies.Length - 1)];
				ctx.Response.StatusCode = reply == null ? 500 : 200;
				using (var w = new StreamWriter(ctx.Response.OutputStream)) w.Write(reply ?? "");
			}
		});
	}

	/// <summary>A form value of request n, decrypted where the app encrypts it.</summary>
	public string Value(int n, string name)
	{
		string body = Requests[n].Split('?', 2)[1];
		// First throws when the form has no field of that name; decryption pads the text with
		// NULs, which the trim removes.
		string v = body.Split('&').Select(p => p.Split('=', 2)).First(p => p[0] == name)[1];
		return App.mp.Decrypt(v).TrimEnd('\0');
	}

	public void Dispose() => m_http.Stop();
}

public class RuleTests
{
	/// <summary>
	/// Wraps the encrypted text between ";;;" markers inside a tempuri string element, the shape
	/// that these tests use for a good reply.
	/// </summary>
	static string Reply(string text) => "<string xmlns=\"http://tempuri.org/\">;;;" + App.Encrypt(text) + ";;;</string>";

	[Fact]
	public void Encoding_RoundTrips_AndRepliesSplitIntoRows()
	{
		Phone.Start(("IPAddress", "127.0.0.1:1"));
		string hex = App.Encrypt("Alice:::101");
		// Encrypting eleven characters gives 64 upper-case hex digits, and decrypting them gives
		// the text back once the trailing NULs are trimmed.
		Assert.Matches("^[0-9A-F]{64}$", hex);
		Assert.Equal("Alice:::101", App.mp.Decrypt(hex).TrimEnd('\0'));
		// Rows split on ";;;" and fields on ":::"; the trailing ";;;" adds no empty row, and the
		// shorter Ben row is padded with null to three entries.
		string[][] rows = App.mp.getReturnedRows(App.mp.Decrypt(App.Encrypt("Alice:::101:::In;;;Ben:::102;;;")));
		Assert.Equal(2, rows.Length);
		Assert.Equal(new[] { "Alice", "101", "In" }, rows[0]);
		Assert.Equal(new[] { "Ben", "102", null }, rows[1]);
		Assert.Empty(App.mp.getReturnedRows("no rows"));
	}

	/// <summary>
	/// Only clerk with the exact password clock is accepted; a password too short, too long or from
	/// another user's older form is refused.
	/// </summary>
	[Theory]
	[InlineData("clerk", "clock", true)]
	[InlineData("manager", "supervis", false)]
	[InlineData("manager", "supervisor", false)]
	[InlineData("clerk", "clocks", false)]
	public void Password_NewAndOldForms(string user, string password, bool accepted)
	{
		using var s = new Server();
		Phone.StartOn(s);
		string screen = Phone.Login(user, password);
		Assert.Equal(accepted ? "main" : "login", Phone.Page);
		if (accepted) return;
		Assert.Contains("alert: Password Authority", screen);
		Assert.Contains("[Login]", screen);
		Assert.DoesNotContain("[Login] [disabled]", screen);
		Assert.DoesNotContain("tbName = " + user + " [disabled]", screen);
	}

	[Fact]
	public void Permissions_FollowTheBaseLists()
	{
		using var s = new Server();
		// Saved Areas and WorkGroups narrow the manager's selections to South and Kitchen, while
		// the clerk on fresh preferences gets North and Care.
		Phone.StartOn(s, ("Areas", "South;;;"), ("WorkGroups", "Kitchen;;;"));
		Phone.Login();
		Assert.Equal(new[] { "South" }, App.mp.selectedAreas);
		Assert.Equal(new[] { "Kitchen" }, App.mp.selectedWorkGroups);
		Phone.Do("tap Log Out");
		Phone.StartOn(s);
		Phone.Login("clerk", "clock");
		Assert.Equal(new[] { "North" }, App.mp.selectedAreas);
		Assert.Equal(new[] { "Care" }, App.mp.selectedWorkGroups);
	}

	[Fact]
	public void ServerCall_OfflineCacheSyncAndFailures()
	{
		// Nothing listens on the free port, so every online call fails, while Staff holds a cached
		// reply saved for manager.
		Phone.Start(("IPAddress", "127.0.0.1:" + Server.FreePort()), ("User", "manager"), ("Staff", "cached;;;"), ("StaffUser", "manager"));
		var got = new List<string>();
		var failed = new List<string>();
		void Call(string fn, string save, bool offline)
		{
			App.mp.CallServerFunctionRetryOff(null, fn, false, s => { got.Add(s); return true; }, f => { failed.Add(f.error); return true; }, true, save, offline);
			HostDevice.Ui.Settle();
		}
		Call("ClockedInStaff2", "Staff", true);
		Assert.Equal("cached;;;", got.Last());
		App.mp.m_szLastUser = "clerk";
		// Once the last user is clerk, the cache saved for manager is not used, and an empty
		// string comes back.
		Call("ClockedInStaff2", "Staff", true);
		Assert.Equal("", got.Last());

		Call("GetVersion", null, false);
		Assert.Single(failed);

		// The first reply carries a Sync block holding the Clients list, the second has no markers
		// and fails with "No return data", and the third is a good version reply.
		using var l = new Listener("Sync;;;" + App.Encrypt("Room 9") + ":::Clients;;;;;;Sync", "no markers", Reply(";;;1040;;;"));
		App.mp.m_szServer = l.Address;
		Call("GetSQLData?TID=1005", null, false);
		Assert.StartsWith("Room 9", Phone.Pref("Clients"));
		Assert.Equal("clerk", Phone.Pref("ClientsUser"));
		Call("GetVersion", null, false);
		Assert.Equal("No return data", failed.Last());
		Call("GetVersion", "Version", false);
		Assert.StartsWith(";;;1040;;;", got.Last());
		Assert.StartsWith(";;;1040;;;", Phone.Pref("Version"));
		// GetSQLData is sent as GetSQLDataIncludeProject, with nProject=1 added after the existing
		// query.
		Assert.Equal("/GPSService/Service1.asmx/GetSQLDataIncludeProject?TID=1005&nProject=1", l.Requests[0]);
	}

	[Fact]
	public void UnsentQueue_GoesInOrder_SavedAfterEachSend()
	{
		// The first queued send gets a good reply and the second gets 500, so both are tried in
		// turn.
		using var l = new Listener(Reply("Dan Dyer:::104:::In:::;;;"), null);
		Phone.Start(("IPAddress", l.Address), ("FailData", "ClockInStaff3?dirn=In+++ClockInStaff3?dirn=Out+++"));
		string screen = Phone.Do("tap Attendance records stored in app = 2");
		Assert.Equal(2, l.Requests.Count);
		Assert.EndsWith("dirn=In&nProject=1", l.Requests[0]);
		Assert.EndsWith("dirn=Out&nProject=1", l.Requests[1]);
		// Only the failed Out entry is left in FailData, which shows that the queue is saved again
		// after each successful send.
		Assert.Equal("ClockInStaff3?dirn=Out+++", Phone.Pref("FailData"));
		Assert.Contains("[Attendance records stored in app = 1]", screen);
	}

	[Fact]
	public void SettingsFilter_OlderServiceHasNoLocations()
	{
		// Service version 1037 has no Locations, so the stored filter 3 falls back to 2 (Work
		// Groups) and the Locations button is disabled.
		using var s = new Server("1037");
		Phone.StartOn(s, ("Filter", "3"));
		string screen = Phone.Do("tab About", "tap Settings", "answer 0000");
		Assert.Contains("cbFilter < None | Areas | *Work Groups* >", screen);
		Assert.Contains("[Locations] [disabled]", screen);
		Assert.Equal(2, App.mp.m_nFilter);
	}

	/// <summary>
	/// Filters 0 to 3 send modes "2", "0", "1" and "3"; only filter 1 sends the quoted area list as
	/// criteria, and the others send the fixed ten-letter value to the list call and empty criteria
	/// to ClockInStaff3.
	/// </summary>
	[Theory]
	[InlineData(0, "2", "zzzzzzzzzz")]
	[InlineData(1, "0", "'North','South'")]
	[InlineData(2, "1", "zzzzzzzzzz")]
	[InlineData(3, "3", "zzzzzzzzzz")]
	public void MultiClock_FilterGivesModeAndCriteria(int filter, string mode, string criteria)
	{
		using var l = new Listener(Reply("Alice Archer:::101:::In:::;;;"));
		Phone.Start(("IPAddress", l.Address), ("Filter", filter.ToString()));
		App.mp.selectedAreas.AddRange(new[] { "North", "South" });
		// Pushing multiclock directly skips login, so areas are added to selectedAreas by hand
		// before the list is requested.
		HostDevice.Current.Navigation.PushAsync(new multiclock(false));
		HostDevice.Ui.Settle();
		string screen = Phone.Do("toggle 1", "tap Clock In", "tap Yes");
		Assert.Equal(mode, l.Value(0, "mode"));
		Assert.Equal(criteria, l.Value(0, "criteria"));
		int clock = l.Requests.FindIndex(r => r.Contains("ClockInStaff3"));
		Assert.Equal(criteria == "zzzzzzzzzz" ? "" : criteria, l.Value(clock, "criteria"));
		Assert.Equal("101:::", l.Value(clock, "staff"));
	}

	[Theory]
	[InlineData("1031", "1", "", "Alice Archer", "Victor Vance")]
	[InlineData("1032", "0", "", "Victor Vance", "Wendy Wood")]
	[InlineData("1037", "1", "", "Wendy Wood", "zzz")]
	[InlineData("1040", "2", "", "Wendy Wood", "zzz")]
	[InlineData("1040", "3", "2;;;", "Cara Cole", "Wendy Wood")]
	public void RollCall_ChainFollowsVersionAndFilter(string version, string filter, string locations, string shown, string hidden)
	{
		using var s = new Server(version);
		Phone.StartOn(s, ("Filter", filter), ("Locations", locations));
		Phone.Login();
		string screen = Phone.Do("tap Roll Call", "tap Refresh");
		Assert.Contains(shown, screen);
		Assert.DoesNotContain(hidden, screen);
		// With filter 3 and location 2, Alice must be absent as well as Wendy.
		if (filter == "3") Assert.DoesNotContain("Alice Archer", screen);
	}

	[Fact]
	public void LegacyProperties_MovedIntoPreferencesOnce()
	{
		// A binary DataContract dictionary is written to PropertyStore.forms in isolated storage
		// before the app starts, so the start-up move of older properties into preferences has
		// data to read.
		using var store = IsolatedStorageFile.GetUserStoreForApplication();
		using (var stream = store.OpenFile("PropertyStore.forms", FileMode.Create))
		using (var writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
			new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(writer,
				new Dictionary<string, object> { ["IPAddress"] = "10.1.1.1:80", ["Name"] = "Old Name", ["PIN"] = "4321" });
		try
		{
			Phone.Start();
			Assert.Equal("10.1.1.1:80", Phone.Pref("IPAddress"));
			Assert.Equal("Old Name", App.mp.m_szName);
			Assert.Equal("4321", App.mp.m_szPIN);
			// A second start with fresh preferences shows the default name, although the file is
			// still present.
			Phone.Start(("IPAddress", "127.0.0.1:1"));
			Assert.Equal("Example Company", App.mp.m_szName);
		}
		finally { store.DeleteFile("PropertyStore.forms"); }
	}
}
