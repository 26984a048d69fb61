using System.Collections.Generic;

namespace MultiClockIn.Views;

/// <summary>
/// A job function permission: a leaf entry with a name, an integer ID and an integer state.
/// </summary>
public class JobFunctionPermission
{
    public string Name = "";
    public int ID;
    public int State;
}
/// <summary>
/// An area permission groups job function permissions under one name with an on or off state.
/// </summary>
public class AreaPermission
{
    public string Name = "";
    public bool State;
    public List<JobFunctionPermission> JF = new List<JobFunctionPermission>();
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

    public List<AreaPermission> Area = new List<AreaPermission>();
    public List<JobFunctionPermission> JF = new List<JobFunctionPermission>();
    public string szArea="";
    public string szJF = "";
}
