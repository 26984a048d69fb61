// One test for each of the app's jobs, through the app's own pages on the device stand-in.
using DeviceStandIn;
using MultiClockIn.Views;

namespace MultiClockIn.Tests;

/// <summary>
/// Each test starts the app on fresh preferences through Phone, drives it with command strings and
/// then checks the drawn screen, the current page name, saved preferences or fields of App.mp and
/// home.ip; these are static state shared by the tests, which is why Phone.cs turns off parallel
/// test runs.
/// </summary>
public class JobTests
{
	[Fact]
	public void Start_ReadsSettingsAndUnsentClockings()
	{
		// Port 1 on loopback means no service answers, and FailData holds two entries ended by
		// "+++", so the home page is expected to report 2 stored attendance records while Areas
		// splits on ";;;" into North and South.
		Phone.Start(("IPAddress", "127.0.0.1:1"), ("Name", "Acme Care"), ("TimeOut", "45"), ("Areas", "North;;;South;;;"),
			("FailData", "GetAreas+++GetLocations+++"));
		string screen = Screen.Draw();
		Assert.Contains("== Home | home", screen);
		Assert.Contains("Acme Care", screen);
		Assert.Contains("[Attendance records stored in app = 2]", screen);
		Assert.Contains("image iMessage1 (red)", screen);
		Assert.Equal(45, App.mp.m_nTimeOut);
		Assert.Equal(new[] { "North", "South" }, App.mp.selectedBaseAreas);
		// When the root page is not a TabbedPage the empty string fails the assertion, so this
		// checks both the tabbed root and an About tab.
		Assert.Contains("About", HostDevice.Window.Page is TabbedPage t ? string.Join(",", t.Children.Select(c => c.Title)) : "");
	}

	[Fact]
	public void FirstRun_PushesSetup()
	{
		// With no preferences at all, pumping the UI for 2.5 seconds is expected to be enough for
		// the app to push the settings page by itself.
		Phone.Start();
		HostDevice.Ui.PumpFor(2.5);
		Assert.Equal("settings", Phone.Page);
	}

	[Fact]
	public void Settings_BehindThePin_SaveOnOk_LeaveOnCancel()
	{
		using var s = new Server();
		Phone.StartOn(s);
		// With fresh preferences the PIN is 0000, so answering 1234 must raise the incorrect-PIN
		// alert instead of opening settings.
		Phone.Do("tab About", "tap Settings", "answer 1234");
		Assert.Contains("alert: Settings: The PIN is not correct", Screen.Draw());
		Phone.Do("answer OK", "tap Settings", "answer 0000");
		Assert.Equal("settings", Phone.Page);
		// Typing a new PIN and pressing Cancel must leave m_szPIN at 0000, so edits reach
		// preferences only through OK.
		Phone.Do("type tbPIN 9999", "tap Cancel");
		Assert.Equal("AboutPage", Phone.Page);
		Assert.Equal("0000", App.mp.m_szPIN);
		// OK stores TimeOut as "60", stores Method as "1" for the QR Code pick, and also updates
		// m_nTimeOut in memory without a restart.
		Phone.Do("tap Settings", "answer 0000", "type tbTimeOut 60", "pick cbMethod QR Code", "tap OK");
		Assert.Equal("AboutPage", Phone.Page);
		Assert.Equal("60", Phone.Pref("TimeOut"));
		Assert.Equal("1", Phone.Pref("Method"));
		Assert.Equal(60, App.mp.m_nTimeOut);
	}

	/// <summary>
	/// Each row gives the filter to pick, the button that opens the list, the two items to toggle
	/// and the preference key that holds the saved list.
	/// </summary>
	[Theory]
	[InlineData("Areas", "Areas", "South", "North", "Areas")]
	[InlineData("Work Groups", "Work Groups", "Kitchen", "Care", "WorkGroups")]
	[InlineData("Locations", "Locations", "Day Centre", "Main House", "Locations")]
	public void BaseLists_ToggleSavesTheList(string filter, string button, string first, string second, string key)
	{
		using var s = new Server();
		Phone.StartOn(s);
		Phone.Do("tab About", "tap Settings", "answer 0000", "pick cbFilter " + filter, "tap " + button);
		// Toggling first, then second, then first again leaves only second on, so the saved list
		// holds one entry.
		string saved = Phone.Do("toggle " + first, "toggle " + second, "toggle " + first);
		Assert.Contains(second + " on", saved);
		Assert.Contains(first + " off", saved);
		// The Locations list is saved by its id ("1;;;"), while Areas and Work Groups are saved by
		// their names.
		string expected = key == "Locations" ? "1;;;" : second + ";;;";
		Assert.Equal(expected, Phone.Pref(key));
	}

	[Fact]
	public void LoginOnline_OpensMainMenu()
	{
		// Login uses manager with supervisor1, which should set the User preference, user ID "1"
		// and both areas from the service.
		using var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		Assert.Equal("main", Phone.Page);
		Assert.Equal("manager", Phone.Pref("User"));
		Assert.Equal("1", App.mp.szUserID);
		Assert.Equal(new[] { "North", "South" }, App.mp.selectedAreas);
	}

	[Fact]
	public void LoginOffline_UsesTheCachedReplies()
	{
		// The server is not in a using statement because it is disposed partway through to cut the
		// connection after one online login has filled the cache.
		var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		Phone.Do("tap Log Out");
		s.Dispose();
		Phone.Do("tap Login", "type tbPassword supervisor1", "tap Login");
		Assert.Contains("alert: Communications Problem: Server not found", Screen.Draw());
		Assert.DoesNotContain("[Login] [disabled]", Phone.Do("answer Close"));
		// An offline login with a password that differs from the cached one, such as supervisor2,
		// must be refused with Password Authority and must leave the Login button enabled.
		Phone.Do("type tbPassword supervisor2", "tap Login Off-line", "answer OK");
		Assert.Contains("alert: Password Authority", Screen.Draw());
		Assert.DoesNotContain("[Login] [disabled]", Phone.Do("answer OK"));
		Phone.Do("type tbPassword supervisor1", "tap Login Off-line");
		Assert.Contains("sheet: Off-line mode may not show the latest data", Screen.Draw());
		string screen = Phone.Do("answer OK");
		Assert.Equal("main", Phone.Page);
		// The off-line main menu keeps Multi Clock and Log Out but hides Roll Call and Clocking
		// Report.
		Assert.Contains("[Multi Clock]", screen);
		Assert.Contains("[Log Out]", screen);
		Assert.DoesNotContain("[Roll Call]", screen);
		Assert.DoesNotContain("[Clocking Report]", screen);
	}

	/// <summary>
	/// Service version 1038 hides Clocking Report, a RollCall preference of "0" hides Roll Call,
	/// and Multi Clock shows in all three rows.
	/// </summary>
	[Theory]
	[InlineData("1040", "1", true, true, true)]
	[InlineData("1038", "1", true, false, true)]
	[InlineData("1040", "0", false, true, true)]
	public void MainMenu_ShowsButtonsByTheirRules(string version, string rollCall, bool showRollCall, bool showReport, bool showMulti)
	{
		using var s = new Server(version);
		Phone.StartOn(s, ("RollCall", rollCall));
		string screen = Phone.Login();
		Assert.Equal(showRollCall, screen.Contains("[Roll Call]"));
		Assert.Equal(showReport, screen.Contains("[Clocking Report]"));
		Assert.Equal(showMulti, screen.Contains("[Multi Clock]"));
		Phone.Do("tap Log Out");
		Assert.Equal("home", Phone.Page);
	}

	[Fact]
	public void MultiClock_ListsStaffWithStateAndSelection()
	{
		using var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		string screen = Phone.Do("tap Multi Clock");
		// Rows read "index. on|off name (colour)", where on and off give the selection; Alice is
		// red with a date and 08:00 time, while Dan is black.
		Assert.Matches(@"1\. off Alice Archer \(red\) \d\d/\d\d/\d{4} 08:00", screen);
		Assert.Contains("4. off Dan Dyer (black)", screen);
		screen = Phone.Do("tap Select All");
		Assert.Contains("5. on Eve Ellis", screen);
		// Deselect All followed by toggle 2 leaves Ben as the only selected row.
		screen = Phone.Do("tap Deselect All", "toggle 2");
		Assert.Contains("2. on Ben Baker", screen);
		Assert.Contains("1. off Alice Archer", screen);
	}

	[Fact]
	public void ClockIn_ConfirmsWithClientThenSends()
	{
		using var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		// Clock In for Eve opens the confirm page, which offers Room 3 - Ms White but not Mrs
		// Green; No returns to the unchanged list.
		Phone.Do("tap Multi Clock", "toggle 5", "tap Clock In");
		string confirm = Screen.Draw();
		Assert.Contains("actionselect", confirm);
		Assert.Contains("Room 3 - Ms White", confirm);
		Assert.DoesNotContain("Mrs Green", confirm);
		string screen = Phone.Do("tap No");
		Assert.Equal("multiclock", Phone.Page);
		Assert.Contains("Eve Ellis (black)", screen);
		// Clocking Dan in with the client picked turns him red, clears every selection, and saves
		// the client as the Client preference.
		screen = Phone.Do("toggle 5", "toggle 4", "tap Clock In", "pick cbClients Room 3 - Ms White", "tap Yes");
		Assert.Equal("multiclock", Phone.Page);
		Assert.Contains("4. off Dan Dyer (red)", screen);
		Assert.Contains("5. off Eve Ellis (black)", screen);
		Assert.Equal("Room 3 - Ms White", Phone.Pref("Client"));
		screen = Phone.Do("toggle 4", "tap Clock Out", "tap Yes");
		Assert.Contains("4. off Dan Dyer (black)", screen);
	}

	[Fact]
	public void UnsentClocking_IsKeptAndSentAgain()
	{
		var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		Phone.Do("tap Multi Clock", "toggle 4");
		// The service is stopped after Dan is selected, so the Clock In send fails and App.fds
		// keeps exactly one unsent entry.
		s.Dispose();
		Phone.Do("tap Clock In", "tap Yes");
		Assert.Contains("alert: Send Failure", Screen.Draw());
		Assert.Single(App.fds);
		// The list reload fails, so "answer Close" dismisses that alert; the Clock Out confirm
		// still opens, and answering No adds nothing to the queue.
		Phone.Do("answer OK", "tap Back", "tap Multi Clock", "answer Close", "tap Clock Out");
		Assert.Contains("actionselect", Screen.Draw());
		Phone.Do("tap No", "tap Back", "tap Log Out");
		Assert.Contains("[Attendance records stored in app = 1]", Screen.Draw());
		Assert.Contains("ClockInStaff3", Phone.Pref("FailData"));
		// Reusing the old address means the IPAddress preference reaches the new server without
		// any settings change.
		using var again = new Server(address: s.Address);
		// Uploading empties FailData, and after a fresh login Dan shows red.
		string screen = Phone.Do("tap Attendance records stored in app = 1");
		Assert.Contains("No attendance records to upload", screen);
		Assert.Equal("", Phone.Pref("FailData"));
		screen = Phone.Do("tap Login", "type tbPassword supervisor1", "tap Login", "tap Multi Clock");
		Assert.Contains("4. off Dan Dyer (red)", screen);
	}

	[Fact]
	public void RollCall_RefreshListsStaffAndVisitors_ConfirmOutRebuilds()
	{
		using var s = new Server();
		Phone.StartOn(s, ("Filter", "1"));
		Phone.Login();
		string screen = Phone.Do("tap Roll Call", "tap Refresh");
		Assert.Contains("1. [Confirm Out] Alice Archer (black) First aider", screen);
		Assert.Contains("2. [Confirm Out] Cara Cole (black)", screen);
		Assert.Contains("3. [Confirm Out] Victor Vance (blueviolet)", screen);
		Assert.Contains("4. [Confirm Out] Wendy Wood (cadetblue)", screen);
		// Each Confirm Out rebuilds and renumbers the list: after Alice goes, Cara is 1, Victor 2
		// and Wendy 3; after Victor goes, Wendy becomes 2; then Refresh leaves only Cara as row 1.
		screen = Phone.Do("tap 1 Confirm Out");
		Assert.DoesNotContain("Alice Archer", screen);
		Assert.Contains("Victor Vance", screen);
		screen = Phone.Do("tap 2 Confirm Out");
		Assert.DoesNotContain("Victor Vance", screen);
		Assert.Contains("Cara Cole", screen);
		screen = Phone.Do("tap 2 Confirm Out");
		Assert.DoesNotContain("Wendy Wood", screen);
		screen = Phone.Do("tap Refresh");
		Assert.Contains("1. [Confirm Out] Cara Cole", screen);
		Assert.DoesNotContain("2.", screen);
	}

	[Fact]
	public void ClockingReport_DrawsTheReturnedTables()
	{
		using var s = new Server();
		Phone.StartOn(s);
		Phone.Login();
		string screen = Phone.Do("tap Clocking Report", "tap Refresh");
		Assert.Contains("Alice Archer", screen);
		Assert.Contains("1.00", screen);
		Assert.DoesNotContain("Dan Dyer", screen);
		// Dan appears only when swShowIfZero is on, so the default report must leave out staff
		// with zero hours.
		screen = Phone.Do("toggle swShowIfZero", "tap Refresh");
		Assert.Contains("Dan Dyer", screen);
		var day = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd");
		// A range of a single day three days back still draws the Hours table but has no row for
		// Alice.
		screen = Phone.Do("toggle swShowIfZero", "date DateFrom " + day, "date DateTo " + day, "tap Refresh");
		Assert.Contains("Hours", screen);
		Assert.DoesNotContain("Alice Archer", screen);
	}

	[Fact]
	public void Inactivity_LogsOutOnTheNextInput()
	{
		using var s = new Server();
		Phone.StartOn(s, ("TimeOut", "1"));
		Phone.Login();
		Phone.Do("tap Multi Clock");
		// With TimeOut "1", 2.5 idle seconds only set m_bLogOut; the page changes to home on the
		// next input.
		HostDevice.Ui.PumpFor(2.5);
		Assert.Equal("multiclock", Phone.Page);
		Assert.True(home.ip.m_bLogOut);
		Phone.Do("show", "tab Home");
		Assert.Equal("home", Phone.Page);
	}
}
