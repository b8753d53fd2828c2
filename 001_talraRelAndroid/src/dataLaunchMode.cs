namespace talraRel.Android
{
	/// <summary>
	/// The "dataLaunchMethod" extra of an intent that opens the app. MainActivity counts 1 as a
	/// launch from a local notification.
	/// </summary>
	public enum dataLaunchMode
	{
		FromNotification = 1,
	}
}
