/*
 * Brands a start page from settings held in App.mp, shows whether attendance records are waiting
 * in App.fds, and offers login and a retry-upload action. The constructor publishes the instance
 * through the static ip and App.ip, applies branding, starts Waiter.run on a background task and
 * writes the normal status. After a two-second pause it opens the settings page if no server is
 * set. ActivityOccurred stamps m_dtLastAction and, when m_bLogOut is set, returns navigation to
 * the root page.
 */
namespace MultiClockIn.Views;

public partial class home : ContentPage
{

   public bool m_bLogOut;
   /// <summary>
   /// Assigned in the constructor, so it points at the most recently built home page.
   /// </summary>
   public static home ip;

   public home()
	{	
      InitializeComponent();

      ip = this;
      App.ip = this;

      BrandPage();

      NavigationPage.SetHasNavigationBar(this, false);
      NavigationPage.SetHasBackButton(this, false);
      m_bLogOut = false;

      // Waiter.run runs on its own task, so the constructor does not wait for it.
      Task.Factory.StartNew(new Action(Waiter.run));

      WriteMessage(0);

      import();
   }    


   private async void import()
   {
      // This pauses the screen hopefully for 2 seconds
      await Task.Delay(2000);                                       

      // An empty server string means not configured, so settings is pushed on top of this page.
      if (App.mp.m_szServer == "")
         await Navigation.PushAsync(new settings());    
   }

   public ImageSource LoadImage()
   {
      // Strings of three characters or fewer count as no image, and the null result makes
      // BrandPage hide img.
      if (App.mp.m_szfrontimage.Length > 3)
      {
         string base64String = App.mp.m_szfrontimage;
         byte[] imageBytes = Convert.FromBase64String(base64String);
         // The stream factory builds a fresh MemoryStream over the same decoded bytes on each
         // call.
         return ImageSource.FromStream(() => new MemoryStream(imageBytes));
      }
      else
      {
         return null;
      }
   }


   public void BrandPage()
   {
      lblCompany.Text = App.mp.m_szName;
      btnLogin.BackgroundColor = Color.FromHex(App.mp.m_szColour);
      btnLogin.TextColor = Color.FromHex(App.mp.m_szTextColour);

      if (LoadImage() != null)
      {
         img.Source = LoadImage();
         img.IsVisible = true;
      }
      else
         img.IsVisible = false;

      // The front text follows the same rule: more than three characters or it is hidden.
      if (App.mp.m_szfronttext.Length > 3)
      {
         lblText.Text = App.mp.m_szfronttext;
         lblText.IsVisible = true;
      }
      else
         lblText.IsVisible = false;

   }

   private void Login_Tapped(object sender, EventArgs e)
   {
      Navigation.PushAsync(new Views.login(false));
   }



   public void ActivityOccurred()
   {

      // Only an activity that follows a raised logout flag pops to the root, and the flag is
      // cleared so later activity does not pop again.
      if ( m_bLogOut == true )
      { 
         Navigation.PopToRootAsync();
         m_bLogOut = false;
      }

      m_dtLastAction = DateTime.Now;

   }

   public DateTime m_dtLastAction = DateTime.Now;

   public void WriteMessage(int newMessage)
   {

      // Zero selects the settled status and any other value the yellow upload-in-progress status.
      // With three stored records, both indicators turn red and the button reads "Attendance
      // records stored in app = 3".
      if (newMessage == 0)
      {
         // good message

         if (App.fds.Count > 0)
         {
            iMessage1.BackgroundColor = Colors.Red;
            btnMessage.Text = "Attendance records stored in app = " + App.fds.Count;
            iMessage2.BackgroundColor = Colors.Red;
            lblMessage.IsVisible = false;
            btnMessage.IsVisible = true;
         }
         else
         {
            iMessage1.BackgroundColor = Colors.Green;
            lblMessage.Text = "No attendance records to upload";
            iMessage2.BackgroundColor = Colors.Green;
            lblMessage.IsVisible = true;
            btnMessage.IsVisible = false;
         }
      }
      else
      {
         // message for loading or checking up on fail send data

         iMessage1.BackgroundColor = Colors.Yellow;

         if (App.fds.Count > 0)
         {
            lblMessage.Text = "Attendance records stored in app. Attempting upload";
         }
         else
         {
            lblMessage.Text = "Attendance records stored in app. Attempting upload";
         }
         iMessage2.BackgroundColor = Colors.Yellow;
         lblMessage.IsVisible = true;
         btnMessage.IsVisible = false;
      }

   }

   private void Download_Tapped(object sender, EventArgs e)
   {
      // The yellow status is shown before the stored records are reloaded and sent again.
      WriteMessage(1);
      App.mp.LoadFailData();
      App.mp.SendFailData();
   }

}
