/*
 * Holds the app-wide settings and the HTTP client for a remote service that kiosk screens share
 * through the static instance mp. The constructor moves legacy stored properties into MAUI
 * Preferences once, loads the settings and the queue of failed calls, then builds the tabbed main
 * page. Server calls are callback-based: CallServerFunctionRetryOff posts to the service,
 * optionally decrypts and caches the payload under a save name, then calls HandleOutput or
 * HandleFail. Failed clock-ins stay in the fds queue, which is persisted as a "+++"-terminated
 * string and resent one at a time, each success removing the head and sending the next.
 */
using MultiClockIn.Views;
using System.Text;
using System.Net;
using System.Security.Cryptography;


namespace MultiClockIn;

public partial class App : Application
{
	/// <summary>
	/// Set to the running instance in the constructor; settings parsing and SetMainPage read fields
	/// through it, so it must be assigned before either runs.
	/// </summary>
	public static App mp = null;
	public static home ip;
	/// <summary>
	/// Queue of failed calls; the head entry is the one being resent, and HandleClock removes it on
	/// success.
	/// </summary>
	public static List<FailData> fds;
	public static string m_szServiceVer = "";
	public static string m_szUnique = "";

	public string m_szServer = "";
	public bool m_bMode;
	/// <summary>
	/// Tags cached responses; offline reads only return a cache whose "User" entry equals this
	/// value.
	/// </summary>
	public string m_szLastUser = "";
	public string m_szID = "2.20";
	public int m_nFilter;
	/// <summary>
	/// Sent with every request as the nProject form field.
	/// </summary>
	public int m_nProject = 1;
	public string m_szUnit = "";
	public int m_nMethod = 2;
	public int m_nTimeOut = 300;
	public string m_szPIN = "0000";
	public string m_szName = "Example Company";
	/// <summary>
	/// Parsed by Color.FromArgb for the tab bar on non-iOS platforms, so it must stay a valid hex
	/// colour string.
	/// </summary>
	public string m_szColour = "#FFAEC9";
	public string m_szImage = "";
	public string szLogID = "0";
	public string szUserID = "0";
	public string m_szTextColour = "#000000";
	public string m_szfrontimage = "";
	public string m_szfronttext = "";
	/// <summary>
	/// Filled from ";;;"-terminated lists stored under "Areas", "WorkGroups" and "Locations".
	/// </summary>
	public List<string> selectedBaseAreas = new List<string>();
	public List<string> selectedBaseWorkGroups = new List<string>();
	public List<string> selectedBaseLocations = new List<string>();
	public List<string> selectedAreas = new List<string>();
	public List<string> selectedWorkGroups = new List<string>();
	public int m_nMaximised;
	public int m_nRollCall = 1;
	public int m_nMultiClock = 1;
	public int m_nDefaultWidth = 1024;
	public int m_nDefaultHeight = 800;

	public App()
	{
		InitializeComponent();

		fds = new List<FailData>();

		mp = this;

		// Migration runs only while Preferences has no "IPAddress" key; once copied, later starts
		// read Preferences alone and legacy values are ignored.
		if(Microsoft.Maui.Storage.Preferences.Default.ContainsKey("IPAddress") == false)
		{
			if (LegacyApplication.Current.Properties.ContainsKey("Ver")) Microsoft.Maui.Storage.Preferences.Set("Ver", (string)LegacyApplication.Current.Properties["Ver"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Areas")) Microsoft.Maui.Storage.Preferences.Set("Areas", (string)LegacyApplication.Current.Properties["Areas"]);
			if (LegacyApplication.Current.Properties.ContainsKey("WorkGroups")) Microsoft.Maui.Storage.Preferences.Set("WorkGroups", (string)LegacyApplication.Current.Properties["WorkGroups"]);
			if (LegacyApplication.Current.Properties.ContainsKey("IPAddress")) Microsoft.Maui.Storage.Preferences.Set("IPAddress", (string)LegacyApplication.Current.Properties["IPAddress"]);
			if (LegacyApplication.Current.Properties.ContainsKey("User")) Microsoft.Maui.Storage.Preferences.Set("User", (string)LegacyApplication.Current.Properties["User"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Project")) Microsoft.Maui.Storage.Preferences.Set("Project", (string)LegacyApplication.Current.Properties["Project"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Unit")) Microsoft.Maui.Storage.Preferences.Set("Unit", (string)LegacyApplication.Current.Properties["Unit"]);
			if (LegacyApplication.Current.Properties.ContainsKey("TimeOut")) Microsoft.Maui.Storage.Preferences.Set("TimeOut", (string)LegacyApplication.Current.Properties["TimeOut"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Method")) Microsoft.Maui.Storage.Preferences.Set("Method", (string)LegacyApplication.Current.Properties["Method"]);
			if (LegacyApplication.Current.Properties.ContainsKey("PIN")) Microsoft.Maui.Storage.Preferences.Set("PIN", (string)LegacyApplication.Current.Properties["PIN"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Name")) Microsoft.Maui.Storage.Preferences.Set("Name", (string)LegacyApplication.Current.Properties["Name"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Colour")) Microsoft.Maui.Storage.Preferences.Set("Colour", (string)LegacyApplication.Current.Properties["Colour"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Unique")) Microsoft.Maui.Storage.Preferences.Set("Unique", (string)LegacyApplication.Current.Properties["Unique"]);
			if (LegacyApplication.Current.Properties.ContainsKey("TextColour")) Microsoft.Maui.Storage.Preferences.Set("TextColour", (string)LegacyApplication.Current.Properties["TextColour"]);
			if (LegacyApplication.Current.Properties.ContainsKey("FrontText")) Microsoft.Maui.Storage.Preferences.Set("FrontText", (string)LegacyApplication.Current.Properties["FrontText"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Mode")) Microsoft.Maui.Storage.Preferences.Set("Mode", (string)LegacyApplication.Current.Properties["Mode"]);
			if (LegacyApplication.Current.Properties.ContainsKey("RollCall")) Microsoft.Maui.Storage.Preferences.Set("RollCall", (string)LegacyApplication.Current.Properties["RollCall"]);
			if (LegacyApplication.Current.Properties.ContainsKey("MultiClock")) Microsoft.Maui.Storage.Preferences.Set("MultiClock", (string)LegacyApplication.Current.Properties["MultiClock"]);
			if (LegacyApplication.Current.Properties.ContainsKey("Image"))
				Microsoft.Maui.Storage.Preferences.Set("Image", (string)LegacyApplication.Current.Properties["Image"]);
			if (LegacyApplication.Current.Properties.ContainsKey("FrontImage"))
				Microsoft.Maui.Storage.Preferences.Set("FrontImage", (string)LegacyApplication.Current.Properties["FrontImage"]);
		}
		
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Ver")) m_szServiceVer = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Ver", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Areas"))
		{
			// Each item must end with ";;;"; text after the last separator is dropped and empty
			// items are skipped, so "A;;;;;;B;;;C" gives A and B.
			string szList = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Areas", "");
			int nLast = 0;
			int nPos = 0;
			while ((nPos = szList.IndexOf(";;;", nLast)) != -1)
			{
				if (szList.Substring(nLast, nPos - nLast) != null && szList.Substring(nLast, nPos - nLast) != "")
					selectedBaseAreas.Add(szList.Substring(nLast, nPos - nLast));
				nLast = nPos + 3;
			}
		}
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("WorkGroups"))
		{
			string szList = Microsoft.Maui.Storage.Preferences.Default.Get<string>("WorkGroups", "");
			int nLast = 0;
			int nPos = 0;
			while ((nPos = szList.IndexOf(";;;", nLast)) != -1)
			{
				if (szList.Substring(nLast, nPos - nLast) != null && szList.Substring(nLast, nPos - nLast) != "")
					selectedBaseWorkGroups.Add(szList.Substring(nLast, nPos - nLast));
				nLast = nPos + 3;
			}
		}
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Locations"))
		{
			string szList = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Locations", "");
			int nLast = 0;
			int nPos = 0;
			while ((nPos = szList.IndexOf(";;;", nLast)) != -1)
			{
				if (szList.Substring(nLast, nPos - nLast) != null && szList.Substring(nLast, nPos - nLast) != "")
					selectedBaseLocations.Add(szList.Substring(nLast, nPos - nLast));
				nLast = nPos + 3;
			}
		}
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("IPAddress")) m_szServer = Microsoft.Maui.Storage.Preferences.Default.Get<string>("IPAddress", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("User")) m_szLastUser = Microsoft.Maui.Storage.Preferences.Default.Get<string>("User", "");
		// Int32Parse turns an unparsable stored value into 0, not back into the field's default,
		// so a corrupt "TimeOut" yields 0 rather than 300.
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Project")) m_nProject = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("Project", ""));
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Unit")) m_szUnit = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Unit", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("TimeOut")) m_nTimeOut = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("TimeOut", ""));
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Method")) m_nMethod = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("Method", ""));
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("PIN")) m_szPIN = Microsoft.Maui.Storage.Preferences.Default.Get<string>("PIN", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Name")) m_szName = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Name", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Colour")) m_szColour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Colour", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Unique")) m_szUnique = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Unique", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("TextColour")) m_szTextColour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("TextColour", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FrontText")) m_szfronttext = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FrontText", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Mode"))
		{
			// Only the exact text "False" clears the mode; any other stored value, including an
			// empty one, sets it.
			if (Microsoft.Maui.Storage.Preferences.Default.Get<string>("Mode", "") == "False")
				m_bMode = false;
			else
				m_bMode = true;
		}
		string szDefault = "0";
		if(m_bMode) szDefault = "1";
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Filter")) m_nFilter = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("Filter", szDefault));
		if(Microsoft.Maui.Storage.Preferences.Default.ContainsKey("RollCall")) m_nRollCall = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("RollCall", "1"));
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("MultiClock")) m_nMultiClock = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("MultiClock", "1"));

		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Image"))
			m_szImage = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Image", "");
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FrontImage"))
			m_szfrontimage = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FrontImage", "");

		// fds must already exist here because LoadFailData clears and refills it.
		LoadFailData();

		// Runs last so the page sees the loaded colour and settings.
		SetMainPage();
    }

	protected override Window CreateWindow(IActivationState activationState)
	{
		var window = base.CreateWindow(activationState);
		
		if(window!=null)
		{
			window.Activated += Window_Activated;
		}		
		return window;
	}

	private async void Window_Activated(object sender, EventArgs e)
	{

	}

	/// <summary>
	/// Returns 0 for null, empty, non-numeric or out-of-range text instead of throwing.
	/// </summary>
	public int Int32Parse(string szIn)
	{
		try
		{
			return Int32.Parse(szIn);
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// Success callback for a resent clock-in: drops the queue head, persists the shorter queue,
	/// then resends the new head with itself and HandleClockFail as callbacks, so the queue drains
	/// one call at a time until empty or a call fails.
	/// </summary>
	public bool HandleClock(string szIn)
	{
		// Assumes the call being acknowledged is fds[0]; calling this with an empty queue throws.
		fds.RemoveAt(0);
		SaveFailData();
		if(fds.Count >0)
		{
			FailData fd = fds[0];
			CallServerFunctionRetry(null, fd.function, false, new Func<string, bool>(HandleClock), new Func<FailData, bool>(HandleClockFail), true);
		}
		MultiClockIn.Views.home.ip.WriteMessage(0);
		return true;
	}

	/// <summary>
	/// On failure the entry stays at the head of the queue, so the next SendFailData retries it.
	/// </summary>
	public bool HandleClockFail(FailData fd)
	{
		MultiClockIn.Views.home.ip.WriteMessage(0);
		return true;
	}

	/// <summary>
	/// Starts the resend chain with the head entry only; later entries are sent from HandleClock as
	/// each earlier one succeeds.
	/// </summary>
	public bool SendFailData()
	{
		if (fds.Count > 0)
		{
			FailData fd = fds[0];
			CallServerFunctionRetry(null, fd.function, false, new Func<string, bool>(HandleClock), new Func<FailData, bool>(HandleClockFail), true);
		}
		return true;
	}
	

	/// <summary>
	/// Every entry is followed by "+++", so two entries "a" and "b" are stored as "a+++b+++"; only
	/// the function text is kept and the error is not saved.
	/// </summary>
	public void SaveFailData()
	{
		string szFn = "";
		foreach(FailData fd in fds)
			szFn += (fd.function + "+++");
		Microsoft.Maui.Storage.Preferences.Default.Set("FailData", szFn);
	}

	public void CreateUniqueIdentifier()
	{
		// Uses the local clock's tick count as text, so two calls within the same tick give the
		// same value.
		m_szUnique = System.DateTime.Now.Ticks.ToString();
		Microsoft.Maui.Storage.Preferences.Default.Set("Unique", m_szUnique);
	}

	/// <summary>
	/// Splits on "+++" terminators; unlike the area lists, empty entries are kept, and text after
	/// the last terminator is dropped.
	/// </summary>
	public void LoadFailData()
	{
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FailData"))
		{
			string szFn = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FailData", "");
			int nLast = 0;
			int nPos = 0;
			fds.Clear();
			while ((nPos = szFn.IndexOf("+++", nLast)) != -1)
			{
				string szTmp = szFn.Substring(nLast, nPos - nLast);
				FailData fd = new FailData();
				fd.function = szTmp;
				fds.Add(fd);
				nLast = nPos + 3;
			}
		}
	}

	/// <summary>
	/// Both branches build the same Home and About tabs; only the bar colour differs, white on iOS
	/// and m_szColour elsewhere.
	/// </summary>
	public static void SetMainPage()
	{
		if (DeviceInfo.Platform == DevicePlatform.iOS)
		{
			var app = Application.Current;
			var rootPage = new TabbedPage
			{
				Children =
				{
					new NavigationPage(new home())
					{
						Title = "Home",
						IconImageSource = "tab_feed.png"
					},
					new NavigationPage(new AboutPage())
					{
						Title="About",
						IconImageSource = "tab_about.png"
					}
				},
				BarBackgroundColor = Colors.White
			};
			app.MainPage = rootPage;
		}
        else
         {
			var app = Application.Current;
			var rootPage = new TabbedPage
			{
				Children =
				{
					new NavigationPage(new home())
					{
						Title = "Home",
						IconImageSource = "tab_feed.png"
					},
					new NavigationPage(new AboutPage())
					{
						Title="About",
						IconImageSource = "tab_about.png"
					}
				},
				BarBackgroundColor = Color.FromArgb(mp.m_szColour)
			};
			app.MainPage = rootPage;
		}
	}

	/// <summary>
	/// Reverses Encrypt: reads the input as pairs of uppercase hex digits into bytes, then
	/// AES-decrypts them in ECB mode with zero padding and the same 32-byte key, returning the
	/// UTF-8 text.
	/// </summary>
	public string Decrypt(string szInput)
	{
		string szKey = "12345678123456781234567812345678";



		int i;
		// An odd trailing character is ignored, since the byte count is the input length halved.
		byte[] szData = new byte[szInput.Length / 2];
		for (i = 0; i < szInput.Length / 2; i++)
		{
			uint c1 = szInput[i*2];
			uint c2 = szInput[i*2 + 1];
			uint nTot = 0;

			// Only 'A'-'F' (65-70) and '0'-'9' (48-57) are read as digits; for example "3F" gives
			// 3*16 + 15 = 63.
			if (c1 >= 65 && c1 <= 70)
			{
				nTot = (c1 - 65 + 10) * 16;
			}
			else
			{
				if (c1 >= 48 && c1 <= 57)
				{
					nTot = (c1-48) * 16;
				}
				else
				{
					nTot = 0;
				}
			}

			if (c2 >= 65 && c2 <= 70)
			{
				nTot = nTot + (c2 - 65 + 10);
			}
			else
			{
				if (c2 >= 48 && c2 <= 57)
				{
					nTot = nTot + (c2-48);
				}
				else
				{
					nTot = 0;
				}
			}
			szData[i] = (byte)nTot;
		}
		using (Aes aes = Aes.Create())
		{
			aes.Mode = System.Security.Cryptography.CipherMode.ECB;
			aes.Padding = PaddingMode.Zeros;
			// The 32-character key gives 32 UTF-8 bytes, so AES runs with a 256-bit key.
			aes.Key = Encoding.UTF8.GetBytes(szKey);
			byte[] _iv = new byte[16];
			MemoryStream stream = new MemoryStream(szData);
			ICryptoTransform ict = aes.CreateDecryptor(aes.Key, _iv);
			byte[] szRet = new byte[szData.Length];

			using (stream)
			{
				using (var cs = new CryptoStream(stream, ict, CryptoStreamMode.Read))
				{
					szRet = new byte[szData.Length];
					int nSz = cs.Read(szRet, 0, szRet.Length);
					// Keeps only the bytes the stream actually returned.
					szRet = szRet.Take(nSz).ToArray();
				}
			}

			return(Encoding.UTF8.GetString(szRet));
		}
	}

	/// <summary>
	/// Copies each character into one byte, zero-fills to a multiple of 32 bytes, AES-encrypts in
	/// ECB mode with the same key as Decrypt, and returns the result as uppercase hex; any
	/// exception gives an empty string.
	/// </summary>
	public static string Encrypt(string Data)
	{
		String szRet = "";
		try
		{
			// Always adds at least one zero-filled 32-byte block: 10 characters give 32 bytes and
			// 32 characters give 64.
			int len = (Data.Length / 32) * 32 + 32;

			byte[] toEncrypt= new byte[len];
			int i;
			for(i=0;i<Data.Length;i++)
			{
				toEncrypt[i] = (byte)Data[i];
			}
			for (i = Data.Length; i < len; i++)
			{
				toEncrypt[i] = 0;
			}
			string Key = "12345678123456781234567812345678";
			byte[] encryarr;
            using (Aes aes = Aes.Create())
            {
                aes.Mode = System.Security.Cryptography.CipherMode.ECB;
				aes.Padding = PaddingMode.Zeros;
				aes.Key = Encoding.UTF8.GetBytes(Key);
				using (ICryptoTransform transform = aes.CreateEncryptor(aes.Key, aes.IV))
                {
					using(MemoryStream stream = new MemoryStream())
                    {
						using(CryptoStream crStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                        {
							crStream.Write(toEncrypt, 0, toEncrypt.Length);
                        }
						encryarr = stream.ToArray();
                    }
                }
            }
			i = 0;
			while (i < encryarr.Length)
			{
				// Two uppercase hex digits per byte, the form Decrypt reads back; a 32-byte result
				// becomes 64 characters.
				szRet += encryarr[i].ToString("X2");
				i++;
			}
		}
		catch (Exception)
		{

		}
		return szRet; 
	}

	/// <summary>
	/// Makes the POST body one byte per character, replacing anything above 0x7F with '?'.
	/// </summary>
	public byte[] StringToAscii(string s)
	{
		byte[] retval = new byte[s.Length];
		for (int ix = 0; ix < s.Length; ++ix)
		{
			char ch = s[ix];
			if (ch <= 0x7f) retval[ix] = (byte)ch;
			else retval[ix] = (byte)'?';
		}
		return retval;
	}
	/// <summary>
	/// Splits a response into rows ended by ";;;" and columns split by ":::", so "a:::b;;;c:::d;;;"
	/// gives two rows of two columns; text after the last ";;;" is not a row.
	/// </summary>
	public string[][] getReturnedRows(string szResponse)
	{
		int nPos = 0;
		int nLast = 0;
		int nNo = 0;
		// Column count is one more than the number of ":::" separators in the first row; every row
		// array is sized from it.
		int nX = 1;
		string[][] szRet;
		while ((nPos = szResponse.IndexOf(";;;", nLast)) != -1)
		{
			string szRow = szResponse.Substring(nLast, nPos - nLast);
			if(nNo == 0)
			{
				int nP2 = 0;
				int nL2 = 0;
				while ((nP2 = szRow.IndexOf(":::", nL2)) != -1)
				{
					nL2 = nP2 + 3;
					nX++;
				}
			}
			nLast = nPos + 3;
			nNo++;
		}
		// Second pass fills the rows; fields after the last ":::" in a row go into the next column
		// slot if one is left.
		szRet = new string[nNo][];
		nPos = 0;
		nLast = 0;
		nNo = 0;
		while ((nPos = szResponse.IndexOf(";;;", nLast)) != -1)
		{
			string szRow = szResponse.Substring(nLast, nPos - nLast);
			int nP2 = 0;
			int nL2 = 0;
			int nNo2 = 0;
			string[] szTmp = new string[nX];
			while ((nP2 = szRow.IndexOf(":::", nL2)) != -1)
			{
				string szT2 = szRow.Substring(nL2, nP2 - nL2);
				szTmp[nNo2] = szT2;
				nL2 = nP2 + 3;
				nNo2++;
			}
			string szT3 = szRow.Substring(nL2, szRow.Length - nL2);
			if(nNo2 < szTmp.Length)
				szTmp[nNo2] = szT3;
			if (nNo < szRet.Length)
				szRet[nNo] = szTmp; 
			nLast = nPos + 3;
			nNo++;
		}
		return szRet;		
	}

	/// <summary>
	/// Non-caching form: passes no save name and online mode, so the response is never stored or
	/// read from Preferences.
	/// </summary>
	public void CallServerFunctionRetry(Page? pg, string szFunction, bool bSend, Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt)
	{
		CallServerFunctionRetryOff(pg, szFunction, bSend, HandleOutput, HandleFail, bDecrypt, null, false);
	}

    /// <summary>
    /// async void, so callers cannot await it and get their results only through HandleOutput or
    /// HandleFail; HandleOutput may run after the caller has returned.
    /// </summary>
    public async void CallServerFunctionRetryOff(Page? pg, string szFunction,
    bool bSend, Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt, string SaveName, bool offline)
    {
        // Offline with a save name returns the cached payload only if it was saved for the current
        // m_szLastUser; otherwise, or when nothing is cached, HandleOutput gets "".
        if (offline && SaveName!=null)
		{
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey(SaveName+ "User") && Microsoft.Maui.Storage.Preferences.Default.Get<string>(SaveName + "User", "") == mp.m_szLastUser)
			{
				if(Microsoft.Maui.Storage.Preferences.Default.ContainsKey(SaveName))
				{
					HandleOutput(Microsoft.Maui.Storage.Preferences.Default.Get<string>(SaveName, ""));
				}
				else
				{
					HandleOutput("");
                }
			}
			else
			{
				HandleOutput("");
            }
			return;

        }
        if (offline && SaveName==null)
        {
			HandleOutput("");
			return;
        }

        WebResponse response = null;
		Stream dataStream = null;
		StreamReader reader = null;
		try
        {

			// The query part of szFunction is moved into the POST body: "GetX?a=1" with project 1
			// posts "a=1&nProject=1" to .../GetXIncludeProject, and "GetX" posts "nProject=1" to
			// the same address.
			string szFunc = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;
			int nPos = szFunc.IndexOf('?');
			string szFuncInc = szFunc;
			string szVarsInc = "";
			if(nPos!=-1)
			{
				szFuncInc = szFunc.Substring(0, nPos) + "IncludeProject";
				szVarsInc = szFunc.Substring(nPos+1,szFunc.Length - nPos - 1) + "&nProject=" + m_nProject.ToString();
			}
			else
			{
				szFuncInc = szFunc + "IncludeProject";
				szVarsInc = "nProject=" + m_nProject.ToString();
			}

			WebRequest request = WebRequest.Create(szFuncInc);
			request.ContentType = "application/x-www-form-urlencoded";
			request.Method = "POST";
			byte[] szbyte = StringToAscii(szVarsInc);
            Stream os = null;
			try
			{
				os = await request.GetRequestStreamAsync();
                if (szbyte.Length != 0)
                {
                    os.Write(szbyte, 0, szbyte.Length);
                };
            }
            catch (WebException we)
			{
				// A failure while sending the body is reported with the original szFunction so it
				// can be queued and resent unchanged.
				FailData fd = new FailData();
				fd.function = szFunction;
				fd.error = we.Message;
				HandleFail(fd);
				return;
			}
            finally
			{
				if(os!=null) os.Dispose();
			}

            response = await request.GetResponseAsync();
			{
				dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();
				string szResp = "";

				// A response holding "Sync;;;...;;;Sync" is a bulk update: each "data:::name;;;"
				// pair inside is decrypted, whatever bDecrypt says, and stored under its name with
				// "User" and "Time" entries, and HandleOutput then gets "".
				int nSync = responseFromServer.IndexOf("Sync;;;", 0);
				if(nSync != -1)
				{
					int nSyncEnd = responseFromServer.IndexOf(";;;Sync", nSync + 7);
					if (nSyncEnd != -1)
					{
						szResp = responseFromServer.Substring(nSync + 7, nSyncEnd - nSync - 7);
						int nCur = 0;
						// Starts at -3 so the first search, at nLast + 3, begins at index 0; for
						// "X:::N;;;" the data is "X" and the name "N".
						int nLast = 0-3;
						string szNam;
						string szData;
						while ((nCur = szResp.IndexOf(":::", nLast + 3)) != -1)
						{
							szData = szResp.Substring(nLast + 3, nCur - nLast - 3);
							nLast = szResp.IndexOf(";;;", nCur + 3);
							if (nLast != -1)
							{
								szNam = szResp.Substring(nCur + 3, nLast - nCur - 3);
								Microsoft.Maui.Storage.Preferences.Default.Set(szNam, Decrypt(szData));
								Microsoft.Maui.Storage.Preferences.Default.Set(szNam + "User", mp.m_szLastUser);
								Microsoft.Maui.Storage.Preferences.Default.Set(szNam + "Time", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
							}
							else
								break;
						}
						if (dataStream != null) dataStream.Dispose();
						if (reader != null) reader.Dispose();
						if (response != null) response.Dispose();
						// The bulk values are only in Preferences; handlers must read them from
						// there rather than from the argument.
						HandleOutput("");
						return;
					}
					else
					{
						if (dataStream != null) dataStream.Dispose();
						if (reader != null) reader.Dispose();
						if (response != null) response.Dispose();
						FailData fd2 = new FailData();
						fd2.function = szFunction;
						fd2.error = "No return data";
						HandleFail(fd2);
						return;
					}
				}
                // An ordinary response carries its payload between the first two ";;;" markers;
                // missing either marker is reported as "No return data".
                int nFirst = responseFromServer.IndexOf(";;;", 0);
                if (nFirst != -1)
                {
                    int nSecond = responseFromServer.IndexOf(";;;", nFirst + 3);
                    if (nSecond != -1)
                    {
                        szResp = responseFromServer.Substring(nFirst + 3, nSecond - nFirst - 3);
                    }
                    else
                    {
                        if (dataStream != null) dataStream.Dispose();
                        if (reader != null) reader.Dispose();
                        if (response != null) response.Dispose();
                        FailData fd = new FailData();
                        fd.function = szFunction;
                        fd.error = "No return data";
                        HandleFail(fd);
                        return;
                    }
                }
                else
                {
                    if (dataStream != null) dataStream.Dispose();
                    if (reader != null) reader.Dispose();
                    if (response != null) response.Dispose();
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    fd.error = "No return data";
                    HandleFail(fd);
                    return;
                }
                string szRet = szResp;

				// Decryption happens before caching, so saved payloads are plain text and offline
				// reads need no decryption.
				if (bDecrypt == true)
					szRet = Decrypt(szRet);
				if (SaveName != null && offline==false)
				{
					Microsoft.Maui.Storage.Preferences.Default.Set(SaveName, szRet);
					Microsoft.Maui.Storage.Preferences.Default.Set(SaveName + "User", mp.m_szLastUser);
					// The time is stored as day/month/year text, so any code reading it back must
					// parse that same format.
					Microsoft.Maui.Storage.Preferences.Default.Set(SaveName + "Time", System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                }
				// Still inside the try, so an exception thrown by HandleOutput is caught below and
				// also reported through HandleFail.
				HandleOutput(szRet);

				if (dataStream != null) dataStream.Dispose();
				if (reader != null) reader.Dispose();
				if (response != null) response.Dispose();
			}
        }
        catch (Exception ex)
		{
			if (dataStream != null) dataStream.Dispose();
			if (reader != null) reader.Dispose();
			if (response != null) response.Dispose();
			// Any other error, such as a failed connection or bad response, ends in HandleFail
			// with the exception message and the original function text.
			FailData fd = new FailData();
			fd.function = szFunction;
			fd.error = ex.Message;
			HandleFail(fd);
			return;
        }
    }
}
