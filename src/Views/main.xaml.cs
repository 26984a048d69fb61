/*
 * Builds a menu page whose constructor stores the offline flag, loads the XAML and applies App.mp
 * colours and company name through BrandPage. It then shows or hides three feature buttons from
 * App.mp settings, the service version and that flag. Each button handler pushes a new page, and
 * Back pops to the root.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace MultiClockIn.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class main : ContentPage
	{
		/// <summary>
		/// Static reference set to the most recently constructed page.
		/// </summary>
		static main ar;
		bool m_bOffline;
		
		public main(bool bOffline)
		{
			m_bOffline = bOffline;
			InitializeComponent();
			ar = this;

			BrandPage(); // customised for client
			
			NavigationPage.SetHasNavigationBar(this, false);
			NavigationPage.SetHasBackButton(this, false);
			

			// Hidden when the setting is 0 or offline, so m_nRollCall 1 while offline still hides
			// it.
			if (App.mp.m_nRollCall == 0 || m_bOffline)
				btnRollCall.IsVisible = false;
			else
				btnRollCall.IsVisible = true;

			if (App.mp.m_nMultiClock == 0)
				btnMulti.IsVisible = false;
			else
				btnMulti.IsVisible = true;


			// Shown only online with a parsed version above 1038: 1039 shows it, 1038 hides it.
			if ((App.mp.Int32Parse(App.m_szServiceVer)) > 1038 && (m_bOffline == false))
			{
				btnClockingReport.IsVisible = true;
			}
			else
			{
				btnClockingReport.IsVisible = false;
			}
		}

public void BrandPage()
{
  lblCompany.Text = App.mp.m_szName;
  btnRollCall.BackgroundColor = Color.FromHex(App.mp.m_szColour);
  btnRollCall.TextColor = Color.FromHex(App.mp.m_szTextColour);

  btnMulti.BackgroundColor = Color.FromHex(App.mp.m_szColour);
  btnMulti.TextColor = Color.FromHex(App.mp.m_szTextColour);

  btnClockingReport.BackgroundColor = Color.FromHex(App.mp.m_szColour);
  btnClockingReport.TextColor = Color.FromHex(App.mp.m_szTextColour);

  btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
  btnBack.TextColor = Color.FromHex(App.mp.m_szTextColour);

}	
		void Back_Tapped (System.Object sender, System.EventArgs e)
		{
			// Goes to the first page of the stack, not the previous one.
			Navigation.PopToRootAsync();

		}
		
		void btnRollCall_Clicked(System.Object sender, System.EventArgs e)
		{
			Navigation.PushAsync(new rollcall());

		}

		void btnMulti_Clicked(System.Object sender, System.EventArgs e)
		{
			// Passes the offline flag on so multiclock runs in the same mode.
			Navigation.PushAsync(new multiclock(m_bOffline));

		}
		
		void btnClockingReport_Clicked(System.Object sender, EventArgs e)
		{
			Navigation.PushAsync(new clockingreport());
		}
	}
}
