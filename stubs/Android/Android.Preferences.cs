// Stands in for Android.Preferences and the namespaces 001 names without using a member of them (Android.Opengl, Android.Icu.Text, Com.Viewpagerindicator, Com.DeskClock).
using Android.Content;

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		// The app's default preferences: "<package>_preferences", as Android names them.
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
			context.GetSharedPreferences(context.PackageName + "_preferences", FileCreationMode.Private);
	}
}

namespace Android.Opengl
{
	public static class GLES20 { }
}

namespace Android.Icu.Text
{
	public abstract class DateFormat : Java.Lang.Object { }
}

namespace Com.Viewpagerindicator
{
	public class CirclePageIndicator : Android.Views.View
	{
		public CirclePageIndicator(Context context) : base(context) { }
	}
}

namespace Com.DeskClock
{
	public class TimerView : Android.Views.View
	{
		public TimerView(Context context) : base(context) { }
	}
}
