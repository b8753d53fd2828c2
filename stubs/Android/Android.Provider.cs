// Stands in for Android.Provider and the content resolver.
namespace Android.Content
{
	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();
	}
}
namespace Android.App
{
	static class ExternalApps
	{
		internal static void Start(Android.Content.Context from, Android.Content.Intent intent, int requestCode, Activity caller)
		{
			lock (Host.ExternalIntents) Host.ExternalIntents.Add(intent);
			Host.Record("intent to another app: " + intent);
		}
	}
}
