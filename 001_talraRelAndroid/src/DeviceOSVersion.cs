/*
 * Reports to shared Xamarin.Forms code, through DependencyService, whether the device runs an
 * Android API level below 21 (Lollipop).
 */
using talraRel.Controls;

[assembly: Xamarin.Forms.Dependency(typeof(talraRel.Android.DeviceOSVersion))]
namespace talraRel.Android
{
	public class DeviceOSVersion : IDeviceOSVersion
	{
		public DeviceOSVersion()
		{
		}
		public bool BelowLollipop()
		{
			if ((int)global::Android.OS.Build.VERSION.SdkInt < 21) //Build.VERSION_CODES.Lollipop 
			{
				return true;
			}
			return false;
		}
	}
}
