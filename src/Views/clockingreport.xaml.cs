/*
 * Fetches a clocking report for a date range from the server and redraws each HTML table in the
 * reply as a grid of labels. Refresh_Tapped builds the query and passes HandleReturn and
 * HandleFail as callbacks to App.mp.CallServerFunctionRetry. HandleReturn trims the reply, parses
 * it as XML, empties mainPanel and adds one grid per table. It also collects every row ID into IDs
 * as a comma-separated list, starting the list afresh on each reply.
 */
using System.Xml.Linq;

namespace MultiClockIn.Views;

public partial class clockingreport : ContentPage
{
	string[][] szAreaRows;
	string[][] szVisitorRows;
	string[][] szVisitorNoIDRows;

	/// <summary>
	/// Set to the most recently constructed page, so other code can reach it statically.
	/// </summary>
	public static clockingreport ip;
	string IDs = "";

	public clockingreport()
	{
		InitializeComponent();
		ip = this;
        NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);
        BrandPage();
		// The settings push is not awaited, so the date defaults below still run when no server is
		// configured.
		if (App.mp.m_szServer == "")
		{
			Navigation.PushAsync(new settings());
		}
		DateFrom.Date = DateTime.Today;
		DateTo.Date = DateTime.Today;
	}

	public void BrandPage()
	{
		lblCompany.Text = App.mp.m_szName;
		lblCompany.HorizontalOptions = LayoutOptions.End;
		btnRefresh.BackgroundColor = Color.FromHex(App.mp.m_szColour);
		btnRefresh.TextColor = Color.FromHex(App.mp.m_szTextColour);
		btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
		btnCancel.TextColor = Color.FromHex(App.mp.m_szTextColour);
	}

    private void Refresh_Tapped(object sender, EventArgs e)
    {
		// The switch state goes out as the zero parameter, "1" or "0". Both dates go out as
		// yyyy-MM-dd with 00:00:00 appended, so 5 March becomes 2024-03-05 00:00:00.
		string szZero = "0";
		if (swShowIfZero.IsToggled)
			szZero = "1";
        App.mp.CallServerFunctionRetry(this, "ClockingReportsAndTotals?userID=" + App.Encrypt(App.mp.szUserID) + 
			"&from=" + DateFrom.Date.Value.ToString("yyyy-MM-dd") + " 00:00:00" + 
			"&to=" + DateTo.Date.Value.ToString("yyyy-MM-dd") +  " 00:00:00" +
			"&zero=" + szZero
            , false, HandleReturn, HandleFail, true);
    }

    public bool HandleReturn(string szIn)
    {
        IDs = "";
        if (szIn != null)
		{
			string szXML = szIn;
			int iEndOfHtml = szXML.IndexOf("</html>");
			if (iEndOfHtml != -1)
			{
				// Cut just past "</html>" (7 characters) so any trailing text after the document does
				// not stop XDocument.Parse; a reply without "</html>" draws nothing and leaves the
				// old grids in place.
				szXML = szXML.Substring(0, iEndOfHtml + 7);
				// XDocument.Descendants() yields the root element first, so this walks every
				// element under the root and picks out each table at any depth.
				IEnumerable<XElement> IEBody = XDocument.Parse(szXML).
					Descendants().ElementAt(0).Descendants();
				mainPanel.Children.Clear();
				foreach (XElement a in IEBody)
				{
					if (a.Name == "table")
					{
						// iRow counts tr elements. Column definitions are added only while on row
						// 0, so the first row's td count sets the grid's width.
						int iRow = 0;
						Grid grr = new Grid();
						grr.BackgroundColor = Colors.Black;
						grr.Margin = 0;
						grr.RowSpacing = 2;
						grr.ColumnSpacing = 2;
						grr.Padding = 1;
						foreach (XElement b in a.Descendants())
						{
							if (b.Name == "tr")
							{
								RowDefinition rd = new RowDefinition();
								rd.Height = new GridLength(1, GridUnitType.Star);
								grr.RowDefinitions.Add(rd);
                                // Row IDs are appended in document order, so rows with ID 4 and
                                // then 9 leave IDs as "4,9".
                                foreach (XAttribute atot in b.Attributes())
                                {
                                    if (atot.Name == "ID")
                                    {
                                        if (IDs == "")
                                        {
                                            IDs += atot.Value;
                                        }
                                        else
                                        {
                                            IDs += "," + atot.Value;
                                        }
                                    }
                                }
                                int iColumn = 0;
								foreach (XElement c in b.Descendants())
								{
									if (c.Name == "td")
									{
										StackLayout slc = new StackLayout();
                                        slc.BackgroundColor = Colors.White;
                                        Label lblc = new Label();
										lblc.Margin = 1;
										lblc.BackgroundColor = Colors.White;
										lblc.TextColor = Colors.Black;
										foreach (XAttribute atot in c.Attributes())
										{
											// A cell is bold only when its Column attribute has
											// the exact value "Column".
											if (atot.Name == "Column" && atot.Value == "Column")
											{
												lblc.FontAttributes = FontAttributes.Bold;
											}
										}
										if (iRow == 0)
										{
											ColumnDefinition cd = new ColumnDefinition();
											cd.Width = new GridLength(1, GridUnitType.Star);
											grr.ColumnDefinitions.Add(cd);
										}
										lblc.VerticalTextAlignment = TextAlignment.Center;
										lblc.HorizontalTextAlignment = TextAlignment.Start;
										lblc.HorizontalOptions = LayoutOptions.FillAndExpand;
										// XElement.Value joins all text inside the cell, including
										// text in nested elements.
										lblc.Text = c.Value;
										slc.Children.Add(lblc);
										grr.Children.Add(slc);
										Grid.SetRow(slc, iRow);
										Grid.SetColumn(slc, iColumn);
										iColumn++;
									}

                                }

                                iRow++;
                            }
						}
						mainPanel.Children.Add(grr);
						myscroll.InvalidateMeasure();
					}
				}
			}
		}
		// Returns true whether or not anything was drawn, including for a null reply.
		return true;
    }

    public bool HandleFail(FailData fd)
    {
		// Reports failure to the caller and leaves the page unchanged.
		return false;
    }

    private void btnCancel_Clicked(object sender, EventArgs e)
    {
		Navigation.PopAsync();
    }

    /// <summary>
    /// The switch is read only in Refresh_Tapped, so toggling it does not redraw the report.
    /// </summary>
    private void swShowIfZero_Toggled(object sender, ToggledEventArgs e)
    {

    }
}
