// Stand-in for the analytics service client. The service is not rebuilt: this class keeps the
// members that the program sets and calls, and sends nothing.
public static class GoogleAnalytics
{
	public static string TrackingID { get; set; }
	public static string ClientID { get; set; }
	public static string CurrentScreenName { get; set; }

	public static void SendEvent(string category, string action, string label, int value)
	{
	}

	public static void SendScreenView(string screenName)
	{
		CurrentScreenName = screenName;
	}
}
