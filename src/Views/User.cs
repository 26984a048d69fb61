using System.Collections.Generic;
using Microsoft.Maui.Controls.Xaml;

namespace MultiClockIn.Views;

/// <summary>
/// Permission3 is a leaf entry with a name, an integer ID and an integer state.
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public class Permission3
{
    public string Name = "";
    public int ID;
    public int State;
}
/// <summary>
/// Permission2 groups Permission3 entries under one name with an on or off state.
/// </summary>
public class Permission2
{
    public string Name = "";
    public bool State;
    public List<Permission3> JF = new List<Permission3>();
}

/// <summary>
/// The fields start as empty strings or empty lists, not null, and Password starts as "0".
/// </summary>
public class User
{
    public string Name = "";
    public int ID;
    public int DID;
    public string SETID = "";
    public string Online = "";
    public string Password = "0";

    public int CarePlans;
    public int RiskAssessments;

    public int HealthAssessments;

    public int BodyMap;
    public int SocialCare;
    public int Readings;

    public int StaffDetails;
    public int DCM;
    public int Rota;
    public int Evaluations;
    public int Messages;
    public int Optimised;
    public int Clients;

    public List<Permission2> Area = new List<Permission2>();
    public List<Permission3> JF = new List<Permission3>();
    public string szArea="";
    public string szJF = "";
}
