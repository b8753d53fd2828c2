// Stand-in for the Android Support library's AppCompat activity and toolbar (Android.Support.V7).
using Android.Content;

namespace Android.Support.V7.App
{
	public class AppCompatActivity : global::Android.App.Activity
	{
	}
}
