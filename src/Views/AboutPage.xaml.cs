/*
 * Brands the page from App.mp with the company name, version and colours, hides the navigation
 * bar, and leads to the settings page through a PIN prompt.
 */
namespace MultiClockIn.Views;

public partial class AboutPage : ContentPage
{
	public AboutPage()
	{
		InitializeComponent();

		BrandPage();

		NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);
	}

	public void BrandPage()
	{
		lblCompany.Text = App.mp.m_szName;
		lblVersion.Text = "Version " + App.mp.m_szID;
		btnSettings.BackgroundColor = Color.FromHex(App.mp.m_szColour);
		btnSettings.TextColor = Color.FromHex(App.mp.m_szTextColour);
	}

	/// <summary>
	/// Settings open only behind the supervisor PIN.
	/// </summary>
	private async void Settings_Tapped(object sender, EventArgs e)
	{
		string szPIN = await DisplayPromptAsync("Settings", "Enter the supervisor PIN", "OK", "Cancel");
		// DisplayPromptAsync gives null on Cancel, so Cancel returns without the wrong-PIN alert;
		// OK on an empty box gives an empty string, which is compared like any other PIN.
		if (szPIN == null)
			return;
		if (szPIN == App.mp.m_szPIN)
			await Navigation.PushAsync(new settings());
		else
			await DisplayAlert("Settings", "The PIN is not correct", "OK");
	}
}
