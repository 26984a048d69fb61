/*
 * Login page that checks a typed user name and password against the user list the server returns,
 * then opens the main page. Each login path (the Login button, Enter in the password box, or the
 * confirmed off-line button) locks the inputs and asks the server for "GetVersion". HandleVer then
 * stores the version and requests the users matching the encrypted name, with HandleReturn as the
 * callback. HandleReturn parses the XML through GetData, which rebuilds the static UserRows and
 * refills App.mp.selectedAreas and selectedWorkGroups, then accepts the first matching user. Every
 * failure ends by showing an alert and unlocking the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.Xml.Linq;

namespace MultiClockIn.Views;

public partial class login : ContentPage
{
    /// <summary>
    /// Rebuilt from scratch by GetData on every user reply, with one entry per USER element. Being
    /// static, it is shared by every instance of this page.
    /// </summary>
    public static User[] UserRows;
    /// <summary>
    /// Passed to every server call and to the main page. It starts as the constructor argument and,
    /// once the off-line button is confirmed, stays true for the rest of this page's life.
    /// </summary>
    bool m_bOffline;
    public login(bool bOffline)
    {
        m_bOffline = bOffline;
        InitializeComponent();

        // BrandPage sets properties on named controls, so it has to run after InitializeComponent
        // has created them.
        BrandPage();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        // A saved "User" preference replaces the in-memory last user. Without it, the name box
        // shows whatever App.mp.m_szLastUser already holds.
        if (Preferences.Default.ContainsKey("User"))
        {
            App.mp.m_szLastUser = Preferences.Default.Get<string>("User","");
        }
        tbName.Text = App.mp.m_szLastUser;

        tbPassword.Completed += (sender, e) =>
        { // Activation of hardware keys may work differently on different platforms; this catches Enter in the password box
            // Same steps as Login_Tapped, and the two must be kept alike. The name, password and
            // login button stay locked until HandleFail or HandleReturn unlocks them.
            App.mp.m_szLastUser = tbName.Text;
            tbName.IsEnabled = false;
            tbPassword.IsEnabled = false;
            btnLogin.IsEnabled = false;
            App.mp.CallServerFunctionRetryOff(this, "GetVersion", false, HandleVer, HandleFail, true, "Version", m_bOffline);
        };
    }
    /// <summary>
    /// Colours are hex strings from App.mp parsed with Color.FromHex. The off-line button gets only
    /// the background colour, so its text colour keeps its XAML value.
    /// </summary>
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnBack.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnBack.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnLogin.BackgroundColor = Color.FromHex(App.mp.m_szColour);
        btnLogin.TextColor = Color.FromHex(App.mp.m_szTextColour);
        btnLoginOffline.BackgroundColor = Color.FromHex(App.mp.m_szColour);
    }

    void Back_Tapped(System.Object sender, System.EventArgs e)
    {
        Navigation.PopAsync();
    }
    /// <summary>
    /// Tries two stored formats in turn. First the stored value is decrypted, trailing NUL
    /// characters are stripped and it is compared with the trimmed input, but only when the input
    /// is longer than 8 characters. Any exception from Decrypt is swallowed so the second format is
    /// still tried.
    /// </summary>
    private bool checkPassword(string txtPassword, string dbPassword)
    {
        if (txtPassword != null)
        {
            txtPassword = txtPassword.Trim();
        }
        else
        {
            txtPassword = "";

        }

        //Try new password
        try
        {
            string x = App.mp.Decrypt(dbPassword);
            if (txtPassword.Length > 8 && txtPassword == x.TrimEnd('\0'))
            {
                return true;
            }
        }
        catch
        { }

        //Old security if new fails
        int iTotal = 0;
        // Second format: a sum of each character code times its 1-based position, compared as text
        // with the stored value. For example "ab" gives 97*1 + 98*2 = 293, which matches a stored
        // "293". Null or empty input gives 0.
        for (int i = 0; i < txtPassword.Length; i++)
        {
            char c = txtPassword[i];
            iTotal += (int)c * (i + 1);
        }
        if (iTotal.ToString() == dbPassword)
        { return true; }

        return false;
    }
    public void SetMainPage()
    {
        // The login page stays under the main page on the navigation stack. The off-line flag
        // travels with the main page.
        Navigation.PushAsync(new main(m_bOffline) { Title = "Home", IconImageSource = "tab_feed.png" });
    }
    void Login_Tapped(System.Object sender, System.EventArgs e)
    {
        App.mp.m_szLastUser = tbName.Text;
        tbName.IsEnabled = false;
        tbPassword.IsEnabled = false;
        btnLogin.IsEnabled = false;
        // Starts the chain GetVersion → HandleVer → user lookup → HandleReturn. HandleFail runs if
        // the server cannot be reached.
        App.mp.CallServerFunctionRetryOff(this, "GetVersion", false, HandleVer, HandleFail, true, "Version", m_bOffline);
    }
    async void LoginOffline_Tapped(System.Object sender, System.EventArgs e)
    {
        // Only the exact string "Cancel" stops the login; "OK" or any other result carries on in
        // off-line mode.
        string szPress = await Application.Current.MainPage.DisplayActionSheet("Off-line mode may not show the latest data. Continue?", "Cancel", "OK");
        if (szPress == "Cancel")
        {
            return;
        }
        // Stays set after this call, so later Login taps from this page also go off-line.
        m_bOffline = true;
        App.mp.m_szLastUser = tbName.Text;
        tbName.IsEnabled = false;
        tbPassword.IsEnabled = false;
        btnLogin.IsEnabled = false;
        App.mp.CallServerFunctionRetryOff(this, "GetVersion", false, HandleVer, HandleFail, true, "Version", m_bOffline);
    }
    /// <summary>
    /// The version is the text between the first two ";;;" markers. For "x;;;2.1;;;y": l = 1, the
    /// search restarts at 4, l2 = 7, and Substring(4, 7-1-3) gives "2.1".
    /// </summary>
    public bool HandleVer(string szIn)
    {
        if (szIn != null)
        {
            int l = szIn.IndexOf(";;;");
            if (l >= 0)
            {
                int l2 = szIn.IndexOf(";;;", l + 3);
                if (l2 >= 0)
                {
                    szIn = szIn.Substring(l + 3, l2 - l - 3);
                    App.m_szServiceVer = szIn;
                    Preferences.Default.Set<string>("Ver", App.m_szServiceVer);
                    // The typed name goes to the server in encrypted form, and the reply is
                    // handled by HandleReturn.
                    App.mp.CallServerFunctionRetryOff(this, "W8NFCUsersByName?szName=" + App.Encrypt(tbName.Text), false, HandleReturn, HandleFail, true, "Users", m_bOffline);
                    return true;
                }
            }
        }
        // A null reply, or one without both markers, goes down the "not recognised" path, so a bad
        // version reply shows the same alert as wrong credentials.
        return HandleReturn(null);
    }
    public bool HandleFail(FailData fd)
    {
        // The alert is not awaited, so the inputs are unlocked at once rather than when the alert
        // closes.
        DisplayAlert("Communications Problem", "Server not found", "Close");
        tbName.IsEnabled = true;
        tbPassword.IsEnabled = true;
        btnLogin.IsEnabled = true;
        return true;
    }
    public bool HandleReturn(string szIn)
    {
        if (szIn != null)
        {
            string szXml = szIn;
            // Everything after the closing USERS tag is cut off before parsing. If "</USERS>"
            // starts at index 100, the first 108 characters are kept, since the tag is 8 long.
            int l2 = szXml.IndexOf("</USERS>");
            if (l2 != -1)
            {
                szXml = szXml.Substring(0, l2 + 8);
                // XDocument.Parse throws on malformed XML, and this method has no handler for it,
                // so the exception reaches the caller.
                XDocument xDocument = XDocument.Parse(szXml);
                GetData(xDocument);
                if (UserRows != null)
                {
                    for (int i = 0; i < UserRows.Length; i++)
                    {
                        // Names are compared after ToLower, so case does not matter. When several
                        // rows match, the first in document order whose password passes wins.
                        if (UserRows[i].Name.ToLower() == tbName.Text.ToLower() && checkPassword(tbPassword.Text, UserRows[i].Password))
                        {
                            // DID becomes the log ID and ID becomes the user ID. The saved name is
                            // the server's spelling, not the typed one.
                            App.mp.szLogID = UserRows[i].DID.ToString();
                            App.mp.szUserID = UserRows[i].ID.ToString();
                            App.mp.m_szLastUser = UserRows[i].Name;

                            Preferences.Default.Set<string>("User", UserRows[i].Name);
                            tbPassword.Text = "";
                            Waiter.start();
                            // After a successful login the inputs stay locked; only the failure
                            // paths unlock them.
                            tbName.IsEnabled = false;
                            tbPassword.IsEnabled = false;
                            btnLogin.IsEnabled = false;
                            SetMainPage();
                            return true;
                        }
                    }
                }
            }
        }
        // Shared end for a null reply, a missing USERS end tag, no users, and no name and password
        // match.
        DisplayAlert("Password Authority", "Either your username or password has not been recognised - Please check your details are correct and try again", "OK");
        tbName.IsEnabled = true;
        tbPassword.IsEnabled = true;
        btnLogin.IsEnabled = true;
        return true;
    }
    /// <summary>
    /// Any failure turns into 0, including null, empty, non-numeric and out-of-range text, so 0
    /// also stands for "missing" in the callers.
    /// </summary>
    private int Int32Parse(string szIn)
    {
        try
        { return int.Parse(szIn); }
        catch
        { return 0; }
    }
    /// <summary>
    /// Makes three passes over the same element sequence: it counts USER elements, fills one User
    /// per USER from its attributes, then copies permissions from each SET into the users listed
    /// for it. The shared selected lists are cleared first, so only this reply's permissions remain
    /// in them.
    /// </summary>
    private void GetData(XDocument xd)
    {
        App.mp.selectedAreas.Clear();
        App.mp.selectedWorkGroups.Clear();
        List<string> vAreaOrder = new List<string>();
        int iPermissions = 0;
        // ElementAt(0) is the root element, and its Descendants are elements at every depth below
        // it, not just its children. The query is lazy and is re-run by each of the three loops.
        IEnumerable<XNode> nodes =
        xd.Descendants().ElementAt(0).Descendants();

        int i = 0;
        foreach (XNode xx in nodes)
        {
            if (((XElement)xx).Name == "USER") { i++; }
        }

        // The array is sized to the exact USER count so the second pass fills every slot. With no
        // USER elements it is empty and HandleReturn finds no match.
        UserRows = new User[i];

        i = 0;
        foreach (XElement xx in nodes)
        {
            if (xx.Name == "USER")
            {
                User u = new User();
                UserRows[i] = u;
                // Attribute names are matched case-sensitively, "Online" included. Other
                // attributes are ignored, and a non-numeric ID or DID becomes 0.
                foreach (XAttribute xa in xx.Attributes())
                {
                    if (xa.Name == "NAME")
                    {
                        UserRows[i].Name = xa.Value;

                        //Sort Area
                        bool bAdded = false;
                        // Inserts the name before the first entry that sorts after it, using
                        // culture-aware CompareTo, so the list stays ascending. For example, "Bob"
                        // goes into ["Ann","Cat"] at index 1.
                        for (int y = 0; y < vAreaOrder.Count; y++)
                        {
                            if (UserRows[i].Name.CompareTo(vAreaOrder[y]) < 0)
                            {
                                vAreaOrder.Insert(y, xa.Value);
                                bAdded = true;
                                break;
                            }
                        }
                        if (!bAdded)
                        {
                            vAreaOrder.Add(xa.Value);
                        }
                        iPermissions++;
                    }
                    else
                  if (xa.Name == "PASSWORD")
                    {
                        UserRows[i].Password = xa.Value;
                    }
                    else
              if (xa.Name == "ID")
                    {
                        UserRows[i].ID = Int32Parse(xa.Value);
                    }
                    else
                  if (xa.Name == "SETID")
                    {
                        UserRows[i].SETID = xa.Value;
                    }
                    else
                  if (xa.Name == "DID")
                    {
                        UserRows[i].DID = Int32Parse(xa.Value);
                    }
                    else
                  if (xa.Name == "Online")
                    {
                        UserRows[i].Online = xa.Value;
                    }
                }
                i++;
            }
        }
        // A user gets a SET's permissions when any entry of the user's comma-separated SETID
        // equals the SET's ID as a number. int.Parse allows surrounding spaces, so "3, 5" matches
        // ID 5. Text that does not parse counts as 0 on both sides.
        foreach (XElement el in nodes)
        {
            if (el.Name == "SET")
            {
                foreach (XAttribute xa in el.Attributes())
                {
                    if (xa.Name == "ID")
                    {
                        string szID = xa.Value;
                        for (int i2 = 0; i2 < UserRows.Length; i2++)
                        {
                            string[] szArray = UserRows[i2].SETID.Split(',');
                            for (int i3 = 0; i3 < szArray.Length; i3++)
                            {
                                if (Int32Parse(szArray[i3]) == Int32Parse(szID))
                                {
                                    // Descendants reaches every depth, so a JOBFUNCTION nested
                                    // inside an AREA is seen both by the AREA branch and by the
                                    // user-level JOBFUNCTION branch below.
                                    foreach (XElement el3 in el.Descendants())
                                    {//areas and workgroups

                                        if (el3.Name == "AREA")
                                        {
                                            foreach (XElement el4 in el3.Descendants())
                                            {//areas permissions
                                                // This also visits PERMISSION elements nested under
                                                // a JOBFUNCTION inside the area, because
                                                // el3.Descendants is not limited to children.
                                                if (el4.Name == "PERMISSION")
                                                {
                                                    string szName = "", szValue = "";
                                                    foreach (XAttribute xa2 in el4.Attributes())
                                                    {
                                                        if (xa2.Name == "NAME") { szName = xa2.Value; }
                                                        if (xa2.Name == "VALUE") { szValue = xa2.Value; }
                                                    }
                                                    //Area
                                                    bool bFound = false;
                                                    // The first permission seen with a given name wins
                                                    // for each user, so a later SET cannot change an
                                                    // area that is already present.
                                                    for (int i4 = 0; i4 < UserRows[i2].Area.Count; i4++)
                                                    { if (UserRows[i2].Area[i4].Name == szName) { bFound = true; } }
                                                    if (!bFound)
                                                    {
                                                        AreaPermission p = new AreaPermission();
                                                        UserRows[i2].Area.Add(p);
                                                        p.Name = szName;
                                                        // Only a value that reads "true" after trimming and
                                                        // lowering grants the area; anything else, including
                                                        // a missing VALUE, is false.
                                                        if (szValue.ToLower().Trim() == "true")
                                                        {
                                                            p.State = true;

                                                            // With no base areas, every granted area is
                                                            // selected. Otherwise only granted areas that are
                                                            // also base areas are selected. For example, base
                                                            // ["North"] with "North" and "South" granted gives
                                                            // ["North"]. Both branches skip names already in the
                                                            // list.
                                                            if (App.mp.selectedBaseAreas.Count == 0)
                                                            {
                                                                bool haveArea = false;
                                                                foreach (string s in App.mp.selectedAreas)
                                                                {
                                                                    if (s == szName)
                                                                    {
                                                                        haveArea = true;
                                                                        break;
                                                                    }
                                                                }
                                                                if (!haveArea)
                                                                    App.mp.selectedAreas.Add(szName);
                                                            }

                                                            foreach (string s in App.mp.selectedBaseAreas)
                                                            {
                                                                if (s == szName)
                                                                {
                                                                    bool haveArea = false;
                                                                    foreach (string s2 in App.mp.selectedAreas)
                                                                    {
                                                                        if (s2 == szName)
                                                                        {
                                                                            haveArea = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                    if (!haveArea)
                                                                        App.mp.selectedAreas.Add(szName);
                                                                }
                                                            }


                                                        }
                                                        else
                                                        {
                                                            p.State = false;
                                                        }

                                                        //workgroups
                                                        foreach (XElement el5 in el4.Descendants())
                                                        {
                                                            if (el5.Name == "JOBFUNCTION")
                                                            {
                                                                foreach (XElement el6 in el5.Descendants())
                                                                {//workgroup permissions
                                                                    if (el6.Name == "PERMISSION")
                                                                    {
                                                                        string szName2 = "", szValue2 = "", szID2 = "";
                                                                        foreach (XAttribute xa2 in el6.Attributes())
                                                                        {
                                                                            if (xa2.Name == "NAME") { szName2 = xa2.Value; }
                                                                            if (xa2.Name == "VALUE") { szValue2 = xa2.Value; }
                                                                            if (xa2.Name == "ID") { szID2 = xa2.Value; }
                                                                        }

                                                                        bool bFound2 = false;
                                                                        for (int i4 = 0; i4 < p.JF.Count; i4++)
                                                                        { if (p.JF[i4].Name == szName2) { bFound2 = true; } }
                                                                        if (!bFound2)
                                                                        {
                                                                            JobFunctionPermission p2 = new JobFunctionPermission();
                                                                            p.JF.Add(p2);
                                                                            p2.Name = szName2;
                                                                            p2.State = Int32Parse(szValue2);
                                                                            p2.ID = Int32Parse(szID2);

                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // User-level job functions. Here a numeric State above 0
                                        // counts as granted, unlike areas, which use the "true"
                                        // text.
                                        if (el3.Name == "JOBFUNCTION")
                                        {
                                            foreach (XElement el6 in el3.Descendants())
                                            {
                                                if (el6.Name == "PERMISSION")
                                                {
                                                    string szName2 = "", szValue2 = "", szID2 = "";
                                                    foreach (XAttribute xa2 in el6.Attributes())
                                                    {
                                                        if (xa2.Name == "NAME") { szName2 = xa2.Value; }
                                                        if (xa2.Name == "VALUE") { szValue2 = xa2.Value; }
                                                        if (xa2.Name == "ID") { szID2 = xa2.Value; }
                                                    }

                                                    bool bFound2 = false;
                                                    for (int i4 = 0; i4 < UserRows[i2].JF.Count; i4++)
                                                    { if (UserRows[i2].JF[i4].Name == szName2) { bFound2 = true; } }
                                                    if (!bFound2)
                                                    {
                                                        JobFunctionPermission p2 = new JobFunctionPermission();
                                                        UserRows[i2].JF.Add(p2);
                                                        p2.Name = szName2;
                                                        p2.State = Int32Parse(szValue2);
                                                        p2.ID = Int32Parse(szID2);


                                                        if (p2.State > 0)
                                                        {
                                                            //workgroups	
                                                            if (App.mp.selectedBaseWorkGroups.Count == 0)
                                                            {
                                                                bool haveWorkgroup = false;
                                                                foreach (string s in App.mp.selectedWorkGroups)
                                                                {
                                                                    if (s == szName2)
                                                                    {
                                                                        haveWorkgroup = true;
                                                                        break;
                                                                    }
                                                                }
                                                                if (!haveWorkgroup)
                                                                    App.mp.selectedWorkGroups.Add(szName2);

                                                            }

                                                            foreach (string s in App.mp.selectedBaseWorkGroups)
                                                            {
                                                                if (s == szName2)
                                                                {
                                                                    bool haveWorkgroup = false;
                                                                    foreach (string s2 in App.mp.selectedWorkGroups)
                                                                    {
                                                                        if (s2 == szName2)
                                                                        {
                                                                            haveWorkgroup = true;
                                                                            break;
                                                                        }
                                                                    }
                                                                    if (!haveWorkgroup)
                                                                        App.mp.selectedWorkGroups.Add(szName2);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Maps fixed permission names onto the user's numeric
                                        // fields. Unknown names are ignored. There is no
                                        // de-duplication here, so a later PERMISSION with the same
                                        // name overwrites an earlier one.
                                        if (el3.Name == "PDA")
                                        {
                                            foreach (XElement el6 in el3.Descendants())
                                            {
                                                if (el6.Name == "PERMISSION")
                                                {
                                                    string szName2 = "", szValue2 = "";
                                                    foreach (XAttribute xa2 in el6.Attributes())
                                                    {
                                                        if (xa2.Name == "NAME") { szName2 = xa2.Value; }
                                                        if (xa2.Name == "VALUE") { szValue2 = xa2.Value; }
                                                    }
                                                    if (szName2 == "Care Plans") { UserRows[i2].CarePlans = Int32Parse(szValue2); }
                                                    if (szName2 == "Risk Assessments") { UserRows[i2].RiskAssessments = Int32Parse(szValue2); }
                                                    if (szName2 == "Health Assessments") { UserRows[i2].HealthAssessments = Int32Parse(szValue2); }
                                                    if (szName2 == "Body Map") { UserRows[i2].BodyMap = Int32Parse(szValue2); }
                                                    if (szName2 == "Social Care") { UserRows[i2].SocialCare = Int32Parse(szValue2); }
                                                    if (szName2 == "Readings") { UserRows[i2].Readings = Int32Parse(szValue2); }
                                                    if (szName2 == "Staff Details") { UserRows[i2].StaffDetails = Int32Parse(szValue2); }
                                                    if (szName2 == "DCM") { UserRows[i2].DCM = Int32Parse(szValue2); }
                                                    if (szName2 == "Rota") { UserRows[i2].Rota = Int32Parse(szValue2); }
                                                    if (szName2 == "Evaluations") { UserRows[i2].Evaluations = Int32Parse(szValue2); }
                                                    if (szName2 == "Messages") { UserRows[i2].Messages = Int32Parse(szValue2); }
                                                    if (szName2 == "Optimised") { UserRows[i2].Optimised = Int32Parse(szValue2); }
                                                    if (szName2 == "Clients") { UserRows[i2].Clients = Int32Parse(szValue2); }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
