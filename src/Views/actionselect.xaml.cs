using System.Threading.Tasks;


namespace MultiClockIn.Views;

/// <summary>
/// What Show hands back: the button pressed and the ID of the client chosen ("" for none).
/// </summary>
public class aslRet
{
    /// <summary>
    /// Text of the button that closed the page: the save or cancel caption passed to Show, or a
    /// MyButton's szTag.
    /// </summary>
    public string reply = "";
    /// <summary>
    /// Column 1 of the chosen client row, or empty when the picker is on its placeholder entry.
    /// </summary>
    public string clientID = "";
}

/// <summary>
/// Button that carries its reply in szTag, like MySwitch carries its name.
/// </summary>
public class MyButton : Button
{
    public string szTag = "";
}

public partial class actionselect : ContentPage
{
    bool m_bOffline;
    /// <summary>
    /// Rows parsed from the server reply. Column 0 is the name shown in cbClients and column 1
    /// becomes clientID. Picker index i maps to row i-1 because index 0 is the placeholder.
    /// </summary>
    string[][] szClientRows;

    public actionselect(bool bOffline)
	{
        m_bOffline = bOffline;
        InitializeComponent();
        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        BackgroundColor = new Color(0,0,0,0.4f);
        string szClientQuery = "select a2.InternalAreasDescription + ' - ' + a1.CAREROOMSNAME as name, a2.InternalAreasSensor " +
            "from TEMPLATE_1005 as a1, TEMPLATE_40030 as a2 where " +
            "a1.CAREROOMSFORMERRESIDENT=0 and " +
            "a1.DOC_ID>0 and " +
            "a1.DOC_ID=a2.InternalAreasRefID " +
            "order by name";
        // The client list is requested once, at construction. A reply is passed to HandleReturn,
        // which fills the picker; a failure goes to HandleFail, which shows an alert.
        App.mp.CallServerFunctionRetryOff(this, "GetSQLData?TID=1005&szSQL=" + App.Encrypt(szClientQuery), false, this.HandleReturn, this.HandleFail, true, "Clients", m_bOffline);
    }

    public bool HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Server not found", "Close");
        return true;
    }


    public bool HandleReturn(string szIn)
    {
        // The raw reply is stored under "Clients" before it is parsed.
        Preferences.Default.Set("Clients", szIn);
        if (szIn != null)
        {
            cbClients.Items.Clear();
            cbClients.Items.Add("<Unassigned>");
            // The placeholder stays selected unless a row name matches the client name saved by
            // the last Show.
            cbClients.SelectedIndex = 0;

            szClientRows = App.mp.getReturnedRows(szIn);
            // Counting starts at 1 to skip the placeholder, so the third row lands at picker index
            // 3.
            int i = 1;
            string szSelectedName = "";
            if (Preferences.Default.ContainsKey("Client"))
            {
                szSelectedName = Preferences.Default.Get("Client", "");
            }
            foreach (string[] sz in szClientRows)
            {
                cbClients.Items.Add(sz[0]);
                // If names repeat, the last matching row is selected.
                if (szSelectedName == sz[0])
                {
                    cbClients.SelectedIndex = i;
                }
                i++;
            }
        }
        return true;
    }

    string m_ok = "";
    string m_cancel = "";
    string m_out = "";


    /// <summary>
    /// Pushes the page and returns a task that polls m_out every 200 ms on a worker thread. The
    /// task completes only after a tap handler sets the reply, and it then reads the picker
    /// selection.
    /// </summary>
    public static Task<aslRet> Show(string title, string description, string cancel, string ok, Page parent, bool bOffline)
    {
        actionselect asel = new actionselect( bOffline);
        parent.Navigation.PushAsync(asel);
        asel.Title = title;
        asel.btnSave.Text = ok;
        // An empty caption hides the button, so that reply cannot be produced.
        if (ok == "")
        {
            asel.btnSave.IsVisible = false;
        }
        asel.btnCancel.Text = cancel;
        if (cancel == "")
        {
            asel.btnCancel.IsVisible = false;
        }
        asel.m_ok = ok;
        asel.m_cancel = cancel;
        asel.Desc.Text = description;
        return Task.Run<aslRet>(() =>
        {
            while (asel.m_out == "")
            {
                Task.Delay(TimeSpan.FromMilliseconds(200)).Wait();
            }
            aslRet aret = new aslRet();
            // Index 0 (placeholder) and -1 (nothing selected) both mean no client.
            if (asel.cbClients.SelectedIndex <= 0)
            {
                aret.clientID = "";
                Preferences.Default.Set("Client", "<Unassigned>");
            }
            else
            {
                // For example, SelectedIndex 2 reads row 1, returning its column 1 and saving its
                // column 0 as the remembered client.
                aret.clientID = asel.szClientRows[asel.cbClients.SelectedIndex-1][1];
                Preferences.Default.Set("Client", asel.szClientRows[asel.cbClients.SelectedIndex-1][0]);
            }
            aret.reply = asel.m_out;
            return aret;
        });
    }

    public void BrandPage()
    {
        btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromHex(App.mp.m_szTextColour);

        btnSave.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnSave.TextColor = Color.FromHex(App.mp.m_szTextColour);

    }


    private void OnClicked(object sender, EventArgs e)
    {
        // The tapped button's szTag becomes the reply.
        m_out = ((MyButton)sender).szTag;
        Navigation.PopAsync();
    }

    void Save_Tapped(object sender, EventArgs e)
    {
        // m_out is set before the page is popped; the polling loop in Show ends once it is no
        // longer empty.
        m_out = m_ok;
        Navigation.PopAsync();
    }

    void Cancel_Tapped(object sender, EventArgs e)
    {
        m_out = m_cancel;
        Navigation.PopAsync();
    }
}
