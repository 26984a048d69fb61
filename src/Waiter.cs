using MultiClockIn.Views;

namespace MultiClockIn;

/// <summary>
/// The inactivity timer. start() marks a good log in; run() checks once a second and, after
/// App.mp.m_nTimeOut seconds with no activity, sets home.m_bLogOut so that the next input
/// returns to Home (home.ActivityOccurred).
/// </summary>
public class Waiter
{
	static bool m_bLoggedIn;

	public static void start()
	{
		m_bLoggedIn = true;
		home.ip.m_dtLastAction = DateTime.Now;
	}

	public static void run()
	{
		// Each home starts its own timer; this one ends once a newer home has replaced it.
		home hp = home.ip;
		while (home.ip == hp)
		{
			Thread.Sleep(1000);
			if (m_bLoggedIn && (DateTime.Now - hp.m_dtLastAction).TotalSeconds >= App.mp.m_nTimeOut)
			{
				m_bLoggedIn = false;
				hp.m_bLogOut = true;
			}
		}
	}
}
