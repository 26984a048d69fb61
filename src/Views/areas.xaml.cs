/*
 * Asks the server for the areas as the page is built, and HandleReturn turns the reply into a
 * two-column grid: a bold header row, then each area's name beside a switch. Flipping a switch
 * changes that name's membership in App.mp.selectedBaseAreas and rewrites the whole saved list at
 * once. A failed call shows an alert, and a null or empty reply leaves the page with only its
 * heading and Back button.
 */
namespace MultiClockIn.Views;

/// <summary>
/// The base areas: one row an area from the server, with a switch that adds it to or takes it
/// from App.mp.selectedBaseAreas, saved as "Areas" in the "A;;;B;;;" form App reads at start.
/// </summary>
public partial class areas : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// The parsed reply, one string array for each area; only field 0 of each is read.
    /// </summary>
    string[][] szAreaRows;
    /// <summary>
    /// Set to the page most recently built.
    /// </summary>
    static areas ar;

	public areas()
	{
		InitializeComponent();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        ar = this;

        lblCompany.Text = App.mp.m_szName;

        btnBack.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Microsoft.Maui.Graphics.Color.FromHex(App.mp.m_szTextColour);

        // The page's grid is built only in the HandleReturn callback.
        App.mp.CallServerFunctionRetry(this, "GetAreas", false, HandleReturn, HandleFail, true);
    }

    void Back_Tapped (object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }

    /// <summary>
    /// Returns true after starting the alert; the alert is not awaited, so the method returns while
    /// it is still open.
    /// </summary>
    public bool HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Customer server not found", "Close");
        return true;
    }

    /// <summary>
    /// A null reply adds nothing, and the method still returns true.
    /// </summary>
    public bool HandleReturn(string szIn)
    {
        if (szIn != null)
        {
            szAreaRows = App.mp.getReturnedRows(szIn);
            // An empty row list builds no grid at all, so not even the header row is shown.
            if (szAreaRows.Length != 0)
            {
                // Row 0 holds the headers, so area rows start at grid row 1; yPos rises by one for
                // each area, so three areas fill rows 1 to 3.
                int yPos = 1;
                Microsoft.Maui.Controls.Grid tgrid = new Microsoft.Maui.Controls.Grid();
                // Paired with BatchCommit after the last row, so the grid's changes are gathered
                // between the two calls.
                tgrid.BatchBegin();
                tgrid.Margin = new Microsoft.Maui.Thickness(0);
                tgrid.RowSpacing = 6;
                tgrid.ColumnSpacing = 6;
                tgrid.Padding = new Microsoft.Maui.Thickness(0);
                Microsoft.Maui.Controls.RowDefinition trd = new Microsoft.Maui.Controls.RowDefinition();
                trd.Height = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto);
                tgrid.RowDefinitions.Add(trd);

                string[] szTitles = { "Name", "Selected"};

                // Each pass also adds a column definition, so the grid gets its two Auto-width
                // columns here and the area rows add none.
                for (int i = 0; i < 2; i++)
                {
                    Microsoft.Maui.Controls.StackLayout tsl = new Microsoft.Maui.Controls.StackLayout();
                    Microsoft.Maui.Controls.Frame tf = new Microsoft.Maui.Controls.Frame();
                    tf.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
                    // Header frames take the same brand colour string as the Back button.
                    tf.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(App.mp.m_szColour);
                    tf.BorderColor = Microsoft.Maui.Graphics.Colors.Black;
                    tf.Margin = new Microsoft.Maui.Thickness(1);
                    tf.Padding = new Microsoft.Maui.Thickness(10);
                    Microsoft.Maui.Controls.Label tl = new Microsoft.Maui.Controls.Label();
                    tl.TextColor = Microsoft.Maui.Graphics.Colors.Black;
                    tl.Margin = new Microsoft.Maui.Thickness(0);
                    Microsoft.Maui.Controls.ColumnDefinition tcd = new Microsoft.Maui.Controls.ColumnDefinition();
                    tcd.Width = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto);
                    tgrid.ColumnDefinitions.Add(tcd);
                    tl.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
                    tl.FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold;
                    tl.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Start;
                    tl.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.FillAndExpand;
                    tl.Text = szTitles[i];
                    tf.Content = tl;
                    tsl.Children.Add(tf);
                    tgrid.Children.Add(tsl);
                    Microsoft.Maui.Controls.Grid.SetRow(tsl, 0);
                    Microsoft.Maui.Controls.Grid.SetColumn(tsl, i);
                }
                foreach (var row in szAreaRows)
                {
                    // Each area adds its own Auto-height row before its two cells are placed in
                    // it.
                    trd = new Microsoft.Maui.Controls.RowDefinition();
                    trd.Height = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto);
                    tgrid.RowDefinitions.Add(trd);

                    // The first field of a row is the area's name; it is shown and is the key
                    // kept in selectedBaseAreas.
                    Microsoft.Maui.Controls.StackLayout tsl = new Microsoft.Maui.Controls.StackLayout();
                    Microsoft.Maui.Controls.Label tl = new Microsoft.Maui.Controls.Label();
                    tl.TextColor = Microsoft.Maui.Graphics.Colors.Black;
                    tl.Margin = new Microsoft.Maui.Thickness(0);
                    Microsoft.Maui.Controls.Frame tf = new Microsoft.Maui.Controls.Frame();
                    tf.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
                    tf.BorderColor = Microsoft.Maui.Graphics.Colors.Black;
                    tf.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
                    tf.Margin = new Microsoft.Maui.Thickness(1);
                    tf.Padding = new Microsoft.Maui.Thickness(10);
                    tl.BackgroundColor = Microsoft.Maui.Graphics.Colors.White;
                    tl.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
                    tl.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Start;
                    tl.Text = row[0];
                    tf.Content = tl;
                    tsl.Children.Add(tf);
                    tgrid.Children.Add(tsl);
                    Microsoft.Maui.Controls.Grid.SetRow(tsl, yPos);
                    Microsoft.Maui.Controls.Grid.SetColumn(tsl, 0);

                    Microsoft.Maui.Controls.StackLayout tslg = new Microsoft.Maui.Controls.StackLayout();
                    MySwitch ts = new MySwitch();
                    // szTag carries the area name into the Toggled handler, which reads it back
                    // from sender rather than from row.
                    ts.szTag = row[0];

                    // Set before the handler is attached, so showing a saved choice changes nothing.
                    foreach (string sz in App.mp.selectedBaseAreas)
                    {
                        // An exact, case-sensitive match against the saved names.
                        if (sz == row[0])
                        {
                            ts.IsToggled = true;
                        }
                    }
                    // The handler flips membership instead of reading the new switch state: the
                    // first matching name is removed, and if none matched, the name is appended at
                    // the end.
                    ts.Toggled += (sender, args) =>
                    {
                        // bFound starts true and is cleared when a match is removed, so true after
                        // the loop means the name must be added.
                        bool bFound = true;
                        for (int i = 0; i < App.mp.selectedBaseAreas.Count; i++)
                        {
                            if (App.mp.selectedBaseAreas[i] == ((MySwitch)sender).szTag)
                            {
                                App.mp.selectedBaseAreas.RemoveAt(i);
                                bFound = false;
                                break;
                            }
                        }
                        if (bFound)
                        {
                            App.mp.selectedBaseAreas.Add(((MySwitch)sender).szTag);
                        }
                        // The whole list is rebuilt on every toggle, in selection order because
                        // new names are appended; an empty selection saves an empty string.
                        string szAreas = "";
                        foreach (string sz in App.mp.selectedBaseAreas)
                        {
                            szAreas += sz + ";;;";
                        }
                        Microsoft.Maui.Storage.Preferences.Default.Set("Areas", szAreas);
                    };

                    tslg.Children.Add(ts);
                    tgrid.Children.Add(tslg);
                    Microsoft.Maui.Controls.Grid.SetRow(tslg, yPos);
                    Microsoft.Maui.Controls.Grid.SetColumn(tslg, 1);

                    yPos++;
                }
                // The batch is committed before the grid joins mainPanel, and InvalidateMeasure
                // makes the scroll view measure the taller content.
                tgrid.BatchCommit();
                mainPanel.Children.Add(tgrid);
                myscroll.InvalidateMeasure();
            }
        }
        // Returns true whether or not a grid was built.
        return true;
    }
}
