/*
 * Shows staff returned by the server for the current filter as a list of switches, and lets the
 * user clock the chosen staff in or out at a picked date and time. The constructor sends the
 * filter query, and HandleReturn turns the reply rows into AreaDisplay items drawn by CustomCell.
 * The raw rows are cached in szEmployeeDetails, so the select buttons can rebuild the list without
 * another call. The clock buttons read the Selected flags back from the items, ask for
 * confirmation, and post to the server. The same HandleReturn handles that reply, which refreshes
 * the list.
 */
using Microsoft.Maui.Graphics;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using MultiClockIn.Views;
using Microsoft.Maui.Storage;
using System;

namespace MultiClockIn.Views;

public partial class multiclock : ContentPage
{
    /// <summary>
    /// One list row: a grid of three equal columns holding the name, the last time and a switch,
    /// all bound to an AreaDisplay.
    /// </summary>
    class CustomCell : ViewCell
    {
        Label areaText;
        Label lastText;
        Switch selectedText;

        public void cbAreas_SelectionChanged(object sender, EventArgs e)
        {
            
        }

        public CustomCell()
        {
            areaText = new Label();
            areaText.VerticalTextAlignment = TextAlignment.Center;
            areaText.HorizontalTextAlignment = TextAlignment.Start;
            areaText.FontSize = 12;
            // Name and last time take their text colour from Clr, so staff whose status is "In"
            // appear red.
            areaText.SetBinding(Label.TextProperty, new Binding("Name")) ;
            areaText.SetBinding(Label.TextColorProperty, new Binding("Clr"));
            areaText.BackgroundColor = Colors.White;


            lastText = new Label();
            lastText.VerticalTextAlignment = TextAlignment.Center;
            lastText.HorizontalTextAlignment = TextAlignment.Start;
            lastText.FontSize = 12;
            lastText.SetBinding(Label.TextProperty, new Binding("LastTime"));
            lastText.SetBinding(Label.TextColorProperty, new Binding("Clr"));
            lastText.BackgroundColor = Colors.White;

            selectedText = new Switch();
            selectedText.Toggled += cbAreas_SelectionChanged;
            // Switch.IsToggled binds two-way by default, so flipping a switch writes
            // AreaDisplay.Selected, which the clock handlers read.
            selectedText.SetBinding(Switch.IsToggledProperty, new Binding("Selected"));
            selectedText.BackgroundColor = Colors.White;
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(selectedText);
            Grid.SetRow(selectedText, 0);
            Grid.SetColumn(selectedText, 2);
            grid.Children.Add(areaText);
            Grid.SetRow(areaText, 0);
            Grid.SetColumn(areaText, 0);
            grid.Children.Add(lastText);
            Grid.SetRow(lastText, 0);
            Grid.SetColumn(lastText, 1);

            View = grid;
        }
    }

    /// <summary>
    /// Row model. It raises no change notifications, so a change to Selected made in code is not
    /// shown until the list is replaced.
    /// </summary>
    class AreaDisplay
    {
        public string Name { get; set; }
        public string LastTime { get; set; }
        public bool Selected { get; set; }
        public string ID { get; set; }

        public Color Clr { get; set; }
    }

    /// <summary>
    /// Set to the newest page in the constructor. The local dialog results named ar in the clock
    /// handlers hide this field inside those methods.
    /// </summary>
    static multiclock ar = null;
    /// <summary>
    /// Raw reply rows: column 0 name, 1 ID, 2 status, 3 last timestamp. This stays null until the
    /// first non-null reply.
    /// </summary>
    string[][] szEmployeeDetails;

    bool m_bOffline;

    public multiclock(bool bOffline)
    {
        m_bOffline = bOffline;

        InitializeComponent();

        ar = this;
        BrandPage();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        // Filter mapping: m_nFilter 0 gives mode "2", 2 gives "1" with work groups, 1 gives "0"
        // with areas, 3 gives "3". Any other value keeps "0" with no criteria.
        string szMode = "0";
        string areaCriteria = "";

        if (App.mp.m_nFilter == 0)
        {
            szMode = "2";
        }
        else if (App.mp.m_nFilter == 2)
        {
            szMode = "1";
            foreach (string sz in App.mp.selectedWorkGroups)
            {
                // Each entry is quoted and followed by a comma. For areas A and B this builds
                // "'A','B',", and the trailing comma is cut below.
                areaCriteria = areaCriteria + "'" + sz + "',";
            }
        }
        else if (App.mp.m_nFilter == 1)
        {
            szMode = "0";
            foreach (string sz in App.mp.selectedAreas)
            {
                areaCriteria = areaCriteria + "'" + sz + "',";
            }
        }
        else if (App.mp.m_nFilter == 3)
        {
            szMode = "3";
        }

        if (areaCriteria.Length > 0)
        {
            areaCriteria = areaCriteria.Substring(0, areaCriteria.Length - 1);
        }
        else
        {
            // When nothing was collected, this fixed string is sent in place of an empty criteria
            // value. The clock handlers do not do this and send an empty value instead.
            areaCriteria = "zzzzzzzzzz";
        }

        // Mode and criteria are encrypted separately. The reply goes to HandleReturn and a failure
        // to HandleFail, and m_bOffline is passed through to the call.
        App.mp.CallServerFunctionRetryOff(this, "ClockedInStaff2?mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(areaCriteria), false,
            HandleReturn, HandleFail, true, "Staff", m_bOffline);
    }

    /// <summary>
    /// A null reply leaves the page as it is. Both the initial load and each clock reply come
    /// through here.
    /// </summary>
    public bool HandleReturn(string szIn)
    {
        if (szIn != null) 
        {
            // Resets the pickers to now, seconds included, so after a clocking the next one
            // defaults to the current time.
            System.DateTime dt = System.DateTime.Now;
            DateFrom.Date = dt;
            TimeFrom.Time = new TimeSpan(dt.Hour, dt.Minute, dt.Second);

            szEmployeeDetails = App.mp.getReturnedRows(szIn);

            List<AreaDisplay> ad = new List<AreaDisplay>();
            // Every item is rebuilt unselected here. A clock reply therefore clears all switches.
            DataTemplate dataTemplate = new DataTemplate(typeof(CustomCell));
            if (szEmployeeDetails != null)
            {
                foreach (string[] szRow in szEmployeeDetails)
                {
                    AreaDisplay myarea = new AreaDisplay();
                    myarea.Name = szRow[0];
                    try
                    {
                        // Timestamps shorter than 16 characters leave LastTime null. A longer
                        // value that DateTime.Parse rejects becomes "". A value such as
                        // "2024-03-05 14:07:00" shows as 05/03/2024 14:07.
                        if (szRow[3].Length >= 16)
                        {
                            myarea.LastTime = DateTime.Parse(szRow[3]).ToString("dd/MM/yyyy HH:mm");
                        }
                    }
                    catch
                    {
                        myarea.LastTime = "";
                    }
                    myarea.Selected = false;

                    myarea.ID = szRow[1];
                    // Only the exact text "In" is coloured red. Any other status, including a
                    // different case, is black.
                    if (szRow[2] == "In")
                    {
                        myarea.Clr = Colors.Red;
                    }
                    else
                    {
                        myarea.Clr = Colors.Black;
                    }


                    ad.Add(myarea);
                }
                cbEmployees.ItemsSource = ad;
                cbEmployees.ItemTemplate = dataTemplate;
            }
            // After a successful reply, the stored failed clockings are loaded and then sent, in
            // that order.
            App.mp.LoadFailData();
            App.mp.SendFailData();
        }
        return true;
    }

    public bool HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Server not found", "Close");
        
        return true;
    }

    /// <summary>
    /// A failed clocking is added to App.fds and saved before the alert, so it is kept even if the
    /// app closes while the alert is shown.
    /// </summary>
    public bool HandleClockFail(FailData fd)
    {
        App.fds.Add(fd);

        App.mp.SaveFailData();

        DisplayAlert("Send Failure", "Clocking will be saved and downloaded on next successful attempt", "OK");

        // Calls home.ip.WriteMessage(0) after saving and alerting.
        home.ip.WriteMessage(0);
        return true;
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;

        // The page colours come from hex strings held on App.mp, and the same pair is used for all
        // five buttons.
        btnSelectAll.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnSelectAll.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnDeselectAll.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnDeselectAll.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnClockIn.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnClockIn.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnClockOut.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnClockOut.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Color.FromHex(App.mp.m_szTextColour);
    }

    private void Back_Tapped(object sender, EventArgs e)
    {
        Navigation.PopAsync();
      
    }

    /// <summary>
    /// Rebuilds the items from the cached rows with all switches on. Individual toggles made before
    /// this are replaced, and nothing happens before the first reply.
    /// </summary>
    private void SelectAll_Tapped(object sender, EventArgs e)
    {
        List<AreaDisplay> ad = new List<AreaDisplay>();
        DataTemplate dataTemplate = new DataTemplate(typeof(CustomCell));
        if (szEmployeeDetails != null)
        {
            foreach (string[] szRow in szEmployeeDetails)
            {
                AreaDisplay myarea = new AreaDisplay();
                myarea.Name = szRow[0];
                try
                {
                    if (szRow[3].Length >= 16)
                    {
                        myarea.LastTime = DateTime.Parse(szRow[3]).ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch
                {
                    myarea.LastTime = "";
                }
                myarea.Selected = true;
                myarea.ID = szRow[1];

                if (szRow[2] == "In")
                {
                    myarea.Clr = Colors.Red;
                }
                else
                {
                    myarea.Clr = Colors.Black;
                }

                ad.Add(myarea);
            }
            cbEmployees.ItemsSource = ad;
            cbEmployees.ItemTemplate = dataTemplate;
        }
    }

    /// <summary>
    /// Same rebuild as SelectAll_Tapped but with all switches off.
    /// </summary>
    private void DeselectAll_Tapped(object sender, EventArgs e)
    {
        List<AreaDisplay> ad = new List<AreaDisplay>();
        DataTemplate dataTemplate = new DataTemplate(typeof(CustomCell));
        if (szEmployeeDetails != null)
        {
            foreach (string[] szRow in szEmployeeDetails)
            {
                AreaDisplay myarea = new AreaDisplay();
                myarea.Name = szRow[0];
                try
                {
                    if (szRow[3].Length >= 16)
                    {
                        myarea.LastTime = DateTime.Parse(szRow[3]).ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch
                {
                    myarea.LastTime = "";
                }
                myarea.Selected = false;
                myarea.ID = szRow[1];

                if (szRow[2] == "In")
                {
                    myarea.Clr = Colors.Red;
                }
                else
                {
                    myarea.Clr = Colors.Black;
                }

                ad.Add(myarea);
            }
            cbEmployees.ItemsSource = ad;
            cbEmployees.ItemTemplate = dataTemplate;
        }
    }

    private async void ClockIn_Tapped(object sender, EventArgs e)
    {
        // Repeats the constructor's filter mapping, so the server receives the same mode and
        // criteria as the list query.
        string szMode = "0";
        string areaCriteria = "";

        if (App.mp.m_nFilter == 0)
        {
            szMode = "2";
        }
        else if (App.mp.m_nFilter == 2)
        {
            szMode = "1";
            foreach (string szItem in App.mp.selectedWorkGroups)
            {
                areaCriteria = areaCriteria + "'" + szItem + "',";
            }
        }
        else if (App.mp.m_nFilter == 1)
        {
            szMode = "0";
            foreach (string szItem in App.mp.selectedAreas)
            {
                areaCriteria = areaCriteria + "'" + szItem + "',";
            }
        }
        else if (App.mp.m_nFilter == 3)
        {
            szMode = "3";
        }

        if (areaCriteria.Length > 0)
        {
            areaCriteria = areaCriteria.Substring(0, areaCriteria.Length - 1);
        }

        string staff = "";
        // Combines the date picker's day with the time picker's hours, minutes and seconds. The
        // message shows minutes only, but the seconds are still sent.
        DateTime dt = new DateTime(DateFrom.Date.Value.Year,
            DateFrom.Date.Value.Month,
            DateFrom.Date.Value.Day,
            TimeFrom.Time.Value.Hours,
            TimeFrom.Time.Value.Minutes,
            TimeFrom.Time.Value.Seconds);

        string sz = "Do you wish to clock in the following staff at " + dt.ToString("dd/MM/yyyy HH:mm") + "\r\n";
        // ItemsSource is set by a reply or a select button. Until the first rows arrive it is null,
        // which counts as nothing selected.
        foreach (AreaDisplay row in (List<AreaDisplay>)(cbEmployees.ItemsSource) ?? new List<AreaDisplay>())
        {
            if (row.Selected)
            {
                // Each selected ID is followed by ":::". IDs 7 and 9 give "7:::9:::", with the
                // separator after the last one too.
                staff = staff + row.ID + ":::";
                sz = sz + row.Name + "\r\n";
            }
        }

        // The dialog's labels are "No" and "Yes". Only a reply of exactly "Yes" sends the
        // clocking, and the returned clientID goes with it.
        aslRet ar = await actionselect.Show("Clock In", sz,
                "No", "Yes", this, m_bOffline);

        if (ar.reply == "Yes")
        {
            // The direction is the literal "In" and the time uses the sortable "yyyy-MM-dd
            // HH:mm:ss" form. The reply reuses HandleReturn to refresh the list, and a failure is
            // queued by HandleClockFail.
            App.mp.CallServerFunctionRetry(null, "ClockInStaff3?staff=" + App.Encrypt(staff) + "&dirn=In&dt=" +
                App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&mode=" + App.Encrypt(szMode) +
                "&criteria=" + App.Encrypt(areaCriteria) + "&ClientID=" + App.Encrypt(ar.clientID), false,
HandleReturn, HandleClockFail, true);
        }
        
        
    }

    /// <summary>
    /// Identical to ClockIn_Tapped apart from the dialog text and dirn=Out. Both post to
    /// ClockInStaff3.
    /// </summary>
    private async void ClockOut_Tapped(object sender, EventArgs e)
    {
        string szMode = "0";
        string areaCriteria = "";

        if (App.mp.m_nFilter == 0)
        {
            szMode = "2";
        }
        else if (App.mp.m_nFilter == 2)
        {
            szMode = "1";
            foreach (string szItem in App.mp.selectedWorkGroups)
            {
                areaCriteria = areaCriteria + "'" + szItem + "',";
            }
        }
        else if (App.mp.m_nFilter == 1)
        {
            szMode = "0";
            foreach (string szItem in App.mp.selectedAreas)
            {
                areaCriteria = areaCriteria + "'" + szItem + "',";
            }
        }
        else if (App.mp.m_nFilter == 3)
        {
            szMode = "3";
        }

        if (areaCriteria.Length > 0)
        {
            areaCriteria = areaCriteria.Substring(0, areaCriteria.Length - 1);
        }

        string staff = "";
        DateTime dt = new DateTime(DateFrom.Date.Value.Year,
            DateFrom.Date.Value.Month,
            DateFrom.Date.Value.Day,
            TimeFrom.Time.Value.Hours,
            TimeFrom.Time.Value.Minutes,
            TimeFrom.Time.Value.Seconds);

        string sz = "Do you wish to clock out the following staff at " + dt.ToString("dd/MM/yyyy HH:mm") + "\r\n";
        // A null ItemsSource is handled the same way as in ClockIn_Tapped.
        foreach (AreaDisplay row in (List<AreaDisplay>)(cbEmployees.ItemsSource) ?? new List<AreaDisplay>())
        {
            if (row.Selected)
            {
                staff = staff + row.ID + ":::";
                sz = sz + row.Name + "\r\n";
            }
        }

        aslRet ar = await actionselect.Show("Clock Out", sz, "No", "Yes", this, m_bOffline);

        if (ar.reply == "Yes")
        {
            // Same request as clock in with dirn=Out. Failures go to the same queue.
            App.mp.CallServerFunctionRetry(null, "ClockInStaff3?staff=" + App.Encrypt(staff) + "&dirn=Out&dt=" +
                App.Encrypt(dt.ToString("yyyy-MM-dd HH:mm:ss")) + "&mode=" + App.Encrypt(szMode) +
                "&criteria=" + App.Encrypt(areaCriteria) + "&ClientID=" + App.Encrypt(ar.clientID), false,
HandleReturn, HandleClockFail, true);
        }
    }
}
