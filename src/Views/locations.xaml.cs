/*
 * Fetches a list of locations from the server when the page is constructed, then builds a
 * three-column grid showing ID, description and a toggle switch for each returned row.
 * HandleReturn splits the reply into rows with getReturnedRows and lays them out, while HandleFail
 * shows an alert. Each switch starts from App.mp.selectedBaseLocations. Toggling a switch adds or
 * removes that row's ID in that list, then saves the whole list to preferences under "Locations",
 * each entry followed by ";;;".
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace MultiClockIn.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class locations : ContentPage
{
    /// <summary>
    /// Rows from the last reply; the first field of each row is the location ID, used both as the
    /// switch tag and as the selection key.
    /// </summary>
    private string[][] szAreaRows;
    private static locations ar;
    public locations()
	{
		InitializeComponent();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        // The static field is overwritten by each new instance, so it refers to the most recently
        // created page.
        ar = this;
        lblCompany.Text = App.mp.m_szName;
        btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Color.FromHex(App.mp.m_szTextColour);
        // HandleReturn and HandleFail are passed as the callbacks, so the grid is built only after
        // the request completes, not in this constructor.
        App.mp.CallServerFunctionRetry(this, "GetLocations", false, HandleReturn, HandleFail, true);
    }
    private void Back_Tapped(object sender, EventArgs e)
    {
        this.Navigation.PopAsync();
    }
    public bool HandleFail(FailData fd)
    {
        // DisplayAlert is not awaited, so this returns true while the alert is still on screen.
        DisplayAlert("Communications Problem", "Customer server not found", "Close");
        return true;
    }
    public bool HandleReturn(string szIn)
    {
        // A null reply or a reply with no rows adds nothing to the page, and true is returned
        // either way.
        if (szIn != null)
        {
            szAreaRows = App.mp.getReturnedRows(szIn);

            if (szAreaRows.Length != 0)
            {
                // Grid row 0 holds the headers, so data rows start at 1; for example, three server
                // rows fill grid rows 1 to 3.
                var nrows = 1;

                var jgrd = new Grid();

                // Layout work is deferred until BatchCommit, after every row and child has been
                // added.
                jgrd.BatchBegin();
                jgrd.Margin = new Thickness(0);
                jgrd.RowSpacing = 6;
                jgrd.ColumnSpacing = 6;
                jgrd.Padding = new Thickness(0);

                var row1 = new RowDefinition
                {
                    Height = new GridLength(1, GridUnitType.Star)
                };
                jgrd.RowDefinitions.Add(row1);

                string[] names = { "ID", "Description", "Selected" };
                // Each pass adds one equal-width star column with its header cell, so the grid
                // ends up with exactly three columns.
                for (var i = 0; i < 3; i++)
                {
                    var p = new StackLayout();
                    var pframe = new Frame();
                    pframe.HorizontalOptions = LayoutOptions.Fill;
                    pframe.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
                    pframe.BorderColor = Colors.Black;
                    pframe.Margin = new Thickness(1, 1, 1, 1);
                    pframe.Padding = new Thickness(10, 10, 10, 10);
                    
                    var label = new Label();
                    label.TextColor = Colors.Black;
                    label.Margin = new Thickness(0);
                    var jcol = new ColumnDefinition
                    {
                        Width = new GridLength(1, GridUnitType.Star)
                    };
                    jgrd.ColumnDefinitions.Add(jcol);
                    label.VerticalTextAlignment = TextAlignment.Center;
                    label.FontAttributes = FontAttributes.Bold;
                    label.HorizontalTextAlignment = TextAlignment.Start;
                    label.HorizontalOptions = LayoutOptions.FillAndExpand;
                    label.Text = names[i];

                    pframe.Content = label;

                    p.Children.Add(pframe);
                    jgrd.Children.Add(p);
                    Microsoft.Maui.Controls.Grid.SetRow(p, 0);
                    Microsoft.Maui.Controls.Grid.SetColumn(p, i);
                   
                }
                foreach (var row in szAreaRows)
                {
                    row1 = new RowDefinition
                    {
                        Height = new GridLength(1, GridUnitType.Star)
                    };

                    jgrd.RowDefinitions.Add(row1);
                    var nfield = 0;
                    // Fields after index 1 are counted but not shown. A row with a single field
                    // gets only an ID label, and row[0] below reads the first field, so each row
                    // needs at least one.
                    foreach (var field in row)
                    {
                        // Only fields 0 and 1 get a label; the switch always goes in column 2.
                        if (nfield < 2)
                        {
                            var p = new StackLayout();

                            var label = new Label();
                            label.TextColor = Colors.Black;
                            label.Margin = new Thickness(0);
                            var pframe = new Frame();
                            pframe.HorizontalOptions = LayoutOptions.Fill;
                            pframe.BorderColor = Colors.Black;
                            pframe.BackgroundColor = Colors.White;
                            pframe.Margin = new Thickness(1, 1, 1, 1);
                            pframe.Padding = new Thickness(10, 10, 10, 10);

                            label.BackgroundColor = Colors.White;
                            label.VerticalTextAlignment = TextAlignment.Center;
                            label.HorizontalTextAlignment = TextAlignment.Start;
                            label.Text = field;

                            pframe.Content = label;

                            p.Children.Add(pframe);

                            jgrd.Children.Add(p);
                            Microsoft.Maui.Controls.Grid.SetRow(p, nrows);
                            Microsoft.Maui.Controls.Grid.SetColumn(p, nfield);
                        }
                        nfield++;
                    }
                    var p2 = new StackLayout();

                    var myswitch = new MySwitch();
                    myswitch.szTag = row[0];
                    // The switch starts on if its ID appears anywhere in the selection list.
                    // Setting IsToggled before the Toggled handler is attached keeps this setup
                    // from changing the list.
                    foreach (var szItem in App.mp.selectedBaseLocations)
                    {
                        if(szItem == row[0])
                        {
                            myswitch.IsToggled = true;
                        }
                    }


                    // The handler flips membership by tag rather than reading args.Value. It
                    // removes the first matching entry, or appends the tag when none matched,
                    // which is when bFound stays true. For example, with [A, B] selected, turning
                    // B off leaves [A] and saves "A;;;".
                    myswitch.Toggled += (sender, args) =>
                    {
                        var isToggled = args.Value;
                        bool bFound = true;
                        for(int i = 0;i<App.mp.selectedBaseLocations.Count;i++)
                        {
                            if(App.mp.selectedBaseLocations[i]== ((MySwitch)sender).szTag)
                            {
                                App.mp.selectedBaseLocations.RemoveAt(i);
                                bFound = false;
                                break;
                            }
                        }
                        if(bFound)
                        {
                            App.mp.selectedBaseLocations.Add(((MySwitch)sender).szTag);
                        }
                        string szOut = "";
                        foreach (var szItem in App.mp.selectedBaseLocations)
                        {
                            szOut = szOut + szItem + ";;;";
                        }

                        // The whole list is rewritten on each toggle, so the stored string always
                        // matches the in-memory list; an empty list saves "".
                        Preferences.Default.Set("Locations", szOut);
                    };

                    p2.Children.Add(myswitch);


                    jgrd.Children.Add(p2);
                    Microsoft.Maui.Controls.Grid.SetRow(p2, nrows);
                    Microsoft.Maui.Controls.Grid.SetColumn(p2, 2);
                    nfield++;
                    nrows++;
                }
                jgrd.BatchCommit();

                mainPanel.Children.Add(jgrd);

                // This makes the scroll view re-measure, so it accounts for the grid just added to
                // mainPanel.
                myscroll.InvalidateMeasure();
            }
        }
        return true;
    }
}
