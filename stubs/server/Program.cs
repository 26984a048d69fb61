// The web service stand-in (not the app): answers each GPSService function the app calls from
// its own SQLite tables, in the app's encoding.
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--version 1040]
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var web = builder.Build();
string version = builder.Configuration["version"] ?? "1040";

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
using (var seed = db.CreateCommand())
{
	seed.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
	seed.ExecuteNonQuery();
}

web.MapPost("/GPSService/Service1.asmx/{function}", async (string function, HttpRequest request) =>
{
	if (!function.EndsWith("IncludeProject")) return Results.StatusCode(500);
	var form = await request.ReadFormAsync();
	string Plain(string name) => form[name].ToString();
	string Secret(string name) => Crypto.Decrypt(form[name].ToString());
	string reply;
	try
	{
		lock (db)
		{
			var s = new Service(db);
			reply = function[..^"IncludeProject".Length] switch
			{
				"GetVersion" => ";;;" + version + ";;;",
				"W8NFCUsersByName" => s.Users(Secret("szName")),
				"GetSQLData" => s.SqlData(Secret("szSQL")),
				"ClockedInStaff2" => s.StaffList(Secret("mode"), Secret("criteria")),
				"ClockInStaff3" => s.Clock(Secret("staff"), Plain("dirn"), Secret("dt"), Secret("mode"), Secret("criteria"), Secret("ClientID")),
				"ClockingReportsAndTotals" => s.Report(Plain("from"), Plain("to"), Plain("zero") == "1"),
				"AttendanceInformation" => s.Attendance(Secret("ID"), Secret("mode"), Secret("criteria"), false),
				"AttendanceInformationByDepartment" => s.Attendance(Secret("ID"), Secret("mode"), Secret("criteria"), true),
				"VisitorInformation" => s.Visitors(Secret("ID"), Secret("mode"), Secret("criteria")),
				"VisitorInformationNoID" => s.VisitorsNoID(Secret("ID")),
				"GetLocations" => s.Rows("SELECT ID, DESCRIPTION FROM Locations ORDER BY ID"),
				"GetJobFunctions" => s.Rows("SELECT NAME FROM JobFunctions ORDER BY NAME"),
				"GetAreas" => s.Rows("SELECT NAME FROM Areas ORDER BY NAME"),
				_ => null
			};
		}
	}
	catch (Exception e)
	{
		Console.Error.WriteLine(function + ": " + e.Message);
		return Results.StatusCode(500);
	}
	if (reply == null) return Results.StatusCode(500);
	return Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">;;;" + Crypto.Encrypt(reply) + ";;;</string>", "text/xml");
});

web.Run();

/// <summary>The app's encoding: AES-256-ECB with the app's key, zero padded, upper-case hex.</summary>
static class Crypto
{
	static Aes Make()
	{
		var aes = Aes.Create();
		aes.Key = Encoding.ASCII.GetBytes("12345678123456781234567812345678");
		return aes;
	}

	public static string Encrypt(string text)
	{
		byte[] data = Encoding.UTF8.GetBytes(text);
		using var aes = Make();
		return Convert.ToHexString(aes.EncryptEcb(data, PaddingMode.Zeros));
	}

	public static string Decrypt(string hex)
	{
		if (string.IsNullOrEmpty(hex)) return "";
		using var aes = Make();
		return Encoding.Latin1.GetString(aes.DecryptEcb(Convert.FromHexString(hex), PaddingMode.Zeros)).TrimEnd('\0');
	}
}

/// <summary>The functions, each over the tables of seed.sql.</summary>
class Service
{
	readonly SqliteConnection m_db;
	public Service(SqliteConnection db) { m_db = db; }

	SqliteCommand Command(string sql, params object[] values)
	{
		var cmd = m_db.CreateCommand();
		cmd.CommandText = sql;
		for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
		return cmd;
	}

	List<string[]> Query(string sql, params object[] values)
	{
		var rows = new List<string[]>();
		using var cmd = Command(sql, values);
		using var r = cmd.ExecuteReader();
		while (r.Read())
			rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
		return rows;
	}

	void Execute(string sql, params object[] values)
	{
		using var cmd = Command(sql, values);
		cmd.ExecuteNonQuery();
	}

	static string Join(IEnumerable<string[]> rows) => string.Concat(rows.Select(r => string.Join(":::", r) + ";;;"));

	public string Rows(string sql) => Join(Query(sql));

	static string X(string s) => System.Security.SecurityElement.Escape(s);

	public string Users(string name)
	{
		var sb = new StringBuilder("<USERS>");
		var sets = new SortedSet<int>();
		foreach (var u in Query("SELECT NAME, PASSWORD, ID, SETID, DID, Online FROM Users WHERE lower(NAME) = lower($p0)", name))
		{
			sb.Append($"<USER NAME=\"{X(u[0])}\" PASSWORD=\"{X(u[1])}\" ID=\"{u[2]}\" SETID=\"{u[3]}\" DID=\"{u[4]}\" Online=\"{u[5]}\"/>");
			foreach (string id in u[3].Split(',')) if (int.TryParse(id, out int n)) sets.Add(n);
		}
		foreach (int set in sets)
		{
			sb.Append($"<SET ID=\"{set}\"><AREA>");
			foreach (var a in Query("SELECT AREA, VALUE FROM SetAreas WHERE SETID = $p0", set))
			{
				sb.Append($"<PERMISSION NAME=\"{X(a[0])}\" VALUE=\"{a[1]}\"><JOBFUNCTION>");
				foreach (var j in Query("SELECT s.JOBFUNCTION, s.VALUE, j.ID FROM SetAreaJobFunctions s JOIN JobFunctions j ON j.NAME = s.JOBFUNCTION WHERE s.SETID = $p0 AND s.AREA = $p1", set, a[0]))
					sb.Append($"<PERMISSION NAME=\"{X(j[0])}\" VALUE=\"{j[1]}\" ID=\"{j[2]}\"/>");
				sb.Append("</JOBFUNCTION></PERMISSION>");
			}
			sb.Append("</AREA><JOBFUNCTION>");
			foreach (var j in Query("SELECT s.JOBFUNCTION, s.VALUE, j.ID FROM SetJobFunctions s JOIN JobFunctions j ON j.NAME = s.JOBFUNCTION WHERE s.SETID = $p0", set))
				sb.Append($"<PERMISSION NAME=\"{X(j[0])}\" VALUE=\"{j[1]}\" ID=\"{j[2]}\"/>");
			sb.Append("</JOBFUNCTION><PDA>");
			foreach (var p in Query("SELECT NAME, VALUE FROM SetPDA WHERE SETID = $p0", set))
				sb.Append($"<PERMISSION NAME=\"{X(p[0])}\" VALUE=\"{p[1]}\"/>");
			sb.Append("</PDA></SET>");
		}
		return sb.Append("</USERS>").ToString();
	}

	/// <summary>Runs the app's own SQL; SQL Server joins strings with +, SQLite with ||.</summary>
	public string SqlData(string sql)
	{
		var sb = new StringBuilder();
		bool quoted = false;
		foreach (char c in sql)
		{
			if (c == '\'') quoted = !quoted;
			// Every + outside single quotes becomes ||, numeric addition included, so 1+1, which
			// is 2 on SQL Server, gives the text 11 here.
			sb.Append(c == '+' && !quoted ? "||" : c.ToString());
		}
		return Join(Query(sb.ToString()));
	}

	/// <summary>Criteria come as 'A','B'; zzzzzzzzzz or nothing means none chosen, so no filter.</summary>
	static List<string> Criteria(string criteria) =>
		criteria.Split(',').Select(c => c.Trim().Trim('\'')).Where(c => c != "" && c != "zzzzzzzzzz").ToList();

	/// <summary>A WHERE clause for the staff of the mode's list (0 areas, 1 work groups, 2 locations where allowed).</summary>
	static string Filter(string mode, List<string> list, bool locations, List<object> values)
	{
		string column = mode switch { "0" => "s.AREA", "1" => "s.JOBFUNCTION", "2" when locations => "s.LOCATIONID", _ => null };
		if (column == null || list.Count == 0) return "1=1";
		var names = list.Select(c => { values.Add(c); return "$p" + (values.Count - 1); });
		return column + " IN (" + string.Join(",", names) + ")";
	}

	const string LastClocking = "(SELECT c.ID FROM Clockings c WHERE c.STAFFID = s.ID ORDER BY c.DT DESC, c.ID DESC LIMIT 1)";

	public string StaffList(string mode, string criteria)
	{
		var values = new List<object>();
		string where = Filter(mode, Criteria(criteria), false, values);
		return Join(Query("SELECT s.NAME, s.ID, COALESCE(c.DIRN, 'Out'), COALESCE(c.DT, '') FROM Staff s " +
			"LEFT JOIN Clockings c ON c.ID = " + LastClocking + " WHERE " + where + " ORDER BY s.NAME", values.ToArray()));
	}

	public string Clock(string staff, string dirn, string dt, string mode, string criteria, string clientID)
	{
		foreach (string id in staff.Split(":::", StringSplitOptions.RemoveEmptyEntries))
			Execute("INSERT INTO Clockings (STAFFID, DIRN, DT, CLIENTID) VALUES ($p0, $p1, $p2, $p3)", id, dirn, dt, clientID);
		return StaffList(mode, criteria);
	}

	public string Report(string from, string to, bool zero)
	{
		DateTime start = DateTime.Parse(from, CultureInfo.InvariantCulture).Date;
		DateTime end = DateTime.Parse(to, CultureInfo.InvariantCulture).Date.AddDays(1);
		var sb = new StringBuilder("<html><body><table><tr><td Column=\"Column\">Name</td><td Column=\"Column\">Clockings</td><td Column=\"Column\">Hours</td></tr>");
		foreach (var s in Query("SELECT ID, NAME FROM Staff ORDER BY NAME"))
		{
			var clockings = Query("SELECT DIRN, DT FROM Clockings WHERE STAFFID = $p0 AND DT >= $p1 AND DT < $p2 ORDER BY DT",
				s[0], start.ToString("yyyy-MM-dd HH:mm:ss"), end.ToString("yyyy-MM-dd HH:mm:ss"));
			if (clockings.Count == 0 && !zero) continue;
			double hours = 0;
			DateTime? since = null;
			foreach (var c in clockings)
			{
				DateTime t = DateTime.Parse(c[1], CultureInfo.InvariantCulture);
				if (c[0] == "In") since ??= t;
				else if (since != null) { hours += (t - since.Value).TotalHours; since = null; }
			}
			string list = string.Join(", ", clockings.Select(c => DateTime.Parse(c[1], CultureInfo.InvariantCulture).ToString("dd/MM HH:mm") + " " + c[0]));
			sb.Append($"<tr ID=\"{s[0]}\"><td>{X(s[1])}</td><td>{list}</td><td>{hours.ToString("0.00", CultureInfo.InvariantCulture)}</td></tr>");
		}
		return sb.Append("</table></body></html>").ToString();
	}

	public string Attendance(string id, string mode, string criteria, bool department)
	{
		if (id != "0" && id != "")
			Execute("UPDATE Clockings SET CONFIRMED = 1 WHERE ID = (SELECT ID FROM Clockings WHERE STAFFID = $p0 ORDER BY DT DESC, ID DESC LIMIT 1)", id);
		var values = new List<object>();
		string where = Filter(mode, Criteria(criteria), true, values);
		return Join(Query("SELECT s.ID, s.NAME, s.NOTES" + (department ? ", s.DEPARTMENT" : "") + " FROM Staff s " +
			"JOIN Clockings c ON c.ID = " + LastClocking + " WHERE c.DIRN = 'In' AND c.CONFIRMED = 0 AND " + where + " ORDER BY s.NAME", values.ToArray()));
	}

	public string Visitors(string id, string mode, string criteria)
	{
		if (id != "0" && id != "") Execute("UPDATE Visitors SET ONSITE = 0 WHERE ID = $p0", id);
		var values = new List<object>();
		string where = Filter(mode, Criteria(criteria), true, values);
		return Join(Query("SELECT v.ID, v.NAME, v.STAFFID, v.NOTES FROM Visitors v JOIN Staff s ON s.ID = v.STAFFID " +
			"WHERE v.ONSITE = 1 AND " + where + " ORDER BY v.NAME", values.ToArray()));
	}

	public string VisitorsNoID(string id)
	{
		if (id != "0" && id != "") Execute("UPDATE Visitors SET ONSITE = 0 WHERE ID = $p0", id);
		return Join(Query("SELECT ID, NAME, STAFFNAME, NOTES FROM Visitors WHERE STAFFID IS NULL AND ONSITE = 1 ORDER BY NAME"));
	}
}
