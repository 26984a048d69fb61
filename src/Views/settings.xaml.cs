/*
 * Lets the user view and edit the app's connection and clock-in settings, held on the shared
 * App.mp object and persisted with MAUI Preferences. The constructor loads the saved values into
 * the controls and asks the server for its version. HandleVer then builds the filter picker from
 * that reply and enables the one button matching the saved filter. OK, filter changes and the
 * Areas, Work Groups and Locations buttons all copy the controls back into App.mp and Preferences.
 * Cancel leaves the page without saving anything.
 */
using Microsoft.Maui.Storage;

namespace MultiClockIn.Views;

public partial class settings : ContentPage
{
	/// <summary>
	/// Static handle to the most recently constructed settings page, assigned in the constructor.
	/// </summary>
	public static settings? m_this=null;

	public settings()
	{
		InitializeComponent();
		m_this = this;
        BrandPage();

        // Each control is loaded from the value App.mp currently holds, so reopening the page
        // shows what was last saved.
        tbIP.Text = App.mp.m_szServer;

		tbProduct.Text = App.mp.m_nProject.ToString();

        tbPIN.Text = App.mp.m_szPIN;

        tbTimeOut.Text = App.mp.m_nTimeOut.ToString();

		// The insertion order fixes the index meaning stored in m_nMethod: 0 is Geolocation, 1 is
		// QR Code and 2 is Both.
		cbMethod.Items.Add("Geolocation");
		cbMethod.Items.Add("QR Code");
        cbMethod.Items.Add("Both");

		cbMethod.SelectedIndex = App.mp.m_nMethod;

		NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);

		//Get the version back funtion and setup filter picker
		App.mp.CallServerFunctionRetryOff(this, "GetVersion", false, HandleVer, HandleFail,true,"Version",false);
	}

	/// <summary>
	/// Callback for the GetVersion request. It takes the text between the first two ";;;" markers
	/// of the reply as the service version. It then fills the filter picker, adding "Locations"
	/// only when that version is 1038 or higher. If the reply is null or lacks two markers, the
	/// picker is left empty. Returns true on every path.
	/// </summary>
	public bool HandleVer(string szIn)
	{
		if (szIn != null)
		{
			int nPos1 = szIn.IndexOf(";;;");

			if (nPos1 >= 0)
			{
				int nPos2 = szIn.IndexOf(";;;", nPos1 + 3);

				if (nPos2 >= 0)
				{
					// For "abc;;;1040;;;xyz", nPos1 is 3 and nPos2 is 10, so Substring(6, 4)
					// yields "1040".
					szIn = szIn.Substring(nPos1 + 3, nPos2 - nPos1 - 3);

					App.m_szServiceVer = szIn;

                    // The extracted version is saved under "Ver" so it is available on later runs.
                    Preferences.Default.Set<string>("Ver", App.m_szServiceVer, null);

                    cbFilter.Items.Add("None");

                    cbFilter.Items.Add("Areas");

                    cbFilter.Items.Add("Work Groups");

					// Older services get only three filter items, indices 0 to 2.
					if (App.mp.Int32Parse(App.m_szServiceVer) >= 1038)
					{
                        cbFilter.Items.Add("Locations");
                    }
					else
					{
						if(App.mp.m_nFilter>2)
						{
							// A saved filter of 3 would point past the last item, so it is lowered
							// to 2 (Work Groups).
							App.mp.m_nFilter = 2;
						}
					}

					//Set our value from the last time this app ran from local storage
					if (App.mp.m_nFilter == 0)
					{
						// Each branch selects the picker item for m_nFilter and enables only the
						// matching button: 1 enables Areas, 2 Work Groups and 3 Locations. A value
						// of 0 (None) leaves all three disabled.
						cbFilter.SelectedIndex = 0;
                        btnAreas.IsEnabled = false;
                        btnWorkGroups.IsEnabled = false;
                        btnLocations.IsEnabled = false;

                    }
					else if (App.mp.m_nFilter == 1)
					{
						cbFilter.SelectedIndex = 1;
                        btnAreas.IsEnabled = true;
                        btnWorkGroups.IsEnabled = false;
                        btnLocations.IsEnabled = false;
                    }
					else if (App.mp.m_nFilter == 2)
					{
						cbFilter.SelectedIndex = 2;

                        btnAreas.IsEnabled = false;
            
                        btnWorkGroups.IsEnabled = true;

                        btnLocations.IsEnabled = false;
                    }
					else if(App.mp.m_nFilter == 3)
					{
                        cbFilter.SelectedIndex = 3;
                        btnAreas.IsEnabled = false;
                        btnWorkGroups.IsEnabled = false;
                        btnLocations.IsEnabled = true;
                    }
                }
			}
		}
		return true;
	}

	/// <summary>
	/// Failure callback for the version request. It shows a "Server not found" alert and returns
	/// true, leaving the filter picker with no items.
	/// </summary>
	public bool HandleFail(FailData fd)
	{
		DisplayAlert("Communications Problem", "Server not found","Close");
		return true;
	}

	/// <summary>
	/// OK handler. It returns to the root page and then writes every field to App.mp and
	/// Preferences.
	/// </summary>
	private void Back_Tapped(object? sender, EventArgs e) //OK Button
	{
		Navigation.PopToRootAsync();

        App.mp.m_szServer = tbIP.Text;
        // Project and time-out go into App.mp as parsed integers, but Preferences stores the raw
        // text box strings.
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Default.Set<string>("IPAddress", App.mp.m_szServer, null);
        Preferences.Default.Set<string>("Project", tbProduct.Text, null);
        Preferences.Default.Set<string>("PIN", tbPIN.Text, null);
        Preferences.Default.Set<string>("TimeOut", tbTimeOut.Text, null);

        App.mp.m_nMethod = cbMethod.SelectedIndex;
        // The method and filter selections are persisted as their picker index converted to a
        // string.
        Preferences.Default.Set<string>("Method", cbMethod.SelectedIndex.ToString(), null);

        // If the version reply never arrived, cbFilter has no items and SelectedIndex is -1, so the
        // saved filter is kept.
        if (cbFilter.SelectedIndex != -1)
        {
            App.mp.m_nFilter = cbFilter.SelectedIndex;
            Preferences.Default.Set<string>("Filter", cbFilter.SelectedIndex.ToString(), null);
        }
    }

    /// <summary>
    /// Applies App.mp's company name and its two hex colour strings to the heading label and all
    /// five buttons. The constructor calls it right after InitializeComponent, once the controls
    /// exist.
    /// </summary>
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromHex(App.mp.m_szTextColour);

        btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Color.FromHex(App.mp.m_szTextColour);

        btnAreas.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnAreas.TextColor = Color.FromHex(App.mp.m_szTextColour);

        btnWorkGroups.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnWorkGroups.TextColor = Color.FromHex(App.mp.m_szTextColour);

        btnLocations.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnLocations.TextColor = Color.FromHex(App.mp.m_szTextColour);
    }

    /// <summary>
    /// Leaves without copying any control values into App.mp or Preferences, so edits are
    /// discarded.
    /// </summary>
    private void Cancel_Tapped(object? sender, EventArgs e)
	{
        Navigation.PopToRootAsync();
    }

    /// <summary>
    /// Saves every setting exactly as the OK handler does, then pushes the areas page. That page
    /// therefore sees the current server, project, PIN and filter in App.mp. The filter index is
    /// written here without the -1 check used in Back_Tapped.
    /// </summary>
    private void Areas_Tapped(object? sender, EventArgs e)
    {
        App.mp.CreateUniqueIdentifier();

        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Default.Set<string>("IPAddress", App.mp.m_szServer, null);
        Preferences.Default.Set<string>("Project", tbProduct.Text, null);
        Preferences.Default.Set<string>("PIN", tbPIN.Text, null);
        Preferences.Default.Set<string>("TimeOut", tbTimeOut.Text, null);

        App.mp.m_nMethod = cbMethod.SelectedIndex;
        Preferences.Default.Set<string>("Method", cbMethod.SelectedIndex.ToString(), null);

        App.mp.m_nFilter = cbFilter.SelectedIndex;
        Preferences.Default.Set<string>("Filter", cbFilter.SelectedIndex.ToString(), null);

        Navigation.PushAsync(new areas());
    }

    /// <summary>
    /// Same save sequence as Areas_Tapped, then opens the work groups page.
    /// </summary>
    private void WorkGroups_Tapped(object? sender, EventArgs e)
    {
        App.mp.CreateUniqueIdentifier();
        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Default.Set<string>("IPAddress", App.mp.m_szServer, null);
        Preferences.Default.Set<string>("Project", tbProduct.Text, null);
        Preferences.Default.Set<string>("PIN", tbPIN.Text, null);
        Preferences.Default.Set<string>("TimeOut", tbTimeOut.Text, null);

        App.mp.m_nMethod = cbMethod.SelectedIndex;
        Preferences.Default.Set<string>("Method", cbMethod.SelectedIndex.ToString(), null);

        App.mp.m_nFilter = cbFilter.SelectedIndex;
        Preferences.Default.Set<string>("Filter", cbFilter.SelectedIndex.ToString(), null);

        Navigation.PushAsync(new workgroups());
    }

    /// <summary>
    /// Same save sequence as Areas_Tapped, then opens the locations page.
    /// </summary>
    private void btnLocations_Clicked(object? sender, EventArgs e)
    {
        App.mp.CreateUniqueIdentifier();
        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Default.Set<string>("IPAddress", App.mp.m_szServer, null);
        Preferences.Default.Set<string>("Project", tbProduct.Text, null);
        Preferences.Default.Set<string>("PIN", tbPIN.Text, null);
        Preferences.Default.Set<string>("TimeOut", tbTimeOut.Text, null);

        App.mp.m_nMethod = cbMethod.SelectedIndex;
        Preferences.Default.Set<string>("Method", cbMethod.SelectedIndex.ToString(), null);

        App.mp.m_nFilter = cbFilter.SelectedIndex;
        Preferences.Default.Set<string>("Filter", cbFilter.SelectedIndex.ToString(), null);

        Navigation.PushAsync(new locations());
    }

    /// <summary>
    /// Runs whenever the filter selection changes. It persists all settings, including the new
    /// filter index, and then re-enables only the button for that filter.
    /// </summary>
    private void cbFilter_SelectedIndexChanged(object? sender, EventArgs e)
    {
        App.mp.CreateUniqueIdentifier();

        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;

        Preferences.Default.Set<string>("IPAddress", App.mp.m_szServer, null);
        Preferences.Default.Set<string>("Project", tbProduct.Text, null);
        Preferences.Default.Set<string>("PIN", tbPIN.Text, null);
        Preferences.Default.Set<string>("TimeOut", tbTimeOut.Text, null);

        App.mp.m_nMethod = cbMethod.SelectedIndex;
        Preferences.Default.Set<string>("Method", cbMethod.SelectedIndex.ToString(), null);

        App.mp.m_nFilter = cbFilter.SelectedIndex;
        Preferences.Default.Set<string>("Filter", cbFilter.SelectedIndex.ToString(), null);

        // The index-to-button mapping mirrors the one in HandleVer: 0 disables all three buttons,
        // 1 enables Areas, 2 Work Groups and 3 Locations. A value of -1 matches no branch, so the
        // buttons keep their current state.
        if (App.mp.m_nFilter == 0)
		{
            btnAreas.IsEnabled = false;
            btnWorkGroups.IsEnabled = false;
            btnLocations.IsEnabled = false;
        }
        else if(App.mp.m_nFilter == 1)
		{
            btnAreas.IsEnabled = true;
            btnWorkGroups.IsEnabled = false;
            btnLocations.IsEnabled = false;
        }
        else if (App.mp.m_nFilter == 2)
        {
            btnAreas.IsEnabled = false;
            btnWorkGroups.IsEnabled = true;
            btnLocations.IsEnabled = false;
        }
        else if (App.mp.m_nFilter == 3)
        {
            btnAreas.IsEnabled = false;
            btnWorkGroups.IsEnabled = false;
            btnLocations.IsEnabled = true;
        }
    }
}
