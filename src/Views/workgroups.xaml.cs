/*
 * Loads a list of work groups from the server and shows each one as a row with a switch that marks
 * it as selected. The constructor styles the page and calls "GetJobFunctions" through
 * App.mp.CallServerFunctionRetry, which hands the reply to HandleReturn or a failure to
 * HandleFail. HandleReturn builds a grid with a header row and one row per returned record,
 * setting each switch from App.mp.selectedBaseWorkGroups. Toggling a switch adds or removes that
 * row's key in the shared list and saves the whole list to Preferences under "WorkGroups".
 */
namespace MultiClockIn.Views;

using MultiClockIn.Views;

/// <summary>
/// Switch that carries its row's key in szTag (a work group or area name, a location ID), so the
/// shared Toggled handler knows which entry to add or remove.
/// </summary>
public class MySwitch : Microsoft.Maui.Controls.Switch
{
    public string szTag = "";
}


public partial class workgroups : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Records parsed from the server reply by getReturnedRows; element 0 of each record is the key
    /// shown in the label and stored in the selection list.
    /// </summary>
    string[][] szAreaRows;
    /// <summary>
    /// Static reference to the most recently constructed page, set in the constructor.
    /// </summary>
    static workgroups ar;

	public workgroups()
	{
		InitializeComponent();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        ar = this;

        lblCompany.Text = App.mp.m_szName;

        // Button colours come from hex strings held on App.mp.
        btnBack.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Microsoft.Maui.Graphics.Color.FromHex(App.mp.m_szTextColour);

        // The page passes itself plus the success and failure callbacks; the grid is built only
        // once HandleReturn receives the reply.
        App.mp.CallServerFunctionRetry(this, "GetJobFunctions", false, HandleReturn, HandleFail, true);

    }

    void Back_Tapped (object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }

    public bool HandleFail(FailData fd)
    {
        // The alert text is fixed and ignores the contents of fd.
        DisplayAlert("Communications Problem", "Customer server not found", "Close");
        return true;
    }

    public bool HandleReturn(string szIn)
    {

        // A null reply or a reply with no rows adds nothing to the page, and both cases still
        // return true.
        if (szIn != null)
        {
            szAreaRows = App.mp.getReturnedRows(szIn);
            if (szAreaRows.Length != 0)
            {
                // Data rows start at grid row 1 because row 0 holds the header cells.
                int yPos = 1;
                Microsoft.Maui.Controls.Grid tgrid = new Microsoft.Maui.Controls.Grid();
                // BatchBegin and BatchCommit bracket the building of the grid so it is not laid
                // out again after each child is added.
                tgrid.BatchBegin();
                tgrid.Margin = new Microsoft.Maui.Thickness(0);
                tgrid.RowSpacing = 6;
                tgrid.ColumnSpacing = 6;
                tgrid.Padding = new Microsoft.Maui.Thickness(0);
                Microsoft.Maui.Controls.RowDefinition trd = new Microsoft.Maui.Controls.RowDefinition();
                trd.Height = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto);
                tgrid.RowDefinitions.Add(trd);

                string[] szTitles = { "Name", "Selected"};

                // Two header cells, "Name" and "Selected", each in its own Auto-width column.
                for (int i = 0; i < 2; i++)
                {
                    Microsoft.Maui.Controls.StackLayout tsl = new Microsoft.Maui.Controls.StackLayout();
                    Microsoft.Maui.Controls.Frame tf = new Microsoft.Maui.Controls.Frame();
                    tf.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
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
                    // Each record adds one Auto-height row, so the grid grows to the record count
                    // plus the header.
                    foreach (var row in szAreaRows)
                {
                    trd = new Microsoft.Maui.Controls.RowDefinition();
                    trd.Height = new Microsoft.Maui.GridLength(1, Microsoft.Maui.GridUnitType.Auto);
                    tgrid.RowDefinitions.Add(trd);

                    int xPos = 0;
                    foreach (var item in row)
                    {
                        // Only the first field gets a label, but xPos still counts every field, so
                        // the switch goes in the column equal to the record's field count; for a
                        // one-field record such as ["Packing"] the label sits in column 0 and the
                        // switch in column 1, under "Selected".
                        if (xPos == 0)
                        {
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
                            tl.Text = item;
                            tf.Content = tl;
                            tsl.Children.Add(tf);
                            tgrid.Children.Add(tsl);
                            Microsoft.Maui.Controls.Grid.SetRow(tsl, yPos);
                            Microsoft.Maui.Controls.Grid.SetColumn(tsl, xPos);
                        }
                        xPos++;
                    }
                    Microsoft.Maui.Controls.StackLayout tslg = new Microsoft.Maui.Controls.StackLayout();
                    MySwitch ts = new MySwitch();
                    // The switch carries the record key so the shared handler can find the
                    // matching entry.
                    ts.szTag = row[0];
                    
                    // IsToggled is set before the Toggled handler is attached, so restoring the
                    // saved state does not run the handler and change the list.
                    foreach (string sz in App.mp.selectedBaseWorkGroups)
                    {
                        if (sz == row[0])
                        {
                            ts.IsToggled = true;
                        }
                    }
                    ts.Toggled += (sender, args) =>
                    {
                        bool bNew = args.Value; // this parameter tells us the new setting of the switch

                        System.Diagnostics.Debug.WriteLine("Switch for " + ((MySwitch)sender).szTag + " set to " + bNew);

                        // bFound stays true only when the key is not already in the list; the
                        // handler ignores bNew and flips membership, so it relies on the switch
                        // and the list agreeing. With the list ["A","B"], toggling A removes it;
                        // toggling C then appends it, giving ["B","C"].
                        bool bFound = true;
                        for (int i = 0; i < App.mp.selectedBaseWorkGroups.Count; i++)
                        {
                            if (App.mp.selectedBaseWorkGroups[i] == ((MySwitch)sender).szTag)
                            {
                                App.mp.selectedBaseWorkGroups.RemoveAt(i);
                                bFound = false;
                                break;
                            }
                        }
                        if (bFound)
                        {
                            App.mp.selectedBaseWorkGroups.Add(((MySwitch)sender).szTag);
                        }
                        // Every entry is followed by ";;;", including the last, so ["B","C"] is
                        // saved as "B;;;C;;;" and an empty list saves an empty string.
                        string szWork = "";
                        foreach (string sz in App.mp.selectedBaseWorkGroups)
                        {
                            szWork += sz + ";;;";
                        }
                        Microsoft.Maui.Storage.Preferences.Default.Set("WorkGroups", szWork);

                    };

                    tslg.Children.Add(ts);
                    tgrid.Children.Add(tslg);
                    Microsoft.Maui.Controls.Grid.SetRow(tslg, yPos);
                    Microsoft.Maui.Controls.Grid.SetColumn(tslg, xPos);


                    xPos++;
                    yPos++;
                }
                tgrid.BatchCommit();
                mainPanel.Children.Add(tgrid);
                // The scroll view is asked to measure again so its scrollable area includes the
                // newly added grid.
                myscroll.InvalidateMeasure();
            }
        }
        return true;
    }
}
